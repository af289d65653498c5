/*
 * A key made of ordered parts: catalog paths ("Theme_Group_Name" split at '_' by Tools_Shared.ToKey)
 * or a colour item followed by a mesh for MeshCatalog. Passed by ref and refilled in place; Clear
 * keeps the part list for reuse. CreateHash snapshots the parts into a Hash, which compares by
 * value and serves as a dictionary key.
 */
using System.Collections.Generic;

public struct ObjectKey
{
    List<object> parts;

    public int Length { get { return parts == null ? 0 : parts.Count; } }

    public object this[int index] { get { return parts[index]; } }

    public void Add(object part)
    {
        if (parts == null) parts = new List<object>();
        parts.Add(part);
    }

    public void Clear()
    {
        if (parts != null) parts.Clear();
    }

    // Copies the parts into a list of this key's own, so later changes to either key stay apart.
    public void CopyFrom(ObjectKey other)
    {
        parts = other.parts == null ? null : new List<object>(other.parts);
    }

    public Hash CreateHash()
    {
        return new Hash(parts);
    }

    public override string ToString()
    {
        return parts == null ? string.Empty : string.Join("_", parts);
    }

    public class Hash
    {
        readonly object[] parts;
        readonly int code;

        public Hash(List<object> from)
        {
            parts = from == null ? new object[0] : from.ToArray();
            code = 17;
            for (int i = 0; i < parts.Length; i++)
                code = code * 31 + (parts[i] == null ? 0 : parts[i].GetHashCode());
        }

        public override int GetHashCode() { return code; }

        public override bool Equals(object obj)
        {
            Hash other = obj as Hash;
            if (other == null || other.code != code || other.parts.Length != parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!Equals(parts[i], other.parts[i])) return false;
            return true;
        }

        public override string ToString() { return string.Join("_", parts); }
    }
}

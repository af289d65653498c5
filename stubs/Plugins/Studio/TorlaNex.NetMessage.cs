// Stand-in for the studio's TorlaNex.Utilities (NetMessage, Interpreters, Debugger, ObjectPool): binary network messages.
// A message is [byte type][long ticks][16-byte session guid][content]; every content type lists its fields once in
// Map(ByteMap), which sizes, writes or reads them in order (little-endian; strings as int byte count + UTF-8).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace TorlaNex.Utilities
{
    public static class Debugger
    {
        public static event Action<string> OnDebug;
        internal static void Log(string s) { OnDebug?.Invoke(s); }
    }

    public static class ObjectPool<T> where T : new()
    {
        public static T Get() { return new T(); }
    }
}

namespace TorlaNex.Utilities.NetMessage
{
    public enum MessageProtocol : byte { Tcp }

    public class ByteArr
    {
        public byte[] data = new byte[0];
        public int Length;

        public void SetLength(int n)
        {
            if (data.Length < n) data = new byte[n];
            Length = n;
        }
    }

    public interface IByteReference
    {
        int byteSize { get; }
        void Empty(ByteArr b, ref int pos);
        void Fill(ByteArr b, ref int pos);
    }

    // One pass over a content's fields: counts (no buffer), writes or reads.
    public sealed class ByteMap
    {
        readonly ByteArr arr;
        readonly int mode; // 0 size, 1 write, 2 read
        public int pos;

        public ByteMap(ByteArr arr, int pos, int mode) { this.arr = arr; this.pos = pos; this.mode = mode; }

        public bool Reading => mode == 2;

        Span<byte> At(int n)
        {
            Span<byte> s = mode == 0 ? default : arr.data.AsSpan(0, arr.Length).Slice(pos, n);
            pos += n;
            return s;
        }

        public void Do(ref byte v) { var s = At(1); if (mode == 1) s[0] = v; else if (mode == 2) v = s[0]; }
        public void Do(ref bool v) { byte b = (byte)(v ? 1 : 0); Do(ref b); v = b != 0; }
        public void Do(ref ushort v) { var s = At(2); if (mode == 1) BinaryPrimitives.WriteUInt16LittleEndian(s, v); else if (mode == 2) v = BinaryPrimitives.ReadUInt16LittleEndian(s); }
        public void Do(ref int v) { var s = At(4); if (mode == 1) BinaryPrimitives.WriteInt32LittleEndian(s, v); else if (mode == 2) v = BinaryPrimitives.ReadInt32LittleEndian(s); }
        public void Do(ref long v) { var s = At(8); if (mode == 1) BinaryPrimitives.WriteInt64LittleEndian(s, v); else if (mode == 2) v = BinaryPrimitives.ReadInt64LittleEndian(s); }
        public void Do(ref float v) { var s = At(4); if (mode == 1) BinaryPrimitives.WriteSingleLittleEndian(s, v); else if (mode == 2) v = BinaryPrimitives.ReadSingleLittleEndian(s); }
        public void Do(ref Guid v) { var s = At(16); if (mode == 1) v.TryWriteBytes(s); else if (mode == 2) v = new Guid(s); }
        public void Do(ref DateTime v) { long b = v.ToBinary(); Do(ref b); v = DateTime.FromBinary(b); }
        public void Do(ByteReference r) { r.Map(this); }

        public void Do(ref string v)
        {
            int n = mode == 2 ? 0 : Encoding.UTF8.GetByteCount(v ?? string.Empty);
            Do(ref n);
            var s = At(n);
            if (mode == 1) Encoding.UTF8.GetBytes(v ?? string.Empty, s);
            else if (mode == 2) v = Encoding.UTF8.GetString(s);
        }
    }

    public abstract class ByteReference : IByteReference
    {
        public abstract void Map(ByteMap m);

        public int byteSize { get { var m = new ByteMap(null, 0, 0); Map(m); return m.pos; } }
        public void Empty(ByteArr b, ref int pos) { var m = new ByteMap(b, pos, 1); Map(m); pos = m.pos; }
        public void Fill(ByteArr b, ref int pos) { var m = new ByteMap(b, pos, 2); Map(m); pos = m.pos; }
    }

    public interface IMessage
    {
        MessageProtocol Protocol { get; }
        bool Debug { get; set; }
        void Dispose();
    }

    public interface IMessageID
    {
        long Ticks { get; set; }
        byte Type { get; }
        Guid Session { get; set; }
    }

    public class Message<T> : ByteReference, IMessage, IMessageID where T : ByteReference, new()
    {
        byte type;
        long ticks;
        Guid session;
        public T Content = new T();

        public MessageProtocol Protocol => MessageProtocol.Tcp;
        public bool Debug { get; set; }
        public byte Type { get => type; set => type = value; }
        public long Ticks { get => ticks; set => ticks = value; }
        public Guid Session { get => session; set => session = value; }

        public override void Map(ByteMap m)
        {
            m.Do(ref type);
            m.Do(ref ticks);
            m.Do(ref session);
            m.Do(Content);
        }

        public void Dispose() { }
    }

    public interface IMessageHandle
    {
        void Handle(ByteArr bytes);
    }

    public class MessageHandleType<T> : IMessageHandle where T : ByteReference, new()
    {
        readonly Action<Message<T>> action;

        public MessageHandleType(Action<Message<T>> action) { this.action = action; }

        public void Handle(ByteArr bytes)
        {
            var m = new Message<T>();
            int pos = 0;
            m.Fill(bytes, ref pos);
            action(m);
        }
    }

    public static class MessageHandle
    {
        static readonly Dictionary<byte, IMessageHandle> handles = new Dictionary<byte, IMessageHandle>();

        public static void AddHandle<T>(byte type, MessageHandleType<T> handle) where T : ByteReference, new() { handles[type] = handle; }

        public static Message<T> Create<T>(byte type) where T : ByteReference, new() { return new Message<T> { Type = type }; }

        // Reads a received message (its first byte is the type) and passes it to the handle added for that type.
        public static void Create(ByteArr bytes)
        {
            if (bytes.Length > 0 && handles.TryGetValue(bytes.data[0], out IMessageHandle h)) h.Handle(bytes);
            else Debugger.Log("No handle for message type " + (bytes.Length > 0 ? bytes.data[0].ToString() : "(empty)"));
        }
    }

    public interface ISyncData
    {
        byte Key { get; }
        object value { get; }
        void Dispose();
    }

    public class SyncData<T> : ISyncData where T : ByteReference, new()
    {
        public byte Key { get; set; }
        public T Value = new T();
        public object value => Value;
        public void Dispose() { }
    }
}

namespace TorlaNex.Utilities.NetMessage.Interpreters
{
    public class NByte : ByteReference
    {
        public byte value;
        public override void Map(ByteMap m) { m.Do(ref value); }
        public override string ToString() { return value.ToString(); }
        public static implicit operator NByte(byte v) { return new NByte { value = v }; }
    }

    public class NUShort : ByteReference
    {
        public ushort value;
        public override void Map(ByteMap m) { m.Do(ref value); }
        public override string ToString() { return value.ToString(); }
    }

    public class NInt32 : ByteReference
    {
        public int value;
        public override void Map(ByteMap m) { m.Do(ref value); }
        public override string ToString() { return value.ToString(); }
    }

    public class NFloat : ByteReference
    {
        public float value;
        public override void Map(ByteMap m) { m.Do(ref value); }
        public override string ToString() { return value.ToString(); }
    }

    public class NString : ByteReference
    {
        public string value;
        public override void Map(ByteMap m) { m.Do(ref value); }
        public override string ToString() { return value; }
    }

    public class NList<T> : ByteReference where T : ByteReference, new()
    {
        readonly List<T> items = new List<T>();

        public T this[int i] => items[i];
        public int Count => items.Count;
        public void Add(T item) { items.Add(item); }

        public override void Map(ByteMap m)
        {
            int n = items.Count;
            m.Do(ref n);
            if (m.Reading)
            {
                items.Clear();
                for (int i = 0; i < n; i++) { var t = new T(); m.Do(t); items.Add(t); }
            }
            else foreach (T t in items) m.Do(t);
        }
    }
}

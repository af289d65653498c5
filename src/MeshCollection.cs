/*
 * Holds meshes as EncodedMesh records, each a Guid plus vertex and index arrays, that can be
 * written to and read from one binary stream. Loading asks the GOER data file for a TextAsset. Its
 * callback decodes the bytes, as a coroutine in play mode or all at once in the editor, and
 * reports each rebuilt mesh to the FracturedObject that LoadArgs carries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using static Tools_Shared;
using UnityEngine;

[Serializable]
public class MeshCollection
{
    private List<EncodedMesh> Meshes = new List<EncodedMesh>();
    public GOER DataFile;

    /// <summary>
    /// Encodes m under a fresh Guid and keeps the original Mesh as the record's created mesh.
    /// </summary>
    public Guid Add(Mesh m)
    {
        if (!m)
        {
            Debug.LogError("null mesh");
            // A missing mesh is logged, nothing is stored, and the default Guid is returned.
            return new Guid();
        }
        EncodedMesh item = EncodedMesh.Create(m);
        this.Meshes.Add(item);
        return item.id;
    }

    public void Clear()
    {
        this.Meshes.Clear();
    }

    public void Load(FracturedObject notify)
    {
        this.DataFile.LoadObject<TextAsset>(new LoadArgs(new GOER.OnLoadGOER<TextAsset>(this.OnLoad), notify), !Application.isPlaying);
    }

    private IEnumerator Load(byte[] Data, FracturedObject notify)
    {
        // Meshes already held are dropped, so the collection holds only the loaded data.
        this.Meshes.Clear();
        using (MemoryStream stream = new MemoryStream(Data))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                float lastTime = Time.realtimeSinceStartup;
                float frameRate = 0.004166667f;
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    // The budget is 1/240 s: meshes decode in the same frame until it is spent, then the loop yields.
                    if ((Time.realtimeSinceStartup - lastTime) >= frameRate)
                    {
                        yield return 0;
                        lastTime = Time.realtimeSinceStartup;
                    }
                    EncodedMesh loaded = EncodedMesh.Create(reader);
                    if (notify)
                    {
                        notify.MeshLoaded(loaded.id, loaded.created);
                    }
                    this.Meshes.Add(loaded);
                }
            }
        }
    }

    private void OnLoad(GOER.Args<TextAsset> args)
    {
        // The callback receives the base args type; the cast recovers notify, which only LoadArgs
        // carries.
        LoadArgs la = (LoadArgs) args;
        if (la.LoadedObject)
        {
            if (Application.isPlaying)
            {
                CoroutinePump.StartCoroutine(this.Load(la.LoadedObject.bytes, la.notify));
            }
            else
            {
                // Draining the enumerator makes every yield return at once, so the editor loads
                // all meshes inside this call.
                IEnumerator enumerator = this.Load(la.LoadedObject.bytes, la.notify);
                while (enumerator.MoveNext())
                {
                }
            }
        }
    }

    public void Save()
    {
    }

    public class EncodedMesh
    {
        public Color32[] Colors;
        public Guid id;

		public Mesh created { get; private set; }
        public Vector3[] normals;
        public Vector3[] pos;
        public int[] Tris;
        public Vector2[] Uv;
        public Vector2[] Uv2;

        private void CreateMesh()
        {
            // Records made from an existing Mesh already have created set, so only decoded records
            // build a new mesh.
            if (this.created)
			{
				return;
			}
            this.created = new Mesh();
            // Vertices are assigned first because Unity checks triangle indices against the vertex
            // count.
            this.created.vertices = this.pos;
            this.created.normals = this.normals;
            this.created.uv = this.Uv;
            this.created.uv2 = this.Uv2;
            this.created.triangles = this.Tris;
            this.created.colors32 = this.Colors;
        }

        public static MeshCollection.EncodedMesh Create(BinaryReader read)
        {
            MeshCollection.EncodedMesh result = new MeshCollection.EncodedMesh();
            // Record layout: 16 Guid bytes, the vertex count, the index count, then 44 bytes per
            // vertex, then the indices. A single triangle with 3 vertices takes 16+4+4+3*44+3*4 =
            // 168 bytes.
            result.id = new Guid(read.ReadBytes(16));
            int vertexCount = read.ReadInt32();
            // This is the length of the triangles array, three entries per triangle.
            int triCount = read.ReadInt32();
            result.pos = new Vector3[vertexCount];
            result.normals = new Vector3[vertexCount];
            result.Colors = new Color32[vertexCount];
            result.Uv = new Vector2[vertexCount];
            result.Uv2 = new Vector2[vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                result.pos[v] = new Vector3(read.ReadSingle(), read.ReadSingle(), read.ReadSingle());
                result.normals[v] = new Vector3(read.ReadSingle(), read.ReadSingle(), read.ReadSingle());
                result.Colors[v] = new Color32(read.ReadByte(), read.ReadByte(), read.ReadByte(), read.ReadByte());
                result.Uv[v] = new Vector2(read.ReadSingle(), read.ReadSingle());
                result.Uv2[v] = new Vector2(read.ReadSingle(), read.ReadSingle());
            }
            result.Tris = new int[triCount];
            for (int t = 0; t < triCount; t++)
            {
                result.Tris[t] = read.ReadInt32();
            }
            result.CreateMesh();
            return result;
        }

        public static MeshCollection.EncodedMesh Create(Mesh m)
        {
            MeshCollection.EncodedMesh mesh = new MeshCollection.EncodedMesh();
            mesh.pos = m.vertices;
            mesh.Tris = m.triangles;
            mesh.Colors = m.colors32;
            // Colors and both uv sets are padded with zeros to the vertex count so that Write can
            // index every vertex.
            if (mesh.Colors.Length == 0)
            {
                mesh.Colors = new Color32[m.vertexCount];
            }
            mesh.Uv = m.uv;
            if (mesh.Uv.Length == 0)
            {
                mesh.Uv = new Vector2[m.vertexCount];
            }
            mesh.Uv2 = m.uv2;
            if (mesh.Uv2.Length == 0)
            {
                mesh.Uv2 = new Vector2[m.vertexCount];
            }
            mesh.normals = m.normals;
            mesh.id = Guid.NewGuid();
            // The source mesh itself is kept, not copied.
            mesh.created = m;
            return mesh;
        }

        public void Write(BinaryWriter write)
        {
            // Fields are written in exactly the order Create(BinaryReader) reads them; changing
            // only one side misaligns every later record.
            write.Write(this.id.ToByteArray());
            write.Write(this.pos.Length);
            write.Write(this.Tris.Length);
            for (int v = 0; v < this.pos.Length; v++)
            {
                Vector3 p = this.pos[v];
                Vector3 n = this.normals[v];
                Color32 c = this.Colors[v];
                write.Write(p.x);
                write.Write(p.y);
                write.Write(p.z);
                write.Write(n.x);
                write.Write(n.y);
                write.Write(n.z);
                write.Write(c.r);
                write.Write(c.g);
                write.Write(c.b);
                write.Write(c.a);
                write.Write(this.Uv[v].x);
                write.Write(this.Uv[v].y);
                write.Write(this.Uv2[v].x);
                write.Write(this.Uv2[v].y);
            }
            foreach (int index in this.Tris)
            {
                write.Write(index);
            }
        }
    }

    public class LoadArgs : GOER.Args<TextAsset>
    {
        public FracturedObject notify;

        public LoadArgs(GOER.OnLoadGOER<TextAsset> OnLoad, FracturedObject notify) : base(OnLoad)
        {
            this.notify = notify;
        }
    }
}

/*
 * Manages vertex and triangle slots in two fixed-size buffers through free lists of ArrayChunk
 * ranges owned by PM_Array. Emit emits particles and gives each new one a seed that no other
 * tracked particle uses. It reserves slots sized to the source mesh and records a MeshChunk under
 * that seed. The MeshChunk holds both ranges and a reference-counted MeshInstanceRef. On every
 * Update each live particle's mesh is copied into its slots, transformed by the particle's
 * position, rotation and size, and stamped with a flag that flips every frame. Chunks whose flag
 * was not refreshed belong to dead particles and are disposed, which frees their slots. The arrays
 * are pushed to the Mesh only when some chunk changed them.
 */
using UnityEngine;
using System.Collections.Generic;
// Constructs a mesh out of particles and outputs them as one singular mesh
// Useful for batching complex particles into a single renderer
[RequireComponent(typeof(ParticleSystem)),ExecuteInEditMode]
public class ParticleMesh : MonoBehaviour
{
    /// <summary>
    /// Starts as a single free chunk [0, size-1]. Allocated chunks leave the Empty list but stay
    /// linked to their neighbours.
    /// </summary>
    public class PM_Array
    {
        public bool debug = false;
        public List<ArrayChunk> Empty = new List<ArrayChunk>();
        
        public int totalSize;
        profile _profile;
        public PM_Array(int size)
        {
            totalSize = size;
            Empty.Add(new ArrayChunk(0, size - 1, this));
        }

        /// <summary>
        /// Prefers an exact fit, otherwise the largest chunk that is bigger than the request.
        /// Example: free sizes 5, 20 and 12 with a request of 8 picks 20, leaving 12 free. Returns
        /// null when no chunk fits.
        /// </summary>
        public ArrayChunk GetChunk(int size)
        {
            int recommendedEmpty = -1;

            for (int i = 0; i < Empty.Count; ++i)
            {
                // Perfect Fit
                if (Empty[i].Size == size)
                {
                    recommendedEmpty = i;
                    break;
                }

                if (Empty[i].Size > size)
                {
                    if (recommendedEmpty == -1)
                        recommendedEmpty = i;
                    // Choose the largest of the larger fits
                    else if (Empty[recommendedEmpty].Size < Empty[i].Size)
                        recommendedEmpty = i;
                }
            }

            if (recommendedEmpty != -1)
                return Empty[recommendedEmpty].Split(size);

            return null;
        }

        /// <summary>
        /// Records the used fraction of the buffer; samples with no usage are skipped.
        /// </summary>
        public void Profile()
        {
            if (_profile == null)
                _profile = new profile(totalSize);

            int empty = 0;
            for (int i = 0; i < Empty.Count; ++i)
                empty += Empty[i].Size;

            empty = totalSize - empty;

            if (empty == 0)
                return;

            _profile.Add((float)empty / (float)totalSize);
        }

        public string ShowProfile()
        {
            return " [ " + _profile.ToString() + " ]";
        }
    }

    /// <summary>
    /// An inclusive range [Start, End] of buffer indices. Chunks link to their neighbours through
    /// Previous and Next.
    /// </summary>
    public class ArrayChunk
    {
        public ArrayChunk Previous;
        public ArrayChunk Next;
        public int Start;
        public int End; // Inclusive
        public bool isEmpty = true;

        PM_Array container;

        public int Size { get { return End - Start + 1; } }

        public ArrayChunk(int s, int e, PM_Array parent)
        {
            Start = s;
            End = e;
            container = parent;
        }

        /// <summary>
        /// Carves size slots off the front. Example: [0,99] split by 30 returns the allocated
        /// [0,29] and leaves this as the free [30,99], linked after it. The caller must ensure size
        /// does not exceed Size.
        /// </summary>
        public ArrayChunk Split(int size)
        {
            ArrayChunk retVal = new ArrayChunk(Start, Start + size - 1, container);

            Start += size;

            if (Previous != null)
                Previous.Next = retVal;

            retVal.Previous = Previous;
            retVal.Next = this;

            Previous = retVal;

            retVal.isEmpty = false;
            return retVal;
        }

        /// <summary>
        /// Merges the freed range into empty neighbours. With both neighbours empty, Previous
        /// absorbs this and Next, and Next leaves Empty: [0,9], [10,19], [20,29] become [0,29].
        /// With one empty neighbour, that neighbour widens. With none, this chunk becomes free and
        /// joins Empty.
        /// </summary>
        public void Recycle()
        {
            if (container.debug)
                DC.Log("Recycle " + this + ":" + Previous + ":" + Next, DC.Person.All, "Particles");

            if (Previous != null && Previous.isEmpty && Next != null && Next.isEmpty)
            {
                Previous.End += Size + Next.Size;
                if (Next.Next != null)
                {
                    Previous.Next = Next.Next;
                    Next.Next.Previous = Previous;
                }
                container.Empty.Remove(Next);
            }
            else if (Previous != null && Previous.isEmpty)
            {
                Previous.End += Size;
                if (Next != null)
                    Next.Previous = Previous;

                Previous.Next = Next;

            }
            else if (Next != null && Next.isEmpty)
            {
                Next.Start -= Size;
                if (Previous != null)
                    Previous.Next = Next;

                Next.Previous = Previous;
            }
            else
            {
                isEmpty = true;
                container.Empty.Add(this);
            }
        }

        public override string ToString()
        {
            return string.Format("Array Chunk [{0},{1},{2}]",Start,End, isEmpty ? "E" : "F");
        }
    }


    //__________________
    public class MeshChunk
    {
        /// <summary>
        /// Slot ranges in the shared vertex and triangle arrays. Emit sizes them to the source
        /// mesh's vertex and index counts.
        /// </summary>
        ArrayChunk VertexChunk;
        ArrayChunk TriangleChunk;

        /// <summary>
        /// Copied from the system's frame flag on each write. CheckForFlag disposes the chunk once
        /// this no longer matches.
        /// </summary>
        public bool UpdateFlag { get; private set; }

        MeshInstanceRef meshReference;
        ObjectKey key;
        public MeshChunk(ArrayChunk vert, ArrayChunk tri, ObjectKey key, MeshInstanceRef m)
        {
            this.VertexChunk = vert;
            this.TriangleChunk = tri;
            this.meshReference = m;
            this.key = key;
        }

        // This version doesn't require an event associated with MeshInstance.
        public void Dispose(ParticleMesh system)
        {
            // Zeroed vertices and all-zero indices leave the freed slots drawing nothing but empty
            // triangles at the origin. The reference and both ranges are then returned.
            system.UpdateMesh = true;

            if (meshReference != null)
                MeshInstanceRef.Release(meshReference);
            
            for (int i = VertexChunk.Start; i <= VertexChunk.End; ++i)
                system.vert[i] = Vector3.zero;

            for (int i = TriangleChunk.Start; i <= TriangleChunk.End; ++i)
                system.tris[i] = 0;

            VertexChunk.Recycle();
            TriangleChunk.Recycle();
        }
        /// <summary>
        /// Indices are offset by the chunk's start; for example, source index 2 in a chunk starting
        /// at 300 becomes 302. Without a mesh reference the flag is never set, so CheckForFlag
        /// disposes the chunk.
        /// </summary>
        public void Update(ParticleMesh system, Matrix4x4 TRS, bool flag)
        {
            if (meshReference == null)
                return;
            system.UpdateMesh = true;


            for (int i = 0; i < VertexChunk.Size; ++i)
            {
                system.vert[VertexChunk.Start + i] = TRS.MultiplyPoint3x4(meshReference.verts[i]);
                system.Colors[VertexChunk.Start + i] = meshReference.colors[i];
                system.normal[VertexChunk.Start + i] = meshReference.normals[i];
            }

            for (int i = 0; i < TriangleChunk.Size; ++i)
            {
                system.tris[TriangleChunk.Start + i] = VertexChunk.Start + meshReference.tris[i];
            }
            UpdateFlag = flag;
        }
    }

    /// <summary>
    /// One shared, reference-counted handle per catalog mesh, kept in Lookup. Refs starts at 1, for
    /// the caller that created it.
    /// </summary>
    public class MeshInstanceRef
    {
        ObjectKey _Key;
        public ObjectKey Key { get { return _Key; } private set { _Key = value; } }
        
        ObjectKey.Hash SubbedHash;

        MeshCatalog.MeshInstance Mi;

        public Vector3[] verts { get { return Mi.verts; } }
        public Vector3[] normals { get { return Mi.normals; } }
        public Color32[] colors { get { return Mi.colors; } }
        public int[] tris { get { return Mi.tris; } }

        int Refs = 1;

        /// <summary>
        /// Entries are stored under the catalog's CachedHash, while Get first probes with the
        /// passed key's CreateHash.
        /// </summary>
        public static Dictionary<ObjectKey.Hash, MeshInstanceRef> Lookup = new Dictionary<ObjectKey.Hash, MeshInstanceRef>();
        public System.Action OnUpdate;

        /// <summary>
        /// If the catalog returns no mesh, Mi stays null, and Get returns null without storing the
        /// object.
        /// </summary>
        public MeshInstanceRef(ObjectKey key)
        {
            
            MeshCatalog.MeshInstance mi = MeshCatalog.Catalog.GetMesh(ref key);

            if (mi != null)
            {
                SubbedHash = mi.CachedHash;
                Key = key;
                Mi = mi;
                // Give some nice update plugs for the particle system.
                mi.OnUpdate += Update;
            }
            else
            {
                DC.Error("Unable to get mesh " + key, DC.Person.All, "Particles");
            }
        }


        /// <summary>
        /// Each successful call adds one reference and must be balanced by one Release.
        /// </summary>
        public static MeshInstanceRef Get(ObjectKey m)
        {
            ObjectKey.Hash hash = m.CreateHash();
            if (Lookup.ContainsKey(hash) == true)
            {
                Lookup[hash].Refs ++;
            }
            else
            {
                MeshInstanceRef mr = new MeshInstanceRef(m);
                hash = mr.SubbedHash;
                if (mr.Mi != null)
                    Lookup.Add(hash, mr);
                else
                    return null;
            }

            return Lookup[hash];
        }

        /// <summary>
        /// Decrements only when mr is the instance stored under its hash. At zero it unsubscribes,
        /// releases the catalog mesh and removes the entry.
        /// </summary>
        public static void Release(MeshInstanceRef mr)
        {
            ObjectKey.Hash hash = mr.SubbedHash;

            if (Lookup.ContainsKey(hash) && Lookup[hash] == mr)
            {
                Lookup[hash].Refs--;

                if (Lookup[hash].Refs == 0)
                {
                    Lookup[hash].Dispose();
                    Lookup.Remove(hash);
                }
            }
        }

        public void Dispose()
        {
            Mi.OnUpdate -= this.Update;
            MeshCatalog.Catalog.ReleaseMesh(SubbedHash);
        }

        public void Update(MeshCatalog.MeshInstance.UpdateType Type)
        {
            if (OnUpdate != null)
                OnUpdate();
        }
    }

    /// <summary>
    /// Keyed by particle randomSeed, which serves as a per-particle id across GetParticles calls.
    /// </summary>
    Dictionary<uint, MeshChunk> Active = new Dictionary<uint, MeshChunk>();
    PM_Array Verts;
    PM_Array Tris;
    /// <summary>
    /// Scales both buffer sizes for every instance at Init, except when both sizes are still 10000.
    /// </summary>
    public static float BufferMultiplier = 1;
    public int VertexBufferSize = 10000;
    public int TriBufferSize = 10000;

    Mesh m;
    Vector3[] vert;
    Vector3[] normal;
    int[] tris;
    Color32[] Colors;

    ParticleSystem ps;
    ParticleSystem.Particle[] mParticles;

    private GameObject Renderer;

    /// <summary>
    /// Flips once per Update.
    /// </summary>
    bool UpdateFlag = true;

    /// <summary>
    /// Set by chunk writes and disposals; it tells UpdateParticles to push the arrays to the Mesh.
    /// </summary>
    bool UpdateMesh;
    
    class profile
    {
        public float MaxUsage = 0;
        float TotalUsaged = 0;

        int profileCount = 0;
        int totalSize;
        public profile(int size)
        {
            totalSize = size;
        }

        public void Add(float p)
        {
            if (p > MaxUsage)
                MaxUsage = p;

            TotalUsaged += p;
            profileCount++;
        }

        public override string ToString()
        {
            return string.Format(" Max: {0}% Average {1}% Size: {2}",ToPercent(MaxUsage),ToPercent(TotalUsaged / profileCount),totalSize) ;
        }

        /// <summary>
        /// Truncates to one decimal, so 0.12345 becomes 123 / 10 = 12.3.
        /// </summary>
        float ToPercent(float r)
        {
            return ((int)(r * 1000)) / 10.0f;
        }
    }

    Matrix4x4 TRS = new Matrix4x4();
    /// <summary>
    /// Buffers are built once, but the renderer is rebuilt after OnDisable destroys it. With
    /// ExecuteInEditMode this also runs in the editor.
    /// </summary>
    private void OnEnable()
    {
        if (Verts == null)
        {
            Init();
        }

        if(Renderer == null)
            CreateRenderer();
    }

    /// <summary>
    /// The triangle buffer is rounded down to whole triangles; 2500 becomes 833 * 3 = 2499. Any
    /// previous mesh is destroyed with DestroyImmediate outside play mode, because Destroy cannot
    /// be used there.
    /// </summary>
    void Init()
    {
        float multiplier = BufferMultiplier;

        if(VertexBufferSize == 10000 && TriBufferSize == 10000 )
        {
            multiplier = 1;
            DC.Error("Particle Mesh " + name + " still needs to be optimised!", DC.Person.All, "Particles");
        }

        int vBufferSize = (int)(VertexBufferSize * multiplier);
        Verts = new PM_Array(vBufferSize);

        int tBufferSize = (int)(TriBufferSize * multiplier) / 3 * 3;
        Tris = new PM_Array(tBufferSize);

        if (m)
        {
            if (Application.isPlaying)
                Destroy(m);
             else
                DestroyImmediate(m);
        }
            
        m = new Mesh();
        vert = new Vector3[vBufferSize];
        tris = new int[tBufferSize];
        Colors = new Color32[vBufferSize];
        normal = new Vector3[vBufferSize];

        m.vertices = vert;
        m.colors32 = Colors;
        m.triangles = tris;
        m.normals = normal; 
        ps = GetComponent<ParticleSystem>();
        mParticles = new ParticleSystem.Particle[ps.main.maxParticles];
    }



    /// <summary>
    /// A separate root object with an identity transform, so the world-space vertices written by
    /// MeshChunk render where they are. DontSave keeps it out of saved scenes.
    /// </summary>
    void CreateRenderer()
    {
        Renderer = new GameObject("Renderer for " + name);
        Renderer.hideFlags = HideFlags.DontSave;
        Renderer.AddComponent<MeshRenderer>().sharedMaterial = GetComponent<ParticleSystemRenderer>().sharedMaterial;
        Renderer.AddComponent<MeshFilter>().sharedMesh = m;
    }

    /// <summary>
    /// Clears the particles and disposes every chunk, freeing all slots and mesh references. The
    /// Mesh itself survives until OnDestroy.
    /// </summary>
    void OnDisable()
    {
        ps.Clear();
        foreach (var pair in Active)
        {
            pair.Value.Dispose(this);
        }
        Active.Clear();

        if (Application.isPlaying)
            Destroy(Renderer);
        else
            DestroyImmediate(Renderer);
    }

    void OnDestroy()
    {
        if (Application.isPlaying)
            Destroy(m);
        else
            DestroyImmediate(m);
    }

    /// <summary>
    /// Rebuilds the particle buffer when maxParticles changes. The flag flips only after
    /// UpdateParticles, so next frame's writes differ from this frame's.
    /// </summary>
    void Update()
    {
        ParticleSystem CurrentSystem = ps;
        if (CurrentSystem == null) return;
        ParticleSystem.MainModule main = CurrentSystem.main;

        if (mParticles == null || main.maxParticles != mParticles.Length)
        {
            mParticles = new ParticleSystem.Particle[main.maxParticles];
        }

        Camera m_Camera = null;
        if (Camera.main)
            m_Camera = Camera.main;

        UpdateParticles(CurrentSystem, main, m_Camera);

        UpdateFlag = !UpdateFlag;
    }

    /// <summary>
    /// Moves the system to World before emitting. The first chunk takes the reference from the
    /// first Get, and each later chunk takes a fresh Get, so every chunk owns exactly one
    /// reference. If no chunk is made, that first reference is released.
    /// </summary>
    public void Emit(ObjectKey key, int amount,Vector3 World, bool debug = false)
    {
        if (ps == null)
            return;
        MeshInstanceRef mesh = MeshInstanceRef.Get(key);
        bool meshUsed = false;

        if (mesh == null)
            return;


        ps.transform.position = World;
        ps.Emit(amount);

        ps.GetParticles(mParticles);
        int count = ps.particleCount;

        for (int i = 0; i < count; ++i)
        {
            ParticleSystem.Particle p = mParticles[i];

            // A particle with zero age was just emitted.
            if (p.startLifetime - p.remainingLifetime == 0)
            {
                uint seed = p.randomSeed;
                while (Active.ContainsKey(seed))
                    seed = (uint)Generator.Range(int.MinValue+10,int.MaxValue - 10);// Don't think this is exactly perfect, but in theory it won't matter.

                mParticles[i].randomSeed = seed;

                // Reserve mem
                ArrayChunk vert = Verts.GetChunk(mesh.verts.Length);

                if(vert == null)
                {
                    if(debug)
                        DC.Error("Vert Buffer full!", DC.Person.All, "Particles");
                    // A zero lifetime kills the particle on the next simulation step. It has no
                    // chunk, so it draws nothing.
                    mParticles[i].remainingLifetime = 0;
                    continue;
                }

                ArrayChunk tri = Tris.GetChunk(mesh.tris.Length);

                if (tri == null)
                {
                    if (debug)
                        DC.Error("Tri Buffer Full!", DC.Person.All, "Particles");
                    mParticles[i].remainingLifetime = 0;
                    // Returns the vertex range already reserved for this particle.
                    vert.Recycle();
                    continue;
                }

                MeshChunk c = new MeshChunk(vert, tri, key, meshUsed ? MeshInstanceRef.Get(key) : mesh);
                meshUsed = true;

                Active.Add(seed, c);
            }
        }

        // Writes the changed seeds and lifetimes back to the system.
        ps.SetParticles(mParticles, count);
        if (!meshUsed)
            MeshInstanceRef.Release(mesh);
    }

    public void Profile() { Verts.Profile(); Tris.Profile(); }
    public string ShowProfile() {  return name + " Verts: " + Verts.ShowProfile() + " Tris: " + Tris.ShowProfile() + "\n"; }

    /// <summary>
    /// For each live particle with a chunk, builds a world-space transform from its position
    /// (converted from local space when the system simulates locally), its 3D rotation in degrees
    /// and its current 3D size. Chunks not touched this frame are then disposed, before any upload.
    /// </summary>
    public void UpdateParticles(ParticleSystem CurrentSystem, ParticleSystem.MainModule main, Camera m_Camera)
    {
        int count = CurrentSystem.GetParticles(mParticles);

        UpdateMesh = false;
        for (int i = 0; i < count; ++i)
        {
            uint seed = mParticles[i].randomSeed;
            if (Active.ContainsKey(seed))
                {
                    MeshChunk c = Active[seed];

                    // Get the results and append our mesh.
                    Vector3 pos;
                    if (main.simulationSpace == ParticleSystemSimulationSpace.Local)
                        pos = transform.TransformPoint(mParticles[i].position);
                    else
                        pos = mParticles[i].position;


                    Vector3 scale = mParticles[i].GetCurrentSize3D(CurrentSystem);

                    Quaternion rot = Quaternion.Euler(mParticles[i].rotation3D);

                    TRS.SetTRS(pos, rot, scale);
                    c.Update(this, TRS, UpdateFlag);
                }
        }

        CheckForFlag(UpdateFlag);

        if (UpdateMesh)
        {
            m.vertices = vert;
            m.triangles = tris;
            m.colors32 = Colors;
            m.normals = normal;
            m.RecalculateBounds();
            UpdateMesh = false;
        }
    }

    /// <summary>
    /// Keys are collected first because the dictionary cannot change while it is being enumerated.
    /// Example: on a frame with flag true, the chunk of a particle that died still holds false, so
    /// it is disposed.
    /// </summary>
    void CheckForFlag(bool flag)
    {
        List<uint> toRemove = new List<uint>();
        foreach (var key in Active.Keys)
        {
            if (Active[key].UpdateFlag != flag)
            {
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            Active[key].Dispose(this);
            Active.Remove(key);
        }
    }

    void DebugEmpty()
    {
        string message = "ParticleMeshDebug===================";

        message += "\nVerts: ";
        foreach (var v in Verts.Empty)
            message += v + " ";
        message += "\nTris: ";
        foreach (var v in Tris.Empty)
            message += v + " ";

        DC.Log(message, DC.Person.All, "Particles");
    }
}

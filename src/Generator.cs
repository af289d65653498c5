/*
 * Streams world blocks into a grid keyed by integer cells and answers position queries against the
 * loaded blocks. A block load is a cancelable coroutine. It waits for the single shared slot in
 * Current, picks a prefab id and rotation, and waits for its height map through
 * HeightCollection.LoadMap on the loader thread. It then instantiates the prefab and fills the
 * cell's BlockHolder. Lookup, bound-marking and sub-block methods map world positions to cells
 * through GetCoordAndRatio, which overwrites the shared BasePlayerPos and PlayerPos fields on
 * every call. Player movement queues sub-block toggles, and Update drains them under a per-frame
 * step budget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static HeightCollection;

public class Generator
{

    /// <summary>
    /// World units per grid cell: Coord (x,y) is placed at (x*600, 0, y*600), and GetCoordAndRatio
    /// divides positions by this value.
    /// </summary>
    public const float GridConversionScale = 600f;
    /// <summary>
    /// One third of a cell, so 3 steps of 200 (SubGridScale) span one 600-unit cell.
    /// </summary>
    public const float SubGridSize = 200f;
    public const int SubGridScale = 3;

    /// <summary>
    /// Last generator constructed; GenRange reads its seeded random source, and Dispose clears this
    /// only if it still points at that instance.
    /// </summary>
    public static Generator active;

    /// <summary>
    /// One block load request: Rot of -1 means pick a random multiple of 90, an empty id means draw
    /// from GeneratorGroup, and First only matters in tutorial mode, where it forces rotation 270.
    /// </summary>
    public class BlockGenArgs
    {
        public int CharacterID;
        public Coord position;
        public string id = string.Empty;
        public int Rot = -1;
        public bool First = false;
    }

    /// <summary>
    /// Uses the active generator's seeded System.Random when one exists, so the same seed repeats
    /// the same sequence; otherwise falls back to Unity's global random.
    /// </summary>
    public static int GenRange(int min, int max)
    {
        if (active != null && active.r != null)
            return Tools_Shared.Range(active.r, min, max);
        return UnityEngine.Random.Range(min, max);
    }
    /// <summary>
    /// Always Unity's global random, not the seed, with an exclusive max: Range(1, 8) yields 1 to
    /// 7.
    /// </summary>
    public static int Range(int min, int max)
    {
        return UnityEngine.Random.Range(min, max);
    }
    public static float Range(float min, float max)
    {
        return UnityEngine.Random.Range(min, max);

    }

    static bool once = false;
    static float minNodeSize = 5;
    public HeightCollection.HeightMapLoader LoaderThread;
    CancelableCoroutine Current;
    public Dictionary<Coord, BlockHolder> CurrentLoadedGrid = new Dictionary<Coord, BlockHolder>();
    /// <summary>
    /// Count of load coroutines in flight, changed only through Loaders so the begin and finish
    /// events fire.
    /// </summary>
    int _Loaders = 0;
    System.Random r;
    /// <summary>
    /// Scratch outputs of GetCoordAndRatio shared by all lookup methods; their values hold only
    /// until the next such call.
    /// </summary>
    Coord BasePlayerPos;
    Vector3 PlayerPos;
    /// <summary>
    /// Pool of burrough numbers that block ids are drawn from, filled on first need and kept for
    /// the generator's life.
    /// </summary>
    List<int> GeneratorGroup = new List<int>();

    /// <summary>
    /// A 3x3 ring of 200-unit steps around a point, centre included, sampled by CheckSubGrid.
    /// </summary>
    List<Vector3> Offsets = new List<Vector3>()
    {
        new Vector3(-1,0,-1) * SubGridSize,
        new Vector3(0,0,-1) * SubGridSize,
        new Vector3(1,0,-1) * SubGridSize,
        new Vector3(-1,0,0) * SubGridSize,
        new Vector3(0,0,0) * SubGridSize,
        new Vector3(1,0,0) * SubGridSize,
        new Vector3(-1,0,1) * SubGridSize,
        new Vector3(0,0,1) * SubGridSize,
        new Vector3(1,0,1) * SubGridSize,
    };
    /// <summary>
    /// Sub-blocks found by the previous CheckSubGrid, compared against the new set to decide which
    /// to switch off.
    /// </summary>
    List<SubBlock> LastIterationSubs = new List<SubBlock>();

    LinkedList<IToggle> SB_Toggles = new LinkedList<IToggle>();

    public System.Action<Vector3> updatePlayerPosition;
    public System.Action<GameObject> OnLoadBlock;

    public event System.Action OnBeginLoading;
    public event System.Action OnFinishedLoading;
    /// <summary>
    /// Fires OnBeginLoading on 0 to 1 and OnFinishedLoading on 1 to 0, so overlapping loads raise
    /// one begin and one finish event.
    /// </summary>
    public int Loaders
    {
        get { return _Loaders; }
        private set
        {
            if (_Loaders == 1 && value == 0 && OnFinishedLoading != null)
                OnFinishedLoading();
            else if (_Loaders == 0 && value == 1 && OnBeginLoading != null)
                OnBeginLoading();
            _Loaders = value;
        }
    }

    /// <summary>
    /// Makes this the active generator, returns every height map cached by earlier generators to
    /// the pool, and starts the background height-map loader.
    /// </summary>
    public Generator(int seed, System.Action<Vector3> UpdatePlayerPosition = null)
    {
        this.updatePlayerPosition = UpdatePlayerPosition;
        active = this;
        r = new System.Random(seed);
        HeightCollection.ReleaseAll();
        if (LoaderThread == null)
        {
            LoaderThread = new HeightCollection.HeightMapLoader();
            LoaderThread.Begin();
        }
    }

    /// <summary>
    /// The callback runs first; LevelGenerator uses it to request main-grid blocks before
    /// sub-blocks are updated.
    /// </summary>
    public void UpdatePlayerPosition(Vector3 player)
    {
        if (updatePlayerPosition != null)
            updatePlayerPosition(player);
        CheckSubGrid(player);
    }

    System.Collections.IEnumerator DoLoadBlockAsync(CancelableCoroutine Flagger, BlockGenArgs args)
    {
        Loaders++;
        // The holder is added before waiting, so the cell counts as loaded at once and repeated
        // requests for it do not start a second load.
        if (!CurrentLoadedGrid.ContainsKey(args.position))
            CurrentLoadedGrid.Add(args.position, new BlockHolder());

        // Only one load runs past this point at a time; every exit below clears Current and
        // decrements Loaders so the next one can proceed.
        while (Current != null)
            yield return 0;

        Current = Flagger;
        yield return 0;

        if (Flagger.Cancelled)
        {
            Current = null;
            Loaders--;
            yield break;
        }

        // Below tutorial level 750 every block uses the tutorial burrough, overriding any caller
        // id; at exactly 750 the level jumps to 1000, ending this branch for later loads.
        if (SaveData.TutorialLevel < 750)
        {
            args.id = "Burrough_Tutorial";
            if (args.First)
                args.Rot = 270;
        }
        else if (SaveData.TutorialLevel == 750)
            SaveData.TutorialLevel = 1000;

        if (args.id == string.Empty)
        {
            if (GeneratorGroup.Count == 0)
            {

                // On low quality the pool holds a single number from 1 to 6 (a draw of 7 is
                // redrawn), so every block reuses it; otherwise it holds 1 through 7.
                if (Rampage_Quality.CurrentQuality == Rampage_Quality.Quality.Low)
                {
                    int id = Range(1, 8);
                    while (id == 7)
                    {
                        id = Range(1, 8);
                    }
                    GeneratorGroup.Add(id);
                }
                else
                {
                    for(int i =1;i<8;i++) GeneratorGroup.Add(i);
                }
            }
            // Two-digit format: a draw of 3 gives "Burrough_03".
            args.id = "Burrough_" + GeneratorGroup[Range(0, GeneratorGroup.Count)].ToString("00");
            
        }
        if (args.Rot == -1)
        {
            args.Rot = GenRange(0, 4) * 90;
        }

        // Steps the height-map load inline, one frame per step; LoadMap returns at once for an id
        // already cached, and ends without a map when the resource is missing.
        var wait=LoadMap(args.id, 600, LoaderThread);
        while(wait.MoveNext())
        {
            yield return 0;
        }

        GameObject Resource = Resources.Load<GameObject>("GameAssets/Prefabs/Burroughs/" + args.id);
        GameObject Inst = null; 
        // A failed instantiation is logged and leaves Inst null, which the cancel path below
        // handles.
        try
        {
            Inst = (GameObject)GameObject.Instantiate(Resource, args.position.toV() * GridConversionScale, Quaternion.Euler(0, args.Rot, 0));
        }
        catch(System.Exception e)
        {
            DC.Error(e, DC.Person.All, "Generator", null, false);
        }
        // A load cancelled while waiting on the height map discards the instance it just made.
        if(Flagger.Cancelled || !Inst)
        {
            if(Inst)
                GameObject.Destroy(Inst);
            Current = null;
            Loaders--;
            yield break;
        }
        CurrentLoadedGrid[args.position].CreatedBlock = Inst.GetComponent<Block>();
        CurrentLoadedGrid[args.position].CreatedBlock.coord = args.position;
        CurrentLoadedGrid[args.position].CreatedBlock.HeightMap = HeightCollection.get(args.id);
        // The 600 here matches GridConversionScale.
        CurrentLoadedGrid[args.position].CreatedBlock.walkMask = new Block.WalkMask(600);
        if (OnLoadBlock != null)
            OnLoadBlock(Inst);

        Current = null;
        Loaders--;
    }

    /// <summary>
    /// The returned handle allows cancellation; both shown callers discard it.
    /// </summary>
    public CancelableCoroutine BeginLoadBlock(BlockGenArgs args)
    {
        return new CancelableCoroutine<BlockGenArgs>(DoLoadBlockAsync, args);
    }

    /// <summary>
    /// Destroys the block object but keeps the grid entry, so the cell still counts as loaded and
    /// is not requested again.
    /// </summary>
    public void DestoryBlock(Coord key)
    {
        if (CurrentLoadedGrid.ContainsKey(key) && CurrentLoadedGrid[key].CreatedBlock)
            GameObject.Destroy(CurrentLoadedGrid[key].CreatedBlock.gameObject);
    }

    public void Update()
    {
        SubBlock_Main();
    }

    /// <summary>
    /// Only the generator that is still active stops the loader thread.
    /// </summary>
    public void Dispose()
    {
        if (active == this)
        {
            active = null;
            LoaderThread.Stop();
            LoaderThread = null;
        }
    }

    /// <summary>
    /// Grid cell index whose y holds the world z axis; the hash sums both fields, so (1,2) and
    /// (2,1) share a bucket but stay distinct keys.
    /// </summary>
    public struct Coord
    {
        public int x;
        public int y;

        public Coord(int x, int y)
        {
            this.x = x; this.y = y;
        }
        /// <summary>
        /// Flooring sends negatives down a cell: x = -0.2 becomes -1.
        /// </summary>
        public static Coord fromV(Vector3 v)
        {
            return new Coord()
            {
                x = Mathf.FloorToInt(v.x),
                y = Mathf.FloorToInt(v.z)
            };
        }

        public Vector3 toV()
        {
            return new Vector3(x, 0, y);
        }

        public override bool Equals(object obj)
        {
            if (obj is Coord)
            {
                Coord rhs = (Coord)obj;
                return rhs.x == x && rhs.y == y;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() + y.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("[{0},{1}]", x, y);
        }
    }

    #region Coord_Stuff

    /// <summary>
    /// Adds half a cell so each cell is centred on its Coord, floors to get the cell, and leaves
    /// Ratio.x and Ratio.z as the 0 to 1 fraction inside it. Example: x = 450 gives 0.75 + 0.5 =
    /// 1.25, so c.x is 1 and Ratio.x is 0.25; x = -100 gives 0.333, so c.x is 0.
    /// </summary>
    public void GetCoordAndRatio(Vector3 position, out Coord c, out Vector3 Ratio)
    {

        Ratio = position / GridConversionScale;
        for (int i = 0; i < 3; i++)
        {
            Ratio[i] = Ratio[i] + 0.5f;
        }

        c = Coord.fromV(Ratio);
        Ratio.x = Ratio.x - (c.x);
        Ratio.z = Ratio.z - (c.y);
    }

    /// <summary>
    /// Asks the block under pos for start position i in world space, converts that point to local
    /// integer cells through WorldtoLocal, and subtracts half the block size (300) so the result is
    /// relative to the block's centre.
    /// </summary>
    public Vector3 GetStartPositionIndex(Vector3 pos, int i)
    {
        GetCoordAndRatio(pos, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b) && b.CreatedBlock != null)
        {
            Vector3 back = b.CreatedBlock.StartPositionWithIndex(i);
            GetCoordAndRatio(back, out BasePlayerPos, out PlayerPos);
            int x, z;
            b.CreatedBlock.WorldtoLocal(PlayerPos, out x, out z, Generator.GridConversionScale);
            return new Vector3((x - (Generator.GridConversionScale / 2)), 0, (z - (Generator.GridConversionScale / 2)));
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Returns the zero vector when no built block is at the position.
    /// </summary>
    public Vector3 ClaimStartPosition(Vector3 pos)
    {
        GetCoordAndRatio(pos, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b) && b.CreatedBlock != null)
        {
            return b.CreatedBlock.ClaimStartPosition();
        }
        return Vector3.zero;
    }

    public void ReleaseStartPosition(Vector3 pos)
    {
        GetCoordAndRatio(pos, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b) && b.CreatedBlock != null)
        {
            b.CreatedBlock.ReleaseStartPosition(pos);
        }
    }

    /// <summary>
    /// A default NodeData comes back both for a cell not in the grid and for one whose block is
    /// still loading.
    /// </summary>
    public NodeData getNode(Vector3 pos)
    {
        GetCoordAndRatio(pos, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b))
        {
            if (b.CreatedBlock == null)
                return default(NodeData);
            return b.CreatedBlock.getData(PlayerPos, false);
        }
        return default(NodeData);
    }

    /// <summary>
    /// The fixed fallback -76 is returned when no built block is at the position.
    /// </summary>
    public float getHeight(Vector3 pos)
    {
        GetCoordAndRatio(pos, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b) && b.CreatedBlock)
        {
            return b.CreatedBlock.getHeight(PlayerPos);
        }
        return -76;
    }

    public bool GetBlock(Coord key, out BlockHolder b)
    {
        if (CurrentLoadedGrid.ContainsKey(key))
        {
            b = CurrentLoadedGrid[key];
            return true;
        }

        b = null;
        return false;
    }

    #endregion
    #region BoundMarker

    public void MarkBounds(Bounds world, bool walkable, bool isBuilding)
    {
        // Bounds under 5 units on x or z are widened to at least 5, and their height is set to
        // 1000; wider bounds keep their size.
        if (world.size.x < minNodeSize || world.size.z < minNodeSize)
            world.size = new Vector3(Mathf.Max(minNodeSize, world.size.x), 1000f, Mathf.Max(minNodeSize, world.size.z));

        GetCoordAndRatio(world.center, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        // The block is chosen from the bounds centre only; the path-grid refresh and A* clearing
        // below run whether or not a block was found.
        if (GetBlock(BasePlayerPos, out b) && b.CreatedBlock != null)
        {
            Vector3 max, min;
            GetCoordAndRatio(world.center + world.extents, out BasePlayerPos, out max);
            GetCoordAndRatio(world.center - world.extents, out BasePlayerPos, out min);
            b.CreatedBlock.MarkBounds(max, min, walkable);
        }

        if (ProceduralGridMover.active)
            ProceduralGridMover.active.RefreshNodesInBounds(world);

        if (isBuilding && !walkable)
            AIManager.ClearAstarBounds(world);
    }

    #endregion
    #region SubGrid
    /// <summary>
    /// Each sub-block found around the player is asked to switch on, and any from the previous call
    /// that is not found now is asked to switch off.
    /// </summary>
    void CheckSubGrid(Vector3 PlayerPosition)
    {
        List<SubBlock> Current = new List<SubBlock>();
        for (int i = 0; i < Offsets.Count; i++)
        {
            SubBlock subblock;
            if ((subblock = GetSubBlock(PlayerPosition + Offsets[i])) != null)
            {
                UpdateSubBlock(subblock, true);
                Current.Add(subblock);
            }
        }
        for (int i = 0; i < LastIterationSubs.Count; i++)
        {
            if (!Current.Contains(LastIterationSubs[i]))
                UpdateSubBlock(LastIterationSubs[i], false);
        }

        LastIterationSubs = Current;

    }

    /// <summary>
    /// Does nothing when the cell under world is not in the grid.
    /// </summary>
    public void SubforBlock(CreateOnRange cor, Vector3 world)
    {
        GetCoordAndRatio(world, out BasePlayerPos, out PlayerPos);
        BlockHolder b;
        if (GetBlock(BasePlayerPos, out b))
        {
            b.FindSubBlock(PlayerPos).Add(cor);
        }
    }

    public void UnSubforBlock(CreateOnRange cor, Vector3 world)
    {
        GetCoordAndRatio(world, out BasePlayerPos, out PlayerPos);
        BlockHolder b;
        if (GetBlock(BasePlayerPos, out b))
        {
            b.FindSubBlock(PlayerPos).Remove(cor);
        }
    }

    SubBlock GetSubBlock(Vector3 worldPosition)
    {
        GetCoordAndRatio(worldPosition, out BasePlayerPos, out PlayerPos);
        BlockHolder b;

        if (GetBlock(BasePlayerPos, out b))
        {
            return b.FindSubBlock(PlayerPos);
        }
        return null;
    }

    /// <summary>
    /// Queues the sub-block only when CheckToggle reports that a toggle is needed.
    /// </summary>
    void UpdateSubBlock(SubBlock sb, bool TurnOn)
    {
        if (sb.CheckToggle(TurnOn))
            SB_Toggles.AddLast(sb);
    }

    /// <summary>
    /// Holds a toggle enumerator that ran out of budget last frame, along with its node, so it
    /// resumes before new toggles start.
    /// </summary>
    IEnumerator SB_CurrentLockout;
    LinkedListNode<IToggle> SB_Current;
    LinkedListNode<IToggle> SB_Next;
    const int SB_MaxPerFrame = 30;
    /// <summary>
    /// Counts each MoveNext and each finished toggle against a 30-step frame budget, and starts new
    /// toggles only while fewer than 10 steps are used. Example: toggles that each yield three
    /// times cost 4 apiece, so three run and the loop stops at 12.
    /// </summary>
    void SubBlock_Main()
    {
        int Completed = 0;
        if (SB_CurrentLockout != null)
        {
            while (SB_CurrentLockout.MoveNext() && Completed < SB_MaxPerFrame)
                Completed++;
            if (Completed == SB_MaxPerFrame)
                return;
            SB_Toggles.Remove(SB_Current);
            SB_CurrentLockout = null;
        }

        if (SB_Toggles.Count > 0)
        {
            SB_Current = SB_Toggles.First;
            while (SB_Current != null && Completed < 10)
            {
                SB_CurrentLockout = SB_Current.Value.DoToggle();
                while (SB_CurrentLockout.MoveNext() && Completed < SB_MaxPerFrame)
                    Completed++;
                if (Completed == SB_MaxPerFrame)
                    return;
                SB_CurrentLockout = null;
                SB_Next = SB_Current.Next;
                SB_Toggles.Remove(SB_Current);
                SB_Current = SB_Next;
                Completed++;
            }
        }
    }
    #endregion

}

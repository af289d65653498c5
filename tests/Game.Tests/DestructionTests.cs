/*
 * Drives the city's destruction inside the running Main scene. Tests place real prefabs on
 * streamed lots or on open ground near the player, damage them with RecieveDamage events sent as
 * the player's messenger, then check health, score, spawned effects, rubble and loose props. Site
 * picks spots inside the player's block; Lot and Holder build CreateOnRange lots, either streamed
 * by the loader or filled directly; Target makes a box with three health. Damage is credited to
 * the player by putting the player first in the event's send stack. Tests restore the score,
 * position and borrowed character they change, and Cleanup removes what the props shed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The city's destruction in scene Main with the prefabs the blocks place: streaming lots, buildings,
// fractured chunks and their listeners, detachables, the surprise box, themes, shards and event routing.
// The player's messenger sends what its collisions and boom blast send.
public class DestructionTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a freshly booted main
    /// menu.
    /// </summary>
    public DestructionTests() => Play.BootToMainMenu();

    static Player P => Player.Local;
    /// <summary>
    /// The player's component seen as a messenger; every event in these tests is sent as coming
    /// from it.
    /// </summary>
    static IMessenger Me => P.Component;
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;
    /// <summary>
    /// Find matches an exact name and also returns inactive objects; Count counts only objects
    /// active in the hierarchy.
    /// </summary>
    static GameObject Find(string name) => Engine.SceneObjects().FirstOrDefault(g => g && g.name == name);
    static int Count(string name) => Engine.SceneObjects().Count(g => g && g.name == name && g.activeInHierarchy);

    // A point on the road the player stands on, d units along it.
    static Vector3 Along(float d)
    {
        var p = P.transform.position;
        // When the player's x is within one unit of ±100 the offset goes along z, otherwise along
        // x; for example x = -100.4 gives |100.4 - 100| = 0.4 < 1, so the point lies d along z.
        return p + (Mathf.Abs(Mathf.Abs(p.x) - 100) < 1 ? new Vector3(0, 0, d) : new Vector3(d, 0, 0));
    }

    // Open ground in the player's block, clear of its lots and 45 units from the roads (and their
    // traffic); the player sees it past no layer-22 wall. Sites 0-3.
    static Vector3 Site(int i)
    {
        // Finds the grid coordinate under the player and the block created there.
        Generator.active.GetCoordAndRatio(P.transform.position, out var coord, out _);
        Generator.active.GetBlock(coord, out var holder);
        var block = holder.CreatedBlock.transform;
        // u points from the block's origin toward the player in the block's local space, and v is
        // u turned a quarter turn in the ground plane.
        var u = block.InverseTransformPoint(P.transform.position).normalized;
        var v = new Vector3(-u.z, 0, u.x);
        // Sites 0 and 1 lie 150 along u, sites 2 and 3 lie 250 along u; even sites go +150 along v
        // and odd ones -150, so Site(3) = 250u - 150v, mapped back to world space.
        return block.TransformPoint(u * (i < 2 ? 150 : 250) + v * (i % 2 == 0 ? 150 : -150));
    }

    // A lot of CreateOnRange, streamed in as the blocks' lots are: the worker sees it, AsyncLoader loads it.
    static CreateOnRange Lot(string prefab, Vector3 at, Vector3 size)
    {
        var lot = new GameObject("TestLot").AddComponent<CreateOnRange>();
        // ResourcePath is not public, so it is set through reflection before the lot is
        // positioned.
        typeof(CreateOnRange).GetField("ResourcePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lot, "GameAssets/Prefabs/" + prefab);
        lot.transform.position = at;
        // Centring the bounds half their height up makes the box stand on the ground at the lot's
        // position.
        lot.LocalCenter = new Vector3(0, size.y / 2, 0);
        lot.LocalSize = size;
        // Waits up to 300 for the streaming to spawn the prefab; the message names the prefab on
        // failure.
        Assert.True(Play.Until(() => lot.Spawned, 300), "the lot did not stream in " + prefab);
        Play.Frames(2);
        return lot;
    }

    // A lot holding its prefab as its loader leaves it (off the camera's view, so it loads nothing itself).
    static CreateOnRange Holder(string prefab, Vector3 at)
    {
        var lot = new GameObject("TestLot").AddComponent<CreateOnRange>();
        lot.transform.position = at;
        lot.modGrid = false;
        // The prefab is assigned to Spawned by hand and parented under the lot, as the loader
        // leaves a lot it has finished.
        lot.Spawned = Make(prefab, at);
        lot.Spawned.transform.parent = lot.transform;
        Play.Frames(2);
        return lot;
    }

    // A small destructible of three hits.
    static BuildingBase Target(Vector3 at)
    {
        var t = new GameObject("Target");
        t.transform.position = at;
        t.AddComponent<BoxCollider>().size = new Vector3(4, 10, 4);
        var b = t.AddComponent<BuildingBase>();
        // Three health lets the tests count single hits, each taking one.
        b.Health = 3;
        return b;
    }

    static GameObject Make(string prefab, Vector3 at, Quaternion rot = default) =>
        Object.Instantiate(Resources.Load<GameObject>("GameAssets/Prefabs/" + prefab), at, rot == default ? Quaternion.identity : rot);
    /// <summary>
    /// The two frames give the new object's own setup time to run before a test uses it.
    /// </summary>
    static GameObject Spawn(string prefab, Vector3 at) { var go = Make(prefab, at); Play.Frames(2); return go; }

    // What the player's messenger sends, with the player first in its history.
    static EasyDictionary FromPlayer(string type) =>
        Messenger.Events.RecieveDamage.Build(1, type).Add("SendStack", new List<Messenger.EventHistory> { new Messenger.EventHistory(Me, null) });
    /// <summary>
    /// Detach arguments of the EventSender type carrying that data, so chunks knocked off with them
    /// count as the player's doing.
    /// </summary>
    static DetachEventArgs Detach() => new DetachEventArgs { _LastSenderData = FromPlayer("MiniRampage"), type = DetachEventArgs.Type.EventSender };
    /// <summary>
    /// Sends one point of damage from the player to messengers within range of a point; the default
    /// range of 1 reaches only what stands there.
    /// </summary>
    static void Hit(Vector3 at, string type, float range = 1) => Messenger.Global.SendMessageInRange(at, range, Me, Messenger.Events.RecieveDamage.Build(1, type));

    // Destroys the objects and what came loose from props: chunks, rubble, coins, signs.
    static void Cleanup(params Object[] objects)
    {
        // For a component its whole GameObject is destroyed, not just the component.
        foreach (var o in objects) if (o) Object.Destroy(o is Component c ? c.gameObject : o);
        var loose = new[] { "Chunk", "Chimney", "TNT", "SignChunk", "Rubble01(", "Coin(", "Gym_Sign(" };
        // Only root objects whose names start with a listed prefix are destroyed; the prefixes
        // ending in "(" match clones of those prefabs.
        foreach (var go in Engine.SceneObjects().Where(g => g && g.transform.parent == null && loose.Any(g.name.StartsWith)).ToList()) Object.Destroy(go);
        Play.Frames(2);
    }

    [Fact] // J24: lots, sub-blocks, Respawn; PrefabHook, MultiModelSwapper and SpawnRubble
    public void LotsStreamTheirPrefabWithTheirSubBlockAndRespawnOnRequest()
    {
        // A lot 40 units along the road, with a 40 by 30 by 40 box, streamed in as the city does.
        var lot = Lot("WorldBuilding/Building01", Along(40), new Vector3(40, 30, 40));
        var first = lot.Spawned;
        try
        {
            Assert.Same(lot.transform, first.transform.parent);
            // A spawned lot marks its pathing node as not walkable.
            Assert.False(Generator.active.getNode(lot.transform.position).walkable);

            var player = (MonoBehaviour)Me;
            // The player's component is turned off while the generator is told the player stands
            // 1800 units away on both axes, and is turned back on in finally even if an assertion
            // fails.
            player.enabled = false;
            Generator.active.UpdatePlayerPosition(P.transform.position + new Vector3(1800, 0, 1800));
            Assert.True(Play.Until(() => !lot.gameObject.activeSelf, 60), "the sub-block did not switch off");
            Generator.active.UpdatePlayerPosition(P.transform.position);
            Assert.True(Play.Until(() => lot.gameObject.activeSelf, 60), "the sub-block did not switch on");
            player.enabled = true;

            // Respawn replaces the spawned prefab with a new one; the old one is destroyed, which
            // Unity's bool check on first reports as false.
            lot.RemoteCall("Respawn", null, null);
            Assert.True(Play.Until(() => lot.Spawned && lot.Spawned != first, 60));
            Assert.False(first);

            // The block's coin hooks each place a coin clone.
            var coins = Object.FindObjectsOfType<PrefabHook>().First(h => h.name == "Coins");   // the block's own hooks
            Assert.All(coins.Hooks, h => Assert.Equal("Coin(Clone)", h.SceneObject.name));
            var empty = Spawn("WorldBuilding/EmptyLot", Site(3));
            // The test expects an empty lot to show either its rubble pile or its trees, not both,
            // and the pile to hold one child only when it is shown.
            bool rubble = empty.transform.Find("RubblePile").gameObject.activeSelf;
            Assert.NotEqual(rubble, empty.transform.Find("Trees").gameObject.activeSelf);
            Assert.Equal(rubble ? 1 : 0, empty.transform.Find("RubblePile").childCount);
            Object.Destroy(empty);
        }
        finally { ((MonoBehaviour)Me).enabled = true; Cleanup(lot); }
    }

    [Fact] // J25: health falls, OnKill runs once, score, static events, effects, recoloured rubble
    public void WalkingIntoABuildingWearsItDownThenDestroysItOnce()
    {
        var lot = Lot("WorldBuilding/Building03", Along(35), new Vector3(30, 40, 30));
        var building = lot.Spawned.GetComponent<BuildingBase>();
        var start = P.transform.position;
        float score = P.props.Score;
        // destroyed counts the static event for this building only; local counts the instance
        // event.
        int destroyed = 0, local = 0;
        BuildingBase.BuildingBaseEvent counted = (b, d) => { if (b == building) destroyed++; };
        BuildingBase.OnDestroy += counted;
        building.OnDestroyLocal += (b, d) => local++;
        // The palette picks are recorded so the rubble left behind can be checked for the same
        // colours.
        var colours = building.GetComponent<ComplexMeshColor>().dictionary.kvList.Select(kv => kv.CurrentlySelected).ToList();
        try
        {
            // Each pass puts the player 20 along the road, into the building 35 along, for one
            // frame; the 300-pass cap ends the loop if the building stops losing health.
            for (int health = building.Health, i = 0; health > 0 && i < 300; i++, health = building.Health)
            {
                Assert.Equal(0, destroyed);
                // The position is set again every frame so the player keeps pushing into the
                // building.
                P.props.position = Along(20);
                Play.Frames(1);
                Assert.InRange(health - building.Health, 0, 1);   // a hit a frame, one health each
            }
            Assert.Equal(0, building.Health);
            P.props.position = Along(20);
            Play.Frames(2);
            // Two more frames of contact at zero health still leave both destroy events at one
            // call each.
            Assert.Equal((1, 1), (destroyed, local));
            Assert.InRange(P.props.Score, score + 40, score + 42); // its 40, and a point or two more if a prop the city streams in stands in reach
            Assert.False(building);
            Assert.NotNull(Find("Rubble_BoomBlast"));
            Assert.NotNull(P.transform.Find("ShardSystem(Clone)"));
            var rubble = lot.transform.Find("Rubble01(Clone)");
            // The rubble takes the building's place as the lot's spawned object and keeps its
            // colours.
            Assert.Same(rubble.gameObject, lot.Spawned);
            Assert.Equal(colours, rubble.GetComponent<ComplexMeshColor>().dictionary.kvList.Select(kv => kv.CurrentlySelected));
        }
        finally
        {
            BuildingBase.OnDestroy -= counted;
            // The position is restored and given a frame before the score, so contact in that
            // frame cannot change the restored score.
            P.props.position = start;
            Play.Frames(1);
            P.props.Score = score;
            Cleanup(lot);
        }
    }

    [Fact] // J26: a boom blast fractures a house; rubble once; chunks stay loose; smoke and fire
    public void ABoomBlastFracturesAHouseWithScoreRubbleOnceAndFire()
    {
        var lot = Holder("WorldBuilding/House01", Site(0));
        var root = lot.Spawned;
        var house = root.GetComponentInChildren<FracturedObject>();
        float score = P.props.Score;
        // Rubble piles already in the scene are counted so only the new one is checked.
        int damaged = 0, rubble = Count("Rubble01(Clone)");
        System.Action<FracturedObject, EasyDictionary> onDamage = (f, d) => { if (f == house) damaged++; };
        FracturedObject.OnDamage += onDamage;
        int level = SaveData.TutorialLevel;
        try
        {
            var chimney = house.transform.Find("Chimney").GetComponent<FractureBB>();
            SaveData.TutorialLevel = 1000;
            // A Fire broadcast from the chimney gives the house root a BuildingFire component and
            // rubble smoke.
            EventBroadcaster.active.BroadcastWithLocal(chimney, "Fire", null, new System.Collections.Hashtable { { "s", 2 } });
            Assert.NotNull(root.GetComponent<BuildingFire>());
            Assert.NotNull(root.transform.Find("RubbleSmoke"));

            // The blast goes off 15 units from the house toward the player.
            var center = Site(0) + (P.transform.position - Site(0)).normalized * 15;   // where a boom blast goes off
            Messenger.Global.SendMessageInCollisionRange(center, 20, Me, Messenger.Events.RecieveDamage.Build(1, center, 20, 10f, "MiniRampage"));
            Play.Frames(2);
            // The house starts with five chunks, so loose chunks are five minus those left; at
            // least two must come off.
            int loose = 5 - house.ListFracturedChunks.Count;
            Assert.True(loose >= 2, "chunks left: " + house.ListFracturedChunks.Count);
            Assert.Equal(1, damaged);
            // Each loose chunk scores 8; three loose chunks add 24.
            Assert.Equal(score + 8 * loose, P.props.Score, 3);
            // A chunk knocked off is unparented and its collider becomes a trigger.
            Assert.True(Engine.SceneObjects().First(g => g.name == "Chunk00" && g.transform.parent == null).GetComponent<BoxCollider>().isTrigger);

            // The list is copied first because detaching removes chunks from it.
            foreach (var c in house.ListFracturedChunks.ToArray()) c.DetachFromObject(Detach(), false);
            Play.Frames(2);
            // Knocking off every chunk leaves one rubble pile for the whole house.
            Assert.Equal(rubble + 1, Count("Rubble01(Clone)"));
            // The fire catches on the rubble within about five and a half seconds.
            Assert.True(Play.Until(() => root.transform.Find("RubbleFire"), Frames(5.5f)), "the fire did not catch");
        }
        finally
        {
            SaveData.TutorialLevel = level;
            FracturedObject.OnDamage -= onDamage;
            P.props.Score = score;
            Cleanup(lot);
        }
    }

    [Fact] // J26: the TNT chunk's blast brings the whole factory down and shakes the camera
    public void ATntBuildingBlowsUpItsFactory()
    {
        var building = Spawn("WorldBuilding/BoomFactory", Site(1));
        var factory = building.GetComponentInChildren<FracturedObject>();
        var tnt = factory.transform.Find("TNT");
        float score = P.props.Score;
        try
        {
            // One hit on the TNT chunk sets the explosion flag, spawns the explosion effect,
            // clears every chunk and adds 60 to the score.
            Hit(tnt.position, "MiniRampage");
            Play.Frames(2);
            Assert.True(factory.TNTExplodeFlag);
            Assert.NotNull(Find("BoomFactory_Explode"));
            Assert.Empty(factory.ListFracturedChunks);
            Assert.Equal(score + 60, P.props.Score, 3);
        }
        finally { P.props.Score = score; Cleanup(building); }
    }

    [Fact] // J26: iFractureListeners fire once their share of chunks is gone, not before
    public void FractureListenersFireAtTheirDestroyedFraction()
    {
        var house = Spawn("WorldBuilding/House01", Site(0));
        var factory = Spawn("WorldBuilding/BoomFactory", Site(1));
        float score = P.props.Score;
        try
        {
            var chunks = house.GetComponentInChildren<FracturedObject>().ListFracturedChunks.ToArray();
            int effects = Count("Rubble_BoomBlast");
            // Select is lazy; ToArray below runs the detaches one by one, recording the effect
            // count after each. Two of five gone (0.4) spawns nothing, the third (0.6) spawns one,
            // and the fourth adds no second one.
            var seen = chunks.Take(4).Select(c => { c.DetachFromObject(Detach(), false); return Count("Rubble_BoomBlast") - effects; });
            Assert.Equal(new[] { 0, 0, 1, 1 }, seen.ToArray());   // FractureFX at half of the 5 chunks gone

            int coins = Count("Coin(Clone)");
            var parts = factory.GetComponentInChildren<FracturedObject>().ListFracturedChunks.ToArray();
            parts.First(c => c.name != "TNT").DetachFromObject(Detach(), false);   // 1 of 3: past SpawnCoin's 0.3
            Assert.Equal(coins + 1, Count("Coin(Clone)"));
            // Detaching a second part spawns no second coin, so the coin listener fires once.
            parts.Last(c => c.name != "TNT").DetachFromObject(Detach(), false);
            Assert.Equal(coins + 1, Count("Coin(Clone)"));
        }
        finally { P.props.Score = score; Cleanup(house, factory); }
    }

    [Fact] // J27: the IDetachable chain and the static OnDrop events
    public void DetachedPropsDropRollAndExplode()
    {
        var drops = new List<string>();
        Donut.DetachableEvent note = (d, e) => drops.Add(d.GetType().Name);
        // One handler listens on all three static drop events and records the dropping type's name
        // in order.
        Donut.OnDrop += note; DroppableSign.OnDrop += note; AnimatedDetachable.OnDrop += note;
        var donutShop = Spawn("WorldBuilding/DonutShop", Site(0));
        var barber = Spawn("WorldBuilding/BarberShop", Site(1));
        var gym = Spawn("WorldBuilding/Gym", Site(2));
        var gate = Spawn("WorldBuilding/BoomGate", Site(3));
        float score = P.props.Score;
        try
        {
            // One chunk from each of three buildings is knocked off, so their props come loose and
            // fall free.
            foreach (var shop in new[] { donutShop, barber, gate })
                shop.GetComponentInChildren<FracturedChunk>().DetachFromObject(Detach(), false);
            var donut = Find("DoNut(Clone)");
            var sign = Find("Barber_Sign(Clone)");
            var cpt = Find("Bomb_BoomGate(Clone)");
            Assert.Null(donut.transform.parent);
            Assert.Null(sign.transform.parent);
            // The loose donut plays its DonutRoll state.
            Assert.Equal(Animator.StringToHash("DonutRoll"), donut.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash);

            gym.GetComponentInChildren<FracturedObject>().transform.Find("SignChunk").GetComponent<FracturedChunk>().DetachFromObject(Detach(), false);
            Play.Frames(2);
            var gymSign = Find("Gym_Sign(Clone)").GetComponent<AnimatedDetachable>();
            Assert.Null(gymSign.transform.parent);
            // The boom gate's bomb raises none of these three events, so only the three listed
            // types appear.
            Assert.Equal(new[] { "Donut", "DroppableSign", "AnimatedDetachable" }, drops);

            float height = cpt.transform.position.y, detached = P.props.Score;
            // The sign is destroyed on hitting the ground and scores 5.
            Assert.True(Play.Until(() => !sign, Frames(2)), "the sign did not hit the ground");
            Assert.Equal(detached + 5, P.props.Score, 3);
            // The bomb rises more than 5 units above where it came loose within one and a half
            // seconds.
            Assert.True(Play.Until(() => cpt.transform.position.y > height + 5, Frames(1.5f)), "Captain Boom did not take off");
            Assert.True(Play.Until(() => !donut, Frames(2)));
            Assert.NotNull(Find("DonutExplode"));
            // The exploding donut releases eight pedestrians named DonutBoy1 to DonutBoy8.
            Assert.Equal(8, Enumerable.Range(1, 8).Count(i => Find("DonutBoy" + i)));

            // A fake "Smashable" animation event lets a player collision destroy the gym sign.
            gymSign.anim.GetComponent<AnimationEventListener>().OnAnimationEvent(new AnimationEvent { stringParameter = "Smashable" });
            Hit(gymSign.transform.position, "Collide_Player", 3);
            Play.Frames(1);
            Assert.False(gymSign);
        }
        finally
        {
            Donut.OnDrop -= note; DroppableSign.OnDrop -= note; AnimatedDetachable.OnDrop -= note;
            P.props.Score = score;
            // The donut and the bomb are no longer under their shops, so they are passed in by
            // name to be destroyed.
            Cleanup(donutShop, barber, gym, gate, Find("DoNut(Clone)"), Find("Bomb_BoomGate(Clone)"));
        }
    }

    [Fact] // J27: "MiniRampage" contact damage from a rolling prop, credited to who knocked it loose
    public void ARollingDumbbellDamagesWhatItRollsInto()
    {
        var at = Site(0);
        var way = (Site(2) - at).normalized;
        // The dumbbell starts 6 units up, facing toward Site(2).
        var bell = Make("Detachable/Gym_Dumbbell", at + Vector3.up * 6, Quaternion.LookRotation(way)).GetComponent<Dumbbell>();
        // One target stands 10 units behind and one 10 units ahead along that direction.
        var targets = new[] { -1, 1 }.Select(s => Target(at + way * s * 10)).ToArray();
        Play.Frames(2);
        try
        {
            ((IDetachable)bell).OnDetach(Detach());
            Assert.True(Play.Until(() => targets.Any(t => t.Health < 3), Frames(6)), "the dumbbell hit nothing");
            // Exactly one target takes exactly one hit.
            Assert.Single(targets, t => t.Health == 2);
        }
        finally { Cleanup(bell, targets[0], targets[1]); }
    }

    [Fact] // J27: a sign deals contact damage only once it has come loose, even before its first frame
    public void ASignStillAttachedDealsNoContactDamage()
    {
        var target = Target(Site(0));
        var sign = Make("Detachable/Barber_Sign", Site(0)).GetComponent<DroppableSign>();
        try
        {
            // The trigger is called before the sign has run a frame and again after two frames;
            // neither call damages the target.
            sign.OnTriggerEnter(target.GetComponent<Collider>());
            Play.Frames(2);
            sign.OnTriggerEnter(target.GetComponent<Collider>());
            Assert.Equal(3, target.Health);
        }
        finally { Cleanup(sign, target); }
    }

    [Fact] // J27: a donut lets its pedestrians out where it stands, so no block keeps its donut shop in a boss arena
    public void NoBlockKeepsItsDonutShopWhereAIMayNotSpawn()
    {
        for (int i = 1; i <= 7; i++)
        {
            // Each of the seven block prefabs is placed 600 apart, far from the city.
            var block = Make("Burroughs/Burrough_0" + i, new Vector3(600 * i, 0, 9000));
            try
            {
                // Waits until the block's no-AI areas have registered, so the spawn check below
                // sees them.
                Play.Until(() => NoAIArea.AllBounds.Any(b => b && b.transform.IsChildOf(block.transform)), 30);
                Assert.True(AISpawner.IsValidSpawnPosition(block.transform.Find("Props/DonutShop_A").position), block.name);
            }
            finally { Cleanup(block); }
        }
    }

    [Fact] // J30: the weighted pool picks by odds: a blast, AIs, or AIs that carry coins
    public void SurpriseBoxesGiveTheirWeightedItem()
    {
        var boxes = new List<SurpriseBox>();
        try
        {
            for (int pick = 0; pick < 3; pick++)
            {
                var box = Make("WorldBuilding/SurpriseBox", Site(pick)).GetComponent<SurpriseBox>();
                // Each box gets odds of 1 for one item and 0 for the others, so box 0 gives a
                // blast, box 1 plain pedestrians and box 2 pedestrians with coins.
                for (int i = 0; i < 3; i++) box.spawnPool[i].spawnOdds = i == pick ? 1 : 0;
                boxes.Add(box);
            }
            Play.Frames(2);
            // The first box's white palette entry resolves to a default-theme item.
            Assert.Equal("Default_Midtown_Pallet_Black_V1", boxes[0].GetComponent<ComplexMeshColor>().dictionary[Color.white].CurrentlySelected.FullName);
            int blasts = Count("Bomber_Explosion");
            // The hit lands on each box's "Box" child.
            foreach (var box in boxes) Hit(box.transform.Find("Box").position, "Collide_Player");
            Play.Frames(2);
            Assert.Equal(blasts + 1, Count("Bomber_Explosion"));
            // hasCoin is private, so it is read through reflection.
            var coin = typeof(Pedestrian).GetField("hasCoin", BindingFlags.NonPublic | BindingFlags.Instance);
            // Surprise pedestrians within 15 units count as coming from that box.
            List<Pedestrian> Near(SurpriseBox box) => Object.FindObjectsOfType<Pedestrian>().Where(b => b.name == "Surprise boy" && Vector3.Distance(b.transform.position, box.transform.position) < 15).ToList();
            Assert.InRange(Near(boxes[1]).Count, 3, 4);
            Assert.InRange(Near(boxes[2]).Count, 1, 2);
            Assert.All(Near(boxes[2]), b => Assert.True((bool)coin.GetValue(b)));
            Assert.Empty(Near(boxes[0]));
        }
        finally { Cleanup(boxes.ToArray()); }
    }

    [Fact] // J31: ThemeManager follows the character; props pick "<Theme>_<key>" items and recoloured meshes
    public void ACharacterChangeRethemesProps()
    {
        int borrowed = CharacterManager.borrowed;
        var shop = Spawn("WorldBuilding/DonutShop", Site(0));
        var bell = Spawn("Detachable/Gym_Dumbbell", Site(1));
        var colours = shop.GetComponent<ComplexMeshColor>();
        var chunk = shop.GetComponentInChildren<CMC_Child>().GetComponent<MeshFilter>();
        try
        {
            // With the default theme, each palette entry's item is named "Default_" plus the
            // entry's value.
            Assert.All(colours.dictionary.kvList, kv => Assert.StartsWith("Default_" + kv.Value, kv.CurrentlySelected.FullName));
            var mesh = chunk.sharedMesh;
            // Recoloured meshes carry a "(colored)" suffix.
            Assert.Equal("Chunk00 (colored)", mesh.name);
            Assert.Equal("Donut (colored)", shop.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.name);
            Assert.Equal("Dumbbell (colored)", bell.GetComponentInChildren<MeshFilter>().sharedMesh.name);

            // Borrowing character 004 is enough to switch the theme to Enemy; Current is not
            // changed.
            CharacterManager.borrowed = CharacterManager.FindCharacter("004").myIndex;
            Assert.Equal("Enemy", ThemeManager.Theme);
            Assert.All(colours.dictionary.kvList, kv => Assert.StartsWith("Enemy_" + kv.Value, kv.CurrentlySelected.FullName));
            // The rethemed chunk gets a new mesh instance.
            Assert.NotSame(mesh, chunk.sharedMesh);
        }
        finally { CharacterManager.borrowed = borrowed; Cleanup(shop, bell); }
        // Checked after the finally has restored the borrowed index, which brings the default
        // theme back.
        Assert.Equal("Default", ThemeManager.Theme);
    }

    [Fact] // J32, with the theme fallback: a shard colour the props lack comes from "<Theme>_" + its default palette name
    public void SmashShardsAreEmittedIntoTheShardSystem()
    {
        int borrowed = CharacterManager.borrowed;
        var house = Spawn("WorldBuilding/House01", Site(0));
        var colours = house.GetComponent<ComplexMeshColor>().dictionary;
        try
        {
            // The first call returns the shard systems, two for this house.
            var systems = P.shardHandle.CreateShards("Debris", colours, Site(0));
            Assert.Equal(2, systems.Count);
            var particles = systems[0].GetComponent<ParticleSystem>();
            int before = particles.particleCount;
            P.shardHandle.CreateShards("Debris", colours, Site(0));
            // Each call emits seven particles into the first system.
            Assert.Equal(before + 7, particles.particleCount);
            // The first element of each mesh lookup key is the source the shard's colour came
            // from.
            var sources = ParticleMesh.MeshInstanceRef.Lookup.Values.Select(r => r.Key[0]).ToList();
            Assert.Contains(colours, sources);
            Assert.Contains(sources, s => s is Rampage_PalletItem i && i.FullName == "Default_Midtown_Pallet_Brown_V2");

            CharacterManager.borrowed = CharacterManager.FindCharacter("004").myIndex;
            P.shardHandle.CreateShards("Debris", colours, Site(0));
            // Under the Enemy theme the same pallet is looked up with the Enemy_ prefix.
            Assert.Contains(ParticleMesh.MeshInstanceRef.Lookup.Values, r => r.Key[0] is Rampage_PalletItem i && i.FullName == "Enemy_Midtown_Pallet_Brown_V2");
        }
        finally { CharacterManager.borrowed = borrowed; Cleanup(house); }
    }

    [Fact] // J33: sends reach messengers in range or in collision range, unless a layer-22 wall stands between
    public void EventsReachMessengersInRangeUnlessALayer22WallStandsBetween()
    {
        var across = (Site(2) - Site(0)).normalized;
        // Sender and target stand 60 apart on either side of Site(0).
        var sender = Target(Site(0) - across * 30);
        var target = Target(Site(0) + across * 30);
        Play.Frames(2);
        GameObject wall = null;
        try
        {
            // A range send of 5 around the target lands: health 3 becomes 2.
            Messenger.Global.SendMessageInRange(target.transform.position, 5, sender, Messenger.Events.RecieveDamage.Build(1, "Collide_Player"));
            Assert.Equal(2, target.Health);
            // A collision-range send centred 5 units above the target lands too: 2 becomes 1.
            Messenger.Global.SendMessageInCollisionRange(target.transform.position + Vector3.up * 5, 5, sender, Messenger.Events.RecieveDamage.Build(1, "Collide_Player"));
            Assert.Equal(1, target.Health);

            // The building placed between sender and target is on layer 22, so the same send no
            // longer lands.
            wall = Spawn("WorldBuilding/Building02", Site(0));
            Assert.Equal(22, wall.layer);
            Messenger.Global.SendMessageInRange(target.transform.position, 5, sender, Messenger.Events.RecieveDamage.Build(1, "Collide_Player"));
            Assert.Equal(1, target.Health);

            // The Effects broadcast reaches the target and destroys it within a frame.
            EventBroadcaster.active.BroadcastWithLocal(target, "Effects", sender);
            Play.Frames(1);
            Assert.False(target);
        }
        finally { Cleanup(sender, target, wall); }
    }
}

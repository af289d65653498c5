/*
 * Tests that drive AI in the game frame by frame through the Play helpers and assert on positions,
 * states, spawned scene objects and log lines. Each AI a test creates goes through Spawn into the
 * shared spawned list, and Clear pools everything in it, either at the end of a test or in
 * AtCorner's finally block. AtCorner saves the player's position, flags and counters, moves the
 * player to Corner, runs the test body and then puts the saved values back. Damage is checked by
 * counting matching log lines written after a log index taken before the action. Tests that change
 * shared statics such as spawners, event odds, TutorialLevel, score or coins restore them before
 * they end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using AIType = AIManager.AIType;
using Object = UnityEngine.Object;

// AI in scene Main (J35-J46) and the rules they rest on. AI that need the player meet it off the roads
// between a building lot and the edge of its block (Corner), where it stands alive for the test;
// what a test spawns is pooled after it.
public class AITests
{
    /// <summary>
    /// xUnit builds a new instance for each Fact, so every test starts after its own
    /// Play.BootToMainMenu call.
    /// </summary>
    public AITests() => Play.BootToMainMenu();

    /// <summary>
    /// Pool moves an AI to Far before forcing it into the pool.
    /// </summary>
    static readonly Vector3 Corner = new Vector3(270, 0, 200), Far = new Vector3(5000, 0, 5000);
    /// <summary>
    /// The list is static and shared by every test. Clear empties it, and the world-event test also
    /// adds vehicles it never spawned so that they are pooled with the rest.
    /// </summary>
    static readonly List<AIBase> spawned = new List<AIBase>();
    static Player P => Player.Local;
    /// <summary>
    /// The count truncates seconds divided by the frame time and adds two frames of slack. For
    /// example, with a FrameTime of 0.02, Frames(1) = 50 + 2 = 52.
    /// </summary>
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;
    /// <summary>
    /// The offset is on the ground plane from Corner. For example, C(20, 0) is (290, 0, 200).
    /// </summary>
    static Vector3 C(float x, float z) => Corner + new Vector3(x, 0, z);
    /// <summary>
    /// AstarCheck and AvoidRoads are switched off, and the first test asserts that the AI then
    /// stands exactly at pos.
    /// </summary>
    static EasyDictionary At(Vector3 pos) => new EasyDictionary().Add("Pos", pos).Add("AstarCheck", false).Add("AvoidRoads", false);
    /// <summary>
    /// This starts an options dictionary. Callers chain further Add calls onto it, as in the
    /// leaper's JumpDir, JumpMag and JumpScale.
    /// </summary>
    static EasyDictionary With(string key, object value) => new EasyDictionary().Add(key, value);

    /// <summary>
    /// The caller's options are merged into the At data by GrabData. A refused spawn fails the test
    /// here rather than later. The AI is recorded for Clear before the cast, so it is still pooled
    /// if the cast to T throws.
    /// </summary>
    static T Spawn<T>(AIType type, Vector3 pos, EasyDictionary options = null) where T : AIBase
    {
        var data = At(pos);
        if (options != null) data.GrabData(options);
        var ai = AIManager.SpawnAIOfType(type, data);
        Assert.NotNull(ai);
        spawned.Add(ai);
        return (T)ai;
    }

    // Off screen a forced pool is immediate; a dead AI waits until AIManager finds it ready (player alive).
    static void Pool(AIBase ai)
    {
        // This skips AIs that are destroyed or already inactive, for example a kamikaze that
        // deactivated itself after blowing up.
        if (!ai || !ai.gameObject.activeSelf) return;
        ai.transform.position = Far;
        ai.ForcePool();
    }

    /// <summary>
    /// Clear pools every recorded AI and empties the list, so the next test starts with none
    /// recorded.
    /// </summary>
    static void Clear() { spawned.ForEach(Pool); spawned.Clear(); }
    static Pedestrian Ped(Vector3 pos, EasyDictionary options = null) => Spawn<Pedestrian>(AIType.Pedestrian, pos, options);
    /// <summary>
    /// The limit is counted in frames, not seconds. A few callers pass a raw number such as 5
    /// instead of using Frames.
    /// </summary>
    static bool Until(Func<bool> done, int frames) => Play.Until(done, frames);
    static Vector3 Pos(Component c) => c.transform.position;
    static Vector3 Pos(GameObject g) => g.transform.position;
    static float Dist(Vector3 a, Vector3 b) => Vector3.Distance(a, b);

    // Runs body with the player alive at the corner (facing +z), then puts player, camera and AI back.
    static void AtCorner(Action body)
    {
        // The position, dead flag, rampage count, invulnerability and Newton values are saved here
        // and restored in the finally block.
        var was = P.transform.position;
        bool dead = P.props.isDead;
        int rampages = SaveData.RampagesUsed;
        float invulnerable = P.props.InVulnerable, newtons = P.CurrentNewtons, influence = P.NewtonInfluence; // smashes slow the monster
        P.props.InVulnerable = 0; // damage is logged only then
        // After respawning, isDead is cleared explicitly, and the test body can still set it
        // again.
        P.props.Respawn(Corner);
        // The player faces +z, so points C(0, z) with positive z lie in front of it and negative z
        // lie behind it.
        P.transform.forward = Vector3.forward;
        P.props.isDead = false;
        // This snaps the camera onto the moved player, and three frames settle the scene before
        // the body runs.
        CameraRampage.Instance.ForceSnap();
        Play.Frames(3);
        // The finally block restores the player even when an assertion in the body throws.
        try { body(); }
        finally
        {
            // Clear runs while the player is still alive at the corner, and the ten frames give
            // pooled and dead AI time to finish before the player is moved back.
            Clear();
            Play.Frames(10);
            // This ends a rampage that Rampage started, so that later tests meet a calm player.
            if (P.props.IsRampaging) P.CurrentAbility.OnServerEnded(true);
            P.props.IsShielding = false; // a shielded player takes hits, logs them and survives
            // Rampage spends a use, so the saved count is put back.
            SaveData.RampagesUsed = rampages;
            P.props.InVulnerable = invulnerable;
            P.CurrentNewtons = newtons;
            P.NewtonInfluence = influence;
            P.props.Respawn(was);
            P.props.isDead = dead;
            CameraRampage.Instance.ForceSnap();
            Play.Frames(3);
        }
    }

    /// <summary>
    /// This grants the InstantRampage ability by sending a RecieveAbility event to the player's own
    /// messenger.
    /// </summary>
    static void Rampage() => P.Component.messenger.RecieveEvent(P.Component, "RecieveAbility", Messenger.Events.RecieveAbility.Build("InstantRampage"));
    /// <summary>
    /// Hit delivers one point of damage of the given type, with the player as the sender.
    /// </summary>
    static void Hit(AIBase ai, string type) => ai.messenger.RecieveEvent(P.Component, "RecieveDamage", Messenger.Events.RecieveDamage.Build(1, type));
    /// <summary>
    /// Only log lines after index from are counted, so callers read Play.Logs.Count before acting.
    /// A line counts when it carries the marker and the damage type in quotes.
    /// </summary>
    static int Damaged(string type, int from) => Play.Logs.Skip(from).Count(l => l.Contains("---------TD-------") && l.Contains("\"" + type + "\""));
    /// <summary>
    /// Returns the closest active object with exactly that name, or null when there is none.
    /// Callers poll it inside Until.
    /// </summary>
    static GameObject Nearest(string name, Vector3 to) =>
        Engine.SceneObjects().Where(g => g.name == name && g.activeInHierarchy).OrderBy(g => Dist(g.transform.position, to)).FirstOrDefault();
    /// <summary>
    /// While go exists, last follows its position. Once go is destroyed Track returns true, so last
    /// keeps the final spot, which is where a shell landed.
    /// </summary>
    static bool Track(GameObject go, ref Vector3 last) { if (go) last = Pos(go); return !go; }

    /// <summary>
    /// This builds a square no-AI zone, size wide and 20 high, centred on at. One frame passes
    /// before the zone is used.
    /// </summary>
    static NoAIArea Area(Vector3 at, float size)
    {
        var go = new GameObject("NoAI");
        go.AddComponent<BoxCollider>().size = new Vector3(size, 20, size);
        go.transform.position = at;
        var area = go.AddComponent<NoAIArea>();
        Play.Frames(1);
        return area;
    }

    static BossArea Arena(Action<BossArea> before)
    {
        // The callback runs right after Instantiate and before any frame passes, so settings such
        // as chosenIndex or the group odds are in place before the arena's first frames.
        var area = ((GameObject)Object.Instantiate(Resources.Load("GameAssets/Prefabs/AI/Bosses/BossArea"), Corner, Quaternion.identity)).GetComponent<BossArea>();
        before(area);
        Play.Frames(2);
        return area;
    }

    [Fact] // J35
    public void SpawnAIOfTypePlacesItsAIWithTheGivenOptions()
    {
        // This is the model index of character "002". The test expects the spawned model to be
        // named 002_Timmy(Clone).
        var timmy = CharacterManager.FindCharacter("002").myIndex;
        var ped = Ped(C(20, 0), With("Variation", timmy));
        var coin = Ped(C(-20, 0), With("HasCoin", true));
        Assert.Equal(C(20, 0), Pos(ped));
        Assert.Contains(ped, AIManager.RegisteredAI[AIType.Pedestrian]);
        Assert.Equal("002_Timmy(Clone)", ped.gameModel.name);
        Assert.Equal(timmy, ped.loadModelIndex);
        // HasCoin gives the pedestrian the Coin character's model, even though no Variation is
        // passed.
        Assert.Equal(CharacterManager.Quick.Coin.myIndex, coin.loadModelIndex);
        // This test runs outside AtCorner, so it pools its own pedestrians.
        Clear();
    }

    [Fact] // J37
    public void AIWalksItsSeekerPathAroundBlockedGroundLeapsInAndIsThrownWhenKilled()
    {
        Vector3 from = C(-20, -60), to = C(-20, 60);
        // The wall spans x from -35 to -5 and z from -5 to 5 around Corner, which blocks the
        // straight line at x = -20 from z = -60 to z = 60.
        var wall = new Bounds(C(-20, 0), new Vector3(30, 10, 10));
        // The core shrinks the wall to x from -30 to -10 and z from -2.5 to 2.5. A path that only
        // grazes the wall's edge nodes does not count as crossing.
        var core = new Bounds(wall.center, wall.size - new Vector3(10, 0, 5)); // a node's width inside
        AtCorner(() =>
        {
            P.props.isDead = true; // unseen and unheard
            // MarkBounds marks the nodes in the wall as unwalkable. The finally block marks them
            // walkable again even if the walk fails.
            Generator.active.MarkBounds(wall, false, false);
            var ped = Ped(from);
            try
            {
                Play.Frames(2);
                ped.SetTarget(to);
                bool crossed = false;
                // crossed is ORed every frame, so one sample inside the core is enough to fail the
                // test. The walk is done once the AI is Idle within 3 units of the goal.
                Assert.True(Until(() => { crossed |= core.Contains(Pos(ped) + Vector3.up); return ped.myState == AIState.Idle && Dist(Pos(ped), to) < 3; }, Frames(20)));
                Assert.False(crossed, "walked through unwalkable nodes");
            }
            finally { Generator.active.MarkBounds(wall, true, false); P.props.isDead = false; }

            // The leaper is spawned 5 units up with a leftward jump. It starts in the air at under
            // 0.2 scale, then must land at scale 1, more than 10 units left of Corner, and exactly
            // on the ground height.
            var leaper = Ped(C(0, -60) + Vector3.up * 5, With("JumpDir", Vector3.left).Add("JumpMag", 20f).Add("JumpScale", 1f));
            Assert.True(!leaper.isGrounded && leaper.transform.localScale.x < 0.2f);
            Assert.True(Until(() => leaper.isGrounded, Frames(5)));
            Assert.Equal(1f, leaper.transform.localScale.x);
            Assert.True(Pos(leaper).x < Corner.x - 10);
            Assert.Equal(Generator.active.getHeight(Pos(leaper)), Pos(leaper).y, 3);

            // The first pedestrian is still alive here. One Collide_Player hit must leave it dead
            // as a thrown body: non-kinematic, with gravity, not yet ready to pool, and moving up
            // and away from the player.
            Hit(ped, "Collide_Player");
            var body = ped.GetComponent<Rigidbody>();
            Assert.True(ped.isDead && !body.isKinematic && body.useGravity && !ped.readyToPool);
            Assert.True(body.velocity.y > 0 && Vector3.Dot(body.velocity, Pos(ped) - P.transform.position) > 0);
        });
    }

    [Fact] // J38, J37 (desynchronised crowd)
    public void PedestriansFleeTheNearPlayerDieToAHitAndPayTheirCoinToTheKiller()
    {
        int coins = P.props.Coins;
        AtCorner(() =>
        {
            // Select is lazy. The ToList on the next line is what spawns the three pedestrians, 10
            // units apart.
            var crowd = Enumerable.Range(0, 3).Select(i => Ped(C(-40 + 10 * i, -60), With("Variation", CharacterManager.FindCharacter("002").myIndex)));
            var states = crowd.Select(p => p.anim.GetCurrentAnimatorStateInfo(0)).ToList();
            Assert.All(states, s => Assert.Equal(Animator.StringToHash("Idle"), s.shortNameHash));
            // Identical normalized times would mean that all three Idle animations started in
            // step.
            Assert.True(states.Select(s => s.normalizedTime).Distinct().Count() > 1, "crowd animations start in step");

            // This pedestrian spawns 15 units in front of the player, which is within sight, and
            // carries a coin.
            var ped = Ped(C(0, 15), With("HasCoin", true));
            Assert.True(Until(() => ped.myState == AIState.Panic && ped.anim.GetBool(Pedestrian.FleeHash), Frames(1)));
            Assert.True(Until(() => Dist(Pos(ped), Corner) > 30, Frames(3)), "did not run away");
            Hit(ped, "Collide_Player");
            // The pedestrian is asserted dead only after the second hit. The player's coin count
            // must then rise by exactly one.
            Hit(ped, "Collide_Player");
            Assert.True(ped.isDead);
            Assert.Equal(coins + 1, P.props.Coins);
        });
        // The coins are restored outside AtCorner, because AtCorner does not save them.
        P.props.Coins = coins;
    }

    [Fact] // J39
    public void SoldiersChaseAndKamikazesTouchChargeAndBlowUp()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            // This is the baseline for Damaged. Only damage logged after this point counts.
            int logs = Play.Logs.Count;
            var soldier = Spawn<Soldier>(AIType.Soldier, C(0, 50));
            Assert.True(Until(() => soldier.myState == AIState.Alert, Frames(1)));
            Assert.True(Until(() => Dist(Pos(soldier), Corner) < 15, Frames(4)), "soldier did not close in");

            // This kamikaze spawns 5 units behind the player, which is already touching range, so
            // it has to hurt without being seen first. The wait here is 10 raw frames, not
            // seconds.
            var behind = Spawn<Soldier>(AIType.Kamikaze, C(0, -5));
            Assert.NotNull(behind.alertIcon);
            Assert.True(Until(() => Damaged("Collide_AI", logs) > 0, 10), "hurt box contact from behind did not hurt");
            // It is pooled before the next kamikaze arrives, so the blast checked below comes from
            // that one.
            Pool(behind);

            var kamikaze = Spawn<Soldier>(AIType.Kamikaze, C(0, 40));
            // A kamikaze that has blown up deactivates itself. Its death effect must appear within
            // 1 unit of where it stood.
            Assert.True(Until(() => !kamikaze.gameObject.activeSelf, Frames(6)), "kamikaze did not blow up");
            Assert.True(Dist(Nearest("Kamikaze_Death", Pos(kamikaze)).transform.position, Pos(kamikaze)) < 1);
            Assert.True(Damaged("Hazard_Explosion", logs) > 0);
            Assert.True(soldier.isDead, "the blast spares the soldier");
        });
    }

    [Fact] // rule of J39: kamikazes blown up by one range hit, their blasts sent within it, leave its later receivers reached
    public void KamikazesBlownUpByOneHitLeaveItsLaterReceiversReached()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            // The kamikazes stand at x = -40 and x = 40, each 40 units from the target. That puts
            // both inside the range of 45 used below.
            var kamikazes = new[] { Spawn<Soldier>(AIType.Kamikaze, C(-40, 40)), Spawn<Soldier>(AIType.Kamikaze, C(40, 40)) };
            var target = new GameObject("Target");
            target.transform.position = C(0, 40);
            target.AddComponent<BoxCollider>().size = new Vector3(4, 10, 4);
            var building = target.AddComponent<BuildingBase>();
            building.Health = 3;
            Play.Frames(2);
            try
            {
                // A single range message hits both kamikazes and the building, and the kamikazes
                // explode while it is being sent.
                Messenger.Global.SendMessageInRange(C(0, 40), 45, P.Component, Messenger.Events.RecieveDamage.Build(1, "Collide_Player"));
                Assert.True(kamikazes.All(k => !k.gameObject.activeSelf), "a kamikaze did not blow up");
                // Health falling from 3 to exactly 2 shows that the building was still reached,
                // once, after the kamikazes blew up.
                Assert.Equal(2, building.Health);
            }
            finally { Object.Destroy(target); }
        });
    }

    [Fact] // rule: flee or chase, by rampage
    public void SoldiersAndJumpersFleeARampagingPlayer()
    {
        AtCorner(() =>
        {
            var soldier = Spawn<Soldier>(AIType.Soldier, C(0, 55));
            // While the player is calm, the soldier must switch to Alert within half a second.
            Assert.True(Until(() => soldier.myState == AIState.Alert, Frames(0.5f)), "a calm player is chased");
            Rampage(); // its blast reaches 40
            Assert.True(P.props.IsRampaging);
            // The jumper is about 36.4 units from Corner (the square root of 10² + 35²), which is
            // inside the rampage blast, so both AIs must panic.
            var jumper = Spawn<Jumper>(AIType.Jumper, C(-10, -35));
            Assert.True(Until(() => soldier.myState == AIState.Panic && jumper.myState == AIState.Panic, Frames(1)));
            Assert.True(Until(() => Dist(Pos(soldier), Corner) > 80 && Dist(Pos(jumper), Corner) > 60, Frames(3)));
        });
    }

    [Fact] // rule: the vision cone and Linecast blocking; hearing
    public void AISeesThePlayerInsideItsConeOverAClearLineAndHearsItNear()
    {
        AtCorner(() =>
        {
            var ped = Ped(C(0, 30)); // sees 40 within a 120 degree cone, hears 25
            ped.IsVisible = false; // holds still
            // Sees places the pedestrian dist units in front of the player and turns it from
            // facing the player by yaw degrees. One frame passes before the vision check runs.
            bool Sees(float yaw, float dist = 30)
            {
                ped.transform.position = C(0, dist);
                ped.transform.forward = Quaternion.Euler(0, yaw, 0) * Vector3.back;
                Play.Frames(1);
                return ped.senses.RunVisionCheck();
            }
            // Turns of 55 degrees either way stay inside the 60-degree half-angle of the cone.
            Assert.True(Sees(0) && Sees(55) && Sees(-55));
            // A turn of 65 degrees is outside the cone, 180 degrees faces away, and a distance of
            // 45 is beyond the sight range of 40.
            Assert.False(Sees(65) || Sees(180) || Sees(0, 45));
            var wall = new GameObject("Wall");
            wall.AddComponent<BoxCollider>().size = new Vector3(20, 20, 2);
            // The wall stands halfway between the pedestrian at 30 and the player.
            wall.transform.position = C(0, 15);
            Assert.False(Sees(0), "seen through a wall");
            wall.layer = 5; // not on the sight layers
            Assert.True(Sees(0));
            Object.DestroyImmediate(wall);
            // At 20 units and facing away, the player is not seen but is within the hearing range
            // of 25. At 30 units it is neither seen nor heard.
            Assert.False(Sees(180, 20));
            Assert.True(ped.senses.RunHearingCheck(), "near behind it is heard");
            Assert.False(Sees(180) || ped.senses.RunHearingCheck());
            P.props.isDead = true;
            // A dead player is neither seen nor heard, even at close range.
            Assert.False(Sees(0, 20) || ped.senses.RunHearingCheck());
        });
    }

    [Fact] // J36
    public void SpawnersSwitchByTypeOrAllAndAreasAreRefusedClearedOrFeared()
    {
        var peds = AIManager.FindSpawnerOfType(AIType.Pedestrian);
        var cars = AIManager.FindSpawnerOfType(AIType.Vehicle);
        AIManager.DisableSpawnerOfType(AIType.Pedestrian);
        AIManager.DisableAll(true);
        // After the pedestrian spawner is switched off by type and DisableAll(true) is called, the
        // asserted state has cars and nuke bombers still enabled.
        Assert.True(!peds.Enabled && cars.Enabled && AIManager.FindSpawnerOfType(AIType.NukeBomber).Enabled);
        AIManager.EnableAll(true);
        // EnableAll does not undo the by-type switch, so EnableSpawnerOfType is needed to turn the
        // pedestrian spawner back on.
        Assert.False(peds.Enabled, "still off by type");
        AIManager.EnableSpawnerOfType(AIType.Pedestrian);
        Assert.True(peds.Enabled);

        // This pedestrian stands 150 units behind the player, outside the camera view. Clearing
        // the A* bounds around it must therefore pool it rather than leave it standing.
        var off = Ped(P.transform.position + new Vector3(0, 0, -150)); // behind the camera
        Assert.False(AIManager.IsVisible(off.gameObject));
        AIManager.ClearAstarBounds(new Bounds(Pos(off), new Vector3(20, 20, 20)));
        Assert.Contains(off, AIManager.PooledAI[AIType.Pedestrian]);

        // The zone is 30 wide, so it covers x and z within ±15 of Corner. C(5, 5) is inside it, so
        // that spawn is refused.
        var zone = Area(Corner, 30);
        try
        {
            Assert.Null(AIManager.SpawnAIOfType(AIType.Pedestrian, At(C(5, 5))));
            AtCorner(() =>
            {
                Assert.True(NoAIArea.ActiveAreas == 1 && !peds.Enabled && cars.Enabled);
                // CheckZone false lets these spawns through. They stand 80 units apart, so
                // clearing radius 10 around near leaves far alive.
                var near = Ped(C(-10, -40), With("CheckZone", false));
                var far = Ped(C(-10, 40), With("CheckZone", false));
                AIManager.ClearArea(Pos(near), 10, P.Component, AIType.Pedestrian);
                Assert.True(near.isDead && !far.isDead);

                // The fear area covers x from -35 to -5 and z from -65 to -35. The pedestrian at
                // C(-15, -45) spawns inside it and must panic, then get more than 30 units from
                // its centre.
                var fear = Area(C(-20, -50), 30);
                var scared = Ped(C(-15, -45), With("CheckZone", false));
                Assert.True(Until(() => scared.myState == AIState.Panic, 5), "no Fear on entering the area");
                Assert.True(Until(() => Dist(Pos(scared), Pos(fear)) > 30, Frames(4)));
                Object.Destroy(fear.gameObject);
                // C(0, -60) is outside both areas, so the count drops to zero and pedestrian
                // spawning resumes.
                P.props.Respawn(C(0, -60));
                Play.Frames(2);
                Assert.True(NoAIArea.ActiveAreas == 0 && peds.Enabled);

                P.props.Respawn(Corner);
                Play.Frames(2);
                Assert.Equal(1, NoAIArea.ActiveAreas);
                Object.Destroy(zone.gameObject); // taken away with the player inside
                Play.Frames(1);
                Assert.True(NoAIArea.ActiveAreas == 0 && peds.Enabled);
            });
        }
        finally { if (zone) Object.Destroy(zone.gameObject); Play.Frames(1); }
    }

    [Fact] // J40
    public void TanksLobShellsThatExplodeWhereTheyLand()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            var tank = Spawn<Tank>(AIType.Tank, C(-10, 45));
            GameObject shell = null;
            // The first shell near the corner is taken as the tank's shot and must name the tank
            // as its source.
            Assert.True(Until(() => (shell = Nearest("TankBomb(Clone)", Corner)) != null, Frames(4)), "no shell fired");
            Assert.Same(tank, shell.GetComponent<Bullet>().source);
            var landed = Pos(shell);
            // Track leaves landed at the shell's last position before it was destroyed, which is
            // where it landed, and the TNT must appear there.
            Assert.True(Until(() => Track(shell, ref landed), Frames(5)));
            Assert.True(Dist(Nearest("TankTNT", landed).transform.position, landed) < 0.01f, "no explosion where it landed");
        });
    }

    [Fact] // rule: a shell's arc lands on its target point
    public void AShellsArcLandsOnItsTargetPoint()
    {
        var tank = Spawn<Tank>(AIType.Tank, C(-10, 60));
        Vector3 start = C(-20, 40) + Vector3.up * 6, v = new Vector3(0, 12, -15);
        var shell = ((GameObject)Object.Instantiate(Resources.Load("GameAssets/Prefabs/Hazards/TankBomb"), start, Quaternion.identity)).GetComponent<Bullet>();
        float g = shell.gravityAccel, ground = Generator.active.getHeight(start);
        // This is the positive root for the fall time from height start.y − ground with upward
        // speed v.y. For example, if gravityAccel were 10 and the ground were at 0, t = (12 +
        // √(144 + 120)) / 10 ≈ 2.82 s, giving a target z of 240 − 15 × 2.82 ≈ 197.7.
        float t = (v.y + Mathf.Sqrt(v.y * v.y + 2 * g * (start.y - ground))) / g;
        var target = new Vector3(start.x + v.x * t, ground, start.z + v.z * t);
        // The speed is passed as direction plus magnitude. The tank is only the source, so it
        // needs no line of sight.
        shell.Fire(v.normalized, v.magnitude, tank);
        // The wait allows one second beyond the predicted flight time, and the explosion must lie
        // within 1.5 units of the predicted point.
        Assert.True(Until(() => !shell, Frames(t + 1)));
        Assert.True(Dist(Nearest("TankTNT", target).transform.position, target) < 1.5f);
        // This test runs outside AtCorner, so it pools the tank itself.
        Clear();
    }

    [Fact] // J41
    public void JumpersLeapAtThePlayerAndBlowUpWithFireworks()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            int logs = Play.Logs.Count;
            var jumper = Spawn<Jumper>(AIType.Jumper, C(-10, 35));
            Assert.NotNull(jumper.alertIcon);
            // The Leap animation state must start within 3 seconds, before the jumper leaves the
            // ground.
            Assert.True(Until(() => jumper.anim.GetCurrentAnimatorStateInfo(0).shortNameHash == Animator.StringToHash("Leap"), Frames(3)), "no wind-up");
            Assert.True(Until(() => Pos(jumper).y > 5, Frames(2)), "did not leap");
            var landed = Pos(jumper);
            // landed follows the jumper until it dies, so the fireworks are looked for around its
            // last living position.
            Assert.True(Until(() => { if (!jumper.isDead) landed = Pos(jumper); return jumper.isDead; }, Frames(4)), "did not blow up on landing");
            Assert.False(jumper.gameModel.activeSelf);
            Assert.Contains(Engine.SceneObjects(), g => g.name.StartsWith("FireWorks_") && g.activeInHierarchy && Dist(g.transform.position, landed) < 5);
            Assert.True(Damaged("Hazard_Explosion", logs) > 0, "the blast missed the player");
        });
    }

    [Fact] // J42
    public void BombersTailThePlayerShowTheirIconAndDropTheirShells()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            int logs = Play.Logs.Count;
            var nuke = Spawn<Bomber>(AIType.NukeBomber, Corner, With("CheckZone", false));
            // The bomber's danger icon is taken to be the icon most recently cached on the player.
            var icon = P.cachedIcons.Last();
            Assert.True(icon.gameObject.activeInHierarchy && icon.name == "DangerIcon(Clone)" && icon.transform.parent == AlertIcon.holder);
            GameObject shell = null;
            Assert.True(Until(() => (shell = Nearest("NukeShell(Clone)", Corner)) != null, Frames(4)));
            // Once the shell is dropped, the icon must be closed and removed from the cache. The
            // shell must then start more than 50 units up.
            Assert.True(icon.isClosed && !P.cachedIcons.Contains(icon) && Pos(shell).y > 50);
            var landed = Pos(shell);
            Assert.True(Until(() => Track(shell, ref landed), Frames(6)));
            // Only the horizontal miss is measured, because landed keeps the shell's height above
            // the ground.
            Assert.True(Dist(new Vector3(landed.x, 0, landed.z), Corner) < 6, "the nuke missed the player it tailed");
            Assert.NotNull(Nearest("Bomber_Explosion", landed));
            Assert.True(Damaged("Explosion_Bullet", logs) > 0);
            Assert.True(Until(() => !nuke.gameObject.activeSelf, Frames(4)), "the bomber did not leave");

            var carpet = Spawn<Bomber>(AIType.CarpetBomber, Corner, With("CheckZone", false));
            var shells = new HashSet<GameObject>();
            // The set collects every carpet shell seen across frames, so shells that have already
            // exploded still count. The wait ends when the count equals bombsDropped.
            Assert.True(Until(() => { shells.UnionWith(Engine.SceneObjects().Where(g => g.name == "BomberShell(Clone)")); return shells.Count == carpet.bombsDropped; }, Frames(7)));
        });
    }

    static float Flat(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector2 q = new Vector2(p.x, p.z), A = new Vector2(a.x, a.z), d = new Vector2(b.x, b.z) - A;
        // This projects p onto segment ab in the xz-plane and clamps the fraction to [0, 1]. For
        // example, with a = (0, 0), b = (10, 0) and p = (15, 3), the fraction 150 / 100 clamps to
        // 1, giving a distance of √(25 + 9) ≈ 5.83.
        return Vector2.Distance(q, A + d * Mathf.Clamp01(Vector2.Dot(q - A, d) / d.sqrMagnitude));
    }

    [Fact] // J43
    public void TrafficDrivesThePatrolRoutesAndRunsDownWhatItMeets()
    {
        // A point counts as on the route when it lies within 0.5 horizontal units of any patrol
        // link.
        var links = PatrolManager.nodes.SelectMany(n => n.links).Distinct().ToList();
        bool OnRoute(Vector3 p) => links.Any(l => Flat(p, l.A.pos, l.B.pos) < 0.5f);
        var start = PatrolManager.instance.GetClosestNode(new Vector3(100, 0, 100), PatrolManager.TraverseType.SmallVehicle);
        var car = Spawn<Vehicle>(AIType.Vehicle, start.pos, With("Variation", 0).Add("Node", start));
        // The last point of overridePath is the node the car is heading for, and it must be linked
        // to the start node.
        var next = car.overridePath.Last();
        Assert.Contains(start.links, l => l.A.pos == next || l.B.pos == next);
        // The pedestrian stands halfway along the car's first leg, so a car that keeps to its
        // route has to reach it.
        var ped = Ped(Vector3.Lerp(start.pos, next, 0.5f), With("CheckZone", false));
        bool onRoute = true;
        // onRoute is ANDed every frame, so a single sample off the links fails the test.
        Assert.True(Until(() => { onRoute &= OnRoute(Pos(car)); return Dist(Pos(car), next) < 0.5f; }, Frames(10)));
        Assert.True(ped.isDead, "the car drove through the pedestrian");
        Play.Frames(Frames(1));
        var after = car.overridePath.Last();
        Assert.True(onRoute && OnRoute(Pos(car)));
        // After one more second the car has picked its next leg, and that leg must leave from the
        // node it reached.
        Assert.Contains(PatrolManager.instance.GetClosestNode(next).links, l => l.A.pos == after || l.B.pos == after);
        Clear();
    }

    [Fact] // rule: the next patrol node
    public void ANodesNextLinkSkipsTheCurrentTheWrongTypeAndOnesRunningToward()
    {
        var node = new PNode();
        // This builds a link from node to a new node at x. Its start defaults to node, and the
        // all-ones flag allows every traverse type.
        PLink To(float x, PNode start = null, int flag = ~0) => new PLink { A = node, B = new PNode { pos = new Vector3(x, 0, 0) }, start = start ?? node, traverseFlag = flag };
        // trucks allows only LargeVehicle. toward has a start other than node.
        PLink current = To(10), trucks = To(20, null, (int)PatrolManager.TraverseType.LargeVehicle), toward = To(30, new PNode()), open = To(40), busy = To(50);
        busy.chooseOdds = 3;
        node.links = new[] { current, trucks, toward, open, busy };
        var picks = Enumerable.Range(0, 2000).Select(_ => node.GetNext(PatrolManager.TraverseType.SmallVehicle, current)).ToList();
        Assert.All(picks, l => Assert.Contains(l, new[] { open, busy }));
        // The 0.7–0.8 band brackets 3 / (3 + 1) = 0.75, which is busy's odds of 3 weighed against
        // a weight of 1 for open.
        Assert.InRange(picks.Count(l => l == busy) / 2000f, 0.7f, 0.8f);
        node.links = new[] { current, trucks, toward };
        // With no open link left, the pick falls back to toward. With only the current link, it
        // returns current.
        Assert.Same(toward, node.GetNext(PatrolManager.TraverseType.SmallVehicle, current));
        node.links = new[] { current };
        Assert.Same(current, node.GetNext(PatrolManager.TraverseType.SmallVehicle, current));
        // The expected path lists B's position, (40, 0, 0), first and then node's position at the
        // origin.
        Assert.Equal(new[] { new Vector3(40, 0, 0), Vector3.zero }, open.GeneratePath(open.B));
    }

    [Fact] // J43
    public void AHitVehicleExplodesAndThrowsItsRiderASpeederPaysItsKillerAndParkedCarsExplode()
    {
        float score = P.props.Score;
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            var node = PatrolManager.instance.GetClosestNode(Corner, PatrolManager.TraverseType.CopChase);
            // The speeder starts on the CopChase node closest to Corner. CanDestroy lets it be
            // wrecked.
            var speeder = Spawn<Vehicle>(AIType.Vehicle, node.pos, With("Variation", Vehicle.GetIndex("Speeder")).Add("Node", node).Add("CanDestroy", true));
            var ahead = (speeder.overridePath[1] - speeder.overridePath[0]).normalized;
            Play.Frames(1);
            float before = P.props.Score;
            // The player is placed 10 units ahead of the speeder along its first leg and then
            // moved onto it.
            P.props.Respawn(Pos(speeder) + ahead * 10);
            P.MoveTo(Pos(speeder));
            Assert.True(speeder.isDead);
            // The score must rise by exactly one plus the speeder's point value.
            Assert.Equal(before + 1 + speeder.speederPointValue, P.props.Score);
            Assert.NotNull(Nearest("Car_Explode", node.pos));
            Assert.Contains(Engine.SceneObjects(), g => g.name == "026_Pugger(Clone)_rider");
            Assert.True(speeder.GetComponent<Rigidbody>().velocity.y > 0, "the wreck is not thrown");

            var parked = (GameObject)Object.Instantiate(Resources.Load("GameAssets/Prefabs/PWB/Parked/Car02"), C(-20, -40), Quaternion.identity);
            Play.Frames(2);
            // The player is placed 12 units beside the parked car and moved into it.
            P.props.Respawn(Pos(parked) + new Vector3(12, 0, 0));
            P.MoveTo(Pos(parked));
            Assert.True(parked.GetComponent<Vehicle>().isDead);
            Assert.NotNull(Nearest("Car_Explode", Pos(parked)));
            Play.Frames(1);
            // One frame after the explosion, the wreck must have no VehicleCollider left.
            Assert.Null(parked.GetComponentInChildren<VehicleCollider>());
            Object.Destroy(parked);
            Play.Frames(1);
        });
        // The score is restored outside AtCorner, because AtCorner does not save it.
        P.props.Score = score;
    }

    [Fact] // J44
    public void ABossWakesWhenThePlayerEntersItsArenaAndDiesToTheRampage()
    {
        // Index 0 makes the arena create a Boss_Pacer, which sleeps until the player comes in.
        var area = Arena(a => a.chosenIndex = 0);
        var pacer = Assert.IsType<Boss_Pacer>(area.subbedBoss);
        try
        {
            Assert.False(pacer.isActivated);
            // The boss must start at the Spawn child of PacerA or of PacerB.
            Assert.Contains(new[] { "PacerA", "PacerB" }, n => area.transform.Find(n + "/Spawn").position == Pos(pacer));
            AtCorner(() =>
            {
                Assert.True(Until(() => pacer.isActivated, 5), "entering the arena did not wake the boss");
                // While the player is in the arena, it counts as a no-AI area and the pedestrian
                // spawner is off.
                Assert.True(NoAIArea.ActiveAreas == 1 && !AIManager.FindSpawnerOfType(AIType.Pedestrian).Enabled);
                var first = pacer.patrolPath[0].transform.position;
                float gap = Dist(Pos(pacer), first);
                Play.Frames(Frames(0.5f));
                // Within half a second the boss must close at least 10 units on the first point of
                // its patrol path.
                Assert.True(Dist(Pos(pacer), first) < gap - 10, "the boss does not pace its circuit");

                P.props.IsShielding = true;
                int logs = Play.Logs.Count;
                // The boss is moved 4 units in front of the player so the two touch.
                pacer.transform.position = C(0, 4);
                Assert.True(Until(() => Damaged("Collide_Boss", logs) > 0, 5), "touching the boss did not hurt");
                Rampage();
                // !pacer tests Unity's destroyed-object check, so the dead boss must be destroyed,
                // not merely pooled.
                Assert.True(Until(() => !pacer, 3), "the rampage did not kill the boss");
                Assert.NotNull(Nearest("Boss_Explode", Corner));
                // Stepping 120 units back leaves the arena, which must clear the area count and
                // re-enable the pedestrian spawner.
                P.props.Respawn(C(0, -120));
                Play.Frames(2);
                Assert.True(NoAIArea.ActiveAreas == 0 && AIManager.FindSpawnerOfType(AIType.Pedestrian).Enabled);
            });
        }
        finally { Object.Destroy(area.gameObject); if (pacer) Object.Destroy(pacer.gameObject); Play.Frames(1); }
    }

    [Fact] // rule: a boss takes damage only in a rampage
    public void BossesTakeDamageOnlyFromARampageWhileTheyLobAndDrop()
    {
        // Index 1 makes the arena create a Boss_SpinFire. A pacer and a bomber are spawned beside
        // it.
        var area = Arena(a => a.chosenIndex = 1);
        var spin = Assert.IsType<Boss_SpinFire>(area.subbedBoss);
        var pacer = (Boss_Pacer)area.SpawnBoss(AIBoss.BossType.Pacer, C(-20, -40));
        var bomber = (Boss_Bomber)area.SpawnBoss(AIBoss.BossType.Bomber, C(-20, 40));
        var bosses = new AIBoss[] { spin, pacer, bomber };
        try
        {
            Play.Frames(2);
            spin.fireVelocity = 20;
            bomber.bombingAreaExtent = 5;
            spin.Activate();
            bomber.Activate();
            GameObject lob = null;
            // The wait is the spin boss's shot interval plus its charge time plus one second. The
            // lob's nested model must be named after the spin boss's character resource.
            Assert.True(Until(() => (lob = Nearest("SpinBossBomb(Clone)", Pos(spin))) != null, Frames(spin.timeBetweenShots + spin.shotChargeTime + 1)));
            Assert.Contains(CharacterManager.allCharacters[spin.characterIndex].resource, lob.transform.GetChild(0).GetChild(0).name);
            Assert.True(Until(() => Nearest("BomberShell(Clone)", Pos(bomber)) != null, Frames(bomber.bombCDMax)));

            foreach (var type in new[] { "Collide_Player", "Collide_AI", "Explosion_Bullet", "Hazard_Explosion", "MiniRampage", "Instant_Death" })
                foreach (var boss in bosses) Hit(boss, type);
            Play.Frames(1);
            Assert.True(spin.gameObject.activeSelf && pacer && !spin.isDead && !pacer.isDead);
            Hit(spin, "Collide_PlayerRampage");
            Hit(pacer, "Explosion_Rampage");
            Hit(bomber, "Explosion_Rampage");
            Play.Frames(1);
            // The spin boss dies and deactivates, while the pacer is destroyed.
            Assert.True(spin.isDead && !spin.gameObject.activeSelf && !pacer);
            Assert.False(bomber.isDead, "the bomber boss has no damage handler");
        }
        finally
        {
            // Bosses that are already destroyed are skipped.
            foreach (var b in bosses) if (b) Object.Destroy(b.gameObject);
            Object.Destroy(area.gameObject);
            Play.Frames(1);
        }
    }

    [Fact] // rule: weighted picks of bosses and events
    public void WeightedPicksFollowTheirOdds()
    {
        var ids = new[] { new AIBoss.WeightedCharID { id = "a", odds = 0 }, new AIBoss.WeightedCharID { id = "b", odds = 1 }, new AIBoss.WeightedCharID { id = "c", odds = 3 } };
        // With odds of 0, 1 and 3, "a" must never be picked and "c" must come out about 3 / 4 of
        // the time.
        var picks = Enumerable.Range(0, 4000).Select(_ => AIBoss.WeightedCharID.DetermineID(ids, "x")).ToList();
        Assert.DoesNotContain("a", picks);
        Assert.InRange(picks.Count(p => p == "c") / 4000f, 0.7f, 0.8f);
        // When every entry has zero odds, the fallback "x" is returned.
        Assert.Equal("x", AIBoss.WeightedCharID.DetermineID(new[] { ids[0] }, "x"));
        // With the first two groups at zero odds, the arena must choose index 2, which holds a
        // Boss_Bomber.
        var arena = Arena(a => a.spawnGroups[0].chooseOdds = a.spawnGroups[1].chooseOdds = 0);
        Assert.Equal(2, arena.chosenIndex);
        Assert.IsType<Boss_Bomber>(arena.subbedBoss);
        Object.Destroy(arena.subbedBoss.gameObject);
        Object.Destroy(arena.gameObject);
        Play.Frames(1);
    }

    [Fact] // J45, with the weighted picks of events and of the rampager's paths
    public void WorldEventsStartByThemselvesFromTutorialLevel3000()
    {
        var manager = Object.FindObjectOfType<WorldEventManager>();
        // oneShotCd is private, so it is read and written through reflection.
        var cd = typeof(WorldEventManager).GetField("oneShotCd", BindingFlags.NonPublic | BindingFlags.Instance);
        var events = WorldEventManager.oneShotEvents.ToList();
        // The odds and timers of every event, the cooldown and the tutorial level are saved here
        // and restored in the finally block.
        var kept = events.Select(e => (e.chooseOdds, e.skipOdds, e.timeActiveAgain)).ToList();
        object keptCd = cd.GetValue(manager);
        int level = SaveData.TutorialLevel;
        var cars = AIManager.RegisteredAI[AIType.Vehicle];
        // This finds a registered vehicle spawned from the prefab with that tag, or returns null.
        Vehicle Car(string tag) => cars.OfType<Vehicle>().FirstOrDefault(v => v.prefabIndex == Vehicle.GetIndex(tag));
        void Run<T>(Func<bool> started)
        {
            // Only events of type T can be chosen. Skipping and re-activation delays are removed.
            foreach (var e in events) { e.chooseOdds = e is T ? 1 : 0; e.skipOdds = 0; e.timeActiveAgain = 0; }
            cd.SetValue(manager, 0f); // the cooldown between events runs out
            Play.Frames(2);
            Assert.False(started(), "an event ran below TutorialLevel 3000");
            SaveData.TutorialLevel = 3000; // briefly: standing still there calls the anti-camping nuke
            Assert.True(Until(started, 3), typeof(T).Name + " did not start");
            SaveData.TutorialLevel = level;
            // Once an event starts, the cooldown must be reset to between 7 and 9.
            Assert.InRange((float)cd.GetValue(manager), 7f, 9f);
        }
        try
        {
            AtCorner(() =>
            {
                P.props.IsShielding = true;
                // The lambda returns a Vehicle, which turns into a bool through Unity's implicit
                // Object-to-bool conversion.
                Run<EmergencyVehicleEvent>(() => Car("Ambulance") ?? Car("FireTruck"));
                var emergency = Car("Ambulance") ?? Car("FireTruck");
                Assert.True(emergency.alertIcon.name == "CarIcon(Clone)" && emergency.canDestroy);
                // The vehicle spawner must be enabled again within 1.5 seconds.
                Assert.True(Until(() => AIManager.FindSpawnerOfType(AIType.Vehicle).Enabled, Frames(1.5f)));

                Run<CopChaseEvent>(() => Car("Speeder") != null);
                Assert.Equal("CarIcon(Clone)", Car("Speeder").alertIcon.name);
                Assert.True(Until(() => Car("Cop") != null, Frames(1.5f)), "no cops chase the speeder");
                var chase = events.OfType<CopChaseEvent>().First();
                Assert.True(Until(() => !chase.isRunning, Frames(5))); // the last cop is out
                spawned.AddRange(cars.Where(v => ((Vehicle)v).canDestroy)); // hunters of the player, pooled after

                Boss_Rampager rampager = null;
                // The lambda stores the boss it finds, so rampager is set once the event starts.
                Run<RampagerSpawnEvent>(() => (rampager = Object.FindObjectOfType<Boss_Rampager>()) != null);
                // The rampager appears about 120 units from the player, within a tolerance of 1.
                Assert.Equal(120f, Dist(Pos(rampager), P.transform.position), 1);
                Play.Frames(3);
                Assert.Equal("DangerIcon(Clone)", rampager.alertIcon.name);
                float gap = Dist(Pos(rampager), P.transform.position);
                Play.Frames(6);
                Assert.True(Dist(Pos(rampager), P.transform.position) < gap - 5, "the rampager does not charge");
                // With the other two paths at zero odds, DestinationReached can choose only
                // paths[1].
                rampager.paths[0].chooseOdds = rampager.paths[2].chooseOdds = 0; // only the zigzag
                Vector3 pos = Pos(rampager), dir = rampager.transform.forward;
                // The expected zigzag is generated from copies of the position and facing, because
                // GenerateFullPath takes them by ref. It must equal the path the boss picks for
                // itself.
                var zigzag = rampager.paths[1].GenerateFullPath(ref pos, ref dir, 45f);
                rampager.DestinationReached(rampager.onDestinationReached);
                Assert.Equal(zigzag, rampager.overridePath);

                var ped = Ped(C(-20, -40));
                int logs = Play.Logs.Count;
                rampager.transform.position = Pos(ped); // it smashes what it meets
                Assert.True(Until(() => ped.isDead, 3));
                rampager.transform.position = Corner;
                Assert.True(Until(() => Damaged("Collide_Boss", logs) > 0, 3), "charging into the player did not hurt");
                // After ForcePool and a frame, the rampager must be destroyed rather than left in
                // a pool.
                rampager.ForcePool();
                Play.Frames(1);
                Assert.False(rampager);
            });
        }
        finally
        {
            // The saved tuples are written back to the same events, in order.
            for (int i = 0; i < events.Count; i++) (events[i].chooseOdds, events[i].skipOdds, events[i].timeActiveAgain) = kept[i];
            cd.SetValue(manager, keptCd);
            SaveData.TutorialLevel = level;
        }
    }

    [Fact] // J46
    public void AlertIconsTrackTheirPointClampedToTheCanvasEdgeAndMoodIconsCycle()
    {
        // This returns the world point 60 units in front of the main camera at a viewport
        // position. (0.5, 0.5) is the centre of the screen.
        Vector3 At(float x, float y) => Camera.main.ViewportToWorldPoint(new Vector3(x, y, 60));
        var icon = AlertIcon.Claim("CarIcon", At(0.5f, 0.5f));
        var size = CanvasController.self.GetComponentInParent<Canvas>().GetComponent<RectTransform>().sizeDelta;
        var rect = (RectTransform)icon.transform;
        Assert.True(icon.gameObject.activeInHierarchy && rect.anchoredPosition.magnitude < 1);
        // Viewport x = 4 lies far to the right of the screen. The icon must clamp to half the
        // canvas width minus clampOffset plus 50; for example, a width of 1920 with a clampOffset
        // of 10 gives 960 − 60 = 900.
        icon.updateWorldPos(At(4f, 0.5f));
        Play.Frames(1);
        Assert.Equal(size.x / 2 - (icon.clampOffset + 50), rect.anchoredPosition.x, 2);
        icon.updateWorldPos(At(0.5f, -3f));
        Play.Frames(1);
        Assert.Equal(-(size.y / 2 - (icon.clampOffset + 50)), rect.anchoredPosition.y, 2);
        icon.Close();
        Assert.False(icon.gameObject.activeSelf);
        // A closed icon is reused: claiming the same kind again returns the same instance.
        Assert.Same(icon, AlertIcon.Claim("CarIcon", At(0.5f, 0.5f)));
        icon.Close();
        foreach (var name in new[] { "DangerIcon", "ChallengeIcon", "RampageIcon", "PlayerIcon" })
        {
            // Passing false claims the icon closed. Each kind must come from its own prefab.
            var other = AlertIcon.Claim(name, At(0.5f, 0.5f), false);
            Assert.True(other.isClosed && other.name == name + "(Clone)");
            other.Close();
        }

        var ped = Ped(Corner);
        // The mood icon is claimed closed and shows nothing until Open is called.
        var mood = AngerManagement.Claim(ped, 12);
        try
        {
            Assert.True(mood.isClosed && !mood.gameObject.activeSelf);
            mood.Open();
            Assert.True(mood.gameObject.activeSelf);
            Assert.StartsWith("Mood_S", mood.image.sprite.name); // the pedestrians' sprites: scared, shocked
            mood.Close();
            // Close lets the exit animation play, and the object must turn inactive within
            // animExitTime seconds.
            Assert.True(Until(() => !mood.gameObject.activeSelf, Frames(mood.animExitTime)));
            // Claiming for the same pedestrian again must return the same icon.
            Assert.Same(mood, AngerManagement.Claim(ped, 12));
        }
        finally { Clear(); }
    }
}

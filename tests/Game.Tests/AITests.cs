using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using AIType = AIManager.AIType;

// AI in scene Main (J35-J46): spawning and clearing, movement and senses, each AI type, bosses, world
// events and alert icons. AI that need the player meet it off the roads between a building lot and the
// edge of its block (Corner), where it stands alive for the test; everything spawned is pooled after.
public class AITests
{
    public AITests() => Play.BootToMainMenu();

    static readonly Vector3 Corner = new Vector3(270, 0, 200), Far = new Vector3(5000, 0, 5000);
    static int Frames(float seconds) => (int)(seconds / Host.FrameTime) + 2;
    static Player P => Player.Local;

    static EasyDictionary At(Vector3 pos) => new EasyDictionary().Add("Pos", pos).Add("AstarCheck", false).Add("AvoidRoads", false);
    static readonly List<AIBase> spawned = new List<AIBase>();
    static T Spawn<T>(AIType type, Vector3 pos, EasyDictionary options = null) where T : AIBase
    {
        var data = At(pos);
        if (options != null) data.GrabData(options);
        var ai = AIManager.SpawnAIOfType(type, data);
        Assert.NotNull(ai);
        spawned.Add(ai);
        return (T)ai;
    }

    // Runs body with the player alive at the corner (facing +z), then puts player, camera and AI back.
    static void AtCorner(Action body)
    {
        var was = P.transform.position;
        bool dead = P.props.isDead;
        int rampages = SaveData.RampagesUsed;
        P.props.Respawn(Corner);
        P.transform.forward = Vector3.forward;
        P.props.isDead = false;
        CameraRampage.Instance.ForceSnap();
        Play.Frames(3);
        try { body(); }
        finally
        {
            spawned.ForEach(Pool);
            spawned.Clear();
            Play.Frames(10);
            if (P.props.IsRampaging) P.CurrentAbility.OnServerEnded(true);
            P.props.IsShielding = false;
            SaveData.RampagesUsed = rampages;
            P.props.Respawn(was);
            P.props.isDead = dead;
            CameraRampage.Instance.ForceSnap();
            Play.Frames(3);
        }
    }

    // Off screen a forced pool is immediate; a dead AI waits until AIManager finds it ready (player alive).
    static void Pool(AIBase ai)
    {
        if (!ai || !ai.gameObject.activeSelf) return;
        ai.transform.position = Far;
        ai.ForcePool();
    }

    [Fact] // J35
    public void SpawnAIOfTypePlacesItsAIWithTheGivenOptions()
    {
        var timmy = CharacterManager.FindCharacter("002").myIndex;
        var ped = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(20, 0, 0), new EasyDictionary().Add("Variation", timmy));
        var coin = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(-20, 0, 0), new EasyDictionary().Add("HasCoin", true));
        try
        {
            Assert.Equal(Corner + new Vector3(20, 0, 0), ped.transform.position);
            Assert.Contains(ped, AIManager.RegisteredAI[AIType.Pedestrian]);
            Assert.Equal(timmy, ped.loadModelIndex);
            Assert.Equal("002_Timmy(Clone)", ped.gameModel.name);
            Assert.Equal(CharacterManager.Quick.Coin.myIndex, coin.loadModelIndex);
            // Inside a no-AI area the spawn is refused unless CheckZone is off.
            var area = new GameObject("NoAI");
            area.AddComponent<BoxCollider>().size = new Vector3(40, 40, 40);
            area.transform.position = Corner + new Vector3(0, 0, 60);
            area.AddComponent<NoAIArea>();
            Assert.Null(AIManager.SpawnAIOfType(AIType.Pedestrian, At(area.transform.position)));
            var allowed = Spawn<Pedestrian>(AIType.Pedestrian, area.transform.position, new EasyDictionary().Add("CheckZone", false));
            UnityEngine.Object.DestroyImmediate(area);
            Pool(allowed);
        }
        finally { Pool(ped); Pool(coin); }
    }

    [Fact] // J37
    public void AIWalksItsSeekerPathAroundBlockedGroundLeapsInAndIsThrownWhenKilled()
    {
        var from = Corner + new Vector3(-20, 0, -60);
        var wall = new Bounds(Corner + new Vector3(-20, 0, 0), new Vector3(30, 10, 10));
        var core = new Bounds(wall.center, wall.size - new Vector3(10, 0, 5)); // a node's width inside
        AtCorner(() =>
        {
            P.props.isDead = true; // unseen and unheard
            Generator.active.MarkBounds(wall, false, false);
            var ped = Spawn<Pedestrian>(AIType.Pedestrian, from);
            try
            {
                Play.Frames(2);
                ped.SetTarget(from + new Vector3(0, 0, 120));
                bool crossed = false;
                Assert.True(Play.Until(() => { crossed |= core.Contains(ped.transform.position + Vector3.up); return ped.myState == AIState.Idle && Vector3.Distance(ped.transform.position, from + new Vector3(0, 0, 120)) < 3; }, Frames(20)));
                Assert.False(crossed, "walked through unwalkable nodes");
            }
            finally { Generator.active.MarkBounds(wall, true, false); P.props.isDead = false; }

            var leaper = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(0, 5, -60),
                new EasyDictionary().Add("JumpDir", Vector3.left).Add("JumpMag", 20f).Add("JumpScale", 1f));
            Assert.False(leaper.isGrounded);
            Assert.True(leaper.transform.localScale.x < 0.2f);
            Assert.True(Play.Until(() => leaper.isGrounded, Frames(5)));
            Assert.Equal(1f, leaper.transform.localScale.x);
            Assert.True(leaper.transform.position.x < Corner.x - 10);
            Assert.Equal(Generator.active.getHeight(leaper.transform.position), leaper.transform.position.y, 3);

            ped.messenger.RecieveEvent(P.Component, "RecieveDamage", Messenger.Events.RecieveDamage.Build(1, "Collide_Player"));
            var body = ped.GetComponent<Rigidbody>();
            Assert.True(ped.isDead && !body.isKinematic && body.useGravity);
            Assert.True(body.velocity.y > 0 && Vector3.Dot(body.velocity, ped.transform.position - P.transform.position) > 0);
            Assert.False(ped.readyToPool);
        });
    }

    static void Rampage() => P.Component.messenger.RecieveEvent(P.Component, "RecieveAbility", Messenger.Events.RecieveAbility.Build("InstantRampage"));

    static void Hit(AIBase ai, string damageType) =>
        ai.messenger.RecieveEvent(P.Component, "RecieveDamage", Messenger.Events.RecieveDamage.Build(1, damageType));

    static int Damaged(string damageType, int from) => Play.Logs.Skip(from).Count(l => l.Contains("---------TD-------") && l.Contains("\"" + damageType + "\""));

    [Fact] // J38, J37 (desynchronised crowd)
    public void PedestriansFleeTheNearPlayerDieToAHitAndPayTheirCoinToTheKiller()
    {
        int coins = P.props.Coins;
        AtCorner(() =>
        {
            var crowd = Enumerable.Range(0, 3).Select(i => Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(-40 + 10 * i, 0, -60),
                new EasyDictionary().Add("Variation", CharacterManager.FindCharacter("002").myIndex))).ToList();
            var idle = crowd.Select(p => p.anim.GetCurrentAnimatorStateInfo(0)).ToList();
            Assert.All(idle, s => Assert.Equal(Animator.StringToHash("Idle"), s.shortNameHash));
            Assert.True(idle.Select(s => s.normalizedTime).Distinct().Count() > 1, "crowd animations start in step");

            var ped = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(0, 0, 15), new EasyDictionary().Add("HasCoin", true));
            Assert.True(Play.Until(() => ped.myState == AIState.Panic, Frames(1)));
            Assert.True(ped.anim.GetBool(Pedestrian.FleeHash));
            Assert.True(Play.Until(() => Vector3.Distance(ped.transform.position, Corner) > 30, Frames(3)), "did not run away");
            Hit(ped, "Collide_Player");
            Assert.True(ped.isDead);
            Assert.Equal(coins + 1, P.props.Coins);
            Hit(ped, "Collide_Player");
            Assert.Equal(coins + 1, P.props.Coins);
        });
        P.props.Coins = coins;
    }

    [Fact] // J39
    public void SoldiersChaseAndKamikazesTouchChargeAndBlowUp()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true; // takes the hits, logs them, and survives
            int logs = Play.Logs.Count;
            var soldier = Spawn<Soldier>(AIType.Soldier, Corner + new Vector3(0, 0, 50));
            Assert.True(Play.Until(() => soldier.myState == AIState.Alert, Frames(1)));
            Assert.True(Play.Until(() => Vector3.Distance(soldier.transform.position, Corner) < 15, Frames(4)), "soldier did not close in");

            var behind = Spawn<Soldier>(AIType.Kamikaze, Corner + new Vector3(0, 0, -5));
            Assert.NotNull(behind.alertIcon);
            Assert.True(Play.Until(() => Damaged("Collide_AI", logs) > 0, 10), "hurt box contact from behind did not hurt");
            Pool(behind);

            var kamikaze = Spawn<Soldier>(AIType.Kamikaze, Corner + new Vector3(0, 0, 40));
            Assert.True(Play.Until(() => !kamikaze.gameObject.activeSelf, Frames(6)), "kamikaze did not blow up");
            Assert.DoesNotContain(kamikaze, AIManager.RegisteredAI[AIType.Kamikaze]);
            Assert.Contains(kamikaze, AIManager.PooledAI[AIType.Kamikaze]);
            Assert.True(Vector3.Distance(kamikaze.transform.position, Corner) <= 14);
            Assert.Contains(Engine.SceneObjects(), g => g.name == "Kamikaze_Death" && g.activeInHierarchy && Vector3.Distance(g.transform.position, kamikaze.transform.position) < 1);
            Assert.True(Damaged("Hazard_Explosion", logs) > 0);
            Assert.True(soldier.isDead, "the blast spares the soldier");
        });
    }

    [Fact] // rule: flee or chase, by rampage
    public void SoldiersAndJumpersFleeARampagingPlayer()
    {
        AtCorner(() =>
        {
            var soldier = Spawn<Soldier>(AIType.Soldier, Corner + new Vector3(0, 0, 55));
            Assert.True(Play.Until(() => soldier.myState == AIState.Alert, Frames(0.5f)), "a calm player is chased");
            Rampage(); // its blast reaches 40
            Assert.True(P.props.IsRampaging);
            var jumper = Spawn<Jumper>(AIType.Jumper, Corner + new Vector3(-10, 0, -35));
            Assert.True(Play.Until(() => soldier.myState == AIState.Panic && jumper.myState == AIState.Panic, Frames(1)));
            Assert.True(Play.Until(() => Vector3.Distance(soldier.transform.position, Corner) > 80 && Vector3.Distance(jumper.transform.position, Corner) > 60, Frames(3)));
        });
    }

    static GameObject Nearest(string name, Vector3 to) => Engine.SceneObjects().Where(g => g.name == name && g.activeInHierarchy)
        .OrderBy(g => Vector3.Distance(g.transform.position, to)).FirstOrDefault();

    static NoAIArea Area(Vector3 at, float size)
    {
        var go = new GameObject("NoAI");
        go.AddComponent<BoxCollider>().size = new Vector3(size, 20, size);
        go.transform.position = at;
        var area = go.AddComponent<NoAIArea>();
        Play.Frames(1);
        return area;
    }

    [Fact] // J36
    public void SpawnersSwitchByTypeOrAllAndAreasAreClearedOrFeared()
    {
        var peds = AIManager.FindSpawnerOfType(AIType.Pedestrian);
        var cars = AIManager.FindSpawnerOfType(AIType.Vehicle);
        var nuke = AIManager.FindSpawnerOfType(AIType.NukeBomber);
        AIManager.DisableSpawnerOfType(AIType.Pedestrian);
        AIManager.DisableAll(true);
        Assert.True(!peds.Enabled && cars.Enabled && nuke.Enabled);
        AIManager.EnableAll(true);
        Assert.False(peds.Enabled, "still off by type");
        AIManager.EnableSpawnerOfType(AIType.Pedestrian);
        Assert.True(peds.Enabled);

        var off = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(0, 0, -40));
        Assert.False(AIManager.IsVisible(off.gameObject));
        AIManager.ClearAstarBounds(new Bounds(off.transform.position, new Vector3(20, 20, 20)));
        Assert.False(off.gameObject.activeSelf);
        Assert.Contains(off, AIManager.PooledAI[AIType.Pedestrian]);


        var zone = Area(Corner, 30);
        try
        {
            AtCorner(() =>
            {
            Assert.Equal(1, NoAIArea.ActiveAreas);
            Assert.True(!peds.Enabled && cars.Enabled);
            var near = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(-10, 0, -40), new EasyDictionary().Add("CheckZone", false));
            var far = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(-10, 0, 40), new EasyDictionary().Add("CheckZone", false));
            AIManager.ClearArea(near.transform.position, 10, P.Component, AIType.Pedestrian);
            Assert.True(near.isDead && !far.isDead);

            var fear = Area(Corner + new Vector3(-20, 0, -50), 30);
            var scared = Spawn<Pedestrian>(AIType.Pedestrian, fear.transform.position + new Vector3(5, 0, 5), new EasyDictionary().Add("CheckZone", false));
            Assert.True(Play.Until(() => scared.myState == AIState.Panic, 5), "no Fear on entering the area");
            Assert.True(Play.Until(() => Vector3.Distance(scared.transform.position, fear.transform.position) > 30, Frames(4)));
            UnityEngine.Object.Destroy(fear.gameObject);
            Play.Frames(1);
            P.props.Respawn(Corner + new Vector3(0, 0, -60));
            Play.Frames(2);
            Assert.Equal(0, NoAIArea.ActiveAreas);
            Assert.True(peds.Enabled);
            });
        }
        finally { UnityEngine.Object.Destroy(zone.gameObject); Play.Frames(1); }
    }

    [Fact] // J40
    public void TanksLobShellsThatExplodeWhereTheyLand()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            var tank = Spawn<Tank>(AIType.Tank, Corner + new Vector3(-10, 0, 45));
            GameObject shell = null;
            Assert.True(Play.Until(() => (shell = Nearest("TankBomb(Clone)", Corner)) != null, Frames(4)), "no shell fired");
            Assert.Same(tank, shell.GetComponent<Bullet>().source);
            var landed = shell.transform.position;
            Assert.True(Play.Until(() => { if (shell) landed = shell.transform.position; return !shell; }, Frames(5)));
            Assert.True(Vector3.Distance(Nearest("TankTNT", landed).transform.position, landed) < 0.01f, "no explosion where it landed");
        });
    }

    [Fact] // rule: a shell's arc lands on its target point
    public void AShellsArcLandsOnItsTargetPoint()
    {
        var tank = Spawn<Tank>(AIType.Tank, Corner + new Vector3(-10, 0, 60));
        try
        {
            Vector3 start = Corner + new Vector3(-20, 6, 40), v = new Vector3(0, 12, -15);
            var shell = ((GameObject)UnityEngine.Object.Instantiate(Resources.Load("GameAssets/Prefabs/Hazards/TankBomb"), start, Quaternion.identity)).GetComponent<Bullet>();
            float g = shell.gravityAccel, ground = Generator.active.getHeight(start);
            float t = (v.y + Mathf.Sqrt(v.y * v.y + 2 * g * (start.y - ground))) / g;
            var target = new Vector3(start.x + v.x * t, ground, start.z + v.z * t);
            shell.Fire(v.normalized, v.magnitude, tank);
            Assert.True(Play.Until(() => !shell, Frames(t + 1)));
            Assert.True(Vector3.Distance(Nearest("TankTNT", target).transform.position, target) < 1.5f);
        }
        finally { spawned.ForEach(Pool); spawned.Clear(); }
    }

    [Fact] // J41
    public void JumpersLeapAtThePlayerAndBlowUpWithFireworks()
    {
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            int logs = Play.Logs.Count;
            var jumper = Spawn<Jumper>(AIType.Jumper, Corner + new Vector3(-10, 0, 35));
            Assert.NotNull(jumper.alertIcon);
            Assert.True(Play.Until(() => jumper.anim.GetCurrentAnimatorStateInfo(0).shortNameHash == Animator.StringToHash("Leap"), Frames(3)), "no wind-up");
            Assert.True(Play.Until(() => jumper.transform.position.y > 5, Frames(2)), "did not leap");
            var landed = jumper.transform.position;
            Assert.True(Play.Until(() => { if (!jumper.isDead) landed = jumper.transform.position; return jumper.isDead; }, Frames(4)), "did not blow up on landing");
            Assert.False(jumper.gameModel.activeSelf);
            Assert.Contains(Engine.SceneObjects(), g => g.name.StartsWith("FireWorks_") && g.activeInHierarchy && Vector3.Distance(g.transform.position, landed) < 5);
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
            var nuke = Spawn<Bomber>(AIType.NukeBomber, Corner, new EasyDictionary().Add("CheckZone", false));
            var icon = P.cachedIcons.Last();
            Assert.True(icon.gameObject.activeInHierarchy && icon.name == "DangerIcon(Clone)");
            Assert.Same(AlertIcon.holder, icon.transform.parent);
            GameObject shell = null;
            Assert.True(Play.Until(() => (shell = Nearest("NukeShell(Clone)", Corner)) != null, Frames(4)));
            Assert.True(icon.isClosed && !P.cachedIcons.Contains(icon));
            Assert.True(shell.transform.position.y > 50);
            var landed = shell.transform.position;
            Assert.True(Play.Until(() => { if (shell) landed = shell.transform.position; return !shell; }, Frames(6)));
            Assert.True(Vector3.Distance(new Vector3(landed.x, 0, landed.z), Corner) < 6, "the nuke missed the player it tailed");
            Assert.NotNull(Nearest("Bomber_Explosion", landed));
            Assert.True(Damaged("Explosion_Bullet", logs) > 0);
            Assert.True(Play.Until(() => !nuke.gameObject.activeSelf, Frames(4)), "the bomber did not leave");

            var carpet = Spawn<Bomber>(AIType.CarpetBomber, Corner, new EasyDictionary().Add("CheckZone", false));
            var shells = new HashSet<GameObject>();
            Assert.True(Play.Until(() => { shells.UnionWith(Engine.SceneObjects().Where(g => g.name == "BomberShell(Clone)")); return shells.Count == carpet.bombsDropped; }, Frames(7)));
        });
    }

    static float Flat(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector2 P2 = new Vector2(p.x, p.z), A = new Vector2(a.x, a.z), B = new Vector2(b.x, b.z), d = B - A;
        float t = Mathf.Clamp01(Vector2.Dot(P2 - A, d) / d.sqrMagnitude);
        return Vector2.Distance(P2, A + d * t);
    }

    [Fact] // J43
    public void TrafficDrivesThePatrolRoutesAndRunsDownWhatItMeets()
    {
        var links = PatrolManager.nodes.SelectMany(n => n.links).Distinct().ToList();
        bool OnRoute(Vector3 p) => links.Any(l => Flat(p, l.A.pos, l.B.pos) < 0.5f);
        var start = PatrolManager.instance.GetClosestNode(new Vector3(100, 0, 100), PatrolManager.TraverseType.SmallVehicle);
        var car = Spawn<Vehicle>(AIType.Vehicle, start.pos, new EasyDictionary().Add("Variation", 0).Add("Node", start));
        var next = car.overridePath.Last();
        Assert.Contains(start.links, l => l.A.pos == next || l.B.pos == next);
        var ped = Spawn<Pedestrian>(AIType.Pedestrian, Vector3.Lerp(start.pos, next, 0.5f), new EasyDictionary().Add("CheckZone", false));
        bool onRoute = true;
        Assert.True(Play.Until(() => { onRoute &= OnRoute(car.transform.position); return Vector3.Distance(car.transform.position, next) < 0.5f; }, Frames(10)));
        Assert.True(ped.isDead, "the car drove through the pedestrian");
        Play.Frames(Frames(1));
        var after = car.overridePath.Last();
        Assert.True(onRoute && OnRoute(car.transform.position));
        Assert.Contains(PatrolManager.instance.GetClosestNode(next).links, l => l.A.pos == after || l.B.pos == after);
        spawned.ForEach(Pool);
        spawned.Clear();
    }

    [Fact] // J43
    public void AHitVehicleExplodesAndThrowsItsRiderASpeederPaysItsKillerAndParkedCarsExplode()
    {
        float score = P.props.Score;
        AtCorner(() =>
        {
            P.props.IsShielding = true;
            var node = PatrolManager.instance.GetClosestNode(Corner, PatrolManager.TraverseType.CopChase);
            var speeder = Spawn<Vehicle>(AIType.Vehicle, node.pos, new EasyDictionary().Add("Variation", Vehicle.GetIndex("Speeder")).Add("Node", node).Add("CanDestroy", true));
            var ahead = (speeder.overridePath[1] - speeder.overridePath[0]).normalized;
            Play.Frames(1);
            float before = P.props.Score;
            P.props.Respawn(speeder.transform.position + ahead * 10);
            P.MoveTo(speeder.transform.position);
            Assert.True(speeder.isDead);
            Assert.Equal(before + 1 + speeder.speederPointValue, P.props.Score);
            Assert.NotNull(Nearest("Car_Explode", node.pos));
            Assert.Contains(Engine.SceneObjects(), g => g.name == "026_Pugger(Clone)_rider");
            Assert.True(speeder.GetComponent<Rigidbody>().velocity.y > 0, "the wreck is not thrown");

            var parked = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("GameAssets/Prefabs/PWB/Parked/Car02"), Corner + new Vector3(-20, 0, -40), Quaternion.identity);
            Play.Frames(2);
            P.props.Respawn(parked.transform.position + new Vector3(12, 0, 0));
            P.MoveTo(parked.transform.position);
            var car = parked.GetComponent<Vehicle>();
            Assert.True(car.isDead);
            Assert.NotNull(Nearest("Car_Explode", parked.transform.position));
            Play.Frames(1);
            Assert.Null(parked.GetComponentInChildren<VehicleCollider>());
            UnityEngine.Object.Destroy(parked);
            Play.Frames(1);
        });
        P.props.Score = score;
    }

    static BossArea Arena(int group)
    {
        var area = ((GameObject)UnityEngine.Object.Instantiate(Resources.Load("GameAssets/Prefabs/AI/Bosses/BossArea"), Corner, Quaternion.identity)).GetComponent<BossArea>();
        area.chosenIndex = group;
        Play.Frames(2);
        return area;
    }

    [Fact] // J44
    public void ABossWakesWhenThePlayerEntersItsArenaAndDiesToTheRampage()
    {
        var area = Arena(0);
        var pacer = Assert.IsType<Boss_Pacer>(area.subbedBoss);
        try
        {
            Assert.False(pacer.isActivated);
            Assert.Contains(new[] { "PacerA", "PacerB" }, n => area.transform.Find(n + "/Spawn").position == pacer.transform.position);
            AtCorner(() =>
            {
                Assert.True(Play.Until(() => pacer.isActivated, 5), "entering the arena did not wake the boss");
                Assert.True(NoAIArea.ActiveAreas == 1 && !AIManager.FindSpawnerOfType(AIType.Pedestrian).Enabled);
                var first = pacer.patrolPath[0].transform.position;
                float gap = Vector3.Distance(pacer.transform.position, first);
                Play.Frames(Frames(0.5f));
                Assert.True(Vector3.Distance(pacer.transform.position, first) < gap - 10, "the boss does not pace its circuit");

                P.props.IsShielding = true;
                int logs = Play.Logs.Count;
                pacer.transform.position = Corner + new Vector3(0, 0, 4);
                Assert.True(Play.Until(() => Damaged("Collide_Boss", logs) > 0, 5), "touching the boss did not hurt");
                Rampage();
                Assert.True(Play.Until(() => !pacer, 3), "the rampage did not kill the boss");
                Assert.NotNull(Nearest("Boss_Explode", Corner));
                P.props.Respawn(Corner + new Vector3(0, 0, -120));
                Play.Frames(2);
                Assert.True(NoAIArea.ActiveAreas == 0 && AIManager.FindSpawnerOfType(AIType.Pedestrian).Enabled);
            });
        }
        finally { UnityEngine.Object.Destroy(area.gameObject); if (pacer) UnityEngine.Object.Destroy(pacer.gameObject); Play.Frames(1); }
    }

    [Fact] // rule: a boss takes damage only in a rampage
    public void BossesTakeDamageOnlyFromARampageWhileTheyLobAndDrop()
    {
        var area = Arena(1);
        var spin = Assert.IsType<Boss_SpinFire>(area.subbedBoss);
        var pacer = (Boss_Pacer)area.SpawnBoss(AIBoss.BossType.Pacer, Corner + new Vector3(-20, 0, -40));
        var bomber = (Boss_Bomber)area.SpawnBoss(AIBoss.BossType.Bomber, Corner + new Vector3(-20, 0, 40));
        try
        {
            Play.Frames(2);
            spin.fireVelocity = 20;
            bomber.bombingAreaExtent = 5;
            spin.Activate();
            bomber.Activate();
            GameObject lob = null;
            Assert.True(Play.Until(() => (lob = Nearest("SpinBossBomb(Clone)", spin.transform.position)) != null, Frames(spin.timeBetweenShots + spin.shotChargeTime + 1)));
            Assert.Contains(CharacterManager.allCharacters[spin.characterIndex].resource, lob.transform.GetChild(0).GetChild(0).name);
            Assert.True(Play.Until(() => Nearest("BomberShell(Clone)", bomber.transform.position) != null, Frames(bomber.bombCDMax)));

            foreach (var type in new[] { "Collide_Player", "Collide_AI", "Explosion_Bullet", "Hazard_Explosion", "MiniRampage", "Instant_Death" })
                foreach (var boss in new AIBoss[] { spin, pacer, bomber })
                    Hit(boss, type);
            Play.Frames(1);
            Assert.True(spin.gameObject.activeSelf && pacer && !spin.isDead && !pacer.isDead);
            Hit(spin, "Collide_PlayerRampage");
            Hit(pacer, "Explosion_Rampage");
            Hit(bomber, "Explosion_Rampage");
            Play.Frames(1);
            Assert.True(spin.isDead && !spin.gameObject.activeSelf && !pacer);
            Assert.False(bomber.isDead, "the bomber boss has no damage handler");
        }
        finally
        {
            foreach (var b in new AIBoss[] { spin, pacer, bomber }) if (b) UnityEngine.Object.Destroy(b.gameObject);
            UnityEngine.Object.Destroy(area.gameObject);
            Play.Frames(1);
        }
    }

    [Fact] // rule: weighted picks of bosses and events
    public void WeightedPicksFollowTheirOdds()
    {
        var ids = new[] { new AIBoss.WeightedCharID { id = "a", odds = 0 }, new AIBoss.WeightedCharID { id = "b", odds = 1 }, new AIBoss.WeightedCharID { id = "c", odds = 3 } };
        var picks = Enumerable.Range(0, 4000).Select(_ => AIBoss.WeightedCharID.DetermineID(ids, "x")).ToList();
        Assert.DoesNotContain("a", picks);
        Assert.InRange(picks.Count(p => p == "c") / 4000f, 0.7f, 0.8f);
        Assert.Equal("x", AIBoss.WeightedCharID.DetermineID(new[] { ids[0] }, "x"));
        Assert.All(Enumerable.Range(0, 50), _ => Assert.Contains(AIBoss.WeightedCharID.DetermineID(Boss_Pacer.possibleIDs, "005"), new[] { "005", "023", "024" }));

        var arena = ((GameObject)UnityEngine.Object.Instantiate(Resources.Load("GameAssets/Prefabs/AI/Bosses/BossArea"), Corner, Quaternion.identity)).GetComponent<BossArea>();
        arena.spawnGroups[0].chooseOdds = arena.spawnGroups[1].chooseOdds = 0;
        Play.Frames(2);
        Assert.Equal(2, arena.chosenIndex);
        Assert.IsType<Boss_Bomber>(arena.subbedBoss);
        UnityEngine.Object.Destroy(arena.subbedBoss.gameObject);
        UnityEngine.Object.Destroy(arena.gameObject);
        Play.Frames(1);
    }

    [Fact] // J45
    public void WorldEventsStartByThemselvesFromTutorialLevel3000()
    {
        var manager = UnityEngine.Object.FindObjectOfType<WorldEventManager>();
        var cd = typeof(WorldEventManager).GetField("oneShotCd", BindingFlags.NonPublic | BindingFlags.Instance);
        var events = WorldEventManager.oneShotEvents.ToList();
        var kept = events.Select(e => (e.chooseOdds, e.skipOdds, e.timeActiveAgain)).ToList();
        object keptCd = cd.GetValue(manager);
        int level = SaveData.TutorialLevel;
        var cars = AIManager.RegisteredAI[AIType.Vehicle];
        Vehicle Car(string tag) => cars.OfType<Vehicle>().FirstOrDefault(v => v.prefabIndex == Vehicle.GetIndex(tag));
        void Run<T>(Func<bool> started)
        {
            foreach (var e in events) { e.chooseOdds = e is T ? 1 : 0; e.skipOdds = 0; e.timeActiveAgain = 0; }
            cd.SetValue(manager, 0f); // the cooldown between events runs out
            Play.Frames(2);
            Assert.False(started(), "an event ran below TutorialLevel 3000");
            SaveData.TutorialLevel = 3000; // briefly: standing still there calls the anti-camping nuke
            Assert.True(Play.Until(started, 3), typeof(T).Name + " did not start");
            SaveData.TutorialLevel = level;
            Assert.InRange((float)cd.GetValue(manager), 7f, 9f);
        }
        try
        {
            AtCorner(() =>
            {
                P.props.IsShielding = true;
                Run<EmergencyVehicleEvent>(() => Car("Ambulance") ?? Car("FireTruck"));
                var emergency = Car("Ambulance") ?? Car("FireTruck");
                Assert.Equal("CarIcon(Clone)", emergency.alertIcon.name);
                Assert.True(emergency.canDestroy);
                Assert.True(Play.Until(() => AIManager.FindSpawnerOfType(AIType.Vehicle).Enabled, Frames(1.5f)));

                Run<CopChaseEvent>(() => Car("Speeder") != null);
                Assert.Equal("CarIcon(Clone)", Car("Speeder").alertIcon.name);
                Assert.True(Play.Until(() => Car("Cop") != null, Frames(1.5f)), "no cops chase the speeder");

                Boss_Rampager rampager = null;
                Run<RampagerSpawnEvent>(() => (rampager = UnityEngine.Object.FindObjectOfType<Boss_Rampager>()) != null);
                Assert.Equal(120f, Vector3.Distance(rampager.transform.position, P.transform.position), 1);
                Play.Frames(3);
                Assert.Equal("DangerIcon(Clone)", rampager.alertIcon.name);
                float gap = Vector3.Distance(rampager.transform.position, P.transform.position);
                Play.Frames(6);
                Assert.True(Vector3.Distance(rampager.transform.position, P.transform.position) < gap - 5, "the rampager does not charge");
                rampager.paths[0].chooseOdds = rampager.paths[2].chooseOdds = 0; // only the zigzag
                Vector3 pos = rampager.transform.position, dir = rampager.transform.forward;
                var zigzag = rampager.paths[1].GenerateFullPath(ref pos, ref dir, 45f);
                rampager.DestinationReached(rampager.onDestinationReached);
                Assert.Equal(zigzag, rampager.overridePath);
                var ped = Spawn<Pedestrian>(AIType.Pedestrian, Corner + new Vector3(-20, 0, -40));
                int logs = Play.Logs.Count;
                rampager.transform.position = ped.transform.position; // it smashes what it meets
                Assert.True(Play.Until(() => ped.isDead, 3));
                rampager.transform.position = Corner;
                Assert.True(Play.Until(() => Damaged("Collide_Boss", logs) > 0, 3), "charging into the player did not hurt");
                rampager.ForcePool();
                Play.Frames(1);
                Assert.False(rampager);
                spawned.AddRange(cars.Where(v => ((Vehicle)v).canDestroy));
            });
        }
        finally
        {
            for (int i = 0; i < events.Count; i++) (events[i].chooseOdds, events[i].skipOdds, events[i].timeActiveAgain) = kept[i];
            cd.SetValue(manager, keptCd);
            SaveData.TutorialLevel = level;
        }
    }

    [Fact] // J46
    public void AlertIconsTrackTheirPointClampedToTheCanvasEdgeAndMoodIconsCycle()
    {
        var cam = Camera.main;
        Vector3 At(float x, float y) => cam.ViewportToWorldPoint(new Vector3(x, y, 60));
        var icon = AlertIcon.Claim("CarIcon", At(0.5f, 0.5f));
        var size = CanvasController.self.GetComponentInParent<Canvas>().GetComponent<RectTransform>().sizeDelta;
        var rect = (RectTransform)icon.transform;
        Assert.True(icon.gameObject.activeInHierarchy);
        Assert.True(rect.anchoredPosition.magnitude < 1);
        icon.updateWorldPos(At(4f, 0.5f));
        Play.Frames(1);
        Assert.Equal(size.x / 2 - (icon.clampOffset + 50), rect.anchoredPosition.x, 2);
        icon.updateWorldPos(At(0.5f, -3f));
        Play.Frames(1);
        Assert.Equal(-(size.y / 2 - (icon.clampOffset + 50)), rect.anchoredPosition.y, 2);
        icon.Close();
        Assert.False(icon.gameObject.activeSelf);
        Assert.Same(icon, AlertIcon.Claim("CarIcon", At(0.5f, 0.5f)));
        icon.Close();
        foreach (var name in new[] { "DangerIcon", "ChallengeIcon", "RampageIcon", "PlayerIcon" })
        {
            var other = AlertIcon.Claim(name, At(0.5f, 0.5f), false);
            Assert.True(other.isClosed && other.name == name + "(Clone)");
            other.Close();
        }

        var ped = Spawn<Pedestrian>(AIType.Pedestrian, Corner);
        var mood = AngerManagement.Claim(ped, 12);
        try
        {
            Assert.True(mood.isClosed && !mood.gameObject.activeSelf);
            mood.Open();
            Assert.True(mood.gameObject.activeSelf);
            Assert.StartsWith("Mood_S", mood.image.sprite.name); // the pedestrians' sprites: scared, shocked
            mood.Close();
            Assert.True(Play.Until(() => !mood.gameObject.activeSelf, Frames(mood.animExitTime)));
            Assert.Same(mood, AngerManagement.Claim(ped, 12));
        }
        finally { Pool(ped); spawned.Clear(); }
    }
}

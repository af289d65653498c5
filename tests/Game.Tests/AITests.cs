using System;
using System.Collections.Generic;
using System.Linq;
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
    static void Dbg(string label, params AIBase[] ais) => System.IO.File.AppendAllText("/tmp/h9dbg.txt", label + " P" + P.transform.position + " " + string.Join(" | ", ais.Select(a => a.name + a.transform.position + a.myState + " dead " + a.isDead + " vis " + a.IsVisible + " act " + a.gameObject.activeSelf)) + "\n");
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
}

// The multiplayer arena (J77-J81): the game joins a match on the game server (stubs/Server) started
// in-process, with a scripted client (Bot) as the other player; then the server's rules against scripted
// clients that speak the client's framing ([int length][message]) and messages.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using StandInServer;
using TMPro;
using TorlaNex.Networking.Client.Networking;
using TorlaNex.Networking.Messages.GoBoom;
using TorlaNex.Utilities.NetMessage;
using TorlaNex.Utilities.NetMessage.Interpreters;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ArenaTests : IDisposable
{
    // A second player for a match: connects, reads SetID, answers ConnectionArgs.
    class Bot : IDisposable
    {
        /// <summary>
        /// One connection per Bot, owned by it and closed in Dispose; every message on it is framed
        /// as a little-endian int length followed by the message bytes.
        /// </summary>
        readonly TcpClient tcp = new TcpClient();
        /// <summary>
        /// Taken from the SetID message; Send stamps it on every outgoing message, so the
        /// constructor reads SetID before anything is sent.
        /// </summary>
        public Guid Session;

        // earlyName: the name is synced before a ConnectionArgs whose Name is empty.
        public Bot(GameServer s, byte version = 1, string earlyName = null)
        {
            tcp.Connect("127.0.0.1", s.Port);
            // The order is fixed: read SetID for the session, then the optional early name sync,
            // then ConnectionArgs; with an early name, ConnectionArgs carries an empty Name and
            // the lobby test expects "Bea" to reach the other player anyway.
            var id = Next(MsgType.SetID);
            Session = SessionOf(id);
            if (earlyName != null) Sync(SyncDataType.Name, new NString { value = earlyName });
            var c = MessageHandle.Create<ConnectionArgs>((byte)MsgType.ConnectionArgs);
            c.Content.Name = earlyName == null ? "Bot" : ""; c.Content.ServerVersion = version;
            Send(c);
        }

        /// <summary>
        /// Reads 16 bytes starting at offset 9 of the raw message as the session Guid; byte 0 is
        /// the message type, as Next tests it.
        /// </summary>
        static Guid SessionOf(ByteArr b) => new Guid(b.data.AsSpan(9, 16));

        /// <summary>
        /// Serializes with Empty into a buffer sized from byteSize and prefixes its length, so a
        /// 30-byte message goes out as a 34-byte frame starting 30, 0, 0, 0.
        /// </summary>
        public void Send<T>(Message<T> m) where T : ByteReference, new()
        {
            // Set before byteSize and Empty run, so the written bytes carry this Bot's session.
            m.Session = Session;
            var b = new ByteArr(); b.SetLength(m.byteSize); int pos = 0; m.Empty(b, ref pos);
            var f = new byte[4 + b.Length];
            BinaryPrimitives.WriteInt32LittleEndian(f, b.Length);
            Buffer.BlockCopy(b.data, 0, f, 4, b.Length);
            tcp.GetStream().Write(f);
        }

        public void Ready() { var m = MessageHandle.Create<NByte>((byte)MsgType.ClientReady); m.Content.value = 1; Send(m); }

        /// <summary>
        /// Each sync carries a single key and value, so receivers in these tests read Data[0].
        /// </summary>
        public void Sync<T>(SyncDataType key, T value) where T : ByteReference, new()
        {
            var m = MessageHandle.Create<SyncArgs>((byte)MsgType.Sync);
            m.Content.Data.Add(new SyncData<T> { Key = (byte)key, Value = value });
            Send(m);
        }

        public void Score(float v) => Sync(SyncDataType.Score, new NFloat { value = v });

        /// <summary>
        /// Per-Bot move counter, increased before each send, so the first Move carries MoveNum 1,
        /// the next 2.
        /// </summary>
        int moves;
        /// <summary>
        /// The ground position travels as pos.x and pos.y, with y holding the z coordinate that
        /// Near compares.
        /// </summary>
        public void Move(float x, float z) => Sync(SyncDataType.Position, new PositionArgs { pos = { x = x, y = z }, MoveNum = ++moves });

        public void Discharge() => Send(MessageHandle.Create<DischargeArgs>((byte)MsgType.PlayerDischarge));

        public void Die(string type, float x, float z, float toX, float toZ)
        {
            var m = MessageHandle.Create<DieArgs>((byte)MsgType.Death);
            (m.Content.Type, m.Content.origin.x, m.Content.origin.y, m.Content.destination.x, m.Content.destination.y) = (type, x, z, toX, toZ);
            Send(m);
        }

        // The next message of this type (others skipped), within 10 s.
        public ByteArr Next(MsgType type)
        {
            // Each blocking read may wait up to 10 000 ms; a read that times out throws and fails
            // the test.
            tcp.ReceiveTimeout = 10000;
            var s = tcp.GetStream();
            var head = new byte[4];
            while (true)
            {
                s.ReadExactly(head);
                // The header gives the message length; for a header of 12, 0, 0, 0 the loop reads
                // exactly 12 more bytes.
                var b = new ByteArr(); b.SetLength(BinaryPrimitives.ReadInt32LittleEndian(head));
                s.ReadExactly(b.data, 0, b.Length);
                // Byte 0 is the message type; frames of any other type are read and dropped.
                if (b.data[0] == (byte)type) return b;
            }
        }

        public Message<T> Next<T>(MsgType type) where T : ByteReference, new()
        {
            // Fill reads from offset 0 of the whole raw message, filling both the Session and the
            // Content that the tests check.
            var m = new Message<T>(); int pos = 0; m.Fill(Next(type), ref pos); return m;
        }

        /// <summary>
        /// Closing the socket is how a Bot leaves: J79 ends the match this way, and the last rules
        /// test expects the other player to hear TimeOut.
        /// </summary>
        public void Dispose() { tcp.Close(); }
    }

    /// <summary>
    /// A standalone server for the rules tests, with no countdown and its log thrown away; port 0
    /// lets the system pick a free port, read back via Port.
    /// </summary>
    static GameServer Start(double lobby = 1, double match = 1)
    {
        var s = new GameServer { LobbySeconds = lobby, MatchSeconds = match, CountdownSeconds = 0, Log = _ => { } };
        s.Start(0);
        return s;
    }

    // ---- The game in a match: its own server (the real game's countdown takes 4 s of real time) and the Bot.
    GameServer server;
    /// <summary>
    /// Made by Match or by the test itself; Dispose closes it before stopping the server.
    /// </summary>
    Bot bot;
    /// <summary>
    /// Server log lines; Lobby's callback appends under a lock, and the Soon checks take the same
    /// lock before reading.
    /// </summary>
    readonly List<string> log = new List<string>();
    /// <summary>
    /// Save values captured in Lobby and restored in Dispose; Dispose returns early when no game
    /// server was set, so the rules tests using Start leave them alone.
    /// </summary>
    int coins, best, tutorial;

    /// <summary>
    /// Order matters: the Bot goes first, then the server stops and the save values are restored.
    /// Only then does the game return to the Main scene, unless it already shows the main menu
    /// there.
    /// </summary>
    public void Dispose()
    {
        bot?.Dispose();
        if (server == null) return;
        server.Stop();
        (SaveData.Coins, SaveData.HighScore, SaveData.TutorialLevel) = (coins, best, tutorial);
        if (SceneManager.GetActiveScene().name == "Main" && Play.Top == "MainMenu(Clone)") return;
        var old = CanvasController.self;
        SceneManager.LoadScene("Main");
        AsyncLoader.Clear();
        // Waits for a new CanvasController, so the main menu found belongs to the reloaded scene
        // and not to the old one.
        Assert.True(Play.Until(() => CanvasController.self != old && Play.Top == "MainMenu(Clone)"), "no main menu after the arena: " + Play.Top);
    }

    // Runs frames until done, for at most 20 s of real time (the server's lobby, countdown and clock are real time).
    static bool Soon(Func<bool> done, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Host.Frame(); Thread.Sleep(1); }
        return done();
    }

    /// <summary>
    /// Returns null when the path or its TMP_Text is missing; Shows also needs the text to be
    /// active in the hierarchy and to match exactly.
    /// </summary>
    static TMP_Text Text(string path) => CanvasController.self.transform.Find(path)?.GetComponent<TMP_Text>();
    static bool Shows(string path, string text) => Text(path) is TMP_Text t && t.gameObject.activeInHierarchy && t.text == text;
    static void Click(string name) => Assert.StartsWith("clicked", Commands.Click(name));
    static NetworkPlayer Local => (NetworkPlayer)Player.Local.Component;
    /// <summary>
    /// The first connected player that is not local; First throws if the Bot has not arrived.
    /// </summary>
    static NetworkPlayer Remote => DualClient.connectedPlayers.Values.First(p => !p.isLocal).player;
    /// <summary>
    /// Within 1 unit on x and on z, ignoring height: a player at (40.5, 3, -0.2) is near (40, 0).
    /// </summary>
    static bool Near(Component p, float x, float z) => Mathf.Abs(p.transform.position.x - x) < 1 && Mathf.Abs(p.transform.position.z - z) < 1;
    static bool Near(GameObject g, float x, float z) => Near(g.transform, x, z);
    /// <summary>
    /// Feeds the local player a RecieveDamage event from itself with the given damage type; Score
    /// below does the same with RecieveScore.
    /// </summary>
    static void Hit(string type) => Local.messenger.RecieveEvent(Local, "RecieveDamage", Messenger.Events.RecieveDamage.Build(1, false, type));
    static void Score(float points) => Local.messenger.RecieveEvent(Local, "RecieveScore", Messenger.Events.RecieveScore.Build(points));

    // The game presses Arena; in a match it is in the lobby first (player 0), then the Bot joins, ready.
    void Lobby(double lobby, double match = 60, double powerup = 60, double bomb = 60)
    {
        Play.BootToMainMenu();
        (coins, best, tutorial) = (SaveData.Coins, SaveData.HighScore, SaveData.TutorialLevel);
        SaveData.TutorialLevel = 1000; // past the tutorial: the arena's own block, not the tutorial city
        server = new GameServer { LobbySeconds = lobby, MatchSeconds = match, PowerupSeconds = powerup, BombSeconds = bomb, Log = l => { lock (log) log.Add(l); } };
        server.Start(0);
        DualStackClient.PortOverride = server.Port;
        Click("Arena");
    }

    /// <summary>
    /// Uses a 1 s lobby and creates the Bot only after the server logs a join, so the game is
    /// player 0; the test then waits for the multiplayer HUD.
    /// </summary>
    void Match(double match = 60, double powerup = 60, double bomb = 60)
    {
        Lobby(1, match, powerup, bomb);
        Assert.True(Soon(() => { lock (log) return log.Any(l => l.StartsWith("joined")); }), "the game did not join");
        bot = new Bot(server);
        bot.Ready();
        Assert.True(Soon(() => Play.Top == "GameMenuMulti(Clone)"), "no HUD: " + Play.Top);
    }

    void AwaitTally() => Assert.True(Soon(() => Play.Top == "TallyMulti(Clone)"), "no tally: " + Play.Top);

    [Fact] // J77
    public void JoiningShowsTheClientsStatusThenTheHud()
    {
        // A 3 s lobby leaves time to see Connecting and Finding players before the Bot joins.
        Lobby(3);
        const string status = "Loading_Multiplayer(Clone)/Status", players = "Loading_Multiplayer(Clone)/Players";
        Assert.True(Soon(() => Shows(status, "Connecting...")));
        Assert.True(Soon(() => Text(status).text.StartsWith("Finding players...") && Shows(players, "1 Player")));
        bot = new Bot(server);
        bot.Ready();
        Assert.True(Soon(() => Shows(players, "2 Players")));
        Assert.True(Soon(() => Shows(status, "Loading...")));
        Assert.True(Soon(() => Play.Top == "GameMenuMulti(Clone)"));
        Assert.Equal("Arena", SceneManager.GetActiveScene().name);
        Assert.True(Soon(() => Play.Server.Log.Any(l => l.Contains("S=NetworkLoadStats Se=Success"))));
    }

    [Fact] // J78
    public void SessionBuildsTheSeededArenaFollowsTheHandlersAndBombs()
    {
        Match(bomb: 0.5);
        // Takes the last space-separated word of the first ArenaSeed log line; the generator holds
        // the seed as a float, so 1234 is compared as 1234f.
        int seed = int.Parse(log.First(l => l.Contains("ArenaSeed")).Split(' ').Last());
        Assert.Equal((float)seed, UnityEngine.Object.FindObjectOfType<ArenaGenerator>().seed);
        // The block at coordinate (0, 0) must be the arena's.
        Generator.active.GetBlock(new Generator.Coord(0, 0), out BlockHolder arena);
        Assert.StartsWith("Arena", arena.CreatedBlock.name);
        Assert.Equal((1, 2), (DualClient.State, DualClient.connectedPlayers.Count));
        Assert.Equal("Bot", DualClient.connectedPlayers.Values.Single(p => !p.isLocal).Name);
        bot.Score(30);
        Assert.True(Soon(() => Remote.props.Score == 30));
        Assert.True(Soon(() => Engine.SceneObjects().Any(g => g.name == "NapalmShell(Clone)")), "no bombs");
    }

    [Fact] // J79
    public void PlayersFollowSyncsLoseBalloonsRespawnPickUpBoxesAndTheWinnerIsPhotographed()
    {
        // A 2 s powerup interval sends a box soon; Next below skips other messages until the
        // Powerup arrives.
        Match(powerup: 2);
        bot.Move(40, 0);
        Assert.True(Soon(() => Near(Remote, 40, 0)));
        bot.Sync(SyncDataType.Health, new NInt32 { value = 2 });
        Assert.True(Soon(() => Remote.SpawnedHealths.Count == 2));

        // Health drops to one, then the death throws the Bot's player from (40, 0) toward (140,
        // 0); the check allows 10 units around the destination.
        bot.Sync(SyncDataType.Health, new NInt32 { value = 1 }); // the Bot's own game counted a blast, then saw it blown away
        bot.Die("MiniRampage", 40, 0, 140, 0); // (before a box's shield could stop it)
        Assert.True(Soon(() => Remote.SpawnedHealths.Count == 1 && Vector3.Distance(Remote.transform.position, new Vector3(140, 0, 0)) < 10), "no fly-away");

        var box = bot.Next<PowerupArgs>(MsgType.Powerup).Content;
        Assert.True(Soon(() => Engine.SceneObjects().Any(g => g.name == "AbilityBoxWB(Clone)" && Near(g, box.pos.x, box.pos.y))));
        // Moving the Bot onto the box's x and z must remove the box from the scene.
        bot.Move(box.pos.x, box.pos.y);
        Assert.True(Soon(() => !Engine.SceneObjects().Any(g => g.name == "AbilityBoxWB(Clone)" && Near(g, box.pos.x, box.pos.y))), "the box stayed");

        // Right after the fall the local player must show two balloons; then, once invulnerability
        // ends, it must be somewhere other than the respawn point.
        var at = new Vector3(60, 0, 60);
        Local.props.Respawn(at);
        Hit("Hazard_Fall");
        Assert.Equal(2, Local.SpawnedHealths.Count);
        Assert.True(Soon(() => Local.props.InVulnerable == 0 && Local.transform.position != at), "no respawn after the fall");

        // Cleared first, so a non-null screenshot proves this tally took one.
        ShareImageSetup.cachedScreenshot = null;
        bot.Dispose(); // the Bot leaves: the game is the last player and wins
        AwaitTally();
        Assert.NotNull(ShareImageSetup.cachedScreenshot);
        Assert.True(Shows("TallyMulti(Clone)/DeathBanner/DB_22(Clone)/Title", "You Win!"));
    }

    [Fact] // J80
    public void HudCountsDownRunsTheClockShowsTheLeadersAndBoostsTheWinner()
    {
        // The same steps as Match, but without waiting for the HUD, so the countdown can be
        // watched from its start.
        Lobby(1, match: 2);
        Assert.True(Soon(() => { lock (log) return log.Any(l => l.StartsWith("joined")); }));
        bot = new Bot(server);
        bot.Ready();
        var seen = new List<string>();
        Assert.True(Soon(() =>
        {
            // Records each newly active CountDown child, skipping repeats of the last name, until
            // the Timer appears; the sequence must be 3, 2, 1, Go.
            var on = CanvasController.self.transform.Find("GameMenuMulti(Clone)/CountDown")?.Cast<Transform>().FirstOrDefault(t => t.gameObject.activeSelf);
            if (on != null && seen.LastOrDefault() != on.name) seen.Add(on.name);
            return Text("GameMenuMulti(Clone)/Timer")?.gameObject.activeInHierarchy == true;
        }));
        Assert.Equal(new[] { "3", "2", "1", "Go" }, seen);
        Assert.Matches("^(2:00|1:5[89])$", Text("GameMenuMulti(Clone)/Timer").text);
        Score(40);
        var top = CanvasController.self.transform.Find("GameMenuMulti(Clone)/Top");
        // Two of the three leader slots are shown for two players, with different face colours.
        Assert.Equal(new[] { true, true, false }, top.Cast<Transform>().Select(t => t.gameObject.activeSelf));
        Assert.NotEqual(top.Find("First/Face").GetComponent<UnityEngine.UI.Image>().color, top.Find("Second/Face").GetComponent<UnityEngine.UI.Image>().color);
        int before = SaveData.Coins;
        AwaitTally();
        // A win after scoring 40 must show 80 on the tally and add 100 coins.
        Assert.Equal("80", Text("TallyMulti(Clone)/Score").text);
        Assert.Equal(before + 100, SaveData.Coins);
    }

    [Fact] // J81
    public void ResultsOfALossShowPlaceAwardStandingsAndTimesUp()
    {
        // The local player scores 10 and the Bot 500, so the game loses when time runs out.
        Match(match: 2);
        Score(10);
        bot.Score(500);
        AwaitTally();
        const string banners = "TallyMulti(Clone)/Banners/";
        Assert.True(Shows("TallyMulti(Clone)/DeathBanner/DB_24(Clone)/Title", "Time's Up!"));
        Assert.True(Shows(banners + "Left/2S_TournamentResults(Clone)/Place", "2nd Place"));
        Assert.True(Shows(banners + "Left/2S_TournamentResults(Clone)/Points", "5 points"));
        Assert.True(Shows(banners + "Right/2S_TournamentCollect(Clone)/Text", "25<sprite name=RampageFontSprites_3>"));
        // The 10 points scored show as 15 on the tally, the same score the leaderboard POST must
        // carry.
        Assert.Equal("15", Text("TallyMulti(Clone)/Score").text);
        Assert.True(Soon(() => Text(banners + "League/1L_TournamentStandings(Clone)/Rank") != null), "no standings");
        Assert.Matches(@"^\d+\. Player \d+$", Text(banners + "League/1L_TournamentStandings(Clone)/Rank").text);
        Assert.True(Soon(() => Play.Server.Log.Any(l => l.StartsWith("POST /api/Leaderboards/Tournament.php ID=" + LeaderBoards.API.ID + " Score=15"))));
    }

    // ---- The rules those jobs rest on.

    [Fact]
    public void Rules_a_lone_game_hears_no_players_and_the_lobby_back_button_leaves()
    {
        // With a 0.5 s lobby and no other player, the lobby ends in an error popup whose OK
        // returns to the main menu.
        Lobby(0.5);
        Assert.True(Soon(() => Play.Top == "Pop14_Error"), Play.Top);
        Click("Pop14_Error/OK");
        Assert.True(Soon(() => SceneManager.GetActiveScene().name == "Main" && Play.Top == "MainMenu(Clone)"));
        // The same server is reused with a 30 s lobby, so Finding players stays up long enough to
        // press the back button.
        server.LobbySeconds = 30;
        Click("Arena");
        Assert.True(Soon(() => Text("Loading_Multiplayer(Clone)/Status")?.text.StartsWith("Finding players...") == true));
        Click("BackToMainMenu");
        Assert.True(Soon(() => SceneManager.GetActiveScene().name == "Main" && Play.Top == "MainMenu(Clone)"));
    }

    [Fact]
    public void Rules_blasts_from_another_player_take_the_balloons_then_the_player_out()
    {
        Match();
        // Three rounds: each waits for invulnerability to end, places the Bot 5 units along x from
        // the local player and discharges, expecting exactly one balloon lost, so health goes 3,
        // 2, 1, 0 and then the tally.
        for (int health = 3; health > 0; health--)
        {
            Assert.True(Soon(() => Local.props.InVulnerable == 0 && !Local.props.isDead));
            Assert.NotEqual("TallyMulti(Clone)", Play.Top);
            Vector3 at = Local.transform.position;
            bot.Move(at.x + 5, at.z);
            Assert.True(Soon(() => Near(Remote, at.x + 5, at.z)));
            Assert.Equal(health, Local.props.Health);
            bot.Discharge();
            Assert.True(Soon(() => Local.props.Health < health), "the blast missed");
            Assert.Equal(health - 1, Local.props.Health); // one blast, one balloon
        }
        AwaitTally();
        // The server must log health syncs 3, 2, 1 and 0 in that order.
        lock (log) Assert.Equal(new[] { "3", "2", "1", "0" }, log.Where(l => l.Contains("Sync Health=")).Select(l => l.Split('=').Last()));
        Assert.True(Shows("TallyMulti(Clone)/DeathBanner/DB_21(Clone)/Title", "Taken out by Bot"));
    }

    [Fact]
    public void Rules_lobby_version_full_and_begun()
    {
        // A 30 s lobby keeps it open for the whole test; MaxPlayers 2 makes the third accepted Bot
        // overflow it.
        var s = Start(lobby: 30);
        s.MaxPlayers = 2;
        try
        {
            // Version 9 is refused with VersionMismatch, addressed to that Bot's own session.
            using var old = new Bot(s, version: 9);
            var dc = old.Next<NByte>(MsgType.Disconnection);
            Assert.Equal((byte)DisconnectionType.VersionMismatch, dc.Content.value);
            Assert.Equal(old.Session, dc.Session);

            using var a = new Bot(s);
            var close = a.Next<LobbyArgs>(MsgType.LobbyArgs).Content.CloseDate;
            // The close date must lie 20 to 31 s ahead for a 30 s lobby.
            Assert.InRange((close - DateTime.UtcNow).TotalSeconds, 20, 31);
            Assert.Equal(0, ((NInt32)a.Next<SyncArgs>(MsgType.Sync).Content.Data[0].value).value);
            // The early-named Bot must reach the first as a NewPlayer with its session and the
            // name "Bea", and the first must be announced back to it.
            using var b = new Bot(s, earlyName: "Bea");
            var joined = a.Next<JoinArgs>(MsgType.NewPlayer);
            Assert.Equal(b.Session, joined.Session);
            Assert.Equal("Bea", joined.Content.args.Data.Select(d => d.value).OfType<NString>().Single().value);
            Assert.Equal(a.Session, b.Next<JoinArgs>(MsgType.NewPlayer).Session);

            // The refused Bot does not count, so this is the third player against MaxPlayers 2.
            using var c = new Bot(s);
            Assert.Equal((byte)DisconnectionType.LobbyFull, c.Next<NByte>(MsgType.Disconnection).Content.value);
        }
        finally { s.Stop(); }
    }

    [Fact]
    public void Rules_too_few_players_then_a_match_won_by_score_and_a_disconnection()
    {
        var s = Start();
        try
        {
            // A 1 s lobby with one player ends in ServerQuit.
            using (var alone = new Bot(s))
                Assert.Equal((byte)DisconnectionType.ServerQuit, alone.Next<NByte>(MsgType.Disconnection).Content.value);

            using var a = new Bot(s);
            using var b = new Bot(s);
            // Both players get the same seed, and a Bot joining after that gets MatchHasBegun.
            int seed = a.Next<NInt32>(MsgType.ArenaSeed).Content.value;
            Assert.Equal(seed, b.Next<NInt32>(MsgType.ArenaSeed).Content.value);
            using (var late = new Bot(s))
                Assert.Equal((byte)DisconnectionType.MatchHasBegun, late.Next<NByte>(MsgType.Disconnection).Content.value);
            a.Ready(); b.Ready();
            a.Next(MsgType.Begin); b.Next(MsgType.Begin);
            a.Score(10); b.Score(250);
            // a hears b's 250, and both players receive a Win stamped with b's session.
            Assert.Equal(250f, ((NFloat)a.Next<SyncArgs>(MsgType.Sync).Content.Data[0].value).value);
            var win = a.Next<NInt32>(MsgType.Win);
            Assert.Equal(b.Session, win.Session);
            Assert.Equal(b.Session, b.Next<NInt32>(MsgType.Win).Session);

            // A new match: one player leaves mid-match, the other hears TimeOut and wins.
            using var c = new Bot(s);
            // Not in a using block, because it is disposed mid-match to make c hear TimeOut with
            // d's session and then win.
            var d = new Bot(s);
            c.Next(MsgType.ArenaSeed);
            c.Ready(); d.Ready();
            c.Next(MsgType.Begin);
            d.Dispose();
            var gone = c.Next<NByte>(MsgType.Disconnection);
            Assert.Equal(((byte)DisconnectionType.TimeOut, d.Session), (gone.Content.value, gone.Session));
            Assert.Equal(c.Session, c.Next<NInt32>(MsgType.Win).Session);
        }
        finally { s.Stop(); }
    }
}

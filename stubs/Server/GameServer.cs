// Stand-in for the studio's multiplayer game server (the TCP side DualClient talks to), on loopback:
// frames [int length][message] as TorlaNex.Networking.Client does. One lobby at a time: a player joins
// with ConnectionArgs (SetID first), gets LobbyArgs (the close date) and everyone hears NewPlayer; when
// the lobby closes with two players or more they get ArenaSeed, and Begin once all are ClientReady
// (one player alone is told ServerQuit: the client's no-players path). In the match it relays Sync,
// Relay, PlayerDischarge, Death, Powerup and Bomb to the others, spawns power-up boxes (picked up by
// the first player whose synced position comes near) and bomb runs, and after the clock's time sends
// Win for the highest synced score; each other player is then told it has no balloons left and gets its
// own TimeOut (its client's "Time's Up!" ending). Each message received is logged.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TorlaNex.Networking.Messages.GoBoom;
using TorlaNex.Utilities.NetMessage;
using TorlaNex.Utilities.NetMessage.Interpreters;

namespace StandInServer
{
    public class GameServer
    {
        public byte Version = 1;
        public int MaxPlayers = 8;
        public double LobbySeconds = 20, MatchSeconds = 120, PowerupSeconds = 15, BombSeconds = 25;
        // GameMenu_Multi starts its clock after the fade (0.5 s) and the 3-2-1 countdown (4 s from its Open).
        public double CountdownSeconds = 4.5;
        public int BombRegions = 2, BombPoints = 4;
        public Action<string> Log = s => Console.WriteLine("[game] " + s);
        public int Port { get; private set; }

        public class Peer
        {
            public Guid Session = Guid.NewGuid();
            public TcpClient Tcp;
            public string Name = string.Empty;
            public ushort Character;
            public int PlayerID = -1;
            public bool Joined, Ready;
            public float Score, X, Z;
        }

        enum Stage { Lobby, Loading, Playing, Over }

        readonly object gate = new object();
        readonly Random random = new Random();
        TcpListener listener;
        Timer ticker;
        List<Peer> room = new List<Peer>();
        Stage stage = Stage.Lobby;
        DateTime closeDate, endDate, nextPowerup, nextBomb;
        readonly Dictionary<byte, (float x, float z, byte type)> boxes = new Dictionary<byte, (float, float, byte)>();
        byte nextBox;

        static GameServer()
        {
            // The same sync contents the client registers (DualClient.NetPlayerProps).
            SyncArgs.AddHandle<NInt32>((byte)SyncDataType.PlayerID);
            SyncArgs.AddHandle<PositionArgs>((byte)SyncDataType.Position);
            SyncArgs.AddHandle<NString>((byte)SyncDataType.DamageType);
            SyncArgs.AddHandle<NByte>((byte)SyncDataType.PlayerIsDead);
            SyncArgs.AddHandle<NInt32>((byte)SyncDataType.Coins);
            SyncArgs.AddHandle<NFloat>((byte)SyncDataType.Score);
            SyncArgs.AddHandle<NInt32>((byte)SyncDataType.Health);
            SyncArgs.AddHandle<NByte>((byte)SyncDataType.Invulernable);
            SyncArgs.AddHandle<NByte>((byte)SyncDataType.Rampaging);
            SyncArgs.AddHandle<NUShort>((byte)SyncDataType.CharacterID);
            SyncArgs.AddHandle<NFloat>((byte)SyncDataType.Charge);
            SyncArgs.AddHandle<NByte>((byte)SyncDataType.FingerDown);
            SyncArgs.AddHandle<NString>((byte)SyncDataType.Name);
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
            ticker = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            ticker?.Dispose();
            listener?.Stop();
            lock (gate) foreach (Peer p in room.ToList()) p.Tcp.Close();
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                c.NoDelay = true;
                var p = new Peer { Tcp = c };
                Log("connection " + p.Session);
                var id = MessageHandle.Create<NList<NString>>((byte)MsgType.SetID);
                id.Content.Add(new NString { value = Guid.NewGuid().ToString("N") });
                id.Content.Add(new NString { value = Guid.NewGuid().ToString("N") });
                Send(p, id, p.Session);
                _ = Task.Run(() => Receive(p));
            }
        }

        async Task Receive(Peer p)
        {
            try
            {
                NetworkStream s = p.Tcp.GetStream();
                var head = new byte[4];
                while (true)
                {
                    await s.ReadExactlyAsync(head);
                    int n = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (n < 25 || n > 1 << 24) throw new InvalidDataException("Bad frame length " + n);
                    var b = new ByteArr();
                    b.SetLength(n);
                    await s.ReadExactlyAsync(b.data, 0, n);
                    lock (gate) Handle(p, b);
                }
            }
            catch (Exception e)
            {
                lock (gate) Left(p, e is EndOfStreamException || e is IOException ? "closed" : e.Message);
            }
        }

        static Message<T> Read<T>(ByteArr b) where T : ByteReference, new()
        {
            var m = new Message<T>();
            int pos = 0;
            m.Fill(b, ref pos);
            return m;
        }

        void Handle(Peer p, ByteArr b)
        {
            var type = (MsgType)b.data[0];
            string what = type.ToString();
            switch (type)
            {
                case MsgType.ConnectionArgs:
                    ConnectionArgs c = Read<ConnectionArgs>(b).Content;
                    Log("from " + p.Session + ": ConnectionArgs Name=" + c.Name + " Character=" + c.Character + " ServerVersion=" + c.ServerVersion);
                    Join(p, c);
                    return;
                case MsgType.ClientReady:
                    p.Ready = Read<NByte>(b).Content.value == 1;
                    what += " " + (p.Ready ? 1 : 0);
                    break;
                case MsgType.Sync:
                    foreach (ISyncData d in Read<SyncArgs>(b).Content.Data)
                    {
                        if (d.Key == (byte)SyncDataType.Score) p.Score = ((NFloat)d.value).value;
                        else if (d.Key == (byte)SyncDataType.Name) p.Name = ((NString)d.value).value;
                        else if (d.Key == (byte)SyncDataType.Position) { p.X = ((PositionArgs)d.value).pos.x; p.Z = ((PositionArgs)d.value).pos.y; PickUp(p); continue; }
                        what += " " + (SyncDataType)d.Key + "=" + d.value;
                    }
                    break;
                case MsgType.Relay:
                case MsgType.PlayerDischarge:
                case MsgType.Death:
                case MsgType.Powerup:
                case MsgType.Bomb:
                    break;
                default:
                    Log("from " + p.Session + ": " + what + " (not handled)");
                    return;
            }
            if (type != MsgType.Sync || what != "Sync")
                Log("from " + p.Session + ": " + what);
            if (type == MsgType.ClientReady || !p.Joined)
                return;
            // Relayed as sent (the client stamps its own session); a frame is [length][message]. A discharge
            // goes back to its sender too: the client blasts when the server's copy arrives.
            foreach (Peer o in room)
                if (o != p || type == MsgType.PlayerDischarge) Write(o, b.data, b.Length);
        }

        void Join(Peer p, ConnectionArgs c)
        {
            byte reason = c.ServerVersion != Version ? (byte)DisconnectionType.VersionMismatch
                : stage != Stage.Lobby ? (byte)DisconnectionType.MatchHasBegun
                : room.Count >= MaxPlayers ? (byte)DisconnectionType.LobbyFull : byte.MaxValue;
            if (reason != byte.MaxValue)
            {
                Log("refused " + p.Session + ": " + (DisconnectionType)reason);
                SendByte(p, MsgType.Disconnection, reason, p.Session);
                return;
            }
            if (!string.IsNullOrEmpty(c.Name))
                p.Name = c.Name;
            p.Character = c.Character;
            p.PlayerID = Enumerable.Range(0, MaxPlayers).First(i => room.All(o => o.PlayerID != i));
            if (room.Count == 0)
                closeDate = DateTime.UtcNow.AddSeconds(LobbySeconds);
            var lobby = MessageHandle.Create<LobbyArgs>((byte)MsgType.LobbyArgs);
            lobby.Content.CloseDate = closeDate;
            Send(p, lobby, p.Session);
            var own = MessageHandle.Create<SyncArgs>((byte)MsgType.Sync);
            own.Content.Data.Add(new SyncData<NInt32> { Key = (byte)SyncDataType.PlayerID, Value = { value = p.PlayerID } });
            Send(p, own, p.Session);
            foreach (Peer o in room)
            {
                Send(p, NewPlayer(o), o.Session);
                Send(o, NewPlayer(p), p.Session);
            }
            p.Joined = true;
            room.Add(p);
            Log("joined " + p.Session + " as player " + p.PlayerID + " (" + room.Count + " in lobby, closes " + closeDate.ToString("HH:mm:ss") + ")");
        }

        static Message<JoinArgs> NewPlayer(Peer o)
        {
            var m = MessageHandle.Create<JoinArgs>((byte)MsgType.NewPlayer);
            m.Content.args.Data.Add(new SyncData<NInt32> { Key = (byte)SyncDataType.PlayerID, Value = { value = o.PlayerID } });
            m.Content.args.Data.Add(new SyncData<NString> { Key = (byte)SyncDataType.Name, Value = { value = o.Name } });
            m.Content.args.Data.Add(new SyncData<NUShort> { Key = (byte)SyncDataType.CharacterID, Value = { value = o.Character } });
            return m;
        }

        void Left(Peer p, string why)
        {
            p.Tcp.Close();
            if (!room.Remove(p))
                return;
            Log("left " + p.Session + " (" + why + ")");
            byte reason = (byte)(stage == Stage.Playing ? DisconnectionType.TimeOut : DisconnectionType.ServerQuit);
            foreach (Peer o in room)
                SendByte(o, MsgType.Disconnection, reason, p.Session);
            if (stage == Stage.Playing && room.Count == 1)
                End();
            else if (room.Count == 0)
                Reset();
        }

        void Reset()
        {
            room = new List<Peer>();
            stage = Stage.Lobby;
            boxes.Clear();
        }

        void Tick()
        {
            lock (gate)
            {
                DateTime now = DateTime.UtcNow;
                if (stage == Stage.Lobby && room.Count > 0 && now >= closeDate)
                {
                    if (room.Count < 2)
                    {
                        Log("lobby closed with " + room.Count + " player: ServerQuit");
                        foreach (Peer p in room)
                            SendByte(p, MsgType.Disconnection, (byte)DisconnectionType.ServerQuit, p.Session);
                        Reset();
                        return;
                    }
                    stage = Stage.Loading;
                    int seed = random.Next();
                    Log("lobby closed with " + room.Count + " players: ArenaSeed " + seed);
                    foreach (Peer p in room)
                        SendInt(p, MsgType.ArenaSeed, seed, Guid.Empty);
                }
                else if (stage == Stage.Loading && room.All(p => p.Ready))
                {
                    stage = Stage.Playing;
                    endDate = now.AddSeconds(CountdownSeconds + MatchSeconds);
                    nextPowerup = now.AddSeconds(CountdownSeconds + PowerupSeconds);
                    nextBomb = now.AddSeconds(CountdownSeconds + BombSeconds);
                    Log("Begin, match ends " + endDate.ToString("HH:mm:ss"));
                    foreach (Peer p in room)
                        SendInt(p, MsgType.Begin, room.Count, Guid.Empty);
                }
                else if (stage == Stage.Playing)
                {
                    if (now >= endDate)
                        End();
                    else if (now >= nextPowerup)
                    {
                        nextPowerup = now.AddSeconds(PowerupSeconds);
                        SpawnBox();
                    }
                    else if (now >= nextBomb)
                    {
                        nextBomb = now.AddSeconds(BombSeconds);
                        BombRun();
                    }
                }
            }
        }

        void SpawnBox()
        {
            Peer near = room[random.Next(room.Count)];
            var m = MessageHandle.Create<PowerupArgs>((byte)MsgType.Powerup);
            m.Content.Spawned = true;
            m.Content.ID = nextBox++;
            m.Content.Type = (byte)random.Next(3);
            m.Content.pos.x = near.X + random.Next(-30, 31);
            m.Content.pos.y = near.Z + random.Next(-30, 31);
            boxes[m.Content.ID] = (m.Content.pos.x, m.Content.pos.y, m.Content.Type);
            Log("power-up box " + m.Content.ID + " (" + (AbilityEnum)m.Content.Type + ") at " + m.Content.pos.x + "," + m.Content.pos.y);
            foreach (Peer p in room)
                Send(p, m, Guid.Empty);
        }

        void PickUp(Peer p)
        {
            foreach (var box in boxes)
            {
                float dx = box.Value.x - p.X, dz = box.Value.z - p.Z;
                if (dx * dx + dz * dz > 8 * 8)
                    continue;
                boxes.Remove(box.Key);
                var m = MessageHandle.Create<PowerupArgs>((byte)MsgType.Powerup);
                m.Content.ID = box.Key;
                m.Content.Type = box.Value.type;
                Log("power-up box " + box.Key + " picked up by player " + p.PlayerID);
                foreach (Peer o in room)
                    Send(o, m, p.Session);
                return;
            }
        }

        void BombRun()
        {
            var m = MessageHandle.Create<BomberArgs>((byte)MsgType.Bomb);
            m.Content.Region = (byte)random.Next(1, BombRegions + 1);
            m.Content.Seed = random.Next(BombPoints + 1, int.MaxValue / BombPoints / 2);
            m.Content.SeedOffset = (byte)random.Next(BombPoints);
            for (int i = 0; i < BombPoints - 1; i++)
                m.Content.Staggers.Add(new NFloat { value = (float)random.NextDouble() });
            Log("bomb run over region " + m.Content.Region);
            foreach (Peer p in room)
                Send(p, m, Guid.Empty);
        }

        void End()
        {
            stage = Stage.Over;
            Peer winner = room.OrderByDescending(p => p.Score).ThenBy(p => p.PlayerID).First();
            Log("Win: player " + winner.PlayerID + " " + winner.Session + " with " + winner.Score + " (" + string.Join(", ", room.Select(p => p.PlayerID + ":" + p.Score)) + ")");
            List<Peer> players = room;
            foreach (Peer p in players)
            {
                SendInt(p, MsgType.Win, winner.PlayerID, winner.Session);
                if (p == winner)
                    continue;
                // The time is up for the others: no balloons left, then their own TimeOut ends their game.
                var none = MessageHandle.Create<SyncArgs>((byte)MsgType.Sync);
                none.Content.Data.Add(new SyncData<NInt32> { Key = (byte)SyncDataType.Health, Value = { value = 0 } });
                Send(p, none, p.Session);
                SendByte(p, MsgType.Disconnection, (byte)DisconnectionType.TimeOut, p.Session);
            }
            Reset();
            // The match is over: the connections close once the last messages are out.
            Task.Delay(1000).ContinueWith(_ => { foreach (Peer p in players) p.Tcp.Close(); });
        }

        void SendByte(Peer p, MsgType type, byte value, Guid session)
        {
            var m = MessageHandle.Create<NByte>((byte)type);
            m.Content.value = value;
            Send(p, m, session);
        }

        void SendInt(Peer p, MsgType type, int value, Guid session)
        {
            var m = MessageHandle.Create<NInt32>((byte)type);
            m.Content.value = value;
            Send(p, m, session);
        }

        static void Send<T>(Peer p, Message<T> m, Guid session) where T : ByteReference, new()
        {
            m.Session = session;
            m.Ticks = DateTime.UtcNow.Ticks;
            var b = new ByteArr();
            b.SetLength(m.byteSize);
            int pos = 0;
            m.Empty(b, ref pos);
            Write(p, b.data, b.Length);
        }

        static void Write(Peer p, byte[] data, int n)
        {
            var frame = new byte[4 + n];
            BinaryPrimitives.WriteInt32LittleEndian(frame, n);
            Buffer.BlockCopy(data, 0, frame, 4, n);
            try
            {
                NetworkStream s = p.Tcp.GetStream();
                lock (s) s.Write(frame, 0, frame.Length);
            }
            catch (Exception) { }
        }
    }
}

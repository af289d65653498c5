// The arena's game server (stubs/Server/GameServer.cs) against scripted clients that speak the
// client's framing ([int length][message]) and messages: the rules the arena jobs (J77-J81) rest on.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using StandInServer;
using TorlaNex.Networking.Messages.GoBoom;
using TorlaNex.Utilities.NetMessage;
using TorlaNex.Utilities.NetMessage.Interpreters;
using Xunit;

public class ArenaTests
{
    // A second player for a match: connects, reads SetID, answers ConnectionArgs.
    class Bot : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        public Guid Session;

        public Bot(GameServer s, byte version = 1)
        {
            tcp.Connect("127.0.0.1", s.Port);
            var id = Next(MsgType.SetID);
            Session = SessionOf(id);
            var c = MessageHandle.Create<ConnectionArgs>((byte)MsgType.ConnectionArgs);
            c.Content.Name = "Bot"; c.Content.ServerVersion = version;
            Send(c);
        }

        static Guid SessionOf(ByteArr b) => new Guid(b.data.AsSpan(9, 16));

        public void Send<T>(Message<T> m) where T : ByteReference, new()
        {
            m.Session = Session;
            var b = new ByteArr(); b.SetLength(m.byteSize); int pos = 0; m.Empty(b, ref pos);
            var f = new byte[4 + b.Length];
            BinaryPrimitives.WriteInt32LittleEndian(f, b.Length);
            Buffer.BlockCopy(b.data, 0, f, 4, b.Length);
            tcp.GetStream().Write(f);
        }

        public void Ready() { var m = MessageHandle.Create<NByte>((byte)MsgType.ClientReady); m.Content.value = 1; Send(m); }

        public void Score(float v)
        {
            var m = MessageHandle.Create<SyncArgs>((byte)MsgType.Sync);
            m.Content.Data.Add(new SyncData<NFloat> { Key = (byte)SyncDataType.Score, Value = { value = v } });
            Send(m);
        }

        // The next message of this type (others skipped), within 10 s.
        public ByteArr Next(MsgType type)
        {
            tcp.ReceiveTimeout = 10000;
            var s = tcp.GetStream();
            var head = new byte[4];
            while (true)
            {
                s.ReadExactly(head);
                var b = new ByteArr(); b.SetLength(BinaryPrimitives.ReadInt32LittleEndian(head));
                s.ReadExactly(b.data, 0, b.Length);
                if (b.data[0] == (byte)type) return b;
            }
        }

        public Message<T> Next<T>(MsgType type) where T : ByteReference, new()
        {
            var m = new Message<T>(); int pos = 0; m.Fill(Next(type), ref pos); return m;
        }

        public void Dispose() { tcp.Close(); }
    }

    static GameServer Start(double lobby = 1, double match = 1)
    {
        var s = new GameServer { LobbySeconds = lobby, MatchSeconds = match, CountdownSeconds = 0, Log = _ => { } };
        s.Start(0);
        return s;
    }

    [Fact]
    public void Rules_lobby_version_full_and_begun()
    {
        var s = Start(lobby: 30);
        s.MaxPlayers = 2;
        try
        {
            using var old = new Bot(s, version: 9);
            var dc = old.Next<NByte>(MsgType.Disconnection);
            Assert.Equal((byte)DisconnectionType.VersionMismatch, dc.Content.value);
            Assert.Equal(old.Session, dc.Session);

            using var a = new Bot(s);
            var close = a.Next<LobbyArgs>(MsgType.LobbyArgs).Content.CloseDate;
            Assert.InRange((close - DateTime.UtcNow).TotalSeconds, 20, 31);
            Assert.Equal(0, ((NInt32)a.Next<SyncArgs>(MsgType.Sync).Content.Data[0].value).value);
            using var b = new Bot(s);
            Assert.Equal(b.Session, a.Next<JoinArgs>(MsgType.NewPlayer).Session);
            Assert.Equal(a.Session, b.Next<JoinArgs>(MsgType.NewPlayer).Session);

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
            using (var alone = new Bot(s))
                Assert.Equal((byte)DisconnectionType.ServerQuit, alone.Next<NByte>(MsgType.Disconnection).Content.value);

            using var a = new Bot(s);
            using var b = new Bot(s);
            int seed = a.Next<NInt32>(MsgType.ArenaSeed).Content.value;
            Assert.Equal(seed, b.Next<NInt32>(MsgType.ArenaSeed).Content.value);
            using (var late = new Bot(s))
                Assert.Equal((byte)DisconnectionType.MatchHasBegun, late.Next<NByte>(MsgType.Disconnection).Content.value);
            a.Ready(); b.Ready();
            a.Next(MsgType.Begin); b.Next(MsgType.Begin);
            a.Score(10); b.Score(250);
            Assert.Equal(250f, ((NFloat)a.Next<SyncArgs>(MsgType.Sync).Content.Data[0].value).value);
            var win = a.Next<NInt32>(MsgType.Win);
            Assert.Equal(b.Session, win.Session);
            Assert.Equal(b.Session, b.Next<NInt32>(MsgType.Win).Session);

            // A new match: one player leaves mid-match, the other hears TimeOut and wins.
            using var c = new Bot(s);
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

// Stand-in for the studio's TorlaNex.Networking.Client: a TCP client sending and receiving frames [int length][message bytes]
// (little-endian). Reading runs in the background; Update() hands received frames and connection events to the caller's thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorlaNex.Networking.Messages.GoBoom;
using TorlaNex.Utilities.NetMessage;

namespace TorlaNex.Networking.Client.Networking
{
    public class DualStackClient
    {
        // Every host the game names is reached where the one host setting (UnityEngine.Hosts) points; PortOverride > 0 replaces the port.
        public static string HostOverride = UnityEngine.Hosts.Address;
        public static int PortOverride;

        public const byte ConnectionLost = 253;
        const int MaxFrame = 1 << 24;

        public event Action<ByteArr> OnMessage;
        public event Action OnConnected;
        public event Action<Exception> OnError;
        public Action<string> OnDebugMessage;
        public Action<byte> OnDisconnected;

        public Guid session { get; set; }
        public Crypto encryptor { get; set; }

        volatile TcpClient tcp;
        volatile NetworkStream stream;
        readonly ConcurrentQueue<(TcpClient from, Action run)> inbox = new ConcurrentQueue<(TcpClient, Action)>();

        public void Connect(string host, int port)
        {
            Close();
            var c = new TcpClient { NoDelay = true };
            tcp = c;
            host = HostOverride ?? host;
            port = PortOverride > 0 ? PortOverride : port;
            OnDebugMessage?.Invoke("Connecting to " + host + ":" + port);
            Task.Run(() => Receive(c, host, port));
        }

        async Task Receive(TcpClient c, string host, int port)
        {
            try
            {
                await c.ConnectAsync(host, port);
                NetworkStream s = c.GetStream();
                if (tcp == c) stream = s;
                inbox.Enqueue((c, () => OnConnected?.Invoke()));
                var head = new byte[4];
                while (true)
                {
                    await s.ReadExactlyAsync(head);
                    int n = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (n < 0 || n > MaxFrame) throw new InvalidDataException("Bad frame length " + n);
                    var b = new ByteArr();
                    b.SetLength(n);
                    await s.ReadExactlyAsync(b.data, 0, n);
                    inbox.Enqueue((c, () => OnMessage?.Invoke(b)));
                }
            }
            catch (Exception e)
            {
                inbox.Enqueue((c, () =>
                {
                    Close();
                    if (e is EndOfStreamException) OnDebugMessage?.Invoke("Server closed the connection");
                    else OnError?.Invoke(e);
                    OnDisconnected?.Invoke(ConnectionLost);
                }));
            }
        }

        // Runs what arrived since the last call, in order; anything from a connection closed since is dropped.
        public void Update()
        {
            while (inbox.TryDequeue(out var item))
            {
                if (item.from != tcp) continue;
                try { item.run(); }
                catch (Exception e) { OnError?.Invoke(e); }
            }
        }

        public void SendData(ByteArr data, MessageProtocol protocol)
        {
            NetworkStream s = stream;
            if (s == null)
            {
                OnDebugMessage?.Invoke("Not connected: dropped " + data.Length + " bytes");
                return;
            }
            var frame = new byte[4 + data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
            Buffer.BlockCopy(data.data, 0, frame, 4, data.Length);
            try { lock (s) s.Write(frame, 0, frame.Length); }
            catch (Exception e) { OnError?.Invoke(e); }
        }

        public void Disconnect(byte reason)
        {
            if (tcp == null) return;
            Close();
            OnDebugMessage?.Invoke("Disconnected (" + reason + ")");
        }

        void Close()
        {
            TcpClient c = tcp;
            tcp = null;
            stream = null;
            c?.Close();
        }
    }
}

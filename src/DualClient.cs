/*
 * Connects this game client to the lobby and match server and turns incoming network messages into
 * player objects, arena generation and game-state changes. DualClient owns the connection and the
 * static tables of connected and disconnected players, which are keyed by session Guid. The nested
 * static Handler registers one handler per message type and dispatches into those tables. Each
 * NetPlayerProps holds one player's synced state: setters broadcast changes only for the local
 * player, and Recieve_ methods apply values that arrive from the server. NetBroad sends
 * world-object events as a child-index path that the receiving side walks back down. Start must
 * run first, because assigning Handler.client triggers the handler registration before any message
 * can arrive.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using TorlaNex.Utilities;
using TorlaNex.Utilities.NetMessage;
using TorlaNex.Utilities.NetMessage.Interpreters;
using TorlaNex.Networking.Client.Networking;
using TorlaNex.Networking.Messages.GoBoom;

using Vector2 = UnityEngine.Vector2;
using NetLobbyArgs = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.LobbyArgs>;
using NetDC = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Utilities.NetMessage.Interpreters.NByte>;
using NetID = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Utilities.NetMessage.Interpreters.NList<TorlaNex.Utilities.NetMessage.Interpreters.NString>>;
using NetJoin = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.JoinArgs>;
using NetSeed = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Utilities.NetMessage.Interpreters.NInt32>;
using NetWin = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Utilities.NetMessage.Interpreters.NInt32>;
using NetBegin = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Utilities.NetMessage.Interpreters.NInt32>;
using NetSync = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.SyncArgs>;
using NetEvent = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.RelayArgs>;
using NetDischarge = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.DischargeArgs>;
using NetDeath = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.DieArgs>;
using NetPow = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.PowerupArgs>;
using NetBombArea = TorlaNex.Utilities.NetMessage.Message<TorlaNex.Networking.Messages.GoBoom.BomberArgs>;

/// <summary>
/// MonoBehaviour that owns the network client for one multiplayer session. Start connects, Update
/// pumps the client, and OnDestroy disconnects. The nested types do the per-message and per-player
/// work.
/// </summary>
public class DualClient : MonoBehaviour
{
    public GameObject PlayerPrefab;

    /// <summary>
    /// Every player this client knows about, including the local one, keyed by the session Guid
    /// that the server stamps on their messages. The field is static so the static handlers can
    /// reach it, and Start clears it for each new session.
    /// </summary>
    public static Dictionary<Guid, NetPlayerProps> connectedPlayers = new Dictionary<Guid, NetPlayerProps>();

    /// <summary>
    /// Players removed by HandleDC, newest first, because each one is inserted at index 0.
    /// </summary>
    public static List<NetPlayerProps> disconnectedPlayers = new List<NetPlayerProps>();

    public DualStackClient client;

    /// <summary>
    /// Created by the first ArenaSeed message and reused by any later one.
    /// </summary>
    ArenaGenerator generator;

    /// <summary>
    /// Current game state
    /// 0 = lobby
    /// 1 = in game
    /// </summary>
    public static int State = 0;    

    /// <summary>
    /// Set in OnDestroy so that OnDisconnect does nothing after this component starts tearing down.
    /// </summary>
    bool isDestoryed = false;

    int defaultPort = 12000;

    /// <summary>
    /// Two bits that must both be set before this client reports itself ready to the server.
    /// </summary>
    [Flags]
    private enum ReadyFlag
    {
        None = 0,
        GeneratorLoaded = 1,
        AllCharactersLoaded = 2,

        All = GeneratorLoaded | AllCharactersLoaded
    }

    /// <summary>
    /// Current combination of ReadyFlag bits. Only SetReadyFlag changes it.
    /// </summary>
    private ReadyFlag ready = ReadyFlag.None;

    /// <summary>
    /// Integer copy of ready, refreshed on each SetReadyFlag call.
    /// </summary>
    public int debugReady = 0;

    /// <summary>
    /// True after a ClientReady value of 1 was sent and no value of 0 has followed. HandleJoin
    /// clears it so the ready state is sent again.
    /// </summary>
    public bool isReady = false;

    public class ServerConfig
    {
        public class Definition
        {
            public byte ServerVersion = 1;
            public string hostName = string.Empty;
        }

        public static Definition Local = new Definition()
        {
            ServerVersion = 1,
            hostName = "localhost"
        };
        public static Definition Selrolin = new Definition()
        {
            ServerVersion = 1,
            hostName = "203.0.113.10"
        };
        public static Definition AzureProduction = new Definition()
        {
            ServerVersion = 1,
            hostName = "game-lobby.example"
        };
    }

    /// <summary>
    /// Always the AzureProduction definition, so hostName and ServerVersion below both come from
    /// it.
    /// </summary>
    ServerConfig.Definition Current { get { return ServerConfig.AzureProduction; } }

    string hostName { get { return Current.hostName; } }

    byte ServerVersion { get { return Current.ServerVersion; } }

    void Start()
    {
        // This is the first access to Handler, so its static constructor runs here and registers
        // every message handler before Connect below can deliver anything.
        Handler.client = this;
        State = 0;
        // Static player tables survive scene reloads, so each new session starts them empty.
        connectedPlayers.Clear();
        disconnectedPlayers.Clear();
        client = new DualStackClient();
        // The message, connect and error callbacks are added with +=, while the debug and
        // disconnect callbacks replace any earlier delegate with =.
        client.OnMessage += RecievedMessage;
        client.OnConnected += Connected;
        client.OnError += Error;
        client.OnDebugMessage = DebugMessage;
        client.OnDisconnected = OnDisconnect;
        client.Connect(hostName, defaultPort);
        if (NetworkLoading.active)
            NetworkLoading.active.SetState(0);
        // World objects that broadcast events through EventBroadcaster.active now go through
        // NetBroad to the server. OnDestroy sets it back to null.
        EventBroadcaster.active = new NetBroad(this);
    }

    void OnEnable()
    {
        Debugger.OnDebug += DebuggerLog;
    }

    void OnDisable()
    {
        Debugger.OnDebug -= DebuggerLog;
    }

    void DebuggerLog(string s)
    {
        DC.Log(s, DC.Person.All, "Networking", null);
    }

    // Update is called once per frame
    void Update()
    {
        // Guards against Update running before Start has created the client.
        if (null != client)
            client.Update();
    }

    void OnDestroy()
    {
        // Set before Disconnect so any OnDisconnect callback that follows returns at once instead
        // of rebuilding UI.
        isDestoryed = true;
        EventBroadcaster.active = null;
        client.Disconnect(254);
    }

    void DebugMessage(string m)
    {
        DC.Log(m, DC.Person.All, "Networking", null);
    }

    void Error(Exception ex)
    {
        DC.Error(ex, DC.Person.All, "Networking", null, false);
    }

    void Connected()
    {
        DC.Log("Connected!", DC.Person.All, "Networking", null);
    }

    public void Send(IMessage data, bool autoDispose = true)
    {
        Send(data, data.Protocol, autoDispose);
    }

    /// <summary>
    /// Prepares and sends a message. Identified messages get the current UTC ticks and this
    /// connection's session. Byte-serialisable messages are written into a pooled ByteArr and sent.
    /// Disposal happens last, unless autoDispose is false, so the caller can keep using the
    /// message.
    /// </summary>
    public void Send(IMessage data, MessageProtocol protocol, bool autoDispose = true)
    {
        if (data is IMessageID)
        {
            IMessageID msg = (IMessageID)data;
            msg.Ticks = DateTime.UtcNow.Ticks;
            if (data.Debug)
                DC.Log("Sending " + (MsgType)msg.Type + " " + msg.Ticks, DC.Person.All, string.Empty, null);
            msg.Session = client.session;
        }
        // The buffer is sized to byteSize exactly, and Empty writes into it from position 0,
        // advancing pos as it goes.
        if (data is IByteReference)
        {
            IByteReference d = (IByteReference)data;
            ByteArr buff = ObjectPool<ByteArr>.Get();
            buff.SetLength(d.byteSize);
            int pos = 0;
            d.Empty(buff, ref pos);
            client.SendData(buff, protocol);
        }
        if (autoDispose)
            data.Dispose();
    }

    void RecievedMessage(ByteArr bytes)
    {
        // Raw bytes go straight to MessageHandle, which dispatches them to the handlers that
        // Handler registered by message type.
        MessageHandle.Create(bytes);
    }

    /// <summary>
    /// Creates the scene object for a player and links it both ways: props.player points at its
    /// NetworkPlayer, and Setup hands the props back to it.
    /// </summary>
    void CreatePlayer(NetPlayerProps props, bool local)
    {
        props.isLocal = local;
        // Spawned 100 units up at the origin. A later Respawn or position sync moves it to its
        // real place.
        var go = Instantiate(PlayerPrefab, new Vector3(0f, 100f, 0f), Quaternion.identity);
        props.player = go.GetComponent<NetworkPlayer>();
        props.player.Setup(props, local);
        DC.Log("Created Player " + go, DC.Person.All, "Networking", null);
    }

    /// <summary>
    /// Reacts to losing the connection, depending on State. In the lobby it tears down the arena
    /// root block and every player object, clears both tables, and opens an error popup only for
    /// reason 253. In a match it records a disconnect as the death cause, unless one is already
    /// cached, and ends the local player's game.
    /// </summary>
    void OnDisconnect(byte reason)
    {
        if (isDestoryed)
            return;
        if (State == 0)
        {
            if (Generator.active != null)
            {
                Generator.active.DestoryBlock(new Generator.Coord(0, 0));
            }
            foreach (KeyValuePair<Guid, NetPlayerProps> p in connectedPlayers)
            {
                // Each entry is assumed to have a spawned player, which CreatePlayer gives every
                // entry it adds.
                Destroy(p.Value.player.gameObject);
            }
            connectedPlayers.Clear();
            disconnectedPlayers.Clear();
            if (reason == 253)
            {
                CanvasController.self.OpenPopup("Pop14_Error", new EasyDictionary()
                {
                    { "OnClose", new Action(BackToMainMenu) }
                }, "UI/Screens/");
            }
        }
        else if (State == 1)
        {
            // A cause recorded earlier, such as a win, is kept rather than overwritten.
            if (TallyMenu.cachedDeathData == null)
                TallyMenu.cachedDeathData = new EasyDictionary().Add("DamageType", "Multiplayer_Disconnect");
            Player.Local.End();
        }
    }

    void BackToMainMenu()
    {
        CanvasController.self.OpenScreen("Loading", new EasyDictionary()
        .Add("Animate", true)
        .Add("Scene", "Main"), true);
    }

    /// <summary>
    /// Waits 3 seconds, then reconnects to the same host and port and resets the loading screen to
    /// state 0. HandleDC starts it when the server turns this client away.
    /// </summary>
    IEnumerator TryConnect()
    {
        yield return new WaitForSeconds(3f);
        client.Connect(hostName, defaultPort);
        if (NetworkLoading.active)
            NetworkLoading.active.SetState(0);
    }

    /// <summary>
    /// Sets or clears one ReadyFlag bit, then reports a change of readiness to the server. For
    /// example, with GeneratorLoaded already set, passing AllCharactersLoaded and true makes ready
    /// equal All. If isReady was false, a ClientReady value of 1 is sent and isReady becomes true.
    /// </summary>
    void SetReadyFlag(ReadyFlag flag, bool isReady)
    {
        DC.Log("Ready flag " + flag + ":" + isReady, DC.Person.All, "Networking", null);
        if (isReady)
            ready |= flag;
        else
            ready &= ~flag;

        debugReady = (int)ready;

        // Checked before the else branch, so a ready message goes out only on the transition into
        // All while not yet marked ready.
        if (ready == ReadyFlag.All && !this.isReady)
        {
            this.isReady = true;
            DC.Log("Sending " + true, DC.Person.All, "Networking", null);

            Message<NByte> readyMsg = MessageHandle.Create<NByte>((byte)MsgType.ClientReady);
            readyMsg.Content.value = 1;
            Send(readyMsg);
        }
        else if (this.isReady)
        {
            // Reached whenever isReady was already true and the first branch did not fire. A
            // ClientReady value of 0 is sent and isReady is cleared.
            this.isReady = false;
            DC.Log("Sending " + false, DC.Person.All, "Networking", null);

            Message<NByte> notReadyMsg = MessageHandle.Create<NByte>((byte)MsgType.ClientReady);
            notReadyMsg.Content.value = 0;
            Send(notReadyMsg);
        }
    }

    /// <summary>
    /// Runs after the generator reports it has finished, and polls once per frame until AsyncLoader
    /// stops loading. Then it moves every known player to the start position chosen by its PlayerID
    /// and marks GeneratorLoaded, which can complete readiness.
    /// </summary>
    IEnumerator WaitForAsyncLoader()
    {
        while (AsyncLoader.IsLoading)
            yield return 0;
        DC.Log("Connected players after generator load " + connectedPlayers.Count, DC.Person.All, "Networking", null);
        foreach (NetPlayerProps p in connectedPlayers.Values)
        {
            p.Respawn(Generator.active.GetStartPositionIndex(Vector3.zero, p.PlayerID));
        }
        SetReadyFlag(ReadyFlag.GeneratorLoaded, true);
    }

    /// <summary>
    /// Shows a sphere of scale r at pos for t seconds, then destroys it.
    /// </summary>
    IEnumerator TempSphere(Vector3 pos, float r, float t)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.transform.position = pos;
        go.transform.localScale = Vector3.one * r;
        yield return new WaitForSeconds(t);
        Destroy(go);
    }

    #region HANDLERS
    /// <summary>
    /// Static table of network message handlers. They all act through the single DualClient stored
    /// in client.
    /// </summary>
    static class Handler
    {
        /// <summary>
        /// Assigned in DualClient.Start. Every handler dereferences it.
        /// </summary>
        public static DualClient client;
        #region LocalConnection

        /// <summary>
        /// Pickup boxes currently in the arena, keyed by the powerup ID from the server.
        /// </summary>
        static Dictionary<byte, GameObject> CurrentAbilityBoxes = new Dictionary<byte, GameObject>();

        #endregion

        // Startup method
        static Handler()
        {
            // Each message type byte maps to a handler that receives the message already typed by
            // its content interpreter. One handler is registered per message type.
            MessageHandle.AddHandle((byte)MsgType.SetID, new MessageHandleType<NList<NString>>(HandleSetID));
            MessageHandle.AddHandle((byte)MsgType.NewPlayer, new MessageHandleType<JoinArgs>(HandleJoin));
            MessageHandle.AddHandle((byte)MsgType.LobbyArgs, new MessageHandleType<LobbyArgs>(HandleLobbyArgs));
            MessageHandle.AddHandle((byte)MsgType.ArenaSeed, new MessageHandleType<NInt32>(HandleArenaSeed));
            MessageHandle.AddHandle((byte)MsgType.Disconnection, new MessageHandleType<NByte>(HandleDC));
            MessageHandle.AddHandle((byte)MsgType.Win, new MessageHandleType<NInt32>(HandleWin));
            MessageHandle.AddHandle((byte)MsgType.Begin, new MessageHandleType<NInt32>(HandleBegin));
            MessageHandle.AddHandle((byte)MsgType.Sync, new MessageHandleType<SyncArgs>(HandleSync));
            MessageHandle.AddHandle((byte)MsgType.PlayerDischarge, new MessageHandleType<DischargeArgs>(HandleDischarge));
            MessageHandle.AddHandle((byte)MsgType.Death, new MessageHandleType<DieArgs>(HandleDeath));
            MessageHandle.AddHandle((byte)MsgType.Relay, new MessageHandleType<RelayArgs>(HandleRelay));
            MessageHandle.AddHandle((byte)MsgType.Powerup, new MessageHandleType<PowerupArgs>(HandlePowerup));
            MessageHandle.AddHandle((byte)MsgType.Bomb, new MessageHandleType<BomberArgs>(HandleBomb));
        }

        // Handles
        #region Handles

        static void HandleLobbyArgs(NetLobbyArgs message)
        {
            // Passes the lobby close date to the loading screen, if that screen exists.
            if(NetworkLoading.active)
                NetworkLoading.active.SetCloseDate(message.Content.CloseDate);
        }

        /// <summary>
        /// Handles the server assigning this client its identity. It stores the session and builds
        /// the Crypto from the first two strings in the list. It then creates and registers the
        /// local player and sends the name, selected character and server version. Finally it marks
        /// AllCharactersLoaded.
        /// </summary>
        static void HandleSetID(NetID message)
        {
            client.client.session = message.Session;
            client.client.encryptor = new Crypto(message.Content[0].value, message.Content[1].value);

            DC.Log("Crypto keys received", DC.Person.All, "Networking", null);

            NetPlayerProps p = new NetPlayerProps(client);
            client.CreatePlayer(p, true);
            DualClient.connectedPlayers.Add(message.Session, p);
            // Send Connection Args
            Message<ConnectionArgs> cName = MessageHandle.Create<ConnectionArgs>((byte)MsgType.ConnectionArgs);
            ConnectionArgs name = cName.Content;
            // With no friendly name yet, the name is requested asynchronously, and SendName later
            // sets it through the Name property, which syncs it. Name stays unset in the message
            // sent now.
            if (string.IsNullOrEmpty(LeaderBoards.Tournament.FriendlyName))
                LeaderBoards.Tournament.Get(SendName);
            else
                name.Name = LeaderBoards.Tournament.FriendlyName;
            // Copies the outgoing name into the local props without sending a separate sync.
            p.Recieve_Name(name.Get<NString>("Name"));
            name.Character = (ushort)p.player.Player.SelectedCharacter; // Set selected character here
            name.ServerVersion = client.ServerVersion;
            client.Send(cName);
            if(NetworkLoading.active)
                NetworkLoading.active.SetNumPlayers(DualClient.connectedPlayers.Count);
            DC.Log("Got ID " + client.client.session, DC.Person.All, "Networking", null);
            client.SetReadyFlag(ReadyFlag.AllCharactersLoaded, true);
        }

        /// <summary>
        /// Callback for the friendly-name request. It sets the local player's name through the Name
        /// setter, which sends a Name sync, and falls back to "Unknown" if no name came back.
        /// </summary>
        static void SendName(IDictionary data)
        {
            NetPlayerProps props = (NetPlayerProps)Player.Local.props;
            if (props != null)
            {
                if (string.IsNullOrEmpty(LeaderBoards.Tournament.FriendlyName))
                {
                    props.Name = "Unknown";
                }
                else
                {
                    props.Name = LeaderBoards.Tournament.FriendlyName;
                }
            }
        }

        /// <summary>
        /// Handles another player joining: creates a remote player, registers it by session, and
        /// applies the sync data bundled in the join message.
        /// </summary>
        static void HandleJoin(NetJoin message)
        {
            // Cleared before SetReadyFlag below, so that when both flags are already set a fresh
            // ready message goes out for the new player.
            client.isReady = false;
            NetPlayerProps p = new NetPlayerProps(client);
            client.CreatePlayer(p, false);
            DualClient.connectedPlayers.Add(message.Session, p);

            if(NetworkLoading.active)
                NetworkLoading.active.SetNumPlayers(DualClient.connectedPlayers.Count);
            p.SyncRecieved(message.Content.args.Data, message.Session);
            // This handler disposes the message itself once its sync data has been applied.
            message.Dispose();
            client.SetReadyFlag(ReadyFlag.AllCharactersLoaded, true);
        }

        /// <summary>
        /// Removes a player by session. Unknown sessions are ignored. A timeout plays a death
        /// first, and in the lobby the player's health holder and object are destroyed. The entry
        /// then moves from connectedPlayers to the front of disconnectedPlayers. If the session is
        /// this client's own, the reason decides whether to retry or return to the main menu.
        /// </summary>
        static void HandleDC(NetDC message)
        {
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;
            byte reason = message.Content.value;
            string debugMsg = "Removing player " + p.PlayerID + " due to reason " + (DisconnectionType)reason;
            GameObject o = p.player.gameObject;
            DC.Log(debugMsg, DC.Person.All, "Networking", o);
            // A timed-out player goes through the death path before removal, so the Health check
            // in NET_DoDeath decides between a final death and a knock-back.
            if (reason == (byte)DisconnectionType.TimeOut)
                p.NET_DoDeath(new DeathArgs()
                {
                    Type = "Multiplayer_TimeOut"
                });
            if (State == 0)
            {
                Destroy(p.player.HealthPrefab.transform.parent.gameObject);
                Destroy(p.player.gameObject);
            }
            DualClient.connectedPlayers.Remove(message.Session);
            DualClient.disconnectedPlayers.Insert(0, p);

            if (message.Session == client.client.session)
            {
                // These three refusals show the reason on the loading screen and try connecting
                // again after 3 seconds, through TryConnect.
                if (reason == (byte)DisconnectionType.MatchHasBegun || reason == (byte)DisconnectionType.LobbyFull || reason == (byte)DisconnectionType.VersionMismatch)
                {
                    NetworkLoading.active.SetState(reason);
                    client.StartCoroutine(client.TryConnect());
                }
                else if (reason == (byte)DisconnectionType.ServerQuit)
                {
                    if(NetworkLoading.active)
                        NetworkLoading.active.SendStats(false);
                    CanvasController.self.OpenPopup("Pop14_Error", new EasyDictionary()
                    {
                        { "OnClose", new Action(client.BackToMainMenu) }
                    }, "UI/Screens/"); // Odd... Server closed
                }
            }
            else
            {
                // Another player left, so only the visible player count changes.
                if(NetworkLoading.active)
                    NetworkLoading.active.SetNumPlayers(DualClient.connectedPlayers.Count);
            }
        }

        /// <summary>
        /// A Spawned message creates a pickup box at the server position, unless a live box with
        /// that ID already exists. Any other message removes the box and, if the sender is known,
        /// gives that player the ability event for the powerup type. Unlisted types give nothing.
        /// </summary>
        static void HandlePowerup(NetPow message)
        {
            PowerupArgs args = message.Content;
            if (args.Spawned)
            {
                // The bool test on a GameObject is false for destroyed objects, so a destroyed box
                // with the same ID is replaced rather than skipped.
                if (CurrentAbilityBoxes.ContainsKey(args.ID) && CurrentAbilityBoxes[args.ID])
                    return;
                Vector2 pos = new Vector2(args.pos.x, args.pos.y);

                GameObject go = Instantiate(Resources.Load<GameObject>("GameAssets/Prefabs/Collectables/AbilityBoxWB"), NetPlayerProps.ServerPosToWorld(pos), Quaternion.identity);
                if (CurrentAbilityBoxes.ContainsKey(args.ID))
                    CurrentAbilityBoxes[args.ID] = go;
                else
                    CurrentAbilityBoxes.Add(args.ID, go);
            }
            else
            {
                // The box is removed even when the collecting player is not in connectedPlayers.
                if (CurrentAbilityBoxes[args.ID])
                    Destroy(CurrentAbilityBoxes[args.ID]);
                NetPlayerProps p;
                if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                    return;

                string Event = string.Empty;
                switch (args.Type)
                {
                    case (byte)AbilityEnum.Invincibility:
                        Event = "Invulnerability";
                        break;
                    case (byte)AbilityEnum.QuickCharge:
                        Event = "SpeedBoost";
                        break;
                    case (byte)AbilityEnum.InstantRampage:
                        Event = "InstantRampage";
                        break;
                }
                if (string.IsNullOrEmpty(Event))
                    return;
                // Only three ability types map to an event name. Any other type returned above
                // with Event still empty.
                p.player.messenger.SendEvent(p.player, Messenger.Events.RecieveAbility.Build(Event), null, true);
            }
        }

        /// <summary>
        /// Moves the loading screen to state 2 and builds the arena from the server seed. The first
        /// seed creates the generator and wires its loading events: starting a load clears
        /// GeneratorLoaded, which can send not-ready, and finishing a load starts
        /// WaitForAsyncLoader. A later seed re-initialises the existing generator.
        /// </summary>
        static void HandleArenaSeed(NetSeed message)
        {
            if(NetworkLoading.active)
                NetworkLoading.active.SetState(2);
            int seed = message.Content.value;
            DC.Log("Recieved Seed", DC.Person.All, "Networking", null);
            if (client.generator == null)
            {
                GameObject go = Instantiate(ArenaGenerator.Resource);
                client.generator = go.GetComponent<ArenaGenerator>();
                client.generator.Init(seed);
                Generator.active.OnBeginLoading += () =>
                {
                    client.SetReadyFlag(ReadyFlag.GeneratorLoaded, false);
                };
                Generator.active.OnFinishedLoading += () =>
                {
                    client.StartCoroutine(client.WaitForAsyncLoader());
                };
            }
            else
            {
                // Recieving seed should only ever happen once.
                client.generator.Init(seed);
            }
        }

        /// <summary>
        /// Ignored outside a match and for sessions not in the table. Only the local player's own
        /// win caches the win result, takes a screenshot, ends the game and disconnects.
        /// </summary>
        static void HandleWin(NetWin message)
        {
            if (State != 1)
                return;
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;
            if (p == Player.Local.props)
            {
                TallyMenu.cachedDeathData = new EasyDictionary()
                {
                    { "DamageType", "Multiplayer_Win" }
                };
                InGameScreenshot.DoScreenShot(p.player, 2, false, "UI/Misc/ScreenshotSetup");
                p.player.Player.End();
                p.EndGame();
            }
        }

        /// <summary>
        /// Switches State to in-game, tells the loading screen the game is loaded, and starts every
        /// known player with the argument 3.
        /// </summary>
        static void HandleBegin(NetBegin message)
        {
            State = 1;
            NetworkLoading.active.OnGameLoaded();
            foreach (NetPlayerProps p in DualClient.connectedPlayers.Values)
                p.player.Player.Begin(3);
        }

        /// <summary>
        /// Applies a batch of synced values to the player who sent them. Unknown sessions are
        /// dropped.
        /// </summary>
        static void HandleSync(NetSync message)
        {
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;          
            p.SyncRecieved(message.Content.Data, message.Session);
        }

        /// <summary>
        /// Relays a world-object event from another player to the matching object in this client's
        /// arena.
        /// </summary>
        static void HandleRelay(NetEvent message)
        {
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;
            p.EventRecieved(message.Content);
        }

        /// <summary>
        /// Plays the sender's ability. EventRange 40 is the value that Discharge sends when the
        /// rampage is ready, and it is passed on as true. Any other value is passed as false.
        /// </summary>
        static void HandleDischarge(NetDischarge message)
        {
            DischargeArgs args = message.Content;
            
            DC.Log("Recieved Discharge for " + message.Session + ":" + message.Ticks + ":" + args.EventRange, DC.Person.All, "Networking", null);
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;

            p.player.Player.CurrentAbility.DoEvents(args.EventRange == 40);
            p.player.Player.CurrentAbility.DoEffect(args.EventRange == 40);
        }

        /// <summary>
        /// Region arrives counted from 1. For Region 3, cut is 2, and the third bomb area is
        /// activated if bombAreas has at least 3 entries. The seed, seed offset and stagger times
        /// are handed over as a dictionary.
        /// </summary>
        static void HandleBomb(NetBombArea message)
        {
            if (ArenaEventManager.active)
            {
                BomberArgs args = message.Content;
                int cut = args.Region - 1; // Convert for 0 indexing
                if (ArenaEventManager.active.bombAreas.Length > cut)
                {
                    List<float> randoms = new List<float>();
                    NList<NFloat> rand = args.Staggers;
                    for (int i = 0; i < rand.Count; i++)
                    {
                        randoms.Add(rand[i].value);
                    }
                    EasyDictionary gib = new EasyDictionary()
                    {
                        { "pSeed", args.Seed },
                        { "pSeedOffset", (int)args.SeedOffset },
                        { "staggers", randoms }
                    };
                    ArenaEventManager.active.bombAreas[cut].Activate(gib);
                }
            }
        }

        /// <summary>
        /// Applies a death reported by the server to the player in the message. The local player
        /// gains 100 score when it is the listed source. Targets that are invulnerable or shielding
        /// take no death.
        /// </summary>
        static void HandleDeath(NetDeath message)
        {
            NetPlayerProps p;
            if (!DualClient.connectedPlayers.TryGetValue(message.Session, out p))
                return;
            DieArgs args = message.Content;
            NetPlayerProps source;
            // The source may be unknown, which leaves source null. It is then passed on to
            // Recieve_Death as null.
            DualClient.connectedPlayers.TryGetValue(message.Content.Source, out source);
            if (source == Player.Local.props)
                source.Score += 100f;

            if (p.InVulnerable > 0f)
                return;
            if (p.IsShielding)
                return;
            p.Recieve_Death(args, source);
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Per-player state. For the local player, setters change a value and also send it to the
    /// server as sync data. Recieve_ methods apply values from the server without sending them
    /// back. It also plays death animations and translates server positions into world space.
    /// </summary>
    public class NetPlayerProps : IPlayerProperties
    {
        /// <summary>
        /// Sync key to typed callback. SyncRecieved looks values up here.
        /// </summary>
        public Dictionary<byte, ISyncFunnel> SyncCallbacks;

        public NetworkPlayer player;

        public DualClient client;

        /// <summary>
        /// Receives position updates and respawns, and controls whether the player can move.
        /// Respawn, Fall and FlyAway dereference it without a null check.
        /// </summary>
        public IServerPosition OnPositionUpdate;

        public bool isLocal;

        public int PlayerID;

        string _Name;

        /// <summary>
        /// Last position received from the server, converted to world space.
        /// </summary>
        public Vector3 Network_position;

        public Vector3 _position;

        GameObject Cube = null;

        Vector3 _input;

        string _DamageType;

        bool _isDead;

        bool _FingerDown;

        int _Coins;

        float _Score;

        int _Health;

        /// <summary>
        /// Non-null while a death is playing. Recieve_Death ignores new deaths while it is set, and
        /// Fall and FlyAway clear it when they finish.
        /// </summary>
        DeathArgs CurrentDeath;
        
        float _InVulnerable;

        bool _IsRampaging;

        GameObject model;

        public float _Charge;

        readonly int AlphaID = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// Registers the content type read for each sync key, so incoming sync values arrive as the
        /// types the callbacks below expect.
        /// </summary>
        static NetPlayerProps()
        {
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

        public NetPlayerProps(DualClient client)
        {
            this.client = client;

            // One funnel per sync key. Each funnel calls the matching Recieve_ method once the
            // value has the right type.
            SyncCallbacks = new Dictionary<byte, ISyncFunnel>()
            {
                { (byte)SyncDataType.PlayerID, new SyncFunnel<NInt32>(Recieve_PlayerID) },
                { (byte)SyncDataType.Position, new SyncFunnel<PositionArgs>(Recieve_Position) },
                { (byte)SyncDataType.DamageType, new SyncFunnel<NString>(Recieve_DamageType) },
                { (byte)SyncDataType.PlayerIsDead, new SyncFunnel<NByte>(Recieve_isDead) },
                { (byte)SyncDataType.Coins, new SyncFunnel<NInt32>(Recieve_Coins) },
                { (byte)SyncDataType.Score, new SyncFunnel<NFloat>(Recieve_Score) },
                { (byte)SyncDataType.Health, new SyncFunnel<NInt32>(Recieve_Health) },
                { (byte)SyncDataType.Invulernable, new SyncFunnel<NByte>(Recieve_InVulnerable) },
                { (byte)SyncDataType.Rampaging, new SyncFunnel<NByte>(Recieve_IsRampaging) },
                { (byte)SyncDataType.CharacterID, new SyncFunnel<NUShort>(Recieve_Character) },
                { (byte)SyncDataType.Charge, new SyncFunnel<NFloat>(Recieve_Charge) },
                { (byte)SyncDataType.FingerDown, new SyncFunnel<NByte>(Recieve_FingerDown) },
                { (byte)SyncDataType.Name, new SyncFunnel<NString>(Recieve_Name) }
            };
        }

        /// <summary>
        /// The four typed overloads fill a pooled SyncData of the matching interpreter type. They
        /// do nothing for remote players, so setters can call them unconditionally.
        /// </summary>
        public void SendSyncData(byte Key, string data)
        {
            if (!isLocal)
                return;
            ISyncData d = ObjectPool<SyncData<NString>>.Get();
            ((SyncData<NString>)d).Key = Key;
            ((SyncData<NString>)d).Value.value = data;
            SendSyncData(d);
        }

        public void SendSyncData(byte Key, int data)
        {
            if (!isLocal)
                return;
            ISyncData d = ObjectPool<SyncData<NInt32>>.Get();
            ((SyncData<NInt32>)d).Key = Key;
            ((SyncData<NInt32>)d).Value.value = data;
            SendSyncData(d);
        }

        public void SendSyncData(byte Key, byte data)
        {
            if (!isLocal)
                return;
            ISyncData d = ObjectPool<SyncData<NByte>>.Get();
            ((SyncData<NByte>)d).Key = Key;
            ((SyncData<NByte>)d).Value.value = data;
            SendSyncData(d);
        }

        public void SendSyncData(byte Key, float data)
        {
            if (!isLocal)
                return;
            ISyncData d = ObjectPool<SyncData<NFloat>>.Get();
            ((SyncData<NFloat>)d).Key = Key;
            ((SyncData<NFloat>)d).Value.value = data;
            SendSyncData(d);
        }

        public void SendSyncData(ISyncData data)
        {
            SendSyncData(data, MessageProtocol.Tcp);
        }

        /// <summary>
        /// Sends one value in its own Sync message. For a remote player the data is disposed
        /// instead, since only the local player reports state.
        /// </summary>
        public void SendSyncData(ISyncData data, MessageProtocol protocol)
        {
            if (!isLocal)
            {
                data.Dispose();
                return;
            }
            NetSync msg = MessageHandle.Create<SyncArgs>((byte)MsgType.Sync);
            msg.Content.Data.Add(data);
            client.Send(msg, protocol);
        }

        /// <summary>
        /// For example, PlayerID 2 gives "Multiplayer_Player_2". The same key is used for the
        /// palette lookup in FlyAway.
        /// </summary>
        public string PlayerColorID { get { return "Multiplayer_Player_" + this.PlayerID; } }

        /// <summary>
        /// Stores the player index, moves the player to that index's start position if an arena
        /// exists, and recolours the health holder and every spawned health marker. Any exception
        /// is logged instead of propagating into SyncRecieved's loop.
        /// </summary>
        public void Recieve_PlayerID(NInt32 netval)
        {
            int v = netval.value;
            DC.Log("Recieved ID " + v + " : " + Generator.active, DC.Person.All, string.Empty, null);
            try
            {
                PlayerID = v;
                if (Generator.active != null)
                    Respawn(Generator.active.GetStartPositionIndex(Vector3.zero, this.PlayerID));
                player.HealthPrefab.GetComponentInChildren<SimpleMeshcolor>(true).ColorKeyString = PlayerColorID;
                for (int i = 0; i < player.SpawnedHealths.Count; i++)
                {
                    player.SpawnedHealths[i].GetComponentInChildren<SimpleMeshcolor>(true).ColorKeyString = PlayerColorID;
                }
                player.Player.ColorMod_Int = v;
            }
            catch(Exception e)
            {
                // bad things...
                DC.Error(e, DC.Person.All, "Networking", null, false);
            }
        }

        public string Name
        {
            get
            {
                return _Name;
            }
            // Setting Name sends it as sync. Recieve_Name below only stores the value.
            set
            {
                _Name = value;
                SendSyncData((byte)SyncDataType.Name, value);
            }
        }

        public void Recieve_Name(NString val)
        {
            _Name = val.value;
            DC.Log("Recieved Player Name \"" + val + "\"", player);
        }

        public void Recieve_Character(NUShort val)
        {
            player.Player.SelectedCharacter = val.value;
            DC.Log("Recieved Player " + val, player);
        }

        public Vector3 position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Converts the server's 2D position to world space, keeps it as Network_position, and
        /// forwards it with its move number to OnPositionUpdate.
        /// </summary>
        public void Recieve_Position(PositionArgs posi)
        {
            Vector2 pos = new Vector2(posi.pos.x, posi.pos.y);
            Vector3 world = ServerPosToWorld(pos);
            this.Network_position = world;
            if (OnPositionUpdate != null)
                OnPositionUpdate.OnStateChange(world, posi.MoveNum);
        }

        public void Respawn(Vector3 pos)
        {
            OnPositionUpdate.PositionMove(pos);
        }

        /// <summary>
        /// Places a 5-unit cube over temp, raised by half its height so its base sits at temp. The
        /// cube is created on first use.
        /// </summary>
        private void DebugServerPosition(Vector3 temp)
        {
            if (!Cube)
            {
                Cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Cube.transform.localScale = new Vector3(5, 5, 5);
            }
            Cube.transform.position = temp + Vector3.up * 2.5f;
        }

        /// <summary>
        /// Player Input
        /// </summary>
        public Vector3 input
        {
            get
            {
                return _input;
            }
            // Forwards input to OnPositionUpdate when one is attached. Input is not synced.
            set
            {
                _input = value;
                if (OnPositionUpdate != null)
                    OnPositionUpdate.LocalInput(value);
            }
        }

        public string DamageType
        {
            get
            {
                return _DamageType;
            }
            set
            {
                _DamageType = value;
                SendSyncData((byte)SyncDataType.DamageType, value); 
            }
        }

        public void Recieve_DamageType(NString val)
        {
            _DamageType = val.value;
        }

        /// <summary>
        /// Sent as a byte: 1 for true and 0 for false. Recieve_isDead treats only 1 as true.
        /// </summary>
        public bool isDead
        {
            get
            {
                return _isDead;
            }
            set
            {
                _isDead = value;
                SendSyncData((byte)SyncDataType.PlayerIsDead, (byte)(value ? 1 : 0));
            }
        }

        public void Recieve_isDead(NByte val)
        {
            _isDead = (val.value == 1);
        }

        public bool FingerDown
        {
            get
            {
                return _FingerDown;
            }
            // Unlike most setters here, this one sends no sync.
            set
            {
                _FingerDown = value;
            }
        }

        public void Recieve_FingerDown(NByte val)
        {
            _FingerDown = (val.value == 1);
        }

        public int Coins
        {
            get
            {
                return _Coins;
            }
            // Coins, Score and Health setters apply the value locally first, which refreshes the
            // game menu, and then send it.
            set
            {
                Recieve_Coins(value);
                SendSyncData((byte)SyncDataType.Coins, value);
            }
        }

        public void Recieve_Coins(NInt32 val)
        {
            Recieve_Coins(val.value);
        }

        void Recieve_Coins(int v)
        {
            _Coins = v;
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.SetCoins(player, _Coins);
        }

        public float Score
        {
            get
            {
                return _Score;
            }
            set
            {
                Recieve_Score(value);
                SendSyncData((byte)SyncDataType.Score, value);
            }
        }

        public void Recieve_Score(NFloat val)
        {
            Recieve_Score(val.value);
        }

        void Recieve_Score(float val)
        {
            _Score = val;
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.SetCurrentScore(player, val);
        }

        public int Health
        {
            get
            {
                return _Health;
            }
            set
            {
                Recieve_Health(value);
                SendSyncData((byte)SyncDataType.Health, value);
            }
        }

        public void Recieve_Health(NInt32 val)
        {
            Recieve_Health(val.value);
        }

        /// <summary>
        /// Updates the health markers when the value changes and the health holder exists. A drop
        /// plays a flare. Markers above the new count are popped, and missing ones are cloned from
        /// HealthPrefab. For example, going from 3 to 1 removes indices 2 and 1. The markers are
        /// then spread evenly around the holder: with 4, they sit 90 degrees apart.
        /// </summary>
        void Recieve_Health(int value)
        {
            if(_Health != value && player.HealthPrefab)
            {
                DC.Log("Recieve Health " + value, DC.Person.All, string.Empty, null);
                if (_Health > value)
                {
                    AssetCatalog.Instantiate("MP_DeathFlare_" + player.Player.ColorMod_Str, player.transform.position);
                }

                // Runs from the last index down while i is at least value, so RemoveAt never
                // shifts an entry that has not been visited yet.
                for (int i = player.SpawnedHealths.Count - 1; i > (value - 1) && i >= 0; i--)
                {
                    AssetCatalog.Instantiate("MP_BalloonPop_" + player.Player.ColorMod_Str, player.SpawnedHealths[i].transform.position);
                    Destroy(player.SpawnedHealths[i]);
                    player.SpawnedHealths.RemoveAt(i);
                }

                for (int i = player.SpawnedHealths.Count; i < value; i++)
                {
                    GameObject go = Instantiate(player.HealthPrefab, player.HealthPrefab.transform.parent, false);
                    go.SetActive(true);
                    player.SpawnedHealths.Add(go);
                }

                if(value > 0)
                {
                    // value is greater than 0 here, so the division is safe.
                    float current_angle = 360f / value;
                    Vector3 p = player.HealthPrefab.transform.localPosition;
                    Vector3 s = Vector3.one;
                    Matrix4x4 rot = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
                    for (int i = 0; i < value; i++)
                    {
                        rot.SetTRS(Vector3.zero, Quaternion.Euler(0, current_angle * i, 0), Vector3.one);
                        if (player.SpawnedHealths[i])
                            player.SpawnedHealths[i].transform.localPosition = rot.MultiplyPoint3x4(p);
                    }
                }
            }
            // The stored value and the menu update whether or not the markers changed.
            _Health = value;
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.OnHealthUpdated(player, value);
        }

        /// <summary>
        /// Builds a DeathArgs from the server's DieArgs and plays it, unless a death is already
        /// playing. An empty type with no cached result becomes Multiplayer_Disconnect.
        /// </summary>
        public void Recieve_Death(DieArgs args, NetPlayerProps Source)
        {
            if (CurrentDeath != null)
                return;
            CurrentDeath = new DeathArgs();
            CurrentDeath.Start = new Vector2(args.origin.x, args.origin.y);
            CurrentDeath.End = new Vector2(args.destination.x, args.destination.y);
            CurrentDeath.Type = args.Type;
            CurrentDeath.mpSource = Source;
            if (string.IsNullOrEmpty(CurrentDeath.Type) && TallyMenu.cachedDeathData == null)
            {
                CurrentDeath.Type = "Multiplayer_Disconnect";
            }
            NET_DoDeath(CurrentDeath);
        }

        /// <summary>
        /// Local death entry point. If a death is already playing, it is cancelled: animation
        /// state, renderers, model, movement and input are restored, and its coroutine is stopped.
        /// The new death is then sent to the server and played here.
        /// </summary>
        public void DoDeath(DeathArgs args)
        {
            if (CurrentDeath != null)
            {
                player.Player.Anim.SetInteger(Player.DeathHash, 0);
                player.transform.up = Vector3.up;
                List<Renderer> all = new List<Renderer>();
                foreach (Renderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                    all.Add(r);
                foreach (Renderer r in model.GetComponentsInChildren<MeshRenderer>())
                    all.Add(r);
                for (int i = 0; i < all.Count; i++)
                    if (all[i])
                        all[i].enabled = true;
                model.SetActive(true);
                OnPositionUpdate.EnableMoving = true;
                GameInput.current.enabled = true;
                player.StopCoroutine(CurrentDeath.Routine);
            }
            CurrentDeath = args;

            NetDeath msg = MessageHandle.Create<DieArgs>((byte)MsgType.Death);
            msg.Debug = true;
            DieArgs a = msg.Content;
            a.Type = args.Type;
            a.origin.x = args.Start.x;
            a.origin.y = args.Start.y;
            a.destination.x = args.End.x;
            a.destination.y = args.End.y;
            client.Send(msg);

            NET_DoDeath(args);
        }

        /// <summary>
        /// With Health at 0 or below, this is a final death: the player dies, and the local player
        /// also records the cause for the tally screen and ends the game. Otherwise the death type
        /// chooses a temporary animation. An unlisted type is logged and treated as a final death.
        /// </summary>
        public void NET_DoDeath(DeathArgs args)
        {
            if (Health <= 0)
            {
                player.Player.DoDeath(args);
                if (isLocal)
                {
                    switch (args.Type)
                    {
                        case "Collide_PlayerRampage":
                        case "MiniRampage":
                        case "Explosion_Rampage":
                            TallyMenu.cachedDeathData = new EasyDictionary().Add("DamageType", "Collide_Player").Add("Source", args.mpSource);
                            // For rampage deaths the banner shows the source's name, so mpSource
                            // is dereferenced here.
                            TallyMenu.deathBanners[1].fullOverride = string.Format(Localization.Manager.Get("Tally_DB_Format"), args.mpSource.Name);
                            break;
                        case "Explosion_Bullet":
                        case "Multiplayer_TimeOut":
                        case "Multiplayer_Disconnect":
                            TallyMenu.cachedDeathData = new EasyDictionary().Add("DamageType", args.Type);
                            break;
                    }
                    player.Player.End();
                }
            }
            else
            {
                switch (args.Type)
                {
                    case "Hazard_Fall":
                    case "Hazard_Drown":
                        args.Routine = player.StartCoroutine(Fall(args));
                        break;
                    case "Collide_PlayerRampage":
                    case "MiniRampage":
                    case "Explosion_Rampage":
                    case "Explosion_Bullet":
                        args.Routine = player.StartCoroutine(FlyAway(args, player.RampageFlyCurve, 1f, 3f));
                        break;
                    case "Hazard_Explosion":
                    case "Collide_Fire":
                    case "Building_Explosion":
                    case "Hazard_Lava":
                        args.Routine = player.StartCoroutine(FlyAway(args, player.HazardFlyCurve, 1f, 3f));
                        break;
                    default:
                        DC.Error("BAD DEATH! " + args.Type, DC.Person.All, string.Empty, null, false);
                        player.Player.DoDeath(args);
                        return;
                }
            }
        }

        /// <summary>
        /// Fall or drown. The model is hidden. The local player becomes invulnerable, is frozen at
        /// the death point, and after 2 seconds respawns at one of start indices 0 to 7. A remote
        /// copy waits until the synced invulnerability returns to 0 before showing its model again.
        /// </summary>
        IEnumerator Fall(DeathArgs args)
        {
            model.SetActive(false);
            if (isLocal)
            {
                InVulnerable = 1f;
                OnPositionUpdate.EnableMoving = false;
                OnPositionUpdate.PositionMove(ServerPosToWorld(args.Start));
                GameInput.current.ClearInput();
                player.Player.CurrentAbility.ResetCharge();
                yield return new WaitForSeconds(2f);
                // The integer overload of Range excludes its upper bound, so the index is 0 to 7.
                Vector3 SpawnPos = Generator.active.GetStartPositionIndex(Vector3.zero, UnityEngine.Random.Range(0, 8));
                player.transform.position = SpawnPos;
                OnPositionUpdate.PositionMove(SpawnPos);
                OnPositionUpdate.EnableMoving = true;
                InVulnerable = 0f;
                model.SetActive(true);
                AssetCatalog.Instantiate("Respawn_" + player.Player.ColorMod_Str, SpawnPos);
                GameInput.current.ClearInput();
                player.Player.CurrentAbility.ResetCharge();
                CameraRampage.Instance.TrackPlayerPosition = true;
                CameraRampage.Instance.ForceSnap();
            }
            else
            {
                while (InVulnerable != 0f)
                    yield return 0;
                model.SetActive(true);
            }
            CurrentDeath = null;
        }

        /// <summary>
        /// Knock-back. The player flies from Start to End over 1 second, spinning and trailing
        /// smoke tinted with their palette colour. Renderers then flicker for stunTime seconds,
        /// after which movement and input return, and flicker again for invulnerableTime seconds.
        /// Only the local player changes input, invulnerability and DamageType.
        /// </summary>
        IEnumerator FlyAway(DeathArgs args, AnimationCurve HeightCurve, float stunTime, float invulnerableTime)
        {
            Player play = player.Player;
            play.Anim.SetInteger(Player.DeathHash, 1);
            GameObject smoke = AssetCatalog.Instantiate("MP_DeathTrail", play.props.position, Quaternion.identity);
            TrailRenderer linkedRenderer = smoke.GetComponentInChildren<TrailRenderer>();
            if (linkedRenderer)
            {
                ObjectKey s;
                s = new ObjectKey();
                Tools_Shared.ToKey(ref s, "Multiplayer_Player_" + player.Player.ColorMod_Int);
                Rampage_PalletItem r;
                Color c = Color.white;
                // If the palette has no entry for this player, the trail stays white.
                if (ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref s, out r))
                {
                    c = (Color)r.Color;
                }
                Gradient colorGrad = linkedRenderer.colorGradient;
                GradientColorKey[] colors = colorGrad.colorKeys;
                GradientAlphaKey[] alphas = colorGrad.alphaKeys;
                for (int i = 0; i < colorGrad.colorKeys.Length; i++)
                {
                    colors[i].color = c;
                }
                colorGrad.SetKeys(colors, alphas);
                linkedRenderer.colorGradient = colorGrad;
            }
            if (smoke)
                smoke.transform.parent = play.transform;
            // A random unit axis and speed for the spin during the flight.
            Vector3 rotAngle = new Vector3(Generator.Range(-1f, 1f), Generator.Range(-1f, 1f), Generator.Range(-1f, 1f));
            rotAngle.Normalize();
            float rotMagnitude = Generator.Range(play.screenFlyDeathData.rotationMultiplierMin, play.screenFlyDeathData.rotationMultiplierMax) * 10;
            OnPositionUpdate.EnableMoving = false;
            if (isLocal)
            {
                InVulnerable = 1f;
                OnPositionUpdate.PositionMove(ServerPosToWorld(args.Start));
                GameInput.current.enabled = false;
                GameInput.current.ClearInput();
                player.Player.CurrentAbility.ResetCharge();
                DamageType = "Collide_PlayerMiniRampage";
            }

            float TotalTime = 1f;
            float elapsed = 0;
            Vector3 start2 = ServerPosToWorld(args.Start);
            Vector3 end2 = ServerPosToWorld(args.End);
            Transform root = play.GetRootInLoadedModel();
            Vector3 pos;
            while (elapsed < TotalTime)
            {
                float r = (elapsed / TotalTime);
                pos = Vector3.Lerp(start2, end2, r);
                // Height offset from the curve, with negative values clamped to 0. For example, a
                // curve value of 0.4 halfway through lifts the player 6 units above the straight
                // line.
                float Yr = HeightCurve.Evaluate(r);
                if (Yr < 0)
                    Yr = 0;
                pos.y += Yr * 15;
                player.transform.position = pos;
                elapsed += Time.deltaTime;
                player.transform.RotateAround(root.position, rotAngle, rotMagnitude * Time.deltaTime);
                yield return 0;
            }

            // The local player snaps to the exact end point, since frame steps can stop the flight
            // short of r equal to 1.
            if (isLocal)
            {
                pos = ServerPosToWorld(args.End);
                player.transform.position = pos;
                OnPositionUpdate.PositionMove(pos);
            }

            if(smoke)
            {
                smoke.transform.parent = null;
                Destroy(smoke, 1);
            }

            play.Anim.SetInteger(Player.DeathHash, 0);
            player.transform.up = Vector3.up;
            List<Renderer> all = new List<Renderer>();
            foreach (Renderer re in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                all.Add(re);
            foreach (Renderer re in model.GetComponentsInChildren<MeshRenderer>())
                all.Add(re);
            elapsed = 0;
            TotalTime = stunTime;
            while (elapsed < TotalTime)
            {
                // falsehit counts 0.1-second steps. Renderers are shown only on odd steps, so the
                // model flickers and starts hidden.
                int falsehit = (int)(elapsed / 0.1f);
                for (int i = 0; i < all.Count; i++)
                    if (all[i])
                        all[i].enabled = !(falsehit % 2 == 0);
                elapsed += Time.deltaTime;
                yield return 0;
            }
            if (isLocal)
            {
                GameInput.current.enabled = true;
                GameInput.current.ClearInput();
                player.Player.CurrentAbility.ResetCharge();
                DamageType = "Collide_Player";
            }

            OnPositionUpdate.EnableMoving = true;
            elapsed = 0;
            TotalTime = invulnerableTime;
            while (elapsed < TotalTime)
            {
                int falsehit = (int)(elapsed / 0.1f);
                for (int i = 0; i < all.Count; i++)
                    if (all[i])
                        all[i].enabled = !(falsehit % 2 == 0);
                elapsed += Time.deltaTime;
                yield return 0;
            }
            for (int i = 0; i < all.Count; i++)
                if (all[i])
                    all[i].enabled = true;
            if (isLocal)
                InVulnerable = 0f;
            CurrentDeath = null;
            RaycastHit hit;
            // When the player ends exactly at end2, which the local branch above guarantees,
            // whatever lies up to 5 units below is sent 1 point of Explosion_Bullet damage.
            if (player.transform.position == end2)
            {
                if (Physics.Raycast(end2 + Vector3.up, Vector3.down, out hit, 5f))
                {
                    IMessenger m = hit.collider.gameObject.GetComponent<IMessenger>();
                    if (m != null)
                        m.messenger.RecieveEvent(
                            player,
                            "RecieveDamage",
                            Messenger.Events.RecieveDamage.Build(1, "Explosion_Bullet")
                            );
                }
            }
        }

        /// <summary>
        /// Server coordinates are 2D: x maps to world x and y to world z. The height comes from the
        /// arena, or is 0 without one. For example, (4, 7) becomes (4, height, 7).
        /// </summary>
        public static Vector3 ServerPosToWorld(Vector2 pos)
        {
            Vector3 w = new Vector3(pos.x, 0f, pos.y);
            if (Generator.active != null)
                w.y = Generator.active.getHeight(w);
            return w;
        }

        public float InVulnerable
        {
            get
            {
                return _InVulnerable;
            }
            // Sends 1 when the value moves from 0 or below to above 0. Sends 0 when the new value
            // is 0 or below and the old one was not negative. It then stores the value through
            // Recieve_InVulnerable.
            set
            {
                if (_InVulnerable <= 0f && value > 0f)
                    SendSyncData((byte)SyncDataType.Invulernable, (byte)1);
                else if (_InVulnerable >= 0f && value <= 0f)
                    SendSyncData((byte)SyncDataType.Invulernable, (byte)0);
                Recieve_InVulnerable(value);
            }
        }

        public void Recieve_InVulnerable(NByte val)
        {
            Recieve_InVulnerable((float)val.value);
        }

        void Recieve_InVulnerable(float val)
        {
            DC.Log("Recieved Invulnerable " + val, DC.Person.All, "Networking", player);
            _InVulnerable = val;
        }

        public float RampageMeterTotal
        {
            get;
            set;
        }

        public float SpeedAdd
        {
            get;
            set;
        }

        public bool IsRampaging
        {
            get
            {
                return _IsRampaging;
            }
            // Sends only on an actual change. Unlike Recieve_IsRampaging, it does not rescale the
            // model.
            set
            {
                // Player Event
                if(_IsRampaging != value)
                {
                    DC.Log("Recieved Rampage " + value, DC.Person.All, "Networking", player);
                    _IsRampaging = value;
                    SendSyncData((byte)SyncDataType.Rampaging, (byte)(value ? 1 : 0));
                }
            }
        }

        public void Recieve_IsRampaging(NByte val)
        {
            Recieve_IsRampaging(val.value == 1);
        }

        /// <summary>
        /// Scales the model to its character's rampageScale while rampaging, and back to 1
        /// otherwise.
        /// </summary>
        void Recieve_IsRampaging(bool val)
        {
            _IsRampaging = val;
            player.Player.ScaleChange(val ? CharacterManager.allCharacters[player.Player.SelectedCharacter].rampageScale : 1, val);
            DC.Log("Should have scaled?", DC.Person.All, "Networking", player);
        }

        public bool IsShielding { get; set; }

        public void AbilityEndLocal(bool killed)
        {
        }

        public void TempAbilityEndLocal(string lookup, bool killed)
        {

        }

        /// <summary>
        /// Keeps the model for death effects. When OnPositionUpdate is an Observer, every collider
        /// under the model is destroyed.
        /// </summary>
        public void OnModelLoaded(GameObject Model)
        {
            model = Model;
            if (OnPositionUpdate is Observer)
            {
                Collider[] c = Model.GetComponentsInChildren<Collider>();
                for (int i = 0; i < c.Length; i++)
                    Destroy(c[i]);
            }
        }

        public void NotifyRampageMeter(float r)
        {
            if (GameMenuInstance.active != null)
                GameMenuInstance.active.SetRampageMeter(player, player.Player.CurrentAbility.rRatio);
        }

        public float Charge
        {
            get
            {
                return _Charge;
            }
            // The Charge setter and Recieve_Charge both update the ability's charge display.
            // Neither one sends sync.
            set
            {
                _Charge = value;
                player.Player.CurrentAbility.OnChargeRatioChange(value);
            }
        }

        public void Recieve_Charge(NFloat value)
        {
            _Charge = value.value;
            player.Player.CurrentAbility.OnChargeRatioChange(_Charge);
        }

        public void AddChargeFunnel()
        {
            player.Player.AddChargeServer();
        }

        /// <summary>
        /// Does nothing unless the ability can trigger. Otherwise it sets the ability's CD to -1
        /// and sends a discharge with the player's ground position and EventRange 40 when the
        /// rampage is ready, or 0 when it is not.
        /// </summary>
        public void Discharge()
        {
            if(!player.Player.CurrentAbility.ValidForTrigger())
            {
                return;
            }
            player.Player.CurrentAbility.CD = -1f;
            NetDischarge msg = MessageHandle.Create<DischargeArgs>((byte)MsgType.PlayerDischarge);
            msg.Debug = true;
            DischargeArgs args = msg.Content;
            args.EventRange = (byte)(player.Player.CurrentAbility.RampageReady ? 40 : 0);
            TorlaNex.Networking.Messages.GoBoom.Vector2 v = args.pos;
            v.x = position.x;
            v.y = position.z;
            client.Send(msg);
        }

        public void EndGame()
        {
            client.client.Disconnect(254);
        }

        /// <summary>
        /// Runs each value's callback by key. Keys without a callback are skipped, and a failure in
        /// one value is logged without stopping the rest. Position updates are left out of the
        /// per-value log.
        /// </summary>
        public void SyncRecieved(List<ISyncData> Message, Guid Session)
        {
            for(int i = 0; i < Message.Count; i++)
            {
                try
                {
                    if (Message[i].Key != (byte)SyncDataType.Position)
                        DC.Log("Recieved " + (SyncDataType)Message[i].Key + ":" + Message[i].value + " for player " + Session , DC.Person.All, string.Empty, null);
                    ISyncFunnel f;
                    if (SyncCallbacks.TryGetValue(Message[i].Key, out f))
                        f.Run(Message[i].value);
                }
                catch (Exception e)
                {
                    DC.Error("Bad Sync Message " + (SyncDataType)Message[i].Key + ":" + e.ToString(), DC.Person.All, string.Empty, this.player, false);
                }
            }
        }

        /// <summary>
        /// Finds the target object by walking down from the root block at Coord(0, 0), following
        /// the child indices in path from its last entry back to cut. A path that leaves the
        /// hierarchy stops the relay. When MarkForRespawn is set, entry 0 is skipped, so the call
        /// goes to the item's parent. The optional Extra JSON becomes the call's data.
        /// </summary>
        public void EventRecieved(RelayArgs Message)
        {
            BlockHolder holder;
            Generator.active.GetBlock(new Generator.Coord(0, 0), out holder);

            Transform t = null;
            if (holder.CreatedBlock)
                t = holder.CreatedBlock.transform;

            NList<NByte> list = Message.path;
            int cut = Message.MarkForRespawn ? 1 : 0;
            if(t)
            {
                for (int i = list.Count - 1; i >= cut && t != null; i--)
                {
                    int j = list[i].value;
                    if (j >= t.childCount)
                        return;
                    t = t.GetChild(j);
                }
            }

            if (t == null)
                return;
            // we found it. share it with everyone
            IRemoteCall r = t.GetComponent<IRemoteCall>();
            if (r != null)
                r.RemoteCall(Message.Event, player, Message.Extra.Length == 0 ? null : (IDictionary)MiniJSON_LBF.Json.Deserialize(Message.Extra));
        }

        public interface ISyncFunnel
        {
            void Run(object o);
        }

        /// <summary>
        /// Typed adapter: Run calls the callback only when the object has the expected type, and
        /// logs the mismatch otherwise.
        /// </summary>
        public class SyncFunnel<T> : ISyncFunnel where T : class, IByteReference
        {
            Action<T> OnRecieve;

            public SyncFunnel(Action<T> OnRecieve)
            {
                this.OnRecieve = OnRecieve;
            }

            public void Run(object o)
            {
                if(o is T)
                    this.OnRecieve((T)o);
                else
                    DC.Error("Bad Sync cast! " + typeof(T), DC.Person.All, string.Empty, null, false);
            }
        }
    }

    public class NetBroad : EventBroadcaster
    {
        DualClient p;

        public NetBroad(DualClient p)
        {
            this.p = p;
        }

        /// <summary>
        /// Sends an event as a path of sibling indices, from the item up to, but not including, the
        /// nearest Block ancestor. EventRecieved walks it in reverse. An index above 255 cannot fit
        /// in a byte, so the send is abandoned. Without a Block ancestor, nothing is sent. In every
        /// case except an oversized index, the base broadcast runs afterwards.
        /// </summary>
        public override void Broadcast(IRemoteCall item, string Event, IMessenger messenger, IDictionary data)
        {
            NetEvent m = MessageHandle.Create<RelayArgs>((byte)MsgType.Relay);
            RelayArgs a = m.Content;
            a.MarkForRespawn = item.AllowRespawn;
            Vector3 v = item.gameObject.transform.position;
            a.pos.x = v.x;
            a.pos.y = v.z;
            Transform j = item.gameObject.transform;
            NList<NByte> list = a.path;
            // let get the path of the item we want to broadcast
            while (j != null && j.GetComponent<Block>() == null)
            {
                int t = j.GetSiblingIndex();
                if (t > byte.MaxValue)
                {
                    DC.Error("Unable to send event, To many children!!!", DC.Person.All, string.Empty, null, false);
                    m.Dispose();
                    return;
                }
                list.Add((byte)t);
                j = j.parent;
            }
            if (j != null)
            {
                a.Event = Event;
                a.Extra = MiniJSON_LBF.Json.Serialize(data);
                p.Send(m);
            }
            else
                m.Dispose();

            base.Broadcast(item, Event, null, null);
        }

        /// <summary>
        /// Applies the event to the local item first, then broadcasts it.
        /// </summary>
        public override void BroadcastWithLocal(IRemoteCall item, string Event, IMessenger player = null, IDictionary data = null)
        {
            item.RemoteCall(Event, player, data);
            Broadcast(item, Event, player, data);
        }
    }
}

// Stand-in for the studio's TorlaNex.Networking.Messages.GoBoom: the multiplayer message contents and codes.
// Each content writes/reads its fields in the order listed in Map.
using System;
using System.Collections.Generic;
using TorlaNex.Utilities.NetMessage;
using TorlaNex.Utilities.NetMessage.Interpreters;

namespace TorlaNex.Networking.Messages.GoBoom
{
    public enum MsgType : byte { SetID, NewPlayer, LobbyArgs, ArenaSeed, Disconnection, Win, Begin, Sync, PlayerDischarge, Death, Relay, Powerup, Bomb, ClientReady, ConnectionArgs }

    public enum SyncDataType : byte { PlayerID, Position, DamageType, PlayerIsDead, Coins, Score, Health, Invulernable, Rampaging, CharacterID, Charge, FingerDown, Name }

    public enum DisconnectionType : byte { TimeOut, MatchHasBegun, LobbyFull, VersionMismatch, ServerQuit }

    public enum AbilityEnum : byte { Invincibility, QuickCharge, InstantRampage }

    public class Crypto
    {
        public readonly string Key, IV;
        public Crypto(string key, string iv) { Key = key; IV = iv; }
    }

    public class Vector2 : ByteReference
    {
        public float x, y;
        public override void Map(ByteMap m) { m.Do(ref x); m.Do(ref y); }
    }

    public class LobbyArgs : ByteReference
    {
        public DateTime CloseDate;
        public override void Map(ByteMap m) { m.Do(ref CloseDate); }
    }

    // Entries are [byte key][value]; the value's type is the one added for its key with AddHandle.
    public class SyncArgs : ByteReference
    {
        static readonly Dictionary<byte, Func<ISyncData>> kinds = new Dictionary<byte, Func<ISyncData>>();

        public static void AddHandle<T>(byte key) where T : ByteReference, new() { kinds[key] = () => new SyncData<T> { Key = key }; }

        public List<ISyncData> Data = new List<ISyncData>();

        public override void Map(ByteMap m)
        {
            int n = Data.Count;
            m.Do(ref n);
            if (m.Reading) Data.Clear();
            for (int i = 0; i < n; i++)
            {
                byte key = m.Reading ? (byte)0 : Data[i].Key;
                m.Do(ref key);
                ISyncData d;
                if (!m.Reading) d = Data[i];
                else if (kinds.TryGetValue(key, out Func<ISyncData> make)) Data.Add(d = make());
                else throw new FormatException("No sync handle for key " + key);
                m.Do((ByteReference)d.value);
            }
        }
    }

    public class JoinArgs : ByteReference
    {
        public SyncArgs args = new SyncArgs();
        public override void Map(ByteMap m) { m.Do(args); }
    }

    public class PositionArgs : ByteReference
    {
        public Vector2 pos = new Vector2();
        public int MoveNum;
        public override void Map(ByteMap m) { m.Do(pos); m.Do(ref MoveNum); }
    }

    public class RelayArgs : ByteReference
    {
        public bool MarkForRespawn;
        public Vector2 pos = new Vector2();
        public NList<NByte> path = new NList<NByte>();
        public string Event = string.Empty, Extra = string.Empty;
        public override void Map(ByteMap m) { m.Do(ref MarkForRespawn); m.Do(pos); m.Do(path); m.Do(ref Event); m.Do(ref Extra); }
    }

    public class DischargeArgs : ByteReference
    {
        public byte EventRange;
        public Vector2 pos = new Vector2();
        public override void Map(ByteMap m) { m.Do(ref EventRange); m.Do(pos); }
    }

    public class DieArgs : ByteReference
    {
        public string Type = string.Empty;
        public Vector2 origin = new Vector2(), destination = new Vector2();
        public Guid Source;
        public override void Map(ByteMap m) { m.Do(ref Type); m.Do(origin); m.Do(destination); m.Do(ref Source); }
    }

    public class PowerupArgs : ByteReference
    {
        public bool Spawned;
        public byte ID, Type;
        public Vector2 pos = new Vector2();
        public override void Map(ByteMap m) { m.Do(ref Spawned); m.Do(ref ID); m.Do(pos); m.Do(ref Type); }
    }

    public class BomberArgs : ByteReference
    {
        public byte Region, SeedOffset;
        public int Seed;
        public NList<NFloat> Staggers = new NList<NFloat>();
        public override void Map(ByteMap m) { m.Do(ref Region); m.Do(ref Seed); m.Do(ref SeedOffset); m.Do(Staggers); }
    }

    public class ConnectionArgs : ByteReference
    {
        readonly NString name = new NString();
        readonly NUShort character = new NUShort();
        readonly NByte serverVersion = new NByte();

        public string Name { get => name.value; set => name.value = value; }
        public ushort Character { get => character.value; set => character.value = value; }
        public byte ServerVersion { get => serverVersion.value; set => serverVersion.value = value; }

        public T Get<T>(string field) where T : ByteReference
        {
            return (T)(field == "Name" ? name : field == "Character" ? character : field == "ServerVersion" ? (ByteReference)serverVersion : null);
        }

        public override void Map(ByteMap m) { m.Do(name); m.Do(character); m.Do(serverVersion); }
    }
}

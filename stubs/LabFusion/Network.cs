// Stand-in for LabFusion (Epic build; not the real library): message plumbing, serialization, kick/ban/pardon, connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Utilities;
using Epic.OnlineServices;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref bool value);
        void SerializeValue(ref byte value);
        void SerializeValue(ref byte? value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref byte[] value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Quaternion value);
        void SerializeEnum<TEnum>(ref TEnum value) where TEnum : struct, Enum;
        void SerializeValue<T>(ref T value) where T : class, INetSerializable, new();
        void SerializeArray<T>(ref T[] value) where T : class, INetSerializable, new();
    }

    // One class for both directions: built over bytes it reads them, built empty it writes.
    public sealed class NetSerializer : INetSerializer
    {
        private readonly BinaryReader r;
        private readonly BinaryWriter w;
        private readonly MemoryStream stream;

        /// <summary>
        /// Unlike LabFusion, which writes with a NetWriter and reads with a NetReader, this stub
        /// uses one class for both directions and switches on which constructor ran. The writing
        /// constructor leaves r null, so IsReader is false.
        /// </summary>
        public NetSerializer() { stream = new MemoryStream(); w = new BinaryWriter(stream); }
        public NetSerializer(byte[] bytes) { r = new BinaryReader(new MemoryStream(bytes ?? new byte[0])); }

        public bool IsReader => r != null;
        public byte[] ToArray() => stream.ToArray();

        public void SerializeValue(ref bool value) { if (IsReader) value = r.ReadBoolean(); else w.Write(value); }
        public void SerializeValue(ref byte value) { if (IsReader) value = r.ReadByte(); else w.Write(value); }
        public void SerializeValue(ref ushort value) { if (IsReader) value = r.ReadUInt16(); else w.Write(value); }
        public void SerializeValue(ref int value) { if (IsReader) value = r.ReadInt32(); else w.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = r.ReadSingle(); else w.Write(value); }

        public void SerializeValue(ref byte? value)
        {
            bool has = value.HasValue;
            SerializeValue(ref has);
            if (!has) { value = null; return; }
            byte b = value ?? 0;
            SerializeValue(ref b);
            value = b;
        }

        public void SerializeValue(ref string value)
        {
            bool has = value != null;
            SerializeValue(ref has);
            if (!has) value = null;
            else if (IsReader) value = r.ReadString();
            else w.Write(value);
        }

        public void SerializeValue(ref byte[] value)
        {
            int n = value?.Length ?? -1;
            SerializeValue(ref n);
            if (n < 0) value = null;
            else if (IsReader) { value = r.ReadBytes(n); if (value.Length != n) throw new EndOfStreamException(); }
            else w.Write(value);
        }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x); SerializeValue(ref value.y); SerializeValue(ref value.z);
        }

        public void SerializeValue(ref Quaternion value)
        {
            SerializeValue(ref value.x); SerializeValue(ref value.y); SerializeValue(ref value.z); SerializeValue(ref value.w);
        }

        public void SerializeEnum<TEnum>(ref TEnum value) where TEnum : struct, Enum
        {
            if (IsReader) value = (TEnum)Enum.ToObject(typeof(TEnum), r.ReadInt64());
            else w.Write(Convert.ToInt64(value));
        }

        public void SerializeValue<T>(ref T value) where T : class, INetSerializable, new()
        {
            bool has = value != null;
            SerializeValue(ref has);
            if (!has) { value = null; return; }
            if (IsReader) value = new T();
            value.Serialize(this);
        }

        public void SerializeArray<T>(ref T[] value) where T : class, INetSerializable, new()
        {
            int n = value?.Length ?? -1;
            SerializeValue(ref n);
            if (n < 0) { value = null; return; }
            if (IsReader) value = new T[Math.Min(n, 4096)];
            if (value.Length != n) throw new InvalidDataException("array too long");
            for (int i = 0; i < n; i++) SerializeValue(ref value[i]);
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public enum RelayType { None, ToServer, ToClients, ToOtherClients, ToTarget }

    public struct MessageRoute
    {
        public RelayType Type { get; set; }
        public byte? Target { get; set; }
    }

    public struct ReceivedMessage
    {
        // Null for a message without a sending player.
        public byte? Sender { get; set; }
        public MessageRoute Route { get; set; }
        public byte[] Bytes { get; set; }
        // The sender's platform id, when the network layer passes it on (the Epic receiver does not).
        public string PlatformID { get; set; }
        // The handler's tag, from the packet header.
        internal byte Tag { get; set; }

        // Reads the payload from the start on every call.
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(Bytes));
            return data;
        }
    }

    public abstract class MessageHandler
    {
        internal static readonly List<MessageHandler> Handlers = typeof(MessageHandler).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(MessageHandler)) && !t.IsAbstract).OrderBy(t => t.Name)
            .Select(t => (MessageHandler)Activator.CreateInstance(t)).ToList();

        internal readonly Type DataType;
        internal readonly RelayType DefaultRoute;
        private int handled;

        protected MessageHandler(Type dataType, RelayType defaultRoute) { DataType = dataType; DefaultRoute = defaultRoute; }

        internal string Name => GetType().Name;
        internal byte Tag => (byte)Handlers.IndexOf(this);

        internal static MessageHandler Find(string name) => Handlers.FirstOrDefault(h =>
            string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(h.Name, name + "Message", StringComparison.OrdinalIgnoreCase));

        // Header: tag, sender flag, sender, route, target flag, target; then the payload.
        internal byte[] Pack(byte? sender, RelayType route, byte? target, byte[] payload)
        {
            var head = new byte[] { Tag, (byte)(sender.HasValue ? 1 : 0), sender ?? 0, (byte)route, (byte)(target.HasValue ? 1 : 0), target ?? 0 };
            return head.Concat(payload).ToArray();
        }

        // The header read back (null for an unreadable packet); platformID is the peer's, when the layer passes it on.
        internal static ReceivedMessage? Unpack(byte[] packet, string platformID)
        {
            if (packet == null || packet.Length < 6 || packet[0] >= Handlers.Count) return null;
            return new ReceivedMessage
            {
                Tag = packet[0],
                Sender = packet[1] != 0 ? packet[2] : (byte?)null,
                Route = new MessageRoute { Type = (RelayType)packet[3], Target = packet[4] != 0 ? packet[5] : (byte?)null },
                Bytes = packet.Skip(6).ToArray(),
                PlatformID = platformID,
            };
        }

        // The host relays what is meant for others (asking OnPreRelayMessage first), then handles what is meant for it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartHandlingMessage(ReceivedMessage received)
        {
            RelayType type = received.Route.Type;
            byte local = PlayerIDManager.LocalSmallID;
            bool toOther = type == RelayType.ToTarget && received.Route.Target != local;
            if (NetworkInfo.IsHost && received.Sender != local && (type == RelayType.ToClients || type == RelayType.ToOtherClients || toOther))
            {
                string what = Name + " from " + FusionHost.Who(received.Sender);
                if (OnPreRelayMessage(received))
                {
                    int n = PlayerIDManager.PlayerIDs.Count(p => !p.IsMe && p.SmallID != received.Sender);
                    FusionHost.Log("relayed " + what + (toOther ? " to " + FusionHost.Who(received.Route.Target) : " to " + n + " client(s)"));
                }
                else FusionHost.Log("not relayed " + what);
            }
            if (toOther) return;
            int before = handled;
            OnHandleMessage(received);
            if (handled == before) FusionHost.Log("dropped " + Name + " from " + FusionHost.Who(received.Sender) + " (its handler did not run)");
        }

        // Only messages of players in the server are passed on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool OnPreRelayMessage(ReceivedMessage received)
        {
            return received.Sender.HasValue && PlayerIDManager.GetPlayerID(received.Sender.Value) != null;
        }

        protected abstract void OnHandleMessage(ReceivedMessage received);

        protected void Handled(ReceivedMessage received, string effect)
        {
            handled++;
            FusionHost.Log("handled " + Name + " from " + FusionHost.Who(received.Sender) + ": " + effect);
        }
    }

    public static class NativeMessageHandler
    {
        // Host: a message sent as a player whose platform id is not the message's own is refused and that platform id
        // disconnected. A message without a platform id (the Epic receiver passes none on) is not checked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReadMessage(ReceivedMessage received)
        {
            MessageHandler handler = MessageHandler.Handlers[received.Tag];
            PlayerID claimed = received.Sender.HasValue ? PlayerIDManager.GetPlayerID(received.Sender.Value) : null;
            if (NetworkInfo.IsHost && claimed != null && !string.IsNullOrEmpty(received.PlatformID) && claimed.PlatformID != received.PlatformID)
            {
                FusionHost.Log(handler.Name + " from [" + received.PlatformID + "] sent as " + FusionHost.Who(received.Sender) + ": refused, peer disconnected");
                NetworkConnectionManager.DisconnectUser(received.PlatformID);
                return;
            }
            handler.StartHandlingMessage(received);
        }
    }

    public enum PermissionCommandType { KICK, BAN }

    public static class NetworkHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void KickUser(PlayerID id)
        {
            if (!CanModerate(id, "kick")) return;
            FusionHost.SendTo(id, "DisconnectMessage", new DisconnectMessageData { PlatformID = id.PlatformID, Reason = "Kicked" });
            FusionHost.Log("kicked " + FusionHost.Who(id.SmallID));
            FusionHost.Remove(id, "kicked");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BanUser(PlayerID id)
        {
            if (!CanModerate(id, "ban")) return;
            BanManager.Ban(new PlayerInfo(id));
            FusionHost.SendTo(id, "DisconnectMessage", new DisconnectMessageData { PlatformID = id.PlatformID, Reason = "Banned" });
            FusionHost.Log("banned " + FusionHost.Who(id.SmallID) + " [" + id.PlatformID + "]");
            FusionHost.Remove(id, "banned");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PardonUser(string platformID)
        {
            int n = BanManager.BanList.Bans.RemoveAll(b => b.Player.PlatformID == platformID);
            FusionHost.Log(n > 0 ? "pardoned [" + platformID + "]" : "pardon of [" + platformID + "]: not banned");
        }

        public static void Disconnect(string reason = null)
        {
            if (!NetworkInfo.HasServer) return;
            FusionHost.Shutdown(reason ?? "Disconnected");
        }

        private static bool CanModerate(PlayerID id, string what)
        {
            string why = id == null ? "no such player" : !NetworkInfo.IsHost ? "you are not the host" : id.IsMe ? "that is you" : null;
            if (why != null) FusionHost.Log(what + " refused: " + why);
            return why == null;
        }
    }

    public static class NetworkConnectionManager
    {
        // Closes the peer's connection; a player on it leaves.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisconnectUser(string platformID)
        {
            NetworkLayerManager.Epic.Runtime.P2P.CloseConnection(ProductUserId.FromString(platformID));
            PlayerID player = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.PlatformID == platformID && !p.IsMe);
            if (player != null) FusionHost.Remove(player, "connection closed");
        }
    }

    public abstract class NetworkLayer
    {
        public INetworkLobby Lobby { get; internal set; }
        public IMatchmaker Matchmaker { get; } = new EOSMatchmaker();
    }

    public static class NetworkLayerManager
    {
        internal static readonly EpicGamesNetworkLayer Epic = new EpicGamesNetworkLayer();
        /// <summary>
        /// This stub always returns the Epic layer. LabFusion itself returns whichever of its
        /// supported network layers is active.
        /// </summary>
        public static NetworkLayer Layer => Epic;
    }
}

// Stand-in for LabFusion (Epic build; not the real library): players, metadata, permissions, bans, senders, server preferences.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Data;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Preferences;
using LabFusion.Preferences.Server;
using LabFusion.Representation;
using LabFusion.SDK.Metadata;

namespace LabFusion.Representation
{
    public enum PermissionLevel : sbyte { GUEST = -1, DEFAULT = 0, OPERATOR = 1, OWNER = 2 }
}

namespace LabFusion.SDK.Metadata
{
    public class NetworkMetadata
    {
        internal string Owner = "you";
        public Dictionary<string, string> LocalDictionary { get; } = new Dictionary<string, string>();

        public bool TryGetMetadata(string key, out string value) => LocalDictionary.TryGetValue(key ?? "", out value);

        /// <summary>
        /// This stub only stores the value in the local dictionary and logs the change. LabFusion's
        /// own metadata is synced with the other players over the network.
        /// </summary>
        public bool TrySetMetadata(string key, string value)
        {
            if (key == null) return false;
            if (LocalDictionary.TryGetValue(key, out string old) && old == value) return true;
            LocalDictionary[key] = value;
            FusionHost.Log("metadata of " + Owner + ": " + key + " = " + FusionHost.Cut(value));
            return true;
        }
    }

    public class MetadataVariable
    {
        private readonly NetworkMetadata metadata;
        public MetadataVariable(string key, NetworkMetadata metadata) { Key = key; this.metadata = metadata; }
        public string Key { get; }
        public string GetValueOrEmpty() => metadata.TryGetMetadata(Key, out string v) ? v ?? "" : "";
        public void SetValue(string value) => metadata.TrySetMetadata(Key, value);
    }
}

namespace LabFusion.Player
{
    public class PlayerMetadata
    {
        public PlayerMetadata()
        {
            Username = new MetadataVariable("Username", Metadata);
            Nickname = new MetadataVariable("Nickname", Metadata);
            Description = new MetadataVariable("Description", Metadata);
            PermissionLevel = new MetadataVariable("PermissionLevel", Metadata);
            AvatarTitle = new MetadataVariable("AvatarTitle", Metadata);
        }

        public NetworkMetadata Metadata { get; } = new NetworkMetadata();
        public MetadataVariable Username { get; }
        public MetadataVariable Nickname { get; }
        public MetadataVariable Description { get; }
        public MetadataVariable PermissionLevel { get; }
        public MetadataVariable AvatarTitle { get; }
    }

    public class PlayerID
    {
        internal PlayerID(byte smallID, string platformID, PlayerMetadata metadata)
        {
            SmallID = smallID;
            PlatformID = platformID;
            Metadata = metadata ?? new PlayerMetadata();
        }

        public byte SmallID { get; }
        public string PlatformID { get; }
        public PlayerMetadata Metadata { get; }
        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
        public bool IsHost => SmallID == PlayerIDManager.HostSmallID;
    }

    public static class PlayerIDManager
    {
        internal const byte HostSmallID = 0;
        public static List<PlayerID> PlayerIDs { get; } = new List<PlayerID>();
        public static byte LocalSmallID { get; internal set; }
        public static int PlayerCount => PlayerIDs.Count;
        public static PlayerID GetPlayerID(byte smallID) => PlayerIDs.FirstOrDefault(p => p.SmallID == smallID);
    }

    public static class LocalPlayer
    {
        // Kept across servers: the local player's own metadata.
        public static PlayerMetadata Metadata { get; } = new PlayerMetadata();
    }

    public class PlayerInfo
    {
        public PlayerInfo() { }
        public PlayerInfo(PlayerID id)
        {
            PlatformID = id.PlatformID;
            Username = id.Metadata.Username.GetValueOrEmpty();
            Nickname = id.Metadata.Nickname.GetValueOrEmpty();
        }

        public string PlatformID { get; set; }
        public string Username { get; set; }
        public string Nickname { get; set; }
    }

    public static class LocalHealth
    {
        public static bool? MortalityOverride { get; }
    }
}

namespace LabFusion.Network
{
    public static class MetadataHelper
    {
        public static bool TryGetDisplayName(PlayerID id, out string name)
        {
            name = null;
            if (id == null) return false;
            name = id.Metadata.Nickname.GetValueOrEmpty();
            if (string.IsNullOrEmpty(name)) name = id.Metadata.Username.GetValueOrEmpty();
            return !string.IsNullOrEmpty(name);
        }
    }

    // The host's saved permission levels, one per platform id.
    public static class FusionPermissions
    {
        internal static readonly Dictionary<string, PermissionLevel> Saved = new Dictionary<string, PermissionLevel>();
        private static readonly Dictionary<string, PermissionLevel> told = new Dictionary<string, PermissionLevel>();

        // On the server the host is OWNER and everyone else has the saved level or DEFAULT; a client reads the level each
        // player publishes (unknown or unparsable: DEFAULT). Each new answer for an id is printed once.
        public static void FetchPermissionLevel(string platformID, out PermissionLevel level, out Color color)
        {
            PlayerID host = PlayerIDManager.GetPlayerID(PlayerIDManager.HostSmallID);
            if (NetworkInfo.HasServer && !NetworkInfo.IsHost)
            {
                PlayerID who = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.PlatformID == platformID);
                if (who == null || !Enum.TryParse(who.Metadata.PermissionLevel.GetValueOrEmpty(), out level)) level = PermissionLevel.DEFAULT;
            }
            else if (NetworkInfo.HasServer && host != null && host.PlatformID == platformID) level = PermissionLevel.OWNER;
            else if (platformID == null || !Saved.TryGetValue(platformID, out level)) level = PermissionLevel.DEFAULT;
            color = level == PermissionLevel.OWNER ? Color.red : level == PermissionLevel.OPERATOR ? Color.yellow : Color.white;
            if (platformID == null || told.TryGetValue(platformID, out PermissionLevel last) && last == level) return;
            told[platformID] = level;
            FusionHost.Log("permission of [" + platformID + "] fetched: " + level);
        }

        public static bool TrySetPermission(string platformID, string username, PermissionLevel level)
        {
            if (string.IsNullOrEmpty(platformID)) return false;
            Saved[platformID] = level;
            FusionHost.Log("permission of " + username + " [" + platformID + "] set to " + level);
            PlayerID present = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.PlatformID == platformID);
            if (present != null && NetworkInfo.IsHost) present.Metadata.PermissionLevel.SetValue(level.ToString());
            return true;
        }
    }
}

namespace LabFusion.Senders
{
    public static class ConnectionSender
    {
        public static void SendConnectionDeny(string platformID, string reason)
        {
            // The deny message goes out and the connection closes (no player is on it yet).
            FusionHost.Log("join denied to [" + platformID + "]: " + reason);
            // This stub sends no deny message: it only logs and closes the P2P connection.
            // LabFusion's own sender sends the denial to the peer before it disconnects.
            NetworkLayerManager.Epic.Runtime.P2P.CloseConnection(Epic.OnlineServices.ProductUserId.FromString(platformID));
        }
    }

    public static class PermissionSender
    {
        // A client asks the host to kick or ban; the host checks the client's level against the server settings.
        public static void SendPermissionRequest(PermissionCommandType type, byte otherPlayer)
        {
            if (!NetworkInfo.HasServer) return;
            var data = new PermissionCommandRequestData { Type = type, OtherPlayer = otherPlayer };
            if (!NetworkInfo.IsHost) { FusionHost.Sent("PermissionCommandRequestMessage", data, RelayType.ToServer, null); FusionHost.RemoteHostCommand(data); }
            else FusionHost.RunCommand(PlayerIDManager.GetPlayerID(PlayerIDManager.LocalSmallID), data);
        }
    }

    public static class PlayerSender
    {
        // The target's client obeys: its rig moves there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendPlayerTeleport(byte target, Vector3 position)
        {
            if (!NetworkInfo.IsHost) { FusionHost.Log("teleport of " + FusionHost.Who(target) + " refused: you are not the host"); return; }
            FusionHost.Sent("PlayerRepTeleportMessage", new PlayerRepTeleportData { PlayerID = target, Position = position }, RelayType.ToTarget, target);
            RigManager rig = FusionHost.RigOf(target);
            if (rig != null) rig.TeleportToPosition(position, true);
            FusionHost.Log("teleported " + FusionHost.Who(target) + " to " + position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendPlayerDamage(byte target, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            var data = new PlayerRepDamageData { Part = part, Attack = new SerializedAttack { Attack = attack } };
            FusionHost.Sent("PlayerRepDamageMessage", data, RelayType.ToTarget, target);
        }
    }
}

namespace LabFusion.Utilities
{
    public class PlayerBan
    {
        public PlayerInfo Player { get; set; }
    }

    public class BanList
    {
        public List<PlayerBan> Bans { get; } = new List<PlayerBan>();
    }

    public static class BanManager
    {
        public static BanList BanList { get; } = new BanList();
        internal static bool IsBanned(string platformID) => BanList.Bans.Any(b => b.Player.PlatformID == platformID);

        /// <summary>
        /// This stub keeps the ban list only in memory. LabFusion saves its ban list to a file, so
        /// bans outlast a restart there.
        /// </summary>
        internal static void Ban(PlayerInfo player)
        {
            BanList.Bans.RemoveAll(b => b.Player.PlatformID == player.PlatformID);
            BanList.Bans.Add(new PlayerBan { Player = player });
        }
    }
}

namespace LabFusion.Preferences
{
    public enum TimeScaleMode { DISABLED, LOW_GRAVITY, HOST_ONLY, EVERYONE }

    public class FusionPref<T>
    {
        private readonly string name;
        private T value;
        public FusionPref(string name, T value) { this.name = name; this.value = value; }

        public T Value
        {
            get => value;
            // This stub holds the value only in memory and writes a log line when it changes.
            // LabFusion's own preference is saved through MelonLoader preferences and raises a
            // change event.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                FusionHost.Log("server setting " + name + " = " + value);
            }
        }
    }

    public static class CommonPreferences
    {
        public static TimeScaleMode SlowMoMode => SavedServerSettings.SlowMoMode.Value;
    }
}

namespace LabFusion.Preferences.Server
{
    // The server settings; LobbyInfo and CommonPreferences read these live.
    public static class SavedServerSettings
    {
        public static readonly FusionPref<bool> FriendlyFire = new FusionPref<bool>("FriendlyFire", true);
        public static readonly FusionPref<bool> Mortality = new FusionPref<bool>("Mortality", true);
        public static readonly FusionPref<bool> Knockout = new FusionPref<bool>("Knockout", false);
        public static readonly FusionPref<PermissionLevel> DevTools = new FusionPref<PermissionLevel>("DevTools", PermissionLevel.DEFAULT);
        public static readonly FusionPref<PermissionLevel> Kicking = new FusionPref<PermissionLevel>("Kicking", PermissionLevel.OPERATOR);
        public static readonly FusionPref<PermissionLevel> Banning = new FusionPref<PermissionLevel>("Banning", PermissionLevel.OPERATOR);
        public static readonly FusionPref<TimeScaleMode> SlowMoMode = new FusionPref<TimeScaleMode>("SlowMoMode", TimeScaleMode.LOW_GRAVITY);
        public static readonly FusionPref<int> MaxPlayers = new FusionPref<int>("MaxPlayers", 10);
        public static readonly FusionPref<ServerPrivacy> Privacy = new FusionPref<ServerPrivacy>("Privacy", ServerPrivacy.PUBLIC);
    }
}

namespace LabFusion.SDK.Gamemodes
{
    public class Gamemode
    {
        public string Barcode { get; internal set; }
        public string Title { get; internal set; }
    }

    public static class GamemodeManager
    {
        public static Gamemode ActiveGamemode { get; internal set; }
    }
}

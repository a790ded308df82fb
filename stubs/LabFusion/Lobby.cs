// Stand-in for LabFusion (Epic build; not the real library): lobbies, their metadata, the lobby info and the matchmaker.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using LabFusion.Player;
using LabFusion.Preferences;
using LabFusion.Preferences.Server;
using LabFusion.Representation;
using LabFusion.SDK.Gamemodes;

namespace LabFusion.Network
{
    public enum ServerPrivacy { PUBLIC, LOCKED }

    public interface INetworkLobby
    {
        void SetMetadata(string key, string value);
        bool TryGetMetadata(string key, out string value);
    }

    public class EOSLobby : INetworkLobby
    {
        internal readonly Dictionary<string, string> Metadata = new Dictionary<string, string>();
        internal readonly string Name;
        internal EOSLobby(string name) { Name = name; }

        public void SetMetadata(string key, string value)
        {
            if (Set(key, value)) FusionHost.Log("lobby " + Name + " metadata " + key + " = " + FusionHost.Cut(value));
        }

        public bool TryGetMetadata(string key, out string value) => Metadata.TryGetValue(key ?? "", out value);

        internal bool Set(string key, string value)
        {
            if (Metadata.TryGetValue(key, out string old) && old == value) return false;
            Metadata[key] = value;
            return true;
        }
    }

    public class PlayerList
    {
        public PlayerInfo[] Players { get; set; } = new PlayerInfo[0];
    }

    public class LobbyInfo
    {
        public string LobbyID { get; set; }
        public string LobbyName { get; set; }
        public string LobbyHostName { get; set; }
        public string LobbyCode { get; set; }
        public string LevelTitle { get; set; }
        public string GamemodeTitle { get; set; }
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public ServerPrivacy Privacy { get; set; }
        public PlayerList PlayerList { get; set; } = new PlayerList();
        public bool FriendlyFire { get; set; }
        public bool Mortality { get; set; }
        public bool Knockout { get; set; }
        public PermissionLevel DevTools { get; set; }
        public PermissionLevel Kicking { get; set; }
        public PermissionLevel Banning { get; set; }
    }

    public static class LobbyInfoManager
    {
        // The current server, read fresh from its players and the server settings.
        public static LobbyInfo LobbyInfo => new LobbyInfo
        {
            LobbyID = FusionHost.Current.LobbyID,
            LobbyName = FusionHost.Current.LobbyName,
            LobbyHostName = FusionHost.Current.LobbyHostName,
            LobbyCode = FusionHost.Current.LobbyCode,
            LevelTitle = SceneManager.GetActiveScene().name,
            GamemodeTitle = GamemodeManager.ActiveGamemode?.Title ?? "",
            PlayerCount = PlayerIDManager.PlayerCount,
            MaxPlayers = SavedServerSettings.MaxPlayers.Value,
            Privacy = SavedServerSettings.Privacy.Value,
            PlayerList = new PlayerList { Players = PlayerIDManager.PlayerIDs.Select(p => new PlayerInfo(p)).ToArray() },
            FriendlyFire = SavedServerSettings.FriendlyFire.Value,
            Mortality = SavedServerSettings.Mortality.Value,
            Knockout = SavedServerSettings.Knockout.Value,
            DevTools = SavedServerSettings.DevTools.Value,
            Kicking = SavedServerSettings.Kicking.Value,
            Banning = SavedServerSettings.Banning.Value,
        };
    }

    public class LobbyMetadataInfo
    {
        private static readonly string[] Keys = { "LobbyID", "LobbyName", "LobbyHostName", "LobbyCode", "LevelTitle", "GamemodeTitle",
            "PlayerCount", "MaxPlayers", "Privacy", "FriendlyFire", "Mortality", "Knockout", "DevTools", "Kicking", "Banning" };

        public LobbyInfo LobbyInfo { get; set; }
        public string LobbyCode { get; set; }
        public bool HasLobbyOpen { get; set; }

        // Writes the lobby's listing: its info, its players and whether it is open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(INetworkLobby lobby)
        {
            // Sets values straight on the cast EOSLobby instead of calling SetMetadata like
            // LabFusion does, so any other INetworkLobby fails the cast and a changed key logs no
            // per-key line.
            int changed = Values().Count(kv => ((EOSLobby)lobby).Set(kv.Key, kv.Value));
            if (changed > 0) FusionHost.Log("lobby " + LobbyInfo.LobbyName + " listing written (" + changed + " value(s) changed)");
        }

        internal Dictionary<string, string> Values()
        {
            var values = Keys.ToDictionary(k => k, k => Convert.ToString(typeof(LobbyInfo).GetProperty(k).GetValue(LobbyInfo), CultureInfo.InvariantCulture));
            values["Players"] = string.Join("\u001e", LobbyInfo.PlayerList.Players.Select(p => p.Nickname + "\u001f" + p.Username + "\u001f" + p.PlatformID));
            values["HasLobbyOpen"] = HasLobbyOpen.ToString();
            return values;
        }

        public Action CreateJoinDelegate(INetworkLobby lobby)
        {
            if (!HasLobbyOpen || !(lobby is EOSLobby eos)) return null;
            return () => FusionHost.JoinLobby(eos, this);
        }

        internal static LobbyMetadataInfo Read(INetworkLobby lobby)
        {
            string Get(string key) => lobby.TryGetMetadata(key, out string v) ? v : null;
            var info = new LobbyInfo();
            foreach (string key in Keys)
            {
                var prop = typeof(LobbyInfo).GetProperty(key);
                string v = Get(key);
                if (v == null) continue;
                try { prop.SetValue(info, prop.PropertyType.IsEnum ? Enum.Parse(prop.PropertyType, v) : Convert.ChangeType(v, prop.PropertyType, CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
            info.PlayerList.Players = (Get("Players") ?? "").Split('\u001e', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('\u001f'))
                .Select(f => new PlayerInfo { Nickname = f[0], Username = f.Length > 1 ? f[1] : f[0], PlatformID = f.Length > 2 ? f[2] : "" }).ToArray();
            return new LobbyMetadataInfo { LobbyInfo = info, LobbyCode = info.LobbyCode, HasLobbyOpen = Get("HasLobbyOpen") == "True" };
        }
    }

    public static class LobbyMetadataSerializer
    {
        public static void WriteInfo(INetworkLobby lobby)
        {
            LobbyInfo info = LobbyInfoManager.LobbyInfo;
            new LobbyMetadataInfo { LobbyInfo = info, LobbyCode = info.LobbyCode, HasLobbyOpen = info.Privacy != ServerPrivacy.LOCKED }.Write(lobby);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LobbyMetadataInfo ReadInfo(INetworkLobby lobby) => LobbyMetadataInfo.Read(lobby);
    }

    public interface IMatchmaker
    {
        void RequestLobbies(Action<MatchmakerCallbackInfo> callback);

        public struct LobbyInfo
        {
            public INetworkLobby Lobby { get; set; }
            public LobbyMetadataInfo Metadata { get; set; }
        }

        public struct MatchmakerCallbackInfo
        {
            public LobbyInfo[] Lobbies { get; set; }
        }
    }

    public class EOSMatchmaker : IMatchmaker
    {
        // Every listed lobby (the own one too while hosting), each read through the metadata serializer.
        public void RequestLobbies(Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            // Lists lobbies from the in-process FusionHost.Lobbies list and calls back at once,
            // unlike LabFusion's Epic matchmaker, which runs a network lobby search and answers
            // later.
            var lobbies = FusionHost.Lobbies.ToList();
            if (NetworkInfo.IsHost && NetworkLayerManager.Layer.Lobby is EOSLobby own) lobbies.Insert(0, own);
            var list = lobbies.Select(l => new IMatchmaker.LobbyInfo { Lobby = l, Metadata = LobbyMetadataSerializer.ReadInfo(l) }).ToArray();
            FusionHost.Log("matchmaker: " + list.Length + " lobby(ies) listed");
            callback?.Invoke(new IMatchmaker.MatchmakerCallbackInfo { Lobbies = list });
        }
    }
}

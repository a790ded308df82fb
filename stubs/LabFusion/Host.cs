// Stand-in for LabFusion (Epic build; not the real library): host side. The example host drives the network here; everything
// it does goes through LabFusion's own paths (EOS packets, message handlers, senders), and every effect prints a [Fusion] line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Epic.OnlineServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Preferences.Server;
using LabFusion.Representation;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Metadata;
using LabFusion.Senders;
using LabFusion.Utilities;

namespace LabFusion.Network
{
    /// <summary>
    /// Runs a simulated session in which the local player either hosts (StartHost) or joins (Join,
    /// JoinLobby); players, messages and rig state are then pushed in and each effect is logged.
    /// Begin always shuts down any running session first, then registers the local player; without
    /// a session, AddPlayer, Send and Hit refuse. As host, AddPlayer opens a P2P connection and
    /// delivers a ConnectionRequestMessage packet, parking the chosen id in joining only for that
    /// call so Admit can use it. Send builds message data by reflection: Defaults first, then the
    /// given fields by name or dotted path. It serializes the result and routes the packet by relay
    /// type.
    /// </summary>
    public static class FusionHost
    {
        // ---- host side: the local player ----
        public static string LocalName = "Player";
        public static string LocalPlatformID = PlatformFor("local player");
        public static RigManager LocalRig;

        internal static readonly Dictionary<string, ExternalAccountType> Accounts = new Dictionary<string, ExternalAccountType>();
        internal static readonly List<EOSLobby> Lobbies = new List<EOSLobby>();
        internal static readonly LobbyInfo Current = new LobbyInfo();
        private static readonly Dictionary<string, (byte ID, IDictionary<string, string> Metadata)> joining = new Dictionary<string, (byte, IDictionary<string, string>)>();
        private static ushort nextEntity = 1000;
        private static EpicGamesNetworkLayer Layer => NetworkLayerManager.Epic;

        // ---- host side: sessions and players ----
        public static void StartHost(string lobbyName = null)
        {
            Begin(true, PlayerIDManager.HostSmallID, lobbyName ?? LocalName + "'s lobby", LocalName);
            Layer.Peers.AddHostPeerNotifications();
            Layer.Lobby = new EOSLobby(Current.LobbyName);
            Log("hosting lobby " + Current.LobbyName + " (code " + Current.LobbyCode + ") as " + Who(PlayerIDManager.LocalSmallID));
            LobbyMetadataSerializer.WriteInfo(Layer.Lobby);
        }

        public static void Join(string hostName, string hostPlatformID = null) => Connect(hostName, hostPlatformID, hostName + "'s lobby");

        private static void Connect(string hostName, string hostPlatformID, string lobbyName)
        {
            Begin(false, 1, lobbyName, hostName);
            string plat = hostPlatformID ?? PlatformFor(hostName);
            if (!Accounts.ContainsKey(plat)) Accounts[plat] = ExternalAccountType.Steam;
            Create(PlayerIDManager.HostSmallID, hostName, plat, PermissionLevel.OWNER, null);
            Layer.Runtime.P2P.AcceptConnection(ProductUserId.FromString(plat));
            Layer.Peers.AddClientPeerNotifications();
            Log("joined " + Current.LobbyName + " as " + Who(PlayerIDManager.LocalSmallID));
        }

        // A listed lobby's join delegate: its host is #0, its other players follow.
        internal static void JoinLobby(EOSLobby lobby, LobbyMetadataInfo info)
        {
            LobbyInfo li = info.LobbyInfo;
            Log("joining lobby " + lobby.Name + " (host " + li.LobbyHostName + ")");
            PlayerInfo[] players = li.PlayerList.Players;
            PlayerInfo host = players.FirstOrDefault(p => p.Nickname == li.LobbyHostName || p.Username == li.LobbyHostName);
            Connect(li.LobbyHostName, host?.PlatformID, li.LobbyName);
            Current.LobbyCode = li.LobbyCode;
            Current.LobbyID = li.LobbyID;
            byte id = 2;
            foreach (PlayerInfo p in players.Where(p => p != host && p.PlatformID != LocalPlatformID))
            {
                if (!Accounts.ContainsKey(p.PlatformID)) Accounts[p.PlatformID] = ExternalAccountType.Steam;
                Create(id++, p.Nickname, p.PlatformID, PermissionLevel.DEFAULT, null);
            }
        }

        public static void Disconnect()
        {
            if (!NetworkInfo.HasServer) Log("disconnect: not in a server");
            NetworkHelper.Disconnect("Left the server");
        }

        // As host the player asks to connect (EOS, then ConnectionRequestMessage) and may be refused; as a client the host has let it in.
        public static bool AddPlayer(byte id, string name, string platformID = null, PermissionLevel? permission = null,
            string account = null, IDictionary<string, string> metadata = null)
        {
            string plat = platformID ?? PlatformFor(name);
            ExternalAccountType type = ExternalAccountType.Steam;
            string why = !NetworkInfo.HasServer ? "not in a server" : PlayerIDManager.GetPlayerID(id) != null ? "#" + id + " is taken"
                : PlayerIDManager.PlayerIDs.Any(p => p.PlatformID == plat) ? "[" + plat + "] is here already"
                : account != null && !Enum.TryParse(account, true, out type) ? "no account type " + account : null;
            if (why != null) { Log("player " + name + " cannot join: " + why); return false; }
            Accounts[plat] = type;
            if (!NetworkInfo.IsHost) { Create(id, name, plat, permission ?? PermissionLevel.DEFAULT, metadata); return true; }
            if (permission.HasValue) FusionPermissions.Saved[plat] = permission.Value;
            var peer = ProductUserId.FromString(plat);
            Layer.Runtime.P2P.Request(peer);
            if (!Layer.Runtime.P2P.Connected.Contains(peer)) { Log("EOS: P2P connection from [" + plat + "] refused: " + name + " cannot join"); return false; }
            joining[plat] = (id, metadata);
            var request = new ConnectionRequestData { BackupPlatformID = plat, Username = name, Nickname = name };
            Deliver(MessageHandler.Find("ConnectionRequestMessage"), null, RelayType.ToServer, null, Serialize(request, true), plat);
            joining.Remove(plat);
            if (PlayerIDManager.PlayerIDs.Any(p => p.PlatformID == plat)) return true;
            Log(name + " [" + plat + "] was not let in");
            Layer.Runtime.P2P.CloseConnection(peer);
            return false;
        }

        public static void RemovePlayer(byte id, string reason = "left")
        {
            PlayerID player = PlayerIDManager.GetPlayerID(id);
            if (player == null) Log("no player #" + id);
            else if (player.IsMe) NetworkHelper.Disconnect(reason);
            else if (!NetworkInfo.IsHost && player.IsHost) Layer.Runtime.P2P.PeerClosed(ProductUserId.FromString(player.PlatformID), Epic.OnlineServices.P2P.ConnectionClosedReason.ClosedByPeer);
            else Remove(player, reason);
        }

        // ---- host side: messages from other players ----
        // Builds the data by field name (also "a.b" paths; "route", "target", "sender" and "peer" set the envelope) and delivers it.
        public static bool Send(byte sender, string messageClass, IDictionary<string, string> fields)
        {
            MessageHandler handler = MessageHandler.Find(messageClass);
            string why = !NetworkInfo.HasServer ? "not in a server" : handler == null ? "no message class " + messageClass
                : sender == PlayerIDManager.LocalSmallID ? "#" + sender + " is you" : null;
            if (why != null) { Log("send refused: " + why); return false; }
            fields = fields ?? new Dictionary<string, string>();
            RelayType route = handler.DefaultRoute;
            byte? from = sender, target = route == RelayType.ToTarget ? PlayerIDManager.LocalSmallID : (byte?)null;
            byte peer = sender;
            object data = Activator.CreateInstance(handler.DataType);
            try
            {
                foreach (var kv in fields)
                {
                    switch (kv.Key.ToLowerInvariant())
                    {
                        case "route": route = (RelayType)Enum.Parse(typeof(RelayType), kv.Value, true); break;
                        case "target": target = (byte?)Parse(kv.Value, typeof(byte?)); break;
                        case "sender": from = (byte?)Parse(kv.Value, typeof(byte?)); break;
                        case "peer": peer = (byte)Parse(kv.Value, typeof(byte)); break;
                    }
                }
                Defaults(data, sender, target);
                foreach (var kv in fields.Where(kv => !new[] { "route", "target", "sender", "peer" }.Contains(kv.Key.ToLowerInvariant())))
                    SetField(data, kv.Key, kv.Value);
            }
            catch (Exception e) { Log("send refused: " + (e.InnerException ?? e).Message); return false; }
            byte[] payload = Serialize(data, true);
            if (NetworkInfo.IsHost)
            {
                Deliver(handler, from, route, target, payload, PlayerIDManager.GetPlayerID(peer)?.PlatformID ?? "unknown-" + peer);
                return true;
            }
            string who = handler.Name + " from " + Who(from);
            if (route == RelayType.ToServer && handler is SpawnRequestMessage)
            {
                ushort id = NextEntityID();
                Log(who + " goes to the host, which answers with entity #" + id);
                payload = Serialize(new SpawnResponseData { OwnerID = from ?? 0, EntityID = id, SpawnData = (SerializedSpawnData)data }, true);
                handler = MessageHandler.Find("SpawnResponseMessage");
                from = PlayerIDManager.HostSmallID;
                route = RelayType.ToClients;
            }
            else if (route == RelayType.ToServer) { Log(who + " goes to the host, not to you"); return true; }
            else if (route == RelayType.ToTarget && target != PlayerIDManager.LocalSmallID) { Log(who + " is for " + Who(target) + ", not you"); return true; }
            Deliver(handler, from, route, target, payload, PlayerIDManager.GetPlayerID(PlayerIDManager.HostSmallID).PlatformID);
            return true;
        }

        // ---- host side: state of the players and of the world ----
        public static bool SetRig(byte id, Vector3 position)
        {
            RigManager rig = RigOf(id);
            if (rig == null) { Log("no rig for #" + id); return false; }
            rig.TeleportToPosition(position, true);
            return true;
        }

        // The player's hand alone moves to position (his body stays). A rig it grips is dragged along: moved by the
        // same step and given the speed of that step over one frame, as the game's physics would.
        public static bool SetHand(byte id, Handedness side, Vector3 position)
        {
            RigManager rig = RigOf(id);
            if (rig == null) { Log("no rig for #" + id); return false; }
            Hand h = side == Handedness.LEFT ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
            Vector3 step = position - h.transform.position;
            h.transform.position = position;
            RigManager held = h.m_CurrentAttachedGO != null ? h.m_CurrentAttachedGO.GetComponentInParent<RigManager>() : null;
            if (held == null || held == rig) return true;
            held.transform.position += step;
            foreach (Rigidbody rb in held.physicsRig.GetComponentsInChildren<Rigidbody>()) rb.velocity = step / Mathf.Max(Time.deltaTime, 1f / 30f);
            Log(Who(id) + " drags " + held.name + " by " + step.magnitude.ToString("0.0") + " m");
            return true;
        }

        // A crate spawned into the player's hand, as a networked prop the player owns.
        public static bool SetHeld(byte id, Handedness hand, string barcode)
        {
            RigManager rig = RigOf(id);
            SpawnableCrate crate = new SpawnableCrateReference(barcode).Crate;
            if (rig == null || crate == null) { Log(rig == null ? "no rig for #" + id : "no crate " + barcode + " in the warehouse"); return false; }
            Hand h = hand == Handedness.LEFT ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
            h.DetachObject();
            Poolee poolee = crate.Spawn(h.transform.position);
            ushort entity = NextEntityID();
            if (NetworkInfo.HasServer) NetworkEntityManager.RegisterProp(entity, PlayerIDManager.GetPlayerID(id), poolee);
            Grip grip = poolee.GetComponentsInChildren<Grip>(true).FirstOrDefault();
            if (grip != null) grip.OnGrabConfirm(h, true);
            else h.m_CurrentAttachedGO = poolee.gameObject;
            Log(Who(id) + " holds " + barcode + (NetworkInfo.HasServer ? " (#" + entity + ")" : "") + " in the " + hand + " hand");
            return true;
        }

        public static bool SetHealth(byte id, float health, float maxHealth)
        {
            if (!NetworkPlayerManager.TryGetPlayer(id, out NetworkPlayer np)) { Log("no player #" + id); return false; }
            np.RigPose = np.RigPose ?? new RigPose();
            np.RigPose.Health = health;
            np.RigPose.MaxHealth = maxHealth;
            return true;
        }

        public static void SetGamemode(string barcode, string title)
        {
            GamemodeManager.ActiveGamemode = barcode == null ? null : new Gamemode { Barcode = barcode, Title = title ?? barcode };
            Log("gamemode: " + (title ?? barcode ?? "none"));
        }

        // A lobby the matchmaker lists. Players are "name" or "name:platformID"; metadata keys override the listing's values.
        public static void AddLobby(string name, string hostName, IList<string> players, string code = null, IDictionary<string, string> metadata = null)
        {
            PlayerInfo[] list = (players ?? new string[0]).Select(p => p.Split(':')).Select(f => new PlayerInfo
                { Nickname = f[0], Username = f[0], PlatformID = f.Length > 1 ? f[1] : PlatformFor(f[0]) }).ToArray();
            var info = new LobbyInfo
            {
                LobbyID = PlatformFor("lobby " + name).Substring(0, 16), LobbyName = name, LobbyHostName = hostName, LobbyCode = code ?? "",
                LevelTitle = "Void G114", PlayerCount = list.Length, MaxPlayers = 10, PlayerList = new PlayerList { Players = list },
                FriendlyFire = true, Mortality = true,
            };
            var lobby = new EOSLobby(name);
            foreach (var kv in new LobbyMetadataInfo { LobbyInfo = info, LobbyCode = info.LobbyCode, HasLobbyOpen = true }.Values()) lobby.Set(kv.Key, kv.Value);
            foreach (var kv in metadata ?? new Dictionary<string, string>()) lobby.Set(kv.Key, kv.Value);
            Lobbies.RemoveAll(l => l.Name == name);
            Lobbies.Add(lobby);
            Log("lobby " + name + " listed (host " + hostName + ", " + list.Length + " player(s))");
        }

        // ---- host side: what the local player sends ----
        public static bool Hit(byte target, float damage, bool head)
        {
            RigManager victim = RigOf(target);
            if (!NetworkInfo.HasServer || victim == null) { Log("hit refused: " + (victim == null ? "no rig for #" + target : "not in a server")); return false; }
            Vector3 from = LocalRig != null ? LocalRig.physicsRig.m_head.position : Vector3.zero;
            Vector3 hit = head ? victim.physicsRig.m_head.position : victim.physicsRig.m_pelvis.position + Vector3.up * 0.35f;
            Vector3 dir = (hit - from).normalized;
            var attack = new Attack { damage = damage, attackType = AttackType.Piercing, origin = hit, direction = dir, normal = -dir };
            PlayerSender.SendPlayerDamage(target, attack, head ? PlayerDamageReceiver.BodyPart.Head : PlayerDamageReceiver.BodyPart.Chest);
            return true;
        }

        // The local rig's pose as every frame would send it.
        public static void SendLocalPose()
        {
            if (!NetworkInfo.HasServer) return;
            var pose = new RigPose();
            pose.ReadSkeleton(LocalRig);
            Sent("PlayerPoseUpdateMessage", new PlayerPoseUpdateData { PlayerID = PlayerIDManager.LocalSmallID, Pose = pose }, RelayType.ToOtherClients, null);
        }

        // ---- inside the stand-in ----
        internal static void Log(string line) => Console.WriteLine("[Fusion] " + line);

        internal static string Cut(string s, int max = 80)
        {
            if (s == null) return "null";
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            return s.Length <= max ? s : s.Substring(0, max) + "…(" + s.Length + ")";
        }

        internal static string Who(byte? id)
        {
            if (!id.HasValue) return "(no sender)";
            PlayerID player = PlayerIDManager.GetPlayerID(id.Value);
            return player != null && MetadataHelper.TryGetDisplayName(player, out string name) ? Cut(name, 32) + " #" + id : "#" + id;
        }

        internal static string PlatformFor(string name) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(name ?? "")).Select(b => b.ToString("x2")));

        internal static ushort NextEntityID()
        {
            while (NetworkEntityManager.IDManager.RegisteredEntities.HasEntity(nextEntity)) nextEntity++;
            return nextEntity++;
        }

        internal static RigManager RigOf(byte id) => NetworkInfo.HasServer && id != PlayerIDManager.LocalSmallID
            ? (NetworkPlayerManager.TryGetPlayer(id, out NetworkPlayer np) && np.HasRig ? np.RigRefs.RigManager : null) : LocalRig;

        internal static Gun GunOf(ushort entityID, int index)
        {
            Poolee poolee = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entityID)?.GetExtender<PooleeExtender>()?.Component;
            Gun[] guns = poolee != null ? poolee.GetComponentsInChildren<Gun>(true) : new Gun[0];
            return index >= 0 && index < guns.Length ? guns[index] : null;
        }

        private static void Begin(bool host, byte localID, string lobbyName, string hostName)
        {
            if (NetworkInfo.HasServer) Shutdown("Left the server");
            NetworkInfo.HasServer = true;
            NetworkInfo.IsHost = host;
            PlayerIDManager.LocalSmallID = localID;
            Layer.Runtime.Connect.LocalUserId = ProductUserId.FromString(LocalPlatformID);
            if (!Accounts.ContainsKey(LocalPlatformID)) Accounts[LocalPlatformID] = ExternalAccountType.Steam;
            Current.LobbyName = lobbyName;
            Current.LobbyHostName = hostName;
            Current.LobbyCode = string.Concat(PlatformFor(lobbyName).Take(6)).ToUpperInvariant();
            Current.LobbyID = PlatformFor("lobby " + lobbyName).Substring(0, 16);
            NetworkMetadata meta = LocalPlayer.Metadata.Metadata;
            meta.Owner = LocalName + " #" + localID + " (you)";
            meta.LocalDictionary["Username"] = meta.LocalDictionary["Nickname"] = LocalName;
            FusionPermissions.Saved.TryGetValue(LocalPlatformID, out PermissionLevel level);
            meta.LocalDictionary["PermissionLevel"] = (host ? PermissionLevel.OWNER : level).ToString();
            Add(new PlayerID(localID, LocalPlatformID, LocalPlayer.Metadata), LocalRig);
        }

        private static void Add(PlayerID player, RigManager rig)
        {
            PlayerIDManager.PlayerIDs.Add(player);
            NetworkEntityManager.Register(player.SmallID, player, new NetworkPlayer(player, rig));
        }

        private static PlayerID Create(byte id, string name, string plat, PermissionLevel level, IDictionary<string, string> metadata)
        {
            var meta = new PlayerMetadata();
            var dict = meta.Metadata.LocalDictionary;
            dict["Username"] = dict["Nickname"] = name;
            dict["PermissionLevel"] = level.ToString();
            foreach (var kv in metadata ?? new Dictionary<string, string>()) dict[kv.Key] = kv.Value;
            meta.Metadata.Owner = name + " #" + id;
            var player = new PlayerID(id, plat, meta);
            Add(player, RigManager.Create(name, new Vector3(2f * id, 0f, 3f)));
            Log(Who(id) + " [" + plat + "] joined (" + Accounts[plat] + " account, " + level + ")");
            return player;
        }

        // Host: Fusion's own join checks, then the player is in.
        internal static void Admit(string plat, ConnectionRequestData data)
        {
            string deny = BanManager.IsBanned(plat) ? "Banned from this server" : PlayerIDManager.PlayerCount >= SavedServerSettings.MaxPlayers.Value ? "Server full"
                : SavedServerSettings.Privacy.Value == ServerPrivacy.LOCKED ? "Server locked" : null;
            if (deny != null) { ConnectionSender.SendConnectionDeny(plat, deny); return; }
            if (!joining.TryGetValue(plat, out var join)) join = ((byte)Enumerable.Range(1, 254).First(i => PlayerIDManager.GetPlayerID((byte)i) == null), null);
            FusionPermissions.FetchPermissionLevel(plat, out PermissionLevel level, out _);
            Create(join.ID, data.Nickname ?? data.Username ?? "?", plat, level, join.Metadata);
            LobbyMetadataSerializer.WriteInfo(Layer.Lobby);
        }

        internal static void Remove(PlayerID player, string reason)
        {
            string who = Who(player.SmallID);
            if (!PlayerIDManager.PlayerIDs.Remove(player)) return;
            var entities = NetworkEntityManager.IDManager.RegisteredEntities;
            NetworkEntity body = entities.GetEntity(player.SmallID);
            if (body?.GetExtender<NetworkPlayer>() is NetworkPlayer np)
            {
                NetworkEntityManager.Unregister(body);
                if (np.HasRig) UnityEngine.Object.Destroy(np.RigRefs.RigManager.gameObject);
            }
            foreach (NetworkEntity e in entities.EntityIDLookup.Keys.Where(e => e.OwnerID == player)) e.OwnerID = null;
            if (NetworkInfo.IsHost) Layer.Runtime.P2P.CloseConnection(ProductUserId.FromString(player.PlatformID));
            Log(who + " left (" + reason + ")");
            if (NetworkInfo.IsHost && Layer.Lobby != null) LobbyMetadataSerializer.WriteInfo(Layer.Lobby);
        }

        internal static void Shutdown(string reason)
        {
            Layer.Lobby = null;
            foreach (PlayerID p in PlayerIDManager.PlayerIDs.Where(p => !p.IsMe).ToList()) Remove(p, "server closed");
            foreach (NetworkEntity e in NetworkEntityManager.IDManager.RegisteredEntities.EntityIDLookup.Keys.ToList()) NetworkEntityManager.Unregister(e);
            PlayerIDManager.PlayerIDs.Clear();
            Layer.Runtime.P2P.Reset();
            NetworkInfo.HasServer = NetworkInfo.IsHost = false;
            Log("disconnected: " + reason);
        }

        // A kick or ban asked of the host: allowed from the server's kick or ban level up, never against the host.
        internal static void RunCommand(PlayerID sender, PermissionCommandRequestData data)
        {
            FusionPermissions.FetchPermissionLevel(sender?.PlatformID, out PermissionLevel level, out _);
            PlayerID target = data.OtherPlayer.HasValue ? PlayerIDManager.GetPlayerID(data.OtherPlayer.Value) : null;
            string why = Refusal(sender != null, level, target, data.Type);
            if (why != null) { Log(data.Type + " by " + Who(sender?.SmallID) + " refused: " + why); return; }
            if (data.Type == PermissionCommandType.BAN) NetworkHelper.BanUser(target);
            else NetworkHelper.KickUser(target);
        }

        // Client: the remote host judges our request by the level it gave us.
        internal static void RemoteHostCommand(PermissionCommandRequestData data)
        {
            Enum.TryParse(LocalPlayer.Metadata.PermissionLevel.GetValueOrEmpty(), out PermissionLevel level);
            PlayerID target = data.OtherPlayer.HasValue ? PlayerIDManager.GetPlayerID(data.OtherPlayer.Value) : null;
            string why = Refusal(true, level, target, data.Type);
            if (why != null) { Log("the host refused " + data.Type + ": " + why); return; }
            Log("the host " + (data.Type == PermissionCommandType.BAN ? "bans " : "kicks ") + Who(target.SmallID));
            Remove(target, data.Type == PermissionCommandType.BAN ? "banned" : "kicked");
        }

        private static string Refusal(bool known, PermissionLevel level, PlayerID target, PermissionCommandType type)
        {
            PermissionLevel need = type == PermissionCommandType.BAN ? SavedServerSettings.Banning.Value : SavedServerSettings.Kicking.Value;
            return !known || target == null ? "unknown player" : target.IsHost ? "the host cannot be removed"
                : level < need ? "level " + level + ", " + need + " needed" : null;
        }

        // The local player sends: the data is serialized (its Serialize runs, patches included), then read back as it went out.
        internal static void Sent(string messageClass, INetSerializable data, RelayType route, byte? target)
        {
            MessageHandler handler = MessageHandler.Find(messageClass);
            var back = (INetSerializable)Activator.CreateInstance(handler.DataType);
            back.Serialize(new NetSerializer(Serialize(data)));
            int clients = PlayerIDManager.PlayerIDs.Count(p => !p.IsMe);
            string to = route == RelayType.ToTarget ? Who(target) : route == RelayType.ToServer ? "the host" : clients + " client(s)";
            Log("sent " + messageClass + " to " + to + ": " + Describe(back, 0));
        }

        internal static void SendTo(PlayerID player, string messageClass, INetSerializable data) => Sent(messageClass, data, RelayType.ToTarget, player.SmallID);

        // Host: to every client, and handled by the host itself.
        internal static void Broadcast(string messageClass, INetSerializable data)
        {
            Sent(messageClass, data, RelayType.ToClients, null);
            MessageHandler handler = MessageHandler.Find(messageClass);
            NativeMessageHandler.ReadMessage(MessageHandler.Unpack(handler.Pack(PlayerIDManager.LocalSmallID, RelayType.ToClients, null, Serialize(data)), LocalPlatformID).Value);
        }

        private static void Deliver(MessageHandler handler, byte? from, RelayType route, byte? target, byte[] payload, string peer) =>
            EOSP2PReceiver.ProcessPacket(ProductUserId.FromString(peer), handler.Pack(from, route, target, payload));

        // remote: serialized as another player's game does it, out of reach of this process's patches.
        private static byte[] Serialize(object data, bool remote = false)
        {
            var writer = new NetSerializer();
            if (remote && data is PlayerRepDamageData damage) damage.Fields(writer);
            else ((INetSerializable)data).Serialize(writer);
            return writer.ToArray();
        }

        // Plausible values before the given fields: the sender's own ids and position, aimed at the target (an attack's origin is its hit point).
        private static void Defaults(object data, byte sender, byte? target)
        {
            foreach (FieldInfo f in data.GetType().GetFields().Where(f => f.FieldType == typeof(byte) && (f.Name == "PlayerID" || f.Name == "OwnerID")))
                f.SetValue(data, sender);
            RigManager rig = RigOf(sender);
            Vector3 head = rig != null ? rig.physicsRig.m_head.position : Vector3.zero;
            ushort held = HeldEntity(rig);
            switch (data)
            {
                case PlayerRepDamageData d:
                    RigManager victim = RigOf(target ?? PlayerIDManager.LocalSmallID);
                    Vector3 hit = victim != null ? victim.physicsRig.m_head.position : head + Vector3.forward;
                    Vector3 dir = (hit - head).normalized;
                    d.Attack.Attack = new Attack { damage = 10f, attackType = AttackType.Piercing, origin = hit, direction = dir, normal = -dir };
                    break;
                case SerializedSpawnData s: s.Position = head + Vector3.forward; break;
                case SpawnResponseData r: r.EntityID = NextEntityID(); r.SpawnData.Position = head + Vector3.forward; break;
                case PlayerRepTeleportData t: t.PlayerID = target ?? PlayerIDManager.LocalSmallID; break;
                case PlayerRepGrabData g: g.Entity.ID = PlayerIDManager.LocalSmallID; break;
                case PlayerPoseUpdateData p when rig != null: p.Pose.PelvisPose.Position = rig.physicsRig.m_pelvis.position; break;
                case GunShotData s: s.Gun.Entity.ID = held; s.AmmoCount = Math.Max(0, (GunOf(held, 0)?.ammoCount ?? 1) - 1); break;
                case MagazineInsertData m: m.GunID = held; break;
                case MagazineEjectData m: m.GunID = held; break;
                case ConnectionRequestData c:
                    PlayerID p2 = PlayerIDManager.GetPlayerID(sender);
                    c.BackupPlatformID = p2?.PlatformID;
                    c.Username = c.Nickname = p2?.Metadata.Username.GetValueOrEmpty();
                    break;
                case DisconnectMessageData x: x.PlatformID = LocalPlatformID; x.Reason = "Kicked"; break;
            }
        }

        private static ushort HeldEntity(RigManager rig)
        {
            foreach (Hand h in rig != null ? new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand } : new Hand[0])
            {
                Poolee p = h.m_CurrentAttachedGO != null ? h.m_CurrentAttachedGO.GetComponentInParent<Poolee>() : null;
                if (PooleeExtender.Cache.TryGet(p, out NetworkEntity e)) return e.ID;
            }
            return 0;
        }

        // ---- field access by name: a member of the data or of anything inside it (breadth first), or a dotted path ----
        private static void SetField(object root, string path, string text)
        {
            object owner = root;
            string[] steps = path.Split('.');
            for (int i = 0; i < steps.Length - 1; i++) owner = Child(owner, Member(owner, steps[i]).Item2);
            var (o, m) = Member(owner, steps[steps.Length - 1]);
            if (m is FieldInfo f) f.SetValue(o, Parse(text, f.FieldType));
            else ((PropertyInfo)m).SetValue(o, Parse(text, ((PropertyInfo)m).PropertyType));
        }

        private static (object, MemberInfo) Member(object root, string name)
        {
            foreach (string n in new[] { name, name + "ID" })
            {
                var queue = new Queue<(object, int)>();
                queue.Enqueue((root, 0));
                while (queue.Count > 0)
                {
                    var (o, depth) = queue.Dequeue();
                    MemberInfo hit = Members(o.GetType()).FirstOrDefault(m => string.Equals(m.Name, n, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) return (o, hit);
                    if (depth < 4) foreach (MemberInfo m in Members(o.GetType()).Where(m => Nested(TypeOf(m)))) queue.Enqueue((Child(o, m), depth + 1));
                }
            }
            throw new ArgumentException("no field " + name + " in " + root.GetType().Name);
        }

        private static IEnumerable<MemberInfo> Members(Type t) => t.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
            .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0));

        private static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        private static bool Nested(Type t) => t.IsArray ? Nested(t.GetElementType()) : t.IsClass && t != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(t);

        // The member's object (created when missing; for an array, its first element).
        private static object Child(object owner, MemberInfo m)
        {
            object v = m is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)m).GetValue(owner);
            if (v == null || v is Array a && a.Length == 0)
            {
                v = New(TypeOf(m), 1);
                if (m is FieldInfo f2) f2.SetValue(owner, v); else ((PropertyInfo)m).SetValue(owner, v);
            }
            return v is Array arr ? arr.GetValue(0) : v;
        }

        private static object New(Type t, int count)
        {
            if (!t.IsArray) return Activator.CreateInstance(t);
            Array a = Array.CreateInstance(t.GetElementType(), count);
            for (int i = 0; i < count; i++) a.SetValue(Activator.CreateInstance(t.GetElementType()), i);
            return a;
        }

        // Text to a value: numbers wrap, floats take NaN/Infinity/1e39, vectors "x,y,z", enums by name, byte[] by size, arrays by length,
        // "null" for nullables and classes, and a reference class by its ID.
        private static object Parse(string text, Type t)
        {
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            var inv = CultureInfo.InvariantCulture;
            if (text == "null" && (!t.IsValueType || u != t)) return null;
            if (u == typeof(string)) return text;
            if (u == typeof(float)) return float.Parse(text, NumberStyles.Float, inv);
            if (u == typeof(bool)) return text == "1" || (text != "0" && bool.Parse(text));
            if (u.IsEnum) return Enum.Parse(u, text, true);
            if (u == typeof(Vector3) || u == typeof(Quaternion))
            {
                float[] f = text.Split(',').Select(x => float.Parse(x, NumberStyles.Float, inv)).ToArray();
                if (f.Length != (u == typeof(Vector3) ? 3 : 4)) throw new FormatException("\"" + text + "\" is not x,y,z" + (u == typeof(Vector3) ? "" : ",w"));
                return u == typeof(Vector3) ? (object)new Vector3(f[0], f[1], f[2]) : new Quaternion(f[0], f[1], f[2], f[3]);
            }
            if (u == typeof(byte[])) return int.TryParse(text, out int n) ? Enumerable.Range(0, n).Select(i => (byte)i).ToArray() : Encoding.UTF8.GetBytes(text);
            if (u == typeof(byte)) return unchecked((byte)long.Parse(text, inv));
            if (u == typeof(ushort)) return unchecked((ushort)long.Parse(text, inv));
            if (u == typeof(int)) return unchecked((int)long.Parse(text, inv));
            if (u.IsArray) return New(u, int.Parse(text, inv));
            object obj = Activator.CreateInstance(u);
            SetField(obj, "ID", text);
            return obj;
        }

        private static string Describe(object o, int depth)
        {
            switch (o)
            {
                case null: return "null";
                case string s: return "\"" + Cut(s, 60) + "\"";
                case byte[] b: return b.Length + " bytes";
                case Vector3 v: return v.ToString();
                case Quaternion q: return q.ToString();
                case Array a: return "[" + a.Length + "]" + (a.Length > 0 ? Describe(a.GetValue(0), depth) : "");
                case IFormattable f when !(o is Enum): return f.ToString(null, CultureInfo.InvariantCulture);
            }
            Type t = o.GetType();
            if (t.IsPrimitive || t.IsEnum || typeof(UnityEngine.Object).IsAssignableFrom(t)) return o.ToString();
            if (depth > 3) return "{..}";
            return "{" + string.Join(", ", Members(t).Select(m => m.Name + "=" + Describe(m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o), depth + 1))) + "}";
        }
    }
}

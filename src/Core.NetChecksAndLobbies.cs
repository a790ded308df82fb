/*
 * Checks incoming multiplayer traffic and drives a lobby browser with a watchlist and admin log.
 * Network checks (corrupted poses, message floods, firing guns owned by others, forced slow-mo)
 * either run as Harmony prefixes or are called from them; a prefix returning false drops the
 * message. Each check counts per-sender strikes through Strike and reports via NetCheat. A
 * FusionGuard presence tag is read from player metadata and, while hosting, republished into lobby
 * metadata so other clients can parse it in the browser. Lobby rows are rebuilt from each
 * matchmaker answer and shown as menu pages, and watchlisted players seen there are stored and
 * saved to disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.SFX;
using LabFusion;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Marrow;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Marrow.Patching;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Network.Macros;
using LabFusion.Player;
using LabFusion.Preferences;
using LabFusion.RPC;
using LabFusion.Senders;
using LabFusion.SDK.Points;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // -------------------------------------------------------------------
        // CORRUPTED POSITIONS. A crash attempt: a player sends broken
        // coordinates. The sender is quarantined for 10 s and reported after
        // repeated strikes.
        // -------------------------------------------------------------------
        private void OnBadPose(byte who, string what)
        {
            // Every bad pose is counted, including ones with no sender or from the local player,
            // but only remote senders are quarantined and struck.
            badPoses++;
            if (who == NetNoSender || who == PlayerIDManager.LocalSmallID) return;
            CrashHit(who, "corrupted positions");
            // Stores a realtime deadline 10 s ahead, so a new bad pose during quarantine pushes
            // the end back.
            poseQuarantine[who] = Time.realtimeSinceStartup + 10f;
            // Strike is given badPoseStrikes, 3 and 5f; only a true result escalates to NetCheat
            // with the three report texts.
            if (Strike(badPoseStrikes, who, 3, 5f))
                NetCheat(who, "badpose", "sends corrupted positions (" + what + ", crash attempt): blocked",
                    "sends corrupted positions (crash): blocked",
                    "Corrupted " + what + " positions (crash attempt)");
        }

        /// <summary>
        /// Patches the player and prop pose receivers separately, so one missing target does not
        /// stop the other from being guarded.
        /// </summary>
        private void PatchPoses()
        {
            try
            {
                // Matches either method name, public or private, but only the overload taking a
                // single RigPose, so overloads with other parameters are skipped.
                MethodInfo playerPose = typeof(NetworkPlayer).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => (m.Name == "OnReceivePose" || m.Name == "ReceivePose")
                        && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(RigPose));
                // Same lookup for props, keyed on a single EntityPose parameter.
                MethodInfo propPose = typeof(NetworkProp).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => (m.Name == "OnReceivePose" || m.Name == "ReceivePose")
                        && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(EntityPose));
                if (playerPose != null)
                    HarmonyInstance.Patch(playerPose, prefix: new HarmonyMethod(typeof(Core).GetMethod("PlayerPosePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                if (propPose != null)
                    HarmonyInstance.Patch(propPose, prefix: new HarmonyMethod(typeof(Core).GetMethod("PropPosePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                // Prints "OK" only when both targets were patched; otherwise "partial
                // (True/False)" shows which of the two was found.
                LoggerInstance.Msg("[Security] corrupted position guard " + (playerPose != null && propPose != null ? "OK" : "partial (" + (playerPose != null) + "/" + (propPose != null) + ")"));
            }
            catch (Exception e) { LoggerInstance.Warning("[Security] pose patch failed: " + e.Message); }
        }

        // -------------------------------------------------------------------
        // FLOOD. Raw counter of incoming messages per sender, per second.
        // -------------------------------------------------------------------
        private bool CountMessage(byte sender, ReceivedMessage received)
        {
            // The local player's own traffic and a disabled guard pass unchecked; returning true
            // lets the message through.
            if (!antiFlood || sender == PlayerIDManager.LocalSmallID) return true;
            try
            {
                // Oversized payloads are dropped at once, before any per-second counting, and
                // count as a crash hit every time.
                byte[] payload = received.Bytes;
                if (payload != null && payload.Length > MaxMessageBytes)
                {
                    // Strike is given bigMsgStrikes, 2 and 10f; the KB figure is integer division,
                    // so a 5000-byte payload reports as 4 KB.
                    if (Strike(bigMsgStrikes, sender, 2, 10f))
                        NetCheat(sender, "flood", "huge message (" + (payload.Length / 1024) + " KB, crash attempt): blocked",
                            "sends huge messages (crash): blocked", "Huge network message (" + (payload.Length / 1024) + " KB)");
                    floodDropped++; CrashHit(sender, "huge message");
                    return false;
                }
            }
            catch { }
            // One counter per sender, created on their first message with its window starting now.
            float now = Time.realtimeSinceStartup;
            if (!msgCount.TryGetValue(sender, out MsgCounter c))
            { c = new MsgCounter { Since = now }; msgCount[sender] = c; }
            int bytes = 0;
            // The size is read again under its own try, so a payload that failed to read above
            // still counts as a message of 0 bytes.
            try { bytes = received.Bytes?.Length ?? 0; } catch { }
            c.Count++;
            c.Bytes += bytes;
            // Limits are re-read from the settings on each message. For example, floodKB 64 gives
            // 65536 bytes; the long multiply keeps large settings from overflowing int.
            int limit = Mathf.RoundToInt(floodLimit);
            long limitBytes = Mathf.RoundToInt(floodKB) * 1024L;
            // Only a message arriving at least 1 s after the window start closes it, so a quiet
            // sender's window can stretch past 1 s before being judged.
            if (now - c.Since >= 1f)
            {
                // Two full seconds over the limit in a row, then we report.
                bool flood = c.Count > limit;
                // Over counts consecutive closed windows above the limit and resets to 0 after a
                // clean one; reporting on exactly 2 fires once per run rather than every second.
                c.Over = flood ? c.Over + 1 : 0;
                if (c.Over == 2)
                    NetCheat(sender, "flood", "network flood (" + c.Count + " messages/s): extra messages dropped",
                        "floods the server (" + c.Count + " msg/s): blocked",
                        "Network flood (" + c.Count + " msgs/s)");
                bool floodBytes = c.Bytes > limitBytes;
                c.OverBytes = floodBytes ? c.OverBytes + 1 : 0;
                if (c.OverBytes == 2)
                    NetCheat(sender, "flood", "data flood (" + (c.Bytes / 1024) + " KB/s): extra messages dropped",
                        "sends too much data (" + (c.Bytes / 1024) + " KB/s): blocked",
                        "Data flood (" + (c.Bytes / 1024) + " KB/s)");
                // The message that closes the window becomes the first one of the new window.
                c.Count = 1; c.Bytes = bytes; c.Since = now;
                return true;
            }
            // Inside a window, once either limit is passed, that message and every later one until
            // the window closes are dropped. With limit 100, the 101st message in the window is
            // the first dropped; Count keeps rising, which feeds the Over check.
            if (c.Count > limit || c.Bytes > limitBytes)
            {
                floodDropped++; CrashHit(sender, "flood");
                return false;
            }
            return true;
        }

        // -------------------------------------------------------------------
        // REMOTE FIRING. A shot message for a gun owned by someone else:
        // only the owner or whoever holds the gun may fire it.
        // -------------------------------------------------------------------
        private static bool GunShotPrefix(ReceivedMessage received)
        {
            // Harmony prefix: returning true runs the game's handler, returning false suppresses
            // the shot. Every uncertain case below lets the shot through.
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || !c.antiRemoteFire || !received.Sender.HasValue) return true;
            try
            {
                byte who = received.Sender.Value;
                if (who == PlayerIDManager.LocalSmallID) return true;
                // The message is decoded here just to find which gun is being fired.
                GunShotData d = received.ReadData<GunShotData>();
                if (d == null) return true;
                int gid = GunIdOf(d);
                if (gid < 0) return true;
                NetworkEntity ent = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)gid);
                // Unowned entities, or entities with no owner id, cannot be judged, so the shot is
                // allowed.
                if (ent == null || !ent.HasOwner || ent.OwnerID == null) return true;
                if (ent.OwnerID.SmallID == who) return true;
                // A non-owner is still allowed if either hand of their rig holds part of the gun.
                if (HoldsEntity(who, ent)) return true;
                c.remoteFireBlocked++;
                c.CrashHit(who, "remote fire");
                // Strike is given gunStrikes, 4 and 10f; the shot is blocked whatever Strike
                // returns, and only the report depends on it.
                if (c.Strike(c.gunStrikes, who, 4, 10f))
                    c.NetCheat(who, "remotefire", "fires other people's guns: blocked",
                        "fires other people's guns: blocked", "Fires other people's guns");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Finds the gun's root transform through its pooled object and tests each hand's held
        /// object against it.
        /// </summary>
        private static bool HoldsEntity(byte small, NetworkEntity ent)
        {
            try
            {
                if (!NetworkPlayerManager.TryGetPlayer(small, out NetworkPlayer np) || np == null || !np.HasRig) return false;
                Poolee p = ent.GetExtender<PooleeExtender>()?.Component;
                Transform gun = p?.transform;
                if (gun == null) return false;
                Hand[] hs = { np.RigRefs.LeftHand, np.RigRefs.RightHand };
                foreach (Hand h in hs)
                {
                    GameObject g = HeldGO(h);
                    // IsChildOf is also true for the transform itself, so holding the root object
                    // counts as holding the gun.
                    if (g != null && g.transform.IsChildOf(gun)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets the gun's entity id by reflection, trying a direct gunId field first and then the
        /// Gun.Entity.ID chain. Returns -1 when neither resolves.
        /// </summary>
        private static int GunIdOf(object data)
        {
            try
            {
                // Field lookups run once, on the type of the first object passed, and are reused
                // for every later call. _gunInit is set before the lookups, so a failed lookup is
                // not retried.
                if (!_gunInit)
                {
                    _gunInit = true;
                    Type t = data.GetType();
                    _gunIdF = t.GetField("gunId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _gunF = t.GetField("Gun", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_gunF != null)
                    {
                        _entF = _gunF.FieldType.GetField("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (_entF != null) _idF = _entF.FieldType.GetField("ID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                }
                // Convert.ToInt32 accepts any numeric field type, such as a ushort id.
                if (_gunIdF != null) return Convert.ToInt32(_gunIdF.GetValue(data));
                if (_gunF != null && _entF != null && _idF != null)
                {
                    object gun = _gunF.GetValue(data);
                    object e = gun != null ? _entF.GetValue(gun) : null;
                    // A null gun or entity gives -1, which the caller treats as "let the shot
                    // through".
                    return e != null ? Convert.ToInt32(_idF.GetValue(e)) : -1;
                }
            }
            catch { }
            return -1;
        }

        // -------------------------------------------------------------------
        // FORCED SLOW-MO. Only the host or a player allowed by the host's
        // slow-motion settings may do it.
        // -------------------------------------------------------------------
        private static bool SlowMoAllowed(byte sender)
        {
            // The local player and the host are always allowed; others are allowed only when the
            // host setting lets everyone use slow-mo.
            if (sender == PlayerIDManager.LocalSmallID) return true;
            PlayerID pid = PlayerIDManager.GetPlayerID(sender);
            if (pid != null && pid.IsHost) return true;
            // If the preference cannot be read, slow-mo is allowed rather than blocked.
            try { return CommonPreferences.SlowMoMode == TimeScaleMode.EVERYONE; }
            catch { return true; }
        }
        private void OnBadSlowMo(byte sender)
        {
            // Every refused request is a crash hit; Strike is given slowMoStrikes, 3 and 10f.
            CrashHit(sender, "forced slow-mo");
            if (Strike(slowMoStrikes, sender, 3, 10f))
                NetCheat(sender, "slowmo", "forces slow-mo without the right: blocked",
                    "forces slow-mo: blocked", "Forces slow-mo (not allowed on this server)");
        }

        // -------------------------------------------------------------------
        // FG DETECTION. Our own metadata key: "FG|version|platform".
        // -------------------------------------------------------------------

        // a player has FG if their metadata carries our key
        private static bool HasGuard(PlayerID pid, out string version, out string platform)
        {
            // The outs are set before any early return so callers always get defined values.
            version = platform = null;
            if (pid == null) return false;
            try
            {
                if (!pid.Metadata.Metadata.TryGetMetadata(GuardKey, out string v))
                    return false;
                // Any value not starting with "FG|" counts as no FusionGuard, even if the key
                // exists.
                if (string.IsNullOrEmpty(v) || !v.StartsWith("FG|")) return false;
                string[] a = v.Split('|');
                // Missing fields become "?". For example, "FG|8.4" yields version "8.4" and
                // platform "?", and the version goes through Cut with 12.
                version = a.Length > 1 ? Cut(a[1], 12) : "?";
                platform = a.Length > 2 ? Cut(a[2], 8) : "?";
                return true;
            }
            catch { return false; }
        }

        private static bool HasGuard(PlayerID pid)
        {
            return HasGuard(pid, out _, out _);
        }

        // the handshake tag of the enforced mod: a real-looking platform name
        private static bool HasNyroTag(PlayerID pid)
        {
            if (pid == null) return false;
            try
            {
                // True only for these two exact values; any other value under the key is ignored.
                return pid.Metadata.Metadata.TryGetMetadata(NyroKey, out string v)
                    && (v == "WindowsPlayer" || v == "Android");
            }
            catch { return false; }
        }

        // any known enforced-handshake tag, "nyro" for the original one
        private static string CheatTagOf(PlayerID pid)
        {
            if (pid == null) return null;
            // The NyroKey check wins; otherwise the key name MrLarpKey itself is returned when
            // that metadata holds any non-empty value.
            if (HasNyroTag(pid)) return "nyro";
            try
            {
                if (pid.Metadata.Metadata.TryGetMetadata(MrLarpKey, out string v)
                    && !string.IsNullOrEmpty(v)) return MrLarpKey;
            }
            catch { }
            return null;
        }

        // whether the host of the current server runs FG
        private static bool HostHasGuard()
        {
            if (!NetworkInfo.HasServer) return false;
            // When we host, the answer is true without a metadata check, because this code is
            // running on the host.
            if (NetworkInfo.IsHost) return true;
            // ToList takes a snapshot so the loop survives the player list changing; only the
            // first host found is checked.
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
                if (pid != null && pid.IsHost) return HasGuard(pid);
            return false;
        }

        // what we publish in lobby metadata so other FG clients see the
        // players who have FG in lobbies they are NOT inside: only while
        // hosting. Key "FusionGuard" = "FG|version|platform|id~version~platform,..."
        private static string LobbyClean(string s, int max)
        {
            // Null or empty input, or input left empty after filtering, becomes "?".
            if (string.IsNullOrEmpty(s)) return "?";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                // Separator and control characters are dropped so a name or version cannot break
                // the "|", "~" and "," layout. For example, LobbyClean("a|b~c", 12) gives "abc".
                if (c == '|' || c == '~' || c == ',' || char.IsControl(c)) continue;
                sb.Append(c);
                // Stops once max characters are kept, so the output never exceeds max.
                if (sb.Length >= max) break;
            }
            return sb.Length == 0 ? "?" : sb.ToString();
        }
        private string LobbyGuardPayload()
        {
            // The local entry uses our own version and platform directly, because the local player
            // does not need to read their own metadata.
            string plat = IsQuest ? "QUEST" : "PC";
            StringBuilder sb = new StringBuilder("FG|" + LobbyClean(CurrentVersion(), 12) + "|" + plat + "|");
            int n = 0;
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
            {
                if (pid == null) continue;
                string v, p;
                // Only the local player and players whose metadata passes HasGuard are listed.
                if (pid.IsMe) { v = CurrentVersion(); p = plat; }
                else if (!HasGuard(pid, out v, out p)) continue;
                string id = FusionCompat.Plat(pid);
                // Players without a usable platform id are skipped, because readers look entries
                // up by that id.
                if (!FusionCompat.Has(id)) continue;
                if (n > 0) sb.Append(',');
                // One entry is "id~version~platform"; a full payload looks like
                // "FG|8.4|PC|123~8.4~PC,456~8.3~QUEST".
                sb.Append(LobbyClean(id, 40)).Append('~').Append(LobbyClean(v, 12)).Append('~').Append(LobbyClean(p, 8));
                n++;
                // Checked after appending, so the entry that crosses 3500 characters is kept and
                // the list stops there.
                if (sb.Length > 3500) break;
            }
            return sb.ToString();
        }

        // writes our entry whenever the lobby metadata is written
        private static void LobbyWritePrefix(INetworkLobby lobby)
        {
            try
            {
                Core c = Instance;
                if (lobby == null || c == null) return;
                // Writes an empty value when not hosting, when sharing is off, or when the guard
                // is off, so an entry published earlier is cleared.
                lobby.SetMetadata(LobbyGuardKey, (GuardOn && c.shareLobbyFg && NetworkInfo.IsHost) ? c.LobbyGuardPayload() : "");
            }
            catch { }
        }

        // republishes at most every 10 s, and only when the payload changed
        private void UpdateLobbyFgInfo()
        {
            // Clearing the signature while not hosting makes the first check of the next hosted
            // session publish again.
            if (!lobbyFgPatched || !NetworkInfo.HasServer || !NetworkInfo.IsHost) { lobbyFgSig = null; return; }
            float now = Time.realtimeSinceStartup;
            if (now < nextLobbyFgWrite) return;
            string payload = shareLobbyFg ? LobbyGuardPayload() : "";
            // An unchanged payload does no write and does not start the 10 s gate.
            if (payload == lobbyFgSig) return;
            nextLobbyFgWrite = now + 10f;
            try
            {
                INetworkLobby l = NetworkLayerManager.Layer?.Lobby;
                if (l == null) return;
                // WriteInfo rewrites the lobby metadata, which runs LobbyWritePrefix; the prefix
                // builds its own copy of the payload.
                LobbyMetadataSerializer.WriteInfo(l);
                // The signature is only stored after a successful write. On failure the gate is
                // already set, so the next attempt comes 10 s later.
                lobbyFgSig = payload;
            }
            catch (Exception e) { LoggerInstance.Warning("[Lobby] FG info update failed: " + e.Message); }
        }

        private static Dictionary<string, string> ParseLobbyFg(string raw, out string hostVer, out string hostPlat)
        {
            hostVer = hostPlat = null;
            var d = new Dictionary<string, string>();
            // Returns null, not an empty dictionary, when the host publishes nothing. Callers use
            // this to tell "host has no FG" apart from "host has FG but lists nobody".
            if (string.IsNullOrEmpty(raw) || !raw.StartsWith("FG|")) return null;
            string[] a = raw.Split('|');
            hostVer = a.Length > 1 ? Cut(a[1], 12) : "?";
            hostPlat = a.Length > 2 ? Cut(a[2], 8) : "?";
            if (a.Length > 3 && !string.IsNullOrEmpty(a[3]))
            {
                foreach (string part in a[3].Split(','))
                {
                    string[] f = part.Split('~');
                    // Maps platform id to "version~platform". Entries without a version are
                    // skipped, and a repeated id keeps its last entry.
                    if (f.Length >= 2 && !string.IsNullOrEmpty(f[0])) d[f[0]] = Cut(f[1], 12) + (f.Length > 2 ? "~" + Cut(f[2], 8) : "");
                }
            }
            return d;
        }

        // -------------------------------------------------------------------
        // LOBBY BROWSER
        // -------------------------------------------------------------------
        private bool ViewingLobbies()
            => currentPage != null && (menuOpen || overlayOpen) && lobbyPage != null && (currentPage == lobbyPage || currentPage.Parent == lobbyPage);

        // Asks the matchmaker for the lobby list; QueueLobbyList hands the answer to OnLobbyList.
        // A request still unanswered after less than 10 s is not repeated unless forced.
        private void RequestLobbyList(bool force)
        {
            // A request in flight for under 10 s blocks non-forced repeats; after 10 s without an
            // answer, a repeat is allowed.
            if (lobbyBusy && !force && Time.realtimeSinceStartup - lobbyReqAt < 10f) return;
            try
            {
                IMatchmaker mm = NetworkLayerManager.Layer?.Matchmaker;
                // Returning here leaves the method before the rebuild below, so the new status
                // only shows on the next rebuild.
                if (mm == null) { lobbyStatus = "No lobby list on this network"; return; }
                // Set before the call so the rebuilt page shows "Loading..." until OnLobbyList
                // clears it.
                lobbyBusy = true;
                lobbyReqAt = Time.realtimeSinceStartup;
                mm.RequestLobbies(QueueLobbyList);
            }
            catch (Exception e) { lobbyBusy = false; LoggerInstance.Warning("[Lobbies] request: " + e.Message); }
            RebuildLobbyPage();
        }

        private void OnLobbyList(IMatchmaker.MatchmakerCallbackInfo info)
        {
            // Any answer, even an empty one, ends the busy state and sets the time shown as "s
            // ago".
            lobbyBusy = false;
            lobbyLoadedAt = Time.realtimeSinceStartup;
            lobbyRows.Clear();
            if (info.Lobbies != null)
            {
                foreach (IMatchmaker.LobbyInfo li in info.Lobbies)
                {
                    try
                    {
                        LobbyRow r = ReadLobbyRow(li);
                        // A lobby that throws while being read is logged and skipped, so the rest
                        // of the list still shows.
                        if (r != null) lobbyRows.Add(r);
                    }
                    catch (Exception e) { LoggerInstance.Warning("[Lobbies] bad lobby: " + e.Message); }
                }
            }
            // FG lobbies first, then the fuller ones
            var sorted = lobbyRows.OrderByDescending(r => r.FgHost).ThenByDescending(r => r.Count).ToList();
            // OrderByDescending on a bool puts true first, so FG-hosted lobbies lead and larger
            // player counts come first within each group.
            lobbyRows.Clear();
            lobbyRows.AddRange(sorted);
            // FG players are only counted in lobbies whose host publishes the list.
            int hosts = lobbyRows.Count(r => r.FgHost), fgPlayers = lobbyRows.Sum(r => r.FgCount);
            lobbyStatus = lobbyRows.Count + " lobbies  |  " + lobbyRows.Sum(r => r.Count) + " players  |  "
                + hosts + " FG host(s), " + fgPlayers + " FG player(s)";
            // record every watchlisted player seen in a lobby
            foreach (LobbyRow r in lobbyRows)
                foreach (LobbyPlayerRow pr in r.Players)
                    if (pr.Watch != null) RecordSighting(pr.Name, pr.User, pr.Id, pr.Watch, r.Name, r.Host, r.Code, r.Level, r.Count, r.Max, r.Join, false);
            if (adminLogFile)
            {
                // Writes a summary line, then one line per lobby with its players; watchlisted
                // players are marked WATCHLIST.
                AdminFile("LOBBIES", lobbyStatus);
                foreach (LobbyRow r in lobbyRows)
                    AdminFile("LOBBY", r.Name + " | host " + r.Host + " | " + r.Count + "/" + r.Max + " | "
                        + r.Level + (string.IsNullOrEmpty(r.Mode) ? "" : " / " + r.Mode) + " | " + r.Privacy
                        + (string.IsNullOrEmpty(r.Code) ? "" : " | code " + r.Code) + (r.FgHost ? " | host FG " + r.FgHostVer : "")
                        + " | players: " + string.Join(", ", r.Players.Select(p => p.Name + (p.User != p.Name && p.User.Length > 0 ? " (" + p.User + ")" : "") + " [" + p.Id + "]" + (p.Watch != null ? " WATCHLIST" : ""))));
            }
            RebuildLobbyPage();
        }

        // LobbyID and PlatformID are read by name: a missing property becomes
        // an empty value
        private LobbyRow ReadLobbyRow(IMatchmaker.LobbyInfo li)
        {
            LobbyMetadataInfo md = li.Metadata;
            LobbyInfo info = md.LobbyInfo;
            // Lobbies without readable lobby info are dropped by the caller.
            if (info == null) return null;
            var row = new LobbyRow
            {
                Name = NoTags(info.LobbyName ?? "?"),
                Host = NoTags(info.LobbyHostName ?? "?"),
                Code = md.LobbyCode ?? info.LobbyCode,
                Level = NoTags(info.LevelTitle ?? "?"),
                Mode = NoTags(info.GamemodeTitle ?? ""),
                Count = info.PlayerCount,
                Max = info.MaxPlayers,
                Privacy = info.Privacy.ToString(),
                Open = md.HasLobbyOpen
            };
            // The key combines the lobby id with name and host so the same lobby can be found
            // again after a refresh. RebuildLobbyPage compares it with a subpage's Tag.
            row.Key = PropStr(info, "LobbyID") + "|" + row.Name + "|" + row.Host;
            string fg = null;
            try { if (li.Lobby != null) li.Lobby.TryGetMetadata(LobbyGuardKey, out fg); } catch { }
            // fg stays null when the host publishes no entry, which gives FgHost false.
            Dictionary<string, string> fgList = ParseLobbyFg(fg, out row.FgHostVer, out row.FgHostPlat);
            row.FgHost = fgList != null;
            var players = info.PlayerList?.Players;
            if (players != null)
            {
                foreach (PlayerInfo pi in players)
                {
                    if (pi == null) continue;
                    string id = PropStr(pi, "PlatformID") ?? "";
                    var pr = new LobbyPlayerRow
                    {
                        Name = NoTags(!string.IsNullOrEmpty(pi.Nickname) ? pi.Nickname : (pi.Username ?? "?")),
                        User = NoTags(pi.Username ?? ""),
                        Id = id
                    };
                    string fgPlat;
                    // Players are matched to the host's list by platform id; a player with an
                    // empty id cannot match a listed entry.
                    if (fgList != null && fgList.TryGetValue(id, out fgPlat))
                    {
                        pr.HasFg = true;
                        string[] f = fgPlat.Split('~');
                        // For example, a value of "8.4~PC" gives "FG 8.4 PC".
                        pr.Fg = "FG " + f[0] + (f.Length > 1 ? " " + f[1] : "");
                        row.FgCount++;
                    }
                    else pr.Fg = fgList != null ? "no FG" : "FG ?";
                    // watchlist check
                    try { pr.Watch = WatchHit(pi.Nickname, pi.Username, id); } catch { }
                    row.Players.Add(pr);
                }
            }
            INetworkLobby lobby = li.Lobby;
            // The join action captures this lobby's metadata and lobby object, so it can run later
            // from the menu or from a stored sighting.
            row.Join = () =>
            {
                try
                {
                    Action act = md.CreateJoinDelegate(lobby);
                    if (act == null) { Notify("Can't join this lobby", 3f); return; }
                    Notify("Joining " + Cut(row.Name, 40) + "...", 3f);
                    act();
                }
                catch (Exception e) { Notify("Join failed: " + ShortErr(e), 4f); }
            };
            return row;
        }

        private void RebuildLobbyPage()
        {
            if (lobbyPage == null) return;
            // The current subpage's Tag, which holds the row key, is kept so the view can return
            // to the same lobby after the page list is rebuilt.
            MenuPage cur = currentPage;
            object keep = cur?.Tag;
            bool wasInSub = cur != null && cur.Parent == lobbyPage;
            lobbyPage.Items.Clear();
            // The status is passed as a lambda so the age text is built from the current time each
            // time it is evaluated.
            lobbyPage.Items.Add(Info(() => lobbyStatus + (lobbyLoadedAt >= 0 && !lobbyBusy
                ? "  |  " + Mathf.RoundToInt(Time.realtimeSinceStartup - lobbyLoadedAt) + " s ago" : "")));
            lobbyPage.Items.Add(Button(lobbyBusy ? "Loading..." : "Refresh Lobby List", TTrust, () => RequestLobbyList(true)));
            lobbyPage.Items.Add(Info("[FG] = the host has FusionGuard 8.4+: you see who has FG and their version. Other lobbies: FG ?"));
            MenuPage keepPage = null;
            foreach (LobbyRow r in lobbyRows)
            {
                MenuPage sub = BuildLobbySubPage(r);
                string label = (r.FgHost ? "[FG] " : "") + r.Name + "  (" + r.Count + "/" + r.Max + ")"
                    + (r.FgCount > 0 ? "  " + r.FgCount + " FG" : "")
                    + (r.Players.Any(p => p.Watch != null) ? "  /!\\ WATCHLIST" : "");
                lobbyPage.Items.Add(new MenuItem { Label = label, Kind = ItemKind.Page, Target = sub,
                    HasTint = r.Players.Any(p => p.Watch != null), Tint = TRefuse });
                // The new subpage for the same lobby replaces the old one, which the rebuild has
                // discarded.
                if (wasInSub && keep != null && keep.Equals(r.Key)) keepPage = sub;
            }
            // "No lobby found" appears only after at least one answer has arrived and none is
            // pending.
            if (lobbyRows.Count == 0 && !lobbyBusy && lobbyLoadedAt >= 0)
                lobbyPage.Items.Add(Info("No lobby found"));
            // If the open lobby has vanished from the new list, the view falls back to the list
            // page.
            if (wasInSub) currentPage = keepPage ?? lobbyPage;
            RefreshMenuIfOpen();
        }

        private MenuPage BuildLobbySubPage(LobbyRow row)
        {
            // Tag carries the row key used by RebuildLobbyPage to find this lobby again.
            var p = new MenuPage { Title = Cut(row.Name, 40), Parent = lobbyPage, Tag = row.Key, NoSave = true, Badge = () => 0 };
            p.Items.Add(Info("Host: " + row.Host + "  |  " + row.Privacy + (row.Open ? "" : " (closed)")
                + (string.IsNullOrEmpty(row.Code) ? "" : "  |  code " + row.Code)));
            p.Items.Add(Info("Map: " + row.Level + (string.IsNullOrEmpty(row.Mode) ? "" : "  |  " + row.Mode)
                + "  |  " + row.Count + "/" + row.Max + " players"));
            p.Items.Add(Info(row.FgHost
                ? "Host has FusionGuard v" + row.FgHostVer + " (" + row.FgHostPlat + ")  |  " + row.FgCount + " player(s) with FG"
                : "Host has no FusionGuard 8.4+: who has FG is unknown from outside"));
            p.Items.Add(Header("Players (" + row.Players.Count + ")"));
            foreach (LobbyPlayerRow pl in row.Players)
            {
                // The platform name is shown only when PlatformDetect returns something other than
                // "?".
                string os = PlatformDetect.Get(pl.Id);
                string lab = (pl.Watch != null ? "/!\\ WATCHLIST  " : "") + "[" + pl.Fg + "]  " + pl.Name + (!string.IsNullOrEmpty(pl.User) && pl.User != pl.Name ? "  (" + pl.User + ")" : "") + (os != "?" ? "  |  " + os : "");
                p.Items.Add(Info(lab));
            }
            if (row.Players.Count == 0) p.Items.Add(Info("No player list in this lobby"));
            // The confirmation key includes the row key, which keeps each lobby's confirm
            // separate.
            p.Items.Add(Confirm("Join This Lobby", "joinlobby|" + row.Key, TTrust, row.Join));
            return p;
        }

        // -------------------------------------------------------------------
        // WATCHLIST + ADMIN
        // -------------------------------------------------------------------
        private string WatchSeenPath => Path.Combine(GuardDir(), "watch_seen.txt");

        // One sighting per account, keyed like InMyLobby: the platform id, else "u:" + username
        // (trimmed, lowercase). A new sighting of the same account updates it.
        private void RecordSighting(string name, string user, string id, string term, string lobby, string host, string code,
                                    string map, int players, int max, Action join, bool mine)
        {
            // For example, id "ABC" gives key "abc", while a player without a usable id and
            // username " Foo " gives "u:foo".
            string key = FusionCompat.Has(id) ? id.Trim().ToLowerInvariant() : "u:" + NoTags(user).Trim().ToLowerInvariant();
            DateTime now = DateTime.UtcNow;
            // First is set only when the account is first seen; later sightings overwrite every
            // other field and raise the count.
            if (!watchSightings.TryGetValue(key, out WatchSighting s)) { s = new WatchSighting { Key = key, First = now }; watchSightings[key] = s; }
            s.Name = name; s.User = user; s.Id = id; s.Term = term; s.Lobby = lobby; s.Host = host; s.Code = code; s.Map = map;
            s.Players = players; s.Max = max; s.Join = join; s.Mine = mine; s.Last = now; s.Seen++;
            // Only marks the data dirty; SaveSightings writes it to disk.
            watchFileDirty = true;
        }

        private void SaveSightings()
        {
            // Cleared before writing, so a failed write is not retried until the next change.
            watchFileDirty = false;
            try
            {
                var lines = new List<string> { "# FusionGuard watchlist sightings: key, nick, user, id, term, lobby, host, code, map, players/max, first, last (UTC), times seen" };
                // The whole file is rewritten each save, newest sighting first, with tab-separated
                // fields and round-trip "o" timestamps.
                foreach (WatchSighting s in watchSightings.Values.OrderByDescending(x => x.Last))
                    lines.Add(string.Join("\t", s.Key, s.Name, s.User, s.Id, s.Term, s.Lobby, s.Host, s.Code, s.Map, s.Players + "/" + s.Max,
                        s.First.ToString("o"), s.Last.ToString("o"), s.Seen));
                File.WriteAllLines(WatchSeenPath, lines);
            }
            catch (Exception e) { LoggerInstance.Warning("[Watch] write: " + e.Message); }
        }

        // Appends "time | TAG | line" to admin.log. Past AdminLogMax it is rotated like
        // security.log: the old file becomes admin.log.old.
        private void AdminFile(string tag, string line)
        {
            try
            {
                string p = Path.Combine(GuardDir(), "admin.log");
                var fi = new FileInfo(p);
                // Rotation deletes the previous .old file and moves the current log there, so at
                // most two files exist; the new line then starts a fresh log.
                if (fi.Exists && fi.Length > AdminLogMax)
                {
                    string old = p + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(p, old);
                }
                // Local time, unlike the UTC timestamps of the sightings file; any failure
                // silently drops the line.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + tag + " | " + line + Environment.NewLine);
            }
            catch { }
        }

        private static string AdminDur(float secs)
        {
            // For example, 45 gives "45 s", 90 gives "2 min" and 5400 gives "1.5 h".
            if (secs < 60f) return Mathf.RoundToInt(secs) + " s";
            if (secs < 3600f) return Mathf.RoundToInt(secs / 60f) + " min";
            return (secs / 3600f).ToString("0.0") + " h";
        }

        private static string Ago(DateTime utc)
        {
            double s = (DateTime.UtcNow - utc).TotalSeconds;
            // A time in the future is clamped to zero and shown as "just now".
            if (s < 0) s = 0;
            if (s < 60) return "just now";
            if (s < 3600) return Math.Round(s / 60) + " min ago";
            // For example, 5400 s gives "1.5 h ago" and 7200 s gives "2 h ago".
            if (s < 86400) return Math.Round(s / 3600, 1) + " h ago";
            return Math.Round(s / 86400, 1) + " d ago";
        }

        private static string AdminHeld(Hand h)
        {
            GameObject g = HeldGO(h);
            if (g == null) return "-";
            try
            {
                // Searches the held object and its parents for a pooled spawnable, so holding a
                // child part still reports the whole item's barcode.
                Poolee pool = g.GetComponentInParent<Poolee>();
                if (pool != null && pool.SpawnableCrate != null) return pool.SpawnableCrate.Barcode.ID;
            }
            catch { }
            // Falls back to the object's name, or "?" if reading the name throws; an empty hand
            // returns "-" above.
            try { return g.name; } catch { return "?"; }
        }
    }
}

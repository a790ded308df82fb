/*
 * Host- and client-side filters for incoming network messages, built as Harmony prefixes: each
 * returns true to let the game's handler run and false to drop the message. PatchServer registers
 * the connection, kick, ban, pardon and voice prefixes and then loads the ban list. The ownership,
 * despawn, avatar and metadata prefixes below check the sender and, when it breaks a rule, count
 * the offence with Strike (a sliding window of timestamps per player small id). Repeated offences
 * then go to NetCheat, which limits alerts per player and cheat key. The rig helpers at the end
 * keep per-player timestamps in cullSeen and lastHeld, so that other checks can tell whether a
 * player's rig can be trusted right now.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Net.Http;
using BoneLib;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using Il2CppUltimateWheelColorPicker;
using LabFusion.Grabbables;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.SDK.Metadata;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.VFX;
using Il2CppSLZ.Marrow.Forklift;
using LabFusion.Entities;
using LabFusion.UI.Popups;
using LabFusion.Voice;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        // ---------------- VOICE ----------------
        // drops the voice of anyone muted for everybody (mute-all, or a mute on their platform id)
        private static bool VoicePrefix(ReceivedMessage received)
        {
            // With the guard off, returning true lets the original voice handler run untouched.
            if (!GuardOn) return true;
            var c = Instance;
            if (c == null || !received.Sender.HasValue) return true;
            // Errors from the mute-all check are swallowed, and the per-platform lookup below
            // still runs.
            try { if (c.MutedByMuteAll(received.Sender.Value)) return false; } catch { }
            // An empty mute map skips resolving the sender's player id.
            if (c.voiceMute.Count == 0) return true;
            try
            {
                string plat = FusionCompat.Plat(PlayerIDManager.GetPlayerID(received.Sender.Value));
                // Voice is dropped only when the sender has a platform id that is a key in
                // voiceMute, whatever kind is stored there; a sender with no platform id is let
                // through.
                return !FusionCompat.Has(plat) || !c.voiceMute.ContainsKey(plat);
            }
            catch { return true; }
        }

        // true when the player is muted for everyone (mute-all, or a direct mute)
        private bool VoiceMutedForAll(byte sender)
        {
            // Unlike VoicePrefix there is no try/catch here, so an exception from the lookups
            // reaches the caller.
            if (MutedByMuteAll(sender)) return true;
            if (voiceMute.Count == 0) return false;
            string plat = FusionCompat.Plat(PlayerIDManager.GetPlayerID(sender));
            int kind;
            // Only kind 2 counts as muted for everyone. An entry of kind 1, for example, returns
            // false here even though VoicePrefix still drops that player's voice.
            return FusionCompat.Has(plat) && voiceMute.TryGetValue(plat, out kind) && kind == 2;
        }

        /// <summary>
        /// Installs the server-side prefixes, then loads bans whether or not patching succeeded.
        /// </summary>
        private void PatchServer()
        {
            try
            {
                // Target and prefix methods are found by name through reflection. All patches
                // share one try, so an exception in any of them skips the ones after it and logs a
                // single warning.
                HarmonyInstance.Patch(typeof(ConnectionRequestMessage).GetMethod("OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), new HarmonyMethod(typeof(Core).GetMethod("ConnectionPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(NetworkHelper).GetMethod("KickUser", BindingFlags.Public | BindingFlags.Static), new HarmonyMethod(typeof(Core).GetMethod("KickUserPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(NetworkHelper).GetMethod("BanUser", BindingFlags.Public | BindingFlags.Static), new HarmonyMethod(typeof(Core).GetMethod("BanUserPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                // only the single-parameter overload of PardonUser is patched
                MethodInfo pardonUser = typeof(NetworkHelper).GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault((m) => m.Name == "PardonUser" && m.GetParameters().Length == 1);
                // If no one-parameter PardonUser overload exists, pardons are left unpatched
                // without a warning.
                if (pardonUser != null) HarmonyInstance.Patch(pardonUser, new HarmonyMethod(typeof(Core).GetMethod("PardonPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                HarmonyInstance.Patch(typeof(PlayerVoiceChatMessage).GetMethod("OnHandleMessage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), new HarmonyMethod(typeof(Core).GetMethod("VoicePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Security] lockdown / bans / anti-rejoin / voice OK");
            }
            catch (Exception e) { LoggerInstance.Warning("[Security] server patch failed: " + e.Message); }
            // ReadBans sits outside the try, so bans load even after a failed patch; its return
            // value is the count logged.
            int bans = ReadBans(BansPath);
            LoggerInstance.Msg("[Bans] " + bans + " FusionGuard ban(s) loaded");
        }

        // true on the strike that brings one player to exactly `needed` strikes within `window` seconds
        private bool Strike(Dictionary<byte, List<float>> map, byte who, int needed, float window)
        {
            // Uses unscaled real time, so the window is unaffected by game time scale.
            float now = Time.realtimeSinceStartup;
            List<float> q;
            if (!map.TryGetValue(who, out q)) { q = new List<float>(); map[who] = q; }
            // Old entries are pruned after each hit is added. With needed 3 and window 10, hits at
            // t=0, 4 and 8 leave a count of 3 and return true. A fourth hit at t=9 makes 4 and
            // returns false, so each burst reports only once, when it crosses the threshold.
            q.Add(now); q.RemoveAll((float x) => now - x > window);
            return q.Count == needed;
        }

        // one alert per player per cheat every 5 s
        private void NetCheat(byte who, string key, string log, string notif, string reason)
        {
            // netBlocked counts every blocked event, including those whose alert is suppressed
            // below.
            netBlocked++;
            float now = Time.realtimeSinceStartup;
            // The throttle key joins cheat key and small id, e.g. "hijack" and 7 give "hijack7",
            // so each player and cheat pair is limited separately.
            string k = key + who.ToString();
            float last;
            // A suppressed call returns before the timestamp is updated, so the 5 s are measured
            // from the last alert actually raised.
            if (lastNetCheat.TryGetValue(k, out last) && now - last < 5f) return;
            lastNetCheat[k] = now;
            string name = GetName(PlayerIDManager.GetPlayerID(who), who);
            AddLog(name + " : " + log);
            SecNotify(key + who.ToString(), "/!\\ " + name + " " + notif);
            RaiseAlert(key, who, reason, null, false, true);
        }

        // ---- 1) FAKE OWNERSHIP requests (host side) ----
        private static bool OwnershipPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            // A frozen sender's ownership requests are dropped on the host even when antiHijack is
            // off.
            if (Instance != null && LabFusion.Network.NetworkInfo.IsHost && received.Sender.HasValue && Instance.IsFrozen(received.Sender.Value)) return false;
            var c = Instance;
            if (c == null || !c.antiHijack || !LabFusion.Network.NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            try
            {
                byte sender = received.Sender.Value;
                // The host's own requests are never checked.
                if (sender == PlayerIDManager.LocalSmallID) return true;
                var data = received.ReadData<EntityPlayerData>();
                if (data == null) return true;
                // A request naming a player other than its sender is forged. It is dropped and
                // reported at once, with no strike threshold.
                if (data.PlayerID != sender)
                {
                    string tgt = GetName(PlayerIDManager.GetPlayerID(data.PlayerID), data.PlayerID);
                    c.NetCheat(sender, "hijack", "tried to give control of an object to " + tgt + " (blocked)",
                        "sent a fake ownership request (blocked)", "Fake ownership request (for " + tgt + ")");
                    return false;
                }
                NetworkEntity ent = null;
                // A failed lookup leaves ent null, and the request is then allowed.
                try { ent = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.Entity.ID); } catch { }
                if (ent == null) return true;
                // a quarantined sender may not take an object that someone else owns
                if (c.IsQuarantined(sender) && ent.HasOwner && ent.OwnerID != null && ent.OwnerID.SmallID != sender) return false;
                // An entity with a NetworkPlayer extender is a player's rig, and a client is never
                // allowed to take one.
                if (ent.GetExtender<NetworkPlayer>() != null)
                {
                    c.NetCheat(sender, "hijack", "tried to take control of a player (blocked)",
                        "tried to take control of a player (blocked)", "Tried to take control of a player");
                    return false;
                }
                // Only owner-locked objects held by someone else count as theft. Every such
                // request is dropped and passed to CrashHit, but NetCheat fires only on the 5th
                // attempt within 10 s.
                if (ent.IsOwnerLocked && ent.HasOwner && ent.OwnerID != null && ent.OwnerID.SmallID != sender)
                {
                    c.CrashHit(sender, "object theft");
                    if (c.Strike(c.hijackStrikes, sender, 5, 10f))
                        c.NetCheat(sender, "hijack", "steals locked objects (blocked)",
                            "steals other people's objects (blocked)", "Steals locked objects");
                    return false;
                }
                // Requests for free or unlocked objects pass through normally.
                return true;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] OwnershipPrefix : " + ex.Message); return true; }
        }

        // ---- 2) FOREIGN DESPAWN requests (host side) ----
        // A despawn request for an object the sender does not own is dropped, unless the
        // sender is an operator or above, is allowed dev tools, or is trusted.
        private static bool DespawnRequestPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            // As in OwnershipPrefix, frozen senders are dropped on the host before the feature
            // toggle is consulted.
            if (Instance != null && LabFusion.Network.NetworkInfo.IsHost && received.Sender.HasValue && Instance.IsFrozen(received.Sender.Value)) return false;
            if (!(Instance != null && Instance.antiForeignDespawn && LabFusion.Network.NetworkInfo.IsHost) || !received.Sender.HasValue) return true;
            var c = Instance;
            try
            {
                byte sender = received.Sender.Value;
                if (sender == PlayerIDManager.LocalSmallID) return true;
                var data = received.ReadData<DespawnRequestData>();
                if (data == null) return true;
                NetworkEntity ent;
                // A despawn for an entity the host does not know is passed on to the original
                // handler.
                if (!data.Entity.TryGetEntity(out ent) || ent == null) return true;
                // the object's owner may always despawn it
                if (ent.HasOwner && ent.OwnerID != null && ent.OwnerID.SmallID == sender) return true;
                PlayerID id = PlayerIDManager.GetPlayerID(sender);
                PermissionLevel level = LevelOf(id);
                // Operators and above may despawn anything.
                if (level >= PermissionLevel.OPERATOR) return true;
                // Players at or above the lobby's DevTools level are exempt; if the lobby info
                // cannot be read, this exemption is skipped.
                try { if (level >= LobbyInfoManager.LobbyInfo.DevTools) return true; } catch { }
                if (c.TrustedSmall(sender)) return true;
                // Counts every dropped foreign despawn. The alert below fires on the third one
                // within 10 s.
                c.foreignDespawns++;
                if (c.Strike(c.despawnStrikes, sender, 3, 10f))
                    c.NetCheat(sender, "despawn", "despawns other people's objects (blocked)",
                        "despawns other people's objects (blocked)", "Despawns other people's objects");
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] DespawnRequestPrefix : " + ex.Message); return true; }
        }

        // ---------------- ANTI AVATAR SPAM ----------------
        // More than avatarMax avatar swaps in 10 s from one player are dropped on the receiving side.
        private bool AvatarSpam(byte sender)
        {
            // Returning false means "not spam", so the message is kept.
            if (!limitAvatarSpam || sender == PlayerIDManager.LocalSmallID) return false;   // never yourself
            float now = Time.realtimeSinceStartup;
            Queue<float> q;
            if (!avatarSwaps.TryGetValue(sender, out q)) { q = new Queue<float>(); avatarSwaps[sender] = q; }
            while (q.Count > 0 && now - q.Peek() > 10f) q.Dequeue();
            // avatarMax is a float rounded to a count. With avatarMax 5, five swaps within 10 s
            // pass. The sixth finds 5 queued: it is dropped and alerts, since the count equals the
            // limit. A seventh finds 6 and is dropped without a new alert.
            if (q.Count >= Mathf.RoundToInt(avatarMax))
            {
                CrashHit(sender, "avatar spam");
                if (q.Count == Mathf.RoundToInt(avatarMax)) NetCheat(sender, "avatar", "avatar spam (blocked)", "spams avatar swaps (blocked)", "Avatar swap spam (" + avatarMax.ToString() + "+ in 10 s)");
                q.Enqueue(now);   // keep counting so the next burst is dropped too
                return true;
            }
            q.Enqueue(now);
            return false;
        }

        private static bool AvatarPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            // Avatar checks run only on clients.
            if (Instance == null || !received.Sender.HasValue || LabFusion.Network.NetworkInfo.IsHost) return true;   // host ignores its own/relayed
            try
            {
                byte sender = received.Sender.Value;
                // The payload check comes before the spam counter, so a dropped broken avatar is
                // not added to the swap queue.
                if (sender != PlayerIDManager.LocalSmallID && Instance.BadAvatar(sender, received)) return false;   // broken payload dropped
                if (Instance.AvatarSpam(sender)) return false;
                return true;
            }
            catch { return true; }
        }
        private bool BadAvatar(byte sender, ReceivedMessage received)
        {
            // Payload validation shares the limitAvatarSpam toggle with the rate limit.
            if (!limitAvatarSpam) return false;
            PlayerRepAvatarData data = null;
            // A read error leaves data null, which is reported as unreadable below.
            try { data = received.ReadData<PlayerRepAvatarData>(); } catch { }
            string why = null;
            if (data == null) why = "unreadable avatar data";
            else if (!ValidBarcode(data.Barcode)) why = "invalid avatar barcode '" + Cut(data.Barcode ?? "null", 40) + "'";
            else
            {
                // Only reached once the barcode is valid; a non-null result names the first bad
                // field.
                string broken = BadAvatarStats(data.Stats);
                if (broken != null) why = "broken avatar stats (" + broken + ")";
            }
            if (why == null) return false;
            badAvatars++;
            string name = GetName(PlayerIDManager.GetPlayerID(sender), sender);
            SecLog("BAD AVATAR " + name + " : " + why);
            if (netDebug) NetLog("AVATAR " + NetWho(sender) + " BLOCKED : " + why);
            CrashHit(sender, "broken avatar");
            // With needed 1 and a 30 s window, an alert fires only when no other broken avatar
            // from this player arrived in the previous 30 s; every broken avatar is still dropped.
            if (Strike(badAvatarStrikes, sender, 1, 30f)) NetCheat(sender, "avatar", "broken avatar (blocked)", "sends a broken avatar (blocked, can reload the map)", "Broken avatar (" + why + ")");
            return true;
        }
        private static bool ValidBarcode(string b)
        {
            // Empty or whitespace barcodes, and barcodes longer than 256 characters, are rejected
            // outright.
            if (string.IsNullOrWhiteSpace(b) || b.Length > 256) return false;
            // For example "a.b.c" passes here, while ".a", "a." and "a..b" fall through to the
            // GUID pattern.
            if (b.Contains(".") && !b.StartsWith(".") && !b.EndsWith(".") && !b.Contains("..")) return true;   // a pallet barcode
            return GuidBarcode.IsMatch(b);   // or a bare GUID
        }
        // anything that is not a real finite number of sane size is reported by name
        private static string BadNumber(object o, string name)
        {
            if (o is float)
            {
                float f = (float)o;
                // Values are bad when NaN, infinite or beyond ±1,000,000 in magnitude. Types other
                // than float and Vector3 yield null.
                return (float.IsNaN(f) || float.IsInfinity(f) || Math.Abs(f) > 1000000f) ? name : null;
            }
            if (o is Vector3)
            {
                Vector3 v = (Vector3)o;
                // Returns the first bad component; all three report the same field name.
                return BadNumber(v.x, name) ?? BadNumber(v.y, name) ?? BadNumber(v.z, name);
            }
            return null;
        }
        // scans every float/Vector3 field of the stats, then the local scale
        private static string BadAvatarStats(object stats)
        {
            if (stats == null) return null;
            try
            {
                // the float/Vector3 fields are looked up once and cached
                if (_avStatFields == null) _avStatFields = stats.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where((f) => f.FieldType == typeof(float) || f.FieldType == typeof(Vector3)).ToArray();
                // Scanning stops at the first bad field, and that field's name is returned.
                foreach (var f in _avStatFields) { string b = BadNumber(f.GetValue(stats), f.Name); if (b != null) return b; }
                // zero, negative or huge scale
                FieldInfo scaleField = stats.GetType().GetField("localScale");
                if (scaleField != null)
                {
                    object scaleValue = scaleField.GetValue(stats);
                    if (scaleValue is Vector3) { Vector3 s = (Vector3)scaleValue; if (s.x <= 0f || s.y <= 0f || s.z <= 0f || s.x > 10000f || s.y > 10000f || s.z > 10000f) return "localScale"; }
                }
            }
            catch { }
            // A reflection error inside the try also ends here, so the stats pass.
            return null;
        }

        // ---- 3) PROFILE METADATA (host side) : adverts / links and fake permission levels ----
        private static bool MetadataPrefix(ReceivedMessage received)
        {
            // Profile metadata is filtered only on the host, and never for the host's own
            // messages.
            if (!GuardOn) return true;
            var c = Instance;
            if (c == null || !LabFusion.Network.NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            try
            {
                byte sender = received.Sender.Value;
                if (sender == PlayerIDManager.LocalSmallID) return true;
                var data = received.ReadData<PlayerMetadataData>();
                // Messages with an empty key are not inspected.
                if (data == null || string.IsNullOrEmpty(data.Key)) return true;
                if (c.antiLinks)
                {
                    // BadMetadata returns a short description of the offending text, or null when
                    // the value is acceptable.
                    string bad = c.BadMetadata(data.Key, data.Value);
                    if (bad != null)
                    {
                        string who = GetName(PlayerIDManager.GetPlayerID(sender), sender);
                        c.AddLog(who + ": " + bad + " in his profile: blocked");
                        c.RaiseAlert("advert", sender, "Profile text blocked: " + bad, null, false, false);
                        return false;
                    }
                }
                // The fake-rank check needs both its toggle and FusionCompat.PermsOk.
                if (!c.antiFakePerms || !FusionCompat.PermsOk) return true;
                string permKey = null;
                // The key of the permission-level variable is read from the local player and
                // compared with the incoming key.
                try { permKey = LocalPlayer.Metadata.PermissionLevel.Key; } catch { }
                if (string.IsNullOrEmpty(permKey) || data.Key != permKey) return true;
                PlayerID id = PlayerIDManager.GetPlayerID(sender);
                // Players without a platform id are not checked.
                if (id == null || !FusionCompat.Has(FusionCompat.Plat(id))) return true;
                PermissionLevel real = LevelOf(id);
                PermissionLevel claimed;
                // A claim passes only if it parses as a PermissionLevel no higher than the real
                // level. A claim of OPERATOR from a lower-ranked player fails the comparison;
                // unparsable text fails TryParse. Both are blocked. Enum.TryParse also accepts
                // numeric strings.
                if (Enum.TryParse<PermissionLevel>(data.Value, out claimed) && claimed <= real) return true;
                string name = GetName(id, sender);
                c.CrashHit(sender, "fake rank");
                // PermNames[PermIndex(real)] gives the display name of the real level for logs and
                // alerts.
                c.AddLog(name + " tried to set himself " + data.Value + " (real level " + PermNames[PermIndex(real)] + "): blocked");
                c.SecNotify("perm" + sender.ToString(), "/!\\ " + name + " tried to give himself perms (" + data.Value + "): blocked");
                c.RaiseAlert("fakeperm", sender, "Tried to set his rank to " + data.Value + " (real: " + PermNames[PermIndex(real)] + ")", null, false, true);
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] MetadataPrefix : " + ex.Message); return true; }
        }

        // resets any shown permission level above the player's real one
        private void CheckFakePerms()
        {
            // Runs only on the host, with the same toggle and PermsOk gate as MetadataPrefix.
            if (!(antiFakePerms && LabFusion.Network.NetworkInfo.IsHost) || !FusionCompat.PermsOk) return;
            // Iterates a ToList snapshot, so changes to the player list during the loop do not
            // disturb it.
            foreach (PlayerID id in PlayerIDManager.PlayerIDs.ToList())
            {
                try
                {
                    // The local player, the host and players without a platform id are skipped.
                    if (id == null || id.IsMe || id.IsHost || !FusionCompat.Has(FusionCompat.Plat(id))) continue;
                    MetadataVariable perm = id.Metadata.PermissionLevel;
                    string shown = perm.GetValueOrEmpty();
                    PermissionLevel claimed;
                    // Unlike MetadataPrefix, which blocks unparsable claims, an empty or
                    // unparsable shown value is left alone here.
                    if (string.IsNullOrEmpty(shown) || !Enum.TryParse<PermissionLevel>(shown, out claimed)) continue;
                    PermissionLevel real = LevelOf(id);
                    if (claimed <= real) continue;
                    // Writes the real level back as its enum name, e.g. "OPERATOR".
                    perm.SetValue(real.ToString());
                    string name = GetName(id, id.SmallID);
                    AddLog(name + " showed " + shown + " instead of " + PermNames[PermIndex(real)] + " → fixed");
                    SecNotify("perm" + id.SmallID.ToString(), "/!\\ " + name + " pretended to be " + shown + ": fixed");
                    RaiseAlert("fakeperm", id.SmallID, "Showed rank " + shown + " (real: " + PermNames[PermIndex(real)] + ")", null, false, true);
                }
                catch { }
            }
        }

        // ---------------- HANDS / RIGS ----------------
        private static GameObject HeldGO(Hand h)
        {
            // Returns whatever GameObject the hand currently has attached, or null on any error.
            try { return h != null ? h.m_CurrentAttachedGO : null; }
            catch { return null; }
        }
        private static bool IsGunGO(GameObject go)
        {
            // GetComponentInParent checks the object and its parents, so holding any child part of
            // a gun counts.
            try { return go != null && go.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() != null; }
            catch { return false; }
        }
        private static bool IsHolding(Hand h)
        {
            if (h == null) return false;
            // A hand counts as holding if it has an attached object or an attached receiver.
            try { return h.m_CurrentAttachedGO != null || h.AttachedReceiver != null; }
            catch { return false; }
        }
        private bool TryGetHead(byte small, out Vector3 pos)
        {
            // On every false return pos is Vector3.zero.
            pos = Vector3.zero;
            try
            {
                // The local head comes from BoneLib; remote heads come from the player's rig
                // references.
                if (small == PlayerIDManager.LocalSmallID)
                {
                    if (BoneLib.Player.Head == null) return false;
                    pos = BoneLib.Player.Head.position;
                    return true;
                }
                NetworkPlayer player;
                if (NetworkPlayerManager.TryGetPlayer(small, out player) && player != null && player.HasRig && player.RigRefs.Head != null)
                {
                    pos = player.RigRefs.Head.position;
                    return true;
                }
            }
            catch { }
            return false;
        }
        // a remote player is culled or has no rig right now ; remembers when it was seen
        private bool CulledNow(byte small)
        {
            try
            {
                // The local player is never treated as culled.
                if (small == PlayerIDManager.LocalSmallID) return false;
                NetworkPlayer player;
                // An unknown small id is reported as not culled.
                if (!NetworkPlayerManager.TryGetPlayer(small, out player) || player == null) return false;
                if (player.IsCulled || !player.HasRig)
                {
                    cullSeen[small] = Time.realtimeSinceStartup;
                    return true;
                }
            }
            catch { }
            return false;
        }
        // culled now, or culled within the last 3 s
        private bool Unreliable(byte small)
        {
            // Calling CulledNow first refreshes cullSeen. A player culled at t=100 who reappears
            // at t=101 still counts as unreliable until CullGrace has passed since t=100.
            if (CulledNow(small)) return true;
            float seen;
            return cullSeen.TryGetValue(small, out seen) && Time.realtimeSinceStartup - seen < CullGrace;
        }
        private bool RigUnreliable(RigManager rig)
        {
            // A null rig, the local rig, or a rig matching no remote player is treated as
            // reliable.
            if (rig == null) return false;
            try
            {
                foreach (PlayerID id in PlayerIDManager.PlayerIDs.ToList())
                {
                    if (id == null || id.IsMe) continue;
                    NetworkPlayer player;
                    // The rig is mapped to its owner by scanning every remote player for a
                    // matching RigManager.
                    if (NetworkPlayerManager.TryGetPlayer(id.SmallID, out player) && player != null && player.HasRig && player.RigRefs.RigManager == rig) return Unreliable(id.SmallID);
                }
            }
            catch { }
            return false;
        }
        // remembers the last time each visible remote player held something
        private void UpdateHeld()
        {
            // Run repeatedly to keep lastHeld current; a player who never holds anything gets no
            // entry.
            float now = Time.realtimeSinceStartup;
            foreach (PlayerID id in PlayerIDManager.PlayerIDs.ToList())
            {
                try
                {
                    if (id == null || id.IsMe) continue;
                    // Culled players are skipped so their stale rig cannot update lastHeld, and
                    // CulledNow refreshes their cullSeen time.
                    if (CulledNow(id.SmallID)) continue;
                    NetworkPlayer player;
                    if (!(NetworkPlayerManager.TryGetPlayer(id.SmallID, out player) && player != null) || !player.HasRig) continue;
                    // Either hand holding something stamps the player with the current time.
                    if (IsHolding(player.RigRefs.LeftHand) || IsHolding(player.RigRefs.RightHand)) lastHeld[id.SmallID] = now;
                }
                catch { }
            }
        }
    }
}

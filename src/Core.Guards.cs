/*
 * Decides who may spawn, act or stay in the server. Staff, quarantine and trust checks gate
 * players' spawns. A per-platform cheat score escalates through block, kick and ban thresholds.
 * Harmony prefixes on LabFusion's kick, ban, unban, disconnect, permission-command and
 * connection-request paths record, refuse or hold those actions. Host-side join refusal combines
 * saved guard bans, timed lockouts after repeated kicks or connection spam, and lockdown;
 * CheckPresentPlayers applies bans to players already inside. The bool prefixes return true,
 * letting LabFusion proceed, when the guard is off, no Core instance exists or an exception
 * occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Marker;
using LabFusion.Representation;
using LabFusion.Extensions;
using LabFusion.SDK.Gamemodes;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        private bool IsStaff(PlayerID pid)
        {
            // The host always counts as staff; anyone else needs permission level 1 or above. A
            // LevelOf exception counts as not staff.
            if (pid == null) return false;
            if (pid.IsHost) return true;
            try { return (int)LevelOf(pid) >= 1; } catch { return false; }
        }

        private bool IsQuarantined(byte small)
        {
            float seen;
            // Quarantine needs the option on and a first-seen time for the slot; a -1 snapshot
            // time exempts the player.
            if (!(quarantineOn && firstSeen.TryGetValue(small, out seen)) || seen < 0f) return false;   // snapshot: exempt
            // For example, with quarantineSecs at 30 and first seen at 100, the player is still
            // held at 125 and released from 130 on.
            if (UnityEngine.Time.realtimeSinceStartup - seen >= quarantineSecs) return false;
            PlayerID pid = PlayerIDManager.GetPlayerID(small);
            if (pid == null || pid.IsHost || IsStaff(pid)) return false;
            string plat = FusionCompat.Plat(pid);
            // Trusted ids spawn directly even inside the quarantine window, as do the host and
            // staff above.
            if (FusionCompat.Has(plat) && trusted.ContainsKey(plat)) return false;   // trusted: direct spawns
            return true;
        }

        private int ScoreOf(string plat)
        {
            int sc;
            // An unknown or empty id scores 0.
            return (FusionCompat.Has(plat) && cheatScore.TryGetValue(plat, out sc)) ? sc : 0;
        }

        // Continuously until no player is left in quarantine: nothing suspicious while waiting → spawns are flushed
        private void ReleaseQuarantines()
        {
            // Iterates over a snapshot list of the holds.
            foreach (PlayerHold h in holds.Values.ToList())
            {
                if (!h.Quarantine) continue;
                if (IsQuarantined(h.SmallID)) continue;
                if (PlayerIDManager.GetPlayerID(h.SmallID) == null) continue;   // left meanwhile
                // Any rise in the score since the hold began blocks the automatic release; the
                // hold leaves quarantine and waits for a manual decision.
                if (ScoreOf(h.PlatformID) > h.ScoreAtStart)
                {
                    h.Quarantine = false;   // detections during the wait: decide manually
                    Notify(@"/!\ " + h.Name + ": detections during quarantine, decide in Alerts", 3f);
                    // Open the QUEUED popup now: their queued spawns will hit the warning popup anyway
                    pendingAutoOpen = true;
                    autoOpenTarget = h;
                    holdsDirty = true;
                }
                else
                {
                    AddLog(h.Name + ": quarantine over, nothing suspicious → spawns loaded");
                    // A clean wait releases the hold's spawns through Accept.
                    Accept(h, false, true);
                }
            }
        }

        private void ApplySanctions(string plat, byte small)
        {
            // Each threshold is rounded, and a value of 0 or below disables that step.
            // sanctionDone stores the highest step applied per platform id (1 block, 2 kick, 3
            // ban), so each step fires once and never repeats below a higher one.
            if (!autoSanctions || !FusionCompat.Has(plat)) return;
            PlayerID pid = PlayerIDManager.GetPlayerID(small);
            // The local player, the host, staff and trusted ids are never sanctioned
            // automatically.
            if (pid == null || pid.IsMe || pid.IsHost || IsStaff(pid) || trusted.ContainsKey(plat)) return;
            int score = ScoreOf(plat);
            int done;
            sanctionDone.TryGetValue(plat, out done);
            string name = GetName(pid, small);
            int banAt = Mathf.RoundToInt(sanctionBanAt), kickAt = Mathf.RoundToInt(sanctionKickAt), blockAt = Mathf.RoundToInt(sanctionBlockAt);
            // Ban is checked first, then kick, then block, so only the highest reached step
            // applies on a call. For example, with block 3, kick 5 and ban 8, a score of 6 with
            // nothing done kicks and sets 2. A later 8 bans, while a 4 then does nothing because
            // block needs done below 1. Ban and kick are host-only; block also works on a client.
            if (NetworkInfo.IsHost && banAt > 0 && score >= banAt && done < 3)
            {
                sanctionDone[plat] = 3;
                AddGuardBan(plat, name, "Auto-ban (SUS x" + score + ")");
                try { NetworkHelper.BanUser(pid); } catch { }
                Sanctioned(pid, small, "auto-BANNED", score);
            }
            else if (NetworkInfo.IsHost && kickAt > 0 && score >= kickAt && done < 2)
            {
                sanctionDone[plat] = 2;
                try { NetworkHelper.KickUser(pid); } catch { }
                Sanctioned(pid, small, "auto-kicked", score);
            }
            else if (blockAt > 0 && score >= blockAt && done < 1)
            {
                sanctionDone[plat] = 1;
                // Blocking also revokes trust, and any pending hold for the slot is declined so
                // its queued spawns are dropped.
                if (!blocked.ContainsKey(plat)) { blocked[plat] = name; trusted.Remove(plat); }
                PlayerHold h;
                if (holds.TryGetValue(small, out h)) Decline(h, false);
                Sanctioned(pid, small, "auto-blocked (no more spawns)", score);
            }
        }

        private void Sanctioned(PlayerID pid, byte small, string what, int score)
        {
            // The same sanction text goes to the in-game log, a notification and the security log,
            // and the admin view is marked for rebuild.
            string n = GetName(pid, small);
            AddLog(n + " " + what + " (SUS x" + score + ")");
            Notify(@"/!\ " + n + " " + what + " (SUS x" + score + ")", 3.5f);
            SecLog("SANCTION " + Who(pid, small) + " : " + what + " (SUS x" + score + ")");
            adminDirty = true;
        }

        // ======================================================== BAN ENFORCEMENT

        // Host kicks someone: record + anti-spam (2 kicks in 30 min = 10 min lockout)
        private static void KickUserPrefix(PlayerID id)
        {
            if (!GuardOn) return;
            Core c = Instance;
            // Only kicks issued while hosting are recorded.
            if (c == null || id == null || !NetworkInfo.IsHost) return;
            try
            {
                string plat = FusionCompat.Plat(id);
                c.SecLog("KICK " + Who(id, id.SmallID));
                // With string ids, the kicked peer is blocked for 10 s so its remaining packets
                // and reconnect are refused; the local player is never blocked.
                if (FusionCompat.StringIds && !id.IsMe) c.BlockPeer(plat, 10f);
                if (!c.antiRejoin || !FusionCompat.Has(plat)) return;

                float now = UnityEngine.Time.realtimeSinceStartup;
                List<float> hist;
                if (!c.kickHistory.TryGetValue(plat, out hist))
                {
                    hist = new List<float>();
                    c.kickHistory[plat] = hist;
                }
                hist.Add(now);
                // History older than 30 min is dropped after adding the new kick. For example,
                // kicks at 0 s and 1700 s leave two entries, which sets a lockout until now plus
                // 600 s. The entries stay, so another kick within 30 min renews it.
                hist.RemoveAll(x => now - x > 1800f);
                if (hist.Count >= 2)
                {
                    c.tempBans[plat] = now + 600f;   // 10 min lockout: they can't come back by themselves
                    c.AddLog(GetName(id, id.SmallID) + " kicked 2x in 30 min → can't rejoin for 10 min");
                    c.SecLog("TEMPBAN 10 min " + Who(id, id.SmallID) + " (kicked 2x in 30 min)");
                }
            }
            catch { }
        }

        // Epic: the kicked peer is blocked for `seconds`: its packets are dropped, its connection closed (once the kick
        // message is out, see EosProcessPrefix) and its reconnect refused; the block is released when it runs out.
        private void BlockPeer(string plat, float seconds)
        {
            if (!FusionCompat.Has(plat)) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The block's end time is stored per platform id. The first connection close waits 1 s
            // so the kick message can be sent before the link goes down.
            blockedPeers[plat] = now + seconds;
            peerCloseAt[plat] = now + 1f;
            SecLog("PEER BLOCKED [" + plat + "] for " + seconds + " s (kicked)");
        }

        // True while the peer's block runs; an expired block is released here.
        private bool PeerBlocked(string plat)
        {
            float until;
            // Expired blocks are removed lazily here. No timer is involved, so a block lingers
            // until the next check of that peer.
            if (!FusionCompat.Has(plat) || !blockedPeers.TryGetValue(plat, out until)) return false;
            if (UnityEngine.Time.realtimeSinceStartup < until) return true;
            blockedPeers.Remove(plat);
            peerCloseAt.Remove(plat);
            SecLog("PEER RELEASED [" + plat + "]");
            return false;
        }

        // Client: a disconnect counts only when the active host sends it (anyone can send one, see PatchSecurity).
        private static bool DisconnectPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            // Only clients need this check; the host is never the receiver of a server disconnect.
            if (c == null || !c.antiFakeKick || NetworkInfo.IsHost) return true;
            try
            {
                PlayerID from = received.Sender.HasValue ? PlayerIDManager.GetPlayerID(received.Sender.Value) : null;
                // A disconnect from the host passes. Everything else is counted and dropped, and a
                // message with no sender is dropped without raising an alert.
                if (from != null && from.IsHost) return true;
                c.kicksBlocked++;
                string name = received.Sender.HasValue ? GetName(from, received.Sender.Value) : "someone (no sender)";
                c.SecLog("FAKE KICK blocked, sent by " + (received.Sender.HasValue ? Who(from, received.Sender.Value) : "(no sender)"));
                if (!received.Sender.HasValue) return false;
                // The alert count grows with each attempt, so the log line is written only for the
                // first.
                SecAlert a = c.RaiseAlert("fakekick", received.Sender.Value, "Sent you a disconnect (only the host can)", null, false, true);
                if (a.Count == 1) c.AddLog(name + " tried to kick you (fake disconnect): blocked");
                if (c.kickNotifs) c.SecNotify("fakekick" + received.Sender.Value, "/!\\ " + name + " tried to kick you: blocked");
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] DisconnectPrefix : " + ex.Message); return true; }
        }

        // Host: a client's KICK / BAN command. Never against the host; with antiKickServer, refused below the server's
        // required level; with confirmOpKicks, a permitted one waits in Alerts for "Allow" (AlertAllowCommand).
        private static bool PermCommandPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || !NetworkInfo.IsHost || !received.Sender.HasValue) return true;
            try
            {
                byte sender = received.Sender.Value;
                // The host's own commands pass, and only KICK and BAN are judged; every other
                // permission command goes to LabFusion unchanged.
                if (sender == PlayerIDManager.LocalSmallID) return true;
                PermissionCommandRequestData data = received.ReadData<PermissionCommandRequestData>();
                if (data == null || (data.Type != PermissionCommandType.KICK && data.Type != PermissionCommandType.BAN)) return true;
                bool ban = data.Type == PermissionCommandType.BAN;
                string verb = ban ? "ban" : "kick";
                PlayerID from = PlayerIDManager.GetPlayerID(sender);
                PlayerID target = data.OtherPlayer.HasValue ? PlayerIDManager.GetPlayerID(data.OtherPlayer.Value) : null;
                string name = GetName(from, sender);
                string targetName = data.OtherPlayer.HasValue ? GetName(target, data.OtherPlayer.Value) : "?";
                PermissionLevel real = LevelOf(from), kickLv, banLv;
                Required(out kickLv, out banLv);
                // The sender's actual level is compared with the server's required level for the
                // chosen command.
                bool permitted = (int)real >= (int)(ban ? banLv : kickLv);
                bool onHost = target != null && target.IsHost;
                // A command against the host is refused whether or not antiKickServer is on; one
                // without permission is refused only when it is on.
                if (onHost || (c.antiKickServer && !permitted))
                {
                    string what = verb + " " + (onHost ? "the host" : targetName + " without perms (" + PermNames[PermIndex(real)] + ")");
                    c.kicksBlocked++;
                    c.SecLog("KICK CHEAT " + Who(from, sender) + " : tried to " + what + " → refused");
                    SecAlert a = c.RaiseAlert("kickcheat", sender, "Tried to " + what, data.OtherPlayer, ban, true);
                    if (a.Count == 1) c.AddLog(name + " tried to " + what + ": refused");
                    if (c.kickNotifs) c.SecNotify("kickcheat" + sender, "/!\\ " + name + " tried to " + verb + " " + (onHost ? "the host" : targetName) + ": refused");
                    return false;
                }
                // Only a permitted command on a present player is held; LabFusion judges the rest itself.
                if (!c.confirmOpKicks || !permitted || target == null) return true;
                SecAlert held = c.RaiseAlert("kick", sender, "Wants to " + verb + " " + targetName, data.OtherPlayer, ban, true);
                held.Allowed = true;
                c.SecLog("KICK REQUEST " + Who(from, sender) + " : " + verb + " of " + targetName + " → held for your OK");
                c.AddLog(name + " wants to " + verb + " " + targetName + ": allow it in Alerts");
                if (c.kickNotifs) c.SecNotify("kick" + sender, name + " wants to " + verb + " " + targetName + " (Alerts)");
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Security] PermCommandPrefix : " + ex.Message); return true; }
        }

        // Fusion's own menu unbans → clear matching guard bans (otherwise they keep getting kicked)
        private static void PardonPrefix(object[] __args)
        {
            // No GuardOn check here, so Fusion's unban also clears guard state while the guard is
            // off.
            Core c = Instance;
            if (c == null || __args == null || __args.Length == 0 || __args[0] == null) return;
            try
            {
                string key = __args[0].ToString();
                if (c.guardBans.Remove(key)) { c.SaveBans(); c.SecLog("UNBAN (Fusion menu) [" + key + "]"); c.adminDirty = true; }
                // The temporary lockout and sanction progress are cleared too, so a returning
                // player starts from no sanctions.
                c.tempBans.Remove(key);
                c.sanctionDone.Remove(key);
            }
            catch { }
        }

        // BanUser from the Fusion menu → also recorded as a FusionGuard ban
        private static void BanUserPrefix(PlayerID id)
        {
            if (!GuardOn) return;
            Core c = Instance;
            if (c == null || id == null || !NetworkInfo.IsHost) return;
            try
            {
                string plat = FusionCompat.Plat(id);
                string name = GetName(id, id.SmallID);
                // An existing guard ban keeps its original reason and date.
                if (!c.guardBans.ContainsKey(plat)) c.AddGuardBan(plat, name, "Banned by the host");
                c.SecLog("BAN " + Who(id, id.SmallID));
            }
            catch { }
        }

        private static string JoinerPlat(ReceivedMessage received)
        {
            // The Epic peer captured for the packet being processed wins. Next comes the message's
            // own PlatformID, unless it is empty or "0". Last is the request's BackupPlatformID.
            // Reflection lookups are cached in static fields after the first use.
            if (!string.IsNullOrEmpty(_eosPeer)) return _eosPeer;
            try
            {
                // The sender's platform ID carried by the received message; zero or absent falls back to the backup ID
                if (_recvPlatProp == null) _recvPlatProp = typeof(ReceivedMessage).GetProperty("PlatformID");
                object platValue = _recvPlatProp?.GetValue(received);
                if (platValue != null)
                {
                    string s = platValue.ToString();
                    if (!string.IsNullOrEmpty(s) && s != "0") return s;
                }
            }
            catch { }
            try
            {
                // Older senders: the backup ID in the connection request
                if (_backupIdField == null) _backupIdField = typeof(ConnectionRequestData).GetField("BackupPlatformID", BindingFlags.Public | BindingFlags.Instance);
                return _backupIdField?.GetValue(received.ReadData<ConnectionRequestData>())?.ToString();
            }
            catch { return null; }
        }

        private static bool ConnectionPrefix(ReceivedMessage received)
        {
            if (!GuardOn) return true;
            Core c = Instance;
            if (c == null || !NetworkInfo.IsHost) return true;
            try
            {
                string plat = JoinerPlat(received);
                // A joiner whose id cannot be determined is let through to LabFusion's own checks.
                if (!FusionCompat.Has(plat)) return true;
                float now = UnityEngine.Time.realtimeSinceStartup;

                string reason = null;
                GuardBan gb;
                if (c.guardBans.TryGetValue(plat, out gb))
                    reason = "Banned (FusionGuard)" + (string.IsNullOrEmpty(gb.Reason) ? "" : " : " + gb.Reason);
                else
                {
                    float until;
                    // Minutes are rounded up, so 90 s left shows as 2 min.
                    if (c.tempBans.TryGetValue(plat, out until) && now < until)
                        reason = "Kicked too often, try again in " + Mathf.CeilToInt((until - now) / 60f) + " min";
                    else if (c.antiRejoin)
                    {
                        List<float> hist;
                        if (!c.joinAttempts.TryGetValue(plat, out hist)) { hist = new List<float>(); c.joinAttempts[plat] = hist; }
                        hist.Add(now);
                        // Attempts older than 60 s are dropped, and more than 6 remaining trigger
                        // a 10 min lockout, so the 7th attempt within a minute is refused.
                        // Attempts during a lockout are refused earlier and are not counted.
                        hist.RemoveAll(x => now - x > 60f);
                        if (hist.Count > 6)
                        {
                            c.tempBans[plat] = now + 600f;   // spam → 10 min lockout
                            reason = "Too many connection attempts, try again in 10 min";
                        }
                    }
                }
                // Lockdown: not "Banned" — trusted players can still join
                if (reason == null && c.lockdown && !c.trusted.ContainsKey(plat))
                    reason = "Server locked (lockdown)";
                if (reason == null) return true;

                c.joinsDenied++;
                // Only guard bans trigger WarnBannedJoin; lockouts and lockdown do not.
                if (gb != null) c.WarnBannedJoin(plat, gb.Name, reason);
                FusionCompat.Deny(plat, reason);
                c.SecLog("JOIN REFUSED [" + plat + "] : " + reason);
                // The refusal and security log entry happen every time, but the in-game log and
                // notification are limited to one per 5 s, shared by all joiners.
                if (now - c.lastDenyNotify > 5f)
                {
                    c.lastDenyNotify = now;
                    string banName = gb != null ? gb.Name : plat;
                    c.AddLog("Connection refused (" + banName + "): " + reason);
                    c.Notify("Connection refused: " + reason, 2.5f);
                }
                return false;
            }
            catch (Exception ex) { c.LoggerInstance.Warning("[Join] " + ex.Message); return true; }
        }

        // Already-connected players found in guard bans (host) → kick. An enforced ban is re-checked every 15 s: if the player goes back, they get kicked again
        private void CheckPresentPlayers()
        {
            // Only the host can enforce; each player is handled in its own try so one failure does
            // not stop the loop.
            if (!NetworkInfo.IsHost) return;
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
            {
                try
                {
                    if (pid == null || pid.IsMe || pid.IsHost) continue;
                    string plat = FusionCompat.Plat(pid);
                    if (!FusionCompat.Has(plat)) continue;
                    if (guardBans.ContainsKey(plat))
                    {
                        float now = UnityEngine.Time.realtimeSinceStartup;
                        float lastTry;
                        // The kick is retried at most every 15 s per banned id while the player
                        // remains present.
                        if (!banKickAt.TryGetValue(plat, out lastTry) || now - lastTry > 15f)
                        {
                            banKickAt[plat] = now;
                            AddLog(GetName(pid, pid.SmallID) + " is in your FusionGuard bans → kick");
                            NetworkHelper.KickUser(pid);
                        }
                        continue;
                    }
                    // Epic account with no Steam / Oculus behind it: one-shot check per player
                    if (epicAccountCheck && FusionCompat.StringIds && !epicKicked.Contains(plat) && !trusted.ContainsKey(plat))
                    {
                        string accountType = PlatformDetect.Get(plat);
                        // "?" means the platform could not be determined. Unknown, PC and Quest
                        // results are left alone.
                        if (accountType == "?" || accountType == "PC" || accountType == "QUEST") continue;   // platform not determined, or a PC / Quest account
                        // epicKicked is never cleared here, so the check kicks each platform id at
                        // most once.
                        epicKicked.Add(plat);
                        AddLog(GetName(pid, pid.SmallID) + ": Epic account with no Steam / Oculus (" + accountType + ") → kick");
                        SecLog("EPIC ACCOUNT " + Who(pid, pid.SmallID) + " type " + accountType + " → kick");
                        NetworkHelper.KickUser(pid);
                    }
                }
                catch { }
            }
        }

        private bool StaffCached(byte small)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            KeyValuePair<float, bool> kv;
            // The staff result is cached per slot for 2 s, so per-message checks do not query
            // permissions each time.
            if (staffCache.TryGetValue(small, out kv) && now - kv.Key < 2f) return kv.Value;
            bool staff = false;
            try { staff = IsStaff(PlayerIDManager.GetPlayerID(small)); } catch { }
            staffCache[small] = new KeyValuePair<float, bool>(now, staff);
            return staff;
        }

        // Mute all: everything a non-staff player says gets muted
        private bool MutedByMuteAll(byte small)
        {
            // The local player is never muted by mute-all, and staff are exempt through the cached
            // check.
            if (!muteAllNonStaff || small == PlayerIDManager.LocalSmallID) return false;
            return !StaffCached(small);
        }
    }
}

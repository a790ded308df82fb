/*
 * Keeps FusionGuard's per-user files in UserData/FusionGuard: a security log that rotates by size,
 * a tab-separated ban list that can also be merged from an import file, and a trusted-player list
 * that is rewritten only when its contents change. It also tracks which platform id holds each
 * small-ID slot while a server exists. First-seen times feed quarantine and JOIN logging. When a
 * slot empties or its platform id changes, ForgetPlayer wipes that slot's detection state so
 * counters never carry over to a different person. With no server, all slot tracking is dropped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// The folder is created on every call and a failure is ignored; the path is returned
        /// anyway, so a later file operation fails inside its own try block instead.
        /// </summary>
        private static string GuardDir()
        {
            string d = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "FusionGuard");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        private void SecLog(string line)
        {
            // Logging is skipped entirely when the securityLogFile option is off.
            if (!securityLogFile) return;
            try
            {
                string p = Path.Combine(GuardDir(), "security.log");
                var fi = new FileInfo(p);
                // Past 5 MB the log becomes security.log.old, replacing any earlier .old, so at
                // most two files exist. The next line then starts a fresh log. Every error is
                // swallowed so logging never interrupts the caller.
                if (fi.Exists && fi.Length > 5 * 1024 * 1024)   // 5 MB max
                {
                    string old = p + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(p, old);
                }
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + line + Environment.NewLine);
            }
            catch { }
        }

        private static string Who(PlayerID pid, byte small)
        {
            // Produces a display name followed by the platform id in brackets, or "?" in the
            // brackets when there is no PlayerID.
            return GetName(pid, small) + " [" + (pid != null ? FusionCompat.Plat(pid) : "?") + "]";
        }

        // =============================================================== BANS
        private string BansPath { get { return Path.Combine(GuardDir(), "bans.txt"); } }
        private string ImportPath { get { return Path.Combine(GuardDir(), "import_bans.txt"); } }

        /// <summary>
        /// Tabs and line breaks become spaces so a value can never split a TSV field or start a new
        /// record; null becomes an empty string.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }

        // Merges a TSV file into the active bans. Existing entries are not touched.
        private int ReadBans(string path)
        {
            int added = 0;
            try
            {
                if (!File.Exists(path)) return 0;
                foreach (string raw in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                    // The fields are platform id, name, reason and date, in that order. Missing
                    // trailing fields default to name "?" and an empty reason and date. For
                    // example, "123<TAB>Bob" gives Name Bob, Reason "" and Date "".
                    string[] f = raw.Split('\t');
                    string plat = f[0].Trim();
                    // Ids that are already present are skipped, so loaded bans are never
                    // overwritten and a repeated id in the file counts once. An exception stops
                    // the loop, but entries merged before it are kept and counted.
                    if (plat.Length == 0 || guardBans.ContainsKey(plat)) continue;
                    guardBans[plat] = new GuardBan { Plat = plat, Name = f.Length > 1 ? f[1] : "?", Reason = f.Length > 2 ? f[2] : "", Date = f.Length > 3 ? f[3] : "" };
                    added++;
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("[Bans] read: " + ex.Message); }
            return added;
        }

        private void SaveBans()
        {
            try
            {
                // The header starts with "#" so ReadBans skips it when the file is read back.
                // Name, reason and date pass through Clean so each ban stays on one line.
                var lines = new List<string> { "# FusionGuard bans: ID<TAB>name<TAB>reason<TAB>date  (shareable: put this file as import_bans.txt on a friend's game)" };
                foreach (var b in guardBans.Values) lines.Add(b.Plat + "\t" + Clean(b.Name) + "\t" + Clean(b.Reason) + "\t" + Clean(b.Date));
                File.WriteAllLines(BansPath, lines);
            }
            catch (Exception ex) { LoggerInstance.Warning("[Bans] write: " + ex.Message); }
        }

        private void AddGuardBan(string plat, string name, string reason)
        {
            // Unlike ReadBans, this replaces an existing entry for the same id. The whole file is
            // rewritten at once, and adminDirty is set so the admin view rebuilds.
            if (!FusionCompat.Has(plat)) return;
            guardBans[plat] = new GuardBan { Plat = plat, Name = name, Reason = reason, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            SaveBans();
            adminDirty = true;
        }

        private string TrustedPath { get { return Path.Combine(GuardDir(), "trusted.txt"); } }

        private string TrustedSig()
        {
            // Builds a canonical text of the trusted map, sorted by key. Comparing it with
            // trustedSig detects changes without tracking every edit.
            return string.Join("\n", trusted.OrderBy(kv => kv.Key).Select(kv => kv.Key + "\t" + Clean(kv.Value)));
        }

        private void LoadTrusted()
        {
            int n = 0;
            try
            {
                if (File.Exists(TrustedPath))
                    foreach (string raw in File.ReadAllLines(TrustedPath))
                    {
                        if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                        string[] f = raw.Split('\t');
                        string plat = f[0].Trim();
                        if (plat.Length == 0) continue;
                        // A missing or blank name falls back to the id itself. A repeated id
                        // overwrites the earlier name, and n counts lines rather than distinct
                        // ids.
                        trusted[plat] = (f.Length > 1 && f[1].Trim().Length > 0) ? f[1].Trim() : plat;
                        n++;
                    }
            }
            catch (Exception ex) { LoggerInstance.Warning("[Trusted] read: " + ex.Message); }
            // The signature is taken after loading, so an unchanged list is not written straight
            // back by SaveTrustedIfChanged.
            trustedSig = TrustedSig();
            LoggerInstance.Msg("[Trusted] " + n + " trusted player(s) loaded");
        }

        private void SaveTrustedIfChanged()
        {
            string sig = TrustedSig();
            // The stored signature is updated before the write. If the write fails, it is not
            // retried until the list changes again.
            if (sig == trustedSig) return;
            trustedSig = sig;
            try
            {
                var lines = new List<string> { "# FusionGuard trusted: ID<TAB>name (kept between sessions)" };
                foreach (var kv in trusted.OrderBy(kv => kv.Key)) lines.Add(kv.Key + "\t" + Clean(kv.Value));
                File.WriteAllLines(TrustedPath, lines);
            }
            catch (Exception ex) { LoggerInstance.Warning("[Trusted] write: " + ex.Message); }
        }

        private void ImportBans()
        {
            // The import file is left in place. Importing again adds only ids that are not already
            // banned, and the ban file is saved only when something was added.
            int added = ReadBans(ImportPath);
            if (added > 0) SaveBans();
            AddLog(added + " ban(s) imported from import_bans.txt");
            Notify(added > 0 ? added + " ban(s) imported" : "Nothing to import (UserData/FusionGuard/import_bans.txt)", 3f);
            adminDirty = true;
        }

        // ============================================== PLAYER TRACKING
        // Rejoin detection: clear counters when the same slot switches platform.
        private void TrackJoins()
        {
            // Outside a server, every slot's history is discarded, so the next server starts with
            // a fresh snapshot.
            if (!LabFusion.Network.NetworkInfo.HasServer)
            {
                firstSeen.Clear();
                serverSeenAt = -1f;
                if (slotOwner.Count > 0)
                {
                    foreach (byte s in slotOwner.Keys.ToList()) ForgetPlayer(s);
                    slotOwner.Clear();
                }
                return;
            }

            float t = UnityEngine.Time.realtimeSinceStartup;
            // serverSeenAt marks the first tick with a server. Players first seen within 10 s of
            // it are taken as already present: they get -1, which IsQuarantined treats as exempt.
            // For example, with serverSeenAt at 100, a player first seen at 105 gets -1. One first
            // seen at 112 keeps 112 and is logged as a JOIN.
            if (serverSeenAt < 0f) serverSeenAt = t;   // first tick on this server
            var presentIds = new HashSet<byte>();
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
            {
                if (pid == null || pid.IsMe) continue;
                byte s = pid.SmallID;
                presentIds.Add(s);
                if (!firstSeen.ContainsKey(s))
                {
                    // Roster already present at our join: snapshot, never quarantined or logged as a join
                    bool snap = (t - serverSeenAt) < 10f;
                    firstSeen[s] = snap ? -1f : t;
                    if (!snap)
                    {
                        string plat = FusionCompat.Plat(pid);
                        SecLog("JOIN " + Who(pid, s) + " (" + PlatformDetect.Get(plat) + ")");
                    }
                }
            }
            // Players gone: drop their first-seen record
            foreach (byte s in firstSeen.Keys.ToList())
                if (!presentIds.Contains(s)) firstSeen.Remove(s);

            // In this second pass, slotOwner remembers the platform id last seen in each slot. A
            // different id in the same slot means a new person, so the old per-slot state is
            // cleared before the new id is stored.
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs.ToList())
            {
                if (pid == null || pid.IsMe) continue;
                string plat = FusionCompat.Plat(pid);
                string prev;
                if (slotOwner.TryGetValue(pid.SmallID, out prev))
                {
                    if (prev != plat) ForgetPlayer(pid.SmallID);   // different platform = new player
                }
                slotOwner[pid.SmallID] = plat;
            }
            // Slots missing from this tick's roster are forgotten and removed from slotOwner, just
            // as firstSeen was pruned above.
            foreach (byte s in slotOwner.Keys.ToList())
                if (!presentIds.Contains(s)) { ForgetPlayer(s); slotOwner.Remove(s); }
        }

        /// <summary>
        /// Removes the slot from every per-slot table. Collections missing a key are unaffected, so
        /// calling this for an unknown slot is harmless.
        /// </summary>
        private void ForgetPlayer(byte s)
        {
            strikes.Remove(s);
            godTrack.Remove(s);
            dmgRate.Remove(s);
            poseQuarantine.Remove(s);
            downUntil.Remove(s);
            badPoseStrikes.Remove(s);
            bigMsgStrikes.Remove(s);
            gunStrikes.Remove(s);
            slowMoStrikes.Remove(s);
            msgCount.Remove(s);
            hijackStrikes.Remove(s);
            despawnStrikes.Remove(s);
            avatarSwaps.Remove(s);
            lastDeath.Remove(s);
            godFlagged.Remove(s);
            hpFlagged.Remove(s);
            lastRealShot.Remove(s);
            lastFakeShot.Remove(s);
            spawnedBy.Remove(s);
            spawnCount.Remove(s);
            lastWarn.Remove(s);
            lastHeld.Remove(s);
            disarmAt.Remove(s);
            shieldDrop.Remove(s);
            recentShots.Remove(s);
            lastShotBy.Remove(s);
            infAmmoPopped.Remove(s);
            watchSeen.Remove(s);
            shooterRatios.Remove(s);
            multFlagged.Remove(s);
            aimEvals.Remove(s);
            aimShots.Remove(s);
            holdAim.Remove(s);
            pelvisLast.Remove(s);
            pelvisSpeed.Remove(s);
            triggerTimes.Remove(s);
            triggerStrikes.Remove(s);
            tpTimes.Remove(s);
            tpStrikes.Remove(s);
            fakeTpStrikes.Remove(s);
            cullSeen.Remove(s);
            tpBack.Remove(s);
            staffCache.Remove(s);
            megaCache.Remove(s);
            string sfx = "#" + s;
            // Combat strike keys end in "#" plus the slot, so slot 3 removes keys ending in "#3";
            // a key ending in "#13" does not match. The notify timers under the same keys go with
            // them.
            foreach (string k in combatStrikes.Keys.Where(k => k.EndsWith(sfx)).ToList()) { combatStrikes.Remove(k); combatNotifyAt.Remove(k); }
            FreezeState fz;
            // A frozen player who left is unfrozen, logged by name, and the admin view is marked
            // for rebuild.
            if (frozen.TryGetValue(s, out fz)) { frozen.Remove(s); AddLog(fz.Name + " left: no longer frozen"); adminDirty = true; }
        }
    }
}

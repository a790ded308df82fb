/*
 * Builds admin views of the players in a Fusion lobby, the watchlist menu pages, a host-only
 * vanish mode, a self-check that strips Harmony patches from mods matching a cheat word list, a
 * guard on the local player's outgoing hit data, and a host gather command. AdminPlayerLine makes
 * one text line per player, which AdminSnapshot writes to the net log. RebuildWatchAdminPage
 * regenerates the watchlist page from watchHits and watchSightings and makes one page per sighting
 * through BuildSightingPage. The static patch bodies read Instance and GuardOn, while UpdateVanish
 * and UpdateSelfCheck are timer-driven steps that keep vanish and the periodic self-check in line
 * with lobby state. SelfFirePostfix and UpdateSelfCheck stamp lastLocalFire and lastLocalHeld,
 * which SelfHitPrefix uses to judge whether a bullet hit could be real.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool.Decorators;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Data;
using LabFusion.Player;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.RPC;
using LabFusion.Senders;
using LabFusion.Entities;
using LabFusion.Scene;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Builds a pipe-separated status line for one player. Each optional section sits in its
        /// own try with an empty catch, so a throwing metadata or rig access drops only that
        /// section. When full is true it also adds avatar title, description and the raw metadata
        /// dictionary.
        /// </summary>
        private string AdminPlayerLine(PlayerID pid, bool full)
        {
            byte sid = pid.SmallID;
            string plat = FusionCompat.Plat(pid);
            var line = new StringBuilder();
            // The rank text comes from LevelOf mapped through PermIndex into the PermNames table.
            line.Append(GetName(pid, sid)).Append(" #").Append(sid)
                .Append(" | ID ").Append(plat).Append(" | ").Append(PlatformDetect.Get(plat))
                .Append(" | rank ").Append(PermNames[PermIndex(LevelOf(pid))]);
            if (pid.IsHost) line.Append(" | HOST");
            if (pid.IsMe) line.Append(" | (you)");
            try
            {
                var md = pid.Metadata;
                string nick = md.Nickname.GetValueOrEmpty();
                string un = md.Username.GetValueOrEmpty();
                // Both names have tags removed and are cut to 40 characters so one player cannot
                // flood the line.
                line.Append(" | nick \"").Append(Cut(NoTags(nick), 40)).Append("\" user \"").Append(Cut(NoTags(un), 40)).Append("\"");
            }
            catch { }
            // Health, avatar, held items and distance are gathered only for remote players, never
            // for the local one.
            if (!pid.IsMe)
            {
                if (TryGetSyncedHealth(sid, out float hp, out float mhp)) line.Append(" | hp ").Append(hp.ToString("0.#")).Append("/").Append(mhp.ToString("0.#"));
                try
                {
                    if (NetworkPlayerManager.TryGetPlayer(sid, out NetworkPlayer np) && np is not null)
                    {
                        try { line.Append(" | avatar ").Append(Cut(np.AvatarSetter?.AvatarBarcode, 70)); }
                        catch { }
                        if (np.HasRig)
                        {
                            line.Append(" | L ").Append(Cut(AdminHeld(np.RigRefs.LeftHand), 60))
                                .Append(" R ").Append(Cut(AdminHeld(np.RigRefs.RightHand), 60));
                            // DistanceSqr is squared, so its root gives metres with no decimals,
                            // e.g. 225 gives "15 m".
                            line.Append(" | ").Append(Mathf.Sqrt(np.DistanceSqr).ToString("0")).Append(" m");
                        }
                        else line.Append(" | no rig");
                        if (np.IsCulled) line.Append(" | CULLED");
                    }
                }
                catch { }
            }
            // The trusted, blocked, false-alarm and suspicion lists are only checked when the
            // player has a platform ID.
            if (FusionCompat.Has(plat))
            {
                if (trusted.ContainsKey(plat)) line.Append(" | TRUSTED");
                if (blocked.ContainsKey(plat)) line.Append(" | BLOCKED");
                if (damageAllow.ContainsKey(plat)) line.Append(" | FALSE ALARM list");
                // A suspicion score of zero or less adds nothing.
                if (cheatScore.TryGetValue(plat, out int cs) && cs > 0) line.Append(" | SUS ").Append(cs);
            }
            if (IsFrozen(sid)) line.Append(" | FROZEN");
            if (HasGuard(pid, out string fgVer, out string fgPlat)) line.Append(" | FG ").Append(fgVer).Append(" ").Append(fgPlat);
            string ctag = CheatTagOf(pid);
            if (ctag != null) line.Append(" | [").Append(ctag).Append("?]");
            if (watchHits.TryGetValue(sid, out string wterm)) line.Append(" | WATCHLIST (").Append(wterm).Append(")");
            if (full)
            {
                try { line.Append(" | avatar title \"").Append(Cut(pid.Metadata.AvatarTitle.GetValueOrEmpty(), 50)).Append("\""); }
                catch { }
                try { line.Append(" | desc \"").Append(Cut(NoTags(pid.Metadata.Description.GetValueOrEmpty()), 80)).Append("\""); }
                catch { }
                try
                {
                    var dict = pid.Metadata.Metadata.LocalDictionary;
                    if (dict is not null)
                    {
                        line.Append(" | metadata (").Append(dict.Count).Append("): ");
                        int i = 0;
                        foreach (var kv in dict)
                        {
                            if (i++ > 0) line.Append("; ");
                            line.Append(Cut(kv.Key, 40)).Append("=").Append(Cut(kv.Value, 60));
                            // The length check runs after each entry is appended, so the line can
                            // pass 3000 characters by one entry before the ellipsis stops it.
                            if (line.Length > 3000) { line.Append(" …"); break; }
                        }
                    }
                }
                catch { }
            }
            return line.ToString();
        }

        /// <summary>
        /// Writes a header line and then one line per player to the net log; does nothing outside a
        /// server. Players are sorted by SmallID with nulls removed, and lobby and map fall back to
        /// "?" if reading lobby info throws.
        /// </summary>
        private void AdminSnapshot()
        {
            if (!NetworkInfo.HasServer) return;
            var list = PlayerIDManager.PlayerIDs.ToList().Where(x => x is not null).OrderBy(x => x.SmallID).ToList();
            string map = "?", lobby = "?";
            try { var li = LobbyInfoManager.LobbyInfo; map = NoTags(li.LevelTitle); lobby = NoTags(li.LobbyName); }
            catch { }
            NetLog("SNAPSHOT: " + (NetworkInfo.IsHost ? "HOST" : "client") +
                   " | lobby \"" + Cut(lobby, 40) + "\" | map " + Cut(map, 40) +
                   " | " + list.Count + " players" +
                   " | blocked so far: " + dmgBlocked + " damage, " + kicksBlocked + " kicks, " + fakeShots + " fake shots");
            foreach (var pid in list) NetLog("  SNAP " + AdminPlayerLine(pid, false));
        }

        /// <summary>
        /// Tells whether a watch key belongs to a player now flagged in watchHits. A key matches
        /// either the lowercase, trimmed platform ID or "u:" plus the lowercase, tag-free username,
        /// e.g. username "Bob" gives "u:bob", so the key must already be in that form.
        /// </summary>
        private bool InMyLobby(string key)
        {
            foreach (var sid in watchHits.Keys)
            {
                var pid = PlayerIDManager.GetPlayerID(sid); if (pid is null) continue;
                string plat = FusionCompat.Plat(pid);
                if (FusionCompat.Has(plat) && plat.Trim().ToLowerInvariant() == key) return true;
                string un = ""; try { un = pid.Metadata.Username.GetValueOrEmpty(); } catch { }
                if ("u:" + NoTags(un).Trim().ToLowerInvariant() == key) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts flagged players in this lobby plus sightings in other lobbies whose last sighting
        /// is under 10 minutes old.
        /// </summary>
        private int WatchActiveCount()
        {
            var now = DateTime.UtcNow;
            return watchHits.Count + watchSightings.Values.Count(s => !s.Mine && (now - s.Last).TotalMinutes < 10);
        }

        /// <summary>
        /// True while the menu or overlay is open on the watch page or on one of its direct child
        /// pages, the sighting pages.
        /// </summary>
        private bool ViewingWatchAdmin()
        {
            var cp = currentPage;
            return cp is not null && watchAdminPage is not null && (cp == watchAdminPage || cp.Parent == watchAdminPage) && (menuOpen || overlayOpen);
        }

        /// <summary>
        /// Clears and refills the watch page. Sighting pages are rebuilt as new objects, so if the
        /// user was on one, its Tag is remembered and they are moved to the new page with the same
        /// Tag, or back to the watch page if that sighting is gone.
        /// </summary>
        private void RebuildWatchAdminPage()
        {
            if (watchAdminPage is null) return;
            watchPageBuiltAt = Time.realtimeSinceStartup;
            var cp = currentPage;
            object oldTag = cp is not null ? cp.Tag : null;
            bool wasSighting = cp is not null && cp.Parent == watchAdminPage;
            var pg = watchAdminPage;
            pg.Items.Clear();
            // Info items given a lambda recompute their text when shown; the headers and button
            // label below are fixed until the next rebuild.
            pg.Items.Add(Info(() => "Watching " + WatchTerms().Count + ": " + Cut(string.Join(", ", WatchTerms()), 120)));
            pg.Items.Add(Info(() => !watchScanLobbies ? "Lobby list scan OFF (Settings > Watchlist)" :
                                    (watchAutoScan ? "Auto scan of all lobbies every " + Mathf.RoundToInt(watchScanMins) + " min" +
                                                     (protection ? "" : " (paused: Protection OFF)") : "Auto scan OFF (Settings > Logs > Admin)")));
            pg.Items.Add(Button(lobbyBusy ? "Scanning..." : "Scan All Lobbies Now", TTrust,
                () => { RequestLobbyList(true); watchNextScan = Time.realtimeSinceStartup + Mathf.Max(1f, watchScanMins) * 60f; }));
            pg.Items.Add(Header("In your lobby (" + watchHits.Count + ")"));
            foreach (var hit in watchHits.ToList())
            {
                var pid = PlayerIDManager.GetPlayerID(hit.Key); if (pid is null) continue;
                MenuPage pp = null;
                // Finds the player's own page by its Tag; if several match, the last one wins.
                // Without a page the entry is plain info with the ID.
                foreach (var mi in playersPage.Items) if (mi.Target is not null && Equals(mi.Target.Tag, pid)) pp = mi.Target;
                string label = "/!\\ " + GetName(pid, pid.SmallID) + "  (" + hit.Value + ")";
                if (pp is not null) pg.Items.Add(new MenuItem { Label = label, Kind = ItemKind.Page, Target = pp, HasTint = true, Tint = TRefuse });
                else pg.Items.Add(Info(label + "  |  ID " + FusionCompat.Plat(pid)));
            }
            if (watchHits.Count == 0) pg.Items.Add(Info(NetworkInfo.HasServer ? "Nobody from the watchlist here" : "Not in a lobby"));
            var sight = watchSightings.Values.OrderByDescending(s => s.Last).ToList();
            pg.Items.Add(Header("Seen in lobbies (" + sight.Count + ")"));
            MenuPage backTo = null;
            // Only the 60 most recent sightings get entries, though the header counts them all.
            foreach (var s in sight.Take(60))
            {
                var page = BuildSightingPage(s);
                // Sightings under 10 minutes old get the warning mark and the refuse tint.
                bool fresh = (DateTime.UtcNow - s.Last).TotalMinutes < 10;
                string where = Cut(s.Mine ? "your lobby" : s.Lobby, 26);
                string mark = fresh ? "/!\\ " : "";
                pg.Items.Add(new MenuItem { Label = mark + Cut(s.Name, 24) + "  |  " + where +
                             "  |  " + Ago(s.Last), Kind = ItemKind.Page, Target = page, HasTint = fresh, Tint = TRefuse });
                if (wasSighting && oldTag is not null && oldTag.Equals(page.Tag)) backTo = page;
            }
            if (sight.Count == 0) pg.Items.Add(Info("Nobody from the watchlist seen yet"));
            // Clearing also saves at once and rebuilds so the page stops showing the removed
            // entries.
            if (watchSightings.Count > 0) pg.Items.Add(Confirm("Clear Sightings", "clearsight", TRefuse,
                () => { watchSightings.Clear(); watchFileDirty = true; SaveSightings(); RebuildWatchAdminPage(); }));
            // This reattaches the user to the rebuilt page instead of leaving them on a discarded
            // one.
            if (wasSighting) currentPage = backTo ?? watchAdminPage;
            RefreshMenuIfOpen();
        }

        /// <summary>
        /// Builds a detail page for one sighting. Its Tag "ws|" plus the sighting key lets
        /// RebuildWatchAdminPage find it again after a rebuild.
        /// </summary>
        private MenuPage BuildSightingPage(WatchSighting s)
        {
            var pg = new MenuPage { Title = Cut(s.Name, 40), Parent = watchAdminPage, Tag = "ws|" + s.Key, NoSave = true, Badge = () => 0 };
            string plat = string.IsNullOrEmpty(s.Id) ? "?" : PlatformDetect.Get(s.Id);
            pg.Items.Add(Info("Nick: " + s.Name + (string.IsNullOrEmpty(s.User) || s.User == s.Name ? "" : "  |  user: " + s.User)));
            pg.Items.Add(Info("ID: " + (string.IsNullOrEmpty(s.Id) ? "unknown" : s.Id) + (plat == "?" ? "" : "  |  " + plat) + "  |  matched \"" + s.Term + "\""));
            pg.Items.Add(Info("Lobby: " + s.Lobby + "  |  host " + s.Host + (string.IsNullOrEmpty(s.Code) ? "" : "  |  code " + s.Code)));
            pg.Items.Add(Info("Map: " + s.Map + "  |  " + s.Players + (s.Max > 0 ? "/" + s.Max : "") + " players"));
            pg.Items.Add(Info(() => "Last seen " + Ago(s.Last) + " (" + s.Last.ToLocalTime().ToString("dd/MM HH:mm") + ")  |  first " + s.First.ToLocalTime().ToString("dd/MM HH:mm") + "  |  " + s.Seen + " time(s)"));
            // Joining is offered only when a join action exists, the sighting is from another
            // lobby and it is under 10 minutes old; otherwise the user is told to rescan.
            if (s.Join is not null && !s.Mine && (DateTime.UtcNow - s.Last).TotalMinutes < 10) pg.Items.Add(Confirm("Join This Lobby", "wsjoin|" + s.Key, TTrust, s.Join));
            else if (!s.Mine) pg.Items.Add(Info("To join: Scan All Lobbies Now, then open this again"));
            pg.Items.Add(Confirm("Remove From This List", "wsdel|" + s.Key, TRefuse,
                () => { watchSightings.Remove(s.Key); watchFileDirty = true; currentPage = watchAdminPage; RebuildWatchAdminPage(); }));
            return pg;
        }

        /// <summary>
        /// Harmony postfix on RigPose: while vanish is on and this side is host, it moves the
        /// pelvis to VanishSpot and zeroes its linear and angular velocity. Exceptions are
        /// swallowed so pose handling keeps running.
        /// </summary>
        private static void VanishPosePostfix(RigPose __instance)
        {
            var inst = Instance;
            if (inst is null || !inst.vanish || !GuardOn || __instance is null) return;
            try
            {
                if (!NetworkInfo.IsHost) return;
                var hips = __instance.PelvisPose;
                if (hips is null) return;
                hips.Position = VanishSpot; hips.Velocity = Vector3.zero; hips.AngularVelocity = Vector3.zero;
            }
            catch { }
        }

        /// <summary>
        /// Vanish counts as active only with the flag set, GuardOn, a server and host status; if
        /// reading network state throws, it reads as inactive.
        /// </summary>
        private static bool VanishActive()
        {
            var inst = Instance;
            try { return inst is not null && inst.vanish && GuardOn && NetworkInfo.HasServer && NetworkInfo.IsHost; }
            catch { return false; }
        }

        /// <summary>
        /// A hand is the local player's when its manager is the local RigManager.
        /// </summary>
        private static bool IsMyHand(Hand h)
        {
            try { return h != null && BoneLib.Player.RigManager != null && h.manager == BoneLib.Player.RigManager; }
            catch { return false; }
        }

        /// <summary>
        /// Harmony prefix for grabbing: returning false skips the original grab. It lets the grab
        /// run when the guard is off, vanish is inactive, the hand is not local, or anything
        /// throws. The notice repeats at most once every 4 seconds.
        /// </summary>
        private static bool VanishGrabPrefix(Hand hand)
        {
            if (!GuardOn) return true;
            try
            {
                if (!VanishActive() || !IsMyHand(hand)) return true;
                var inst = Instance;
                if (inst is not null && Time.realtimeSinceStartup - inst.vanishGrabNote > 4f)
                { inst.vanishGrabNote = Time.realtimeSinceStartup; inst.Notify("Vanish: you can't grab anything (turn Vanish off first)", 2f); }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Detaches whatever each local hand holds and returns how many hands let go; a failure on
        /// one hand does not stop the other.
        /// </summary>
        private static int VanishDropAll()
        {
            int n = 0;
            foreach (var h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                try { if (h == null || !IsHolding(h)) continue; h.DetachObject(); n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// Switching on needs the vanish patch to have applied and host status; switching off is
        /// always allowed. Items held at the moment of switching on are dropped.
        /// </summary>
        private void ToggleVanish()
        {
            if (!vanish)
            {
                if (!vanishPatched) { Notify("Vanish unavailable (Fusion patch failed, see log)", 2.5f); return; }
                if (!NetworkInfo.HasServer || !NetworkInfo.IsHost) { Notify("Vanish: only when you are host", 2.5f); return; }
            }
            vanish = !vanish;
            if (vanish) { try { VanishDropAll(); } catch { } }
            AddLog(vanish ? "VANISH ON: nobody sees you anymore (ESP included), grabbing is off" : "Vanish OFF: you are visible again");
            SecLog(vanish ? "VANISH ON" : "VANISH OFF");
            Notify(vanish ? "Vanish ON: invisible for everyone (ESP too). You can't grab anything. Shots and spawns still show." : "Vanish OFF: visible again", 3.5f);
            adminDirty = true;
        }

        private void UpdateVanish()
        {
            // Vanish is forced off as soon as this side stops being host.
            if (vanish && (!NetworkInfo.HasServer || !NetworkInfo.IsHost))
            { vanish = false; AddLog("Vanish OFF (you are not host anymore)"); adminDirty = true; }
            // While active, held items are dropped every 0.2 seconds so anything picked up around
            // the grab block is released.
            if (VanishActive() && Time.realtimeSinceStartup >= vanishDropCheck)
            { vanishDropCheck = Time.realtimeSinceStartup + 0.2f; try { VanishDropAll(); } catch { } }
        }

        /// <summary>
        /// Lowercases and keeps only letters and digits, e.g. "Cheat-Menu v2" becomes
        /// "cheatmenuv2"; null or empty gives "".
        /// </summary>
        private static string Norm(string x)
        {
            if (string.IsNullOrEmpty(x)) return "";
            var sb = new StringBuilder(x.Length);
            var s = x.ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first CheatModNames entry that equals or is a prefix of the normalized text,
        /// else null. Entries must themselves be in normalized form to match.
        /// </summary>
        private static string CheatWord(string raw)
        {
            string n = Norm(raw);
            if (n.Length == 0) return null;
            foreach (var w in CheatModNames)
                if (n == w || n.StartsWith(w)) return w;
            return null;
        }

        /// <summary>
        /// Runs only inside a server. First it maps each flagged mod's assembly to its name, then
        /// walks every Harmony-patched method and unpatches each prefix, transpiler, postfix and
        /// finalizer declared in a flagged assembly. This mod's, Fusion's and BoneLib's assemblies
        /// are never touched.
        /// </summary>
        private void RunSelfCheck()
        {
            bool inServer = false;
            try { inServer = NetworkInfo.HasServer; } catch { }
            if (!inServer) return;
            var friends = new HashSet<Assembly>();
            try { friends.Add(typeof(Core).Assembly); } catch { }
            try { friends.Add(typeof(NetworkInfo).Assembly); } catch { }
            try { friends.Add(typeof(BoneLib.Player).Assembly); } catch { }
            var byAsm = new Dictionary<Assembly, string>();
            try
            {
                foreach (var m in MelonBase.RegisteredMelons.ToList())
                {
                    if (m is null || m == this || m.Info is null) continue;
                    if ((m.Info.Name ?? "").StartsWith("FusionGuard")) continue;
                    Assembly asm = null;
                    try { asm = m.MelonAssembly?.Assembly; } catch { }
                    if (asm is null || friends.Contains(asm)) continue;
                    string asmName = "";
                    try { asmName = asm.GetName().Name ?? ""; } catch { }
                    // Mod name is tried first, then author, then assembly name.
                    string w = CheatWord(m.Info.Name) ?? CheatWord(m.Info.Author) ?? CheatWord(asmName);
                    if (w is null) continue;
                    // Only the first flagged mod name per assembly is kept.
                    if (!byAsm.ContainsKey(asm)) byAsm[asm] = m.Info.Name;
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[SelfCheck] mod list: " + e.Message); }
            // With no flagged mods the patch scan is skipped.
            if (byAsm.Count == 0) return;
            int removed = 0;
            List<MethodBase> methods;
            try { methods = Harmony.GetAllPatchedMethods().ToList(); }
            catch (Exception e) { LoggerInstance.Warning("[SelfCheck] patch list: " + e.Message); return; }
            foreach (var method in methods)
            {
                Patches info = null;
                try { info = Harmony.GetPatchInfo(method); } catch { }
                if (info is null) continue;
                var all = info.Prefixes.Concat(info.Transpilers).Concat(info.Postfixes).Concat(info.Finalizers).ToList();
                foreach (var patch in all)
                {
                    try
                    {
                        var patchMethod = patch.PatchMethod;
                        var asm = patchMethod?.DeclaringType?.Assembly;
                        if (asm is null || friends.Contains(asm)) continue;
                        if (!byAsm.TryGetValue(asm, out var modName)) continue;
                        // Removes just this patch method from the original, leaving other patches
                        // on it in place.
                        HarmonyInstance.Unpatch(method, patchMethod);
                        removed++;
                        SecLog("SELF-CHECK: turned off " + modName + " (cheat client) on " + method.DeclaringType?.Name + "." + method.Name);
                        // HashSet.Add returns false for a known key, so the warning, log and
                        // notice appear once per mod while the unpatch log line repeats per
                        // method.
                        if (selfNotified.Add(modName + "|cheat client"))
                        {
                            LoggerInstance.Warning("[SelfCheck] " + modName + " (cheat client): its changes to the game are turned off while you are in a Fusion lobby (fair play)");
                            AddLog("Fair play: " + modName + " (cheat client) turned off for online play");
                            Notify("FusionGuard turned off " + modName + " (cheat client) for online play", 6f);
                        }
                    }
                    catch (Exception e) { LoggerInstance.Warning("[SelfCheck] unpatch " + method.Name + ": " + e.Message); }
                }
            }
            selfRemoved += removed;
            if (removed > 0) adminDirty = true;
        }

        /// <summary>
        /// Stamps lastLocalHeld whenever either hand holds something. On entering a server the next
        /// check is pulled to within one second, keeping an earlier pending time; after that it
        /// runs every 60 seconds while in a server.
        /// </summary>
        private void UpdateSelfCheck()
        {
            float now = Time.realtimeSinceStartup;
            try { if (IsHolding(BoneLib.Player.LeftHand) || IsHolding(BoneLib.Player.RightHand)) lastLocalHeld = now; }
            catch { }
            bool inServer = false;
            try { inServer = NetworkInfo.HasServer; } catch { }
            if (inServer && !selfWasInServer) selfNextCheck = Math.Min(selfNextCheck, now + 1f);
            selfWasInServer = inServer;
            if (inServer && now >= selfNextCheck)
            {
                selfNextCheck = now + 60f;
                try { RunSelfCheck(); }
                catch (Exception e) { LoggerInstance.Warning("[SelfCheck] " + e.Message); }
            }
        }

        /// <summary>
        /// Harmony postfix on Gun firing: it stamps lastLocalFire only when the firing gun is the
        /// parent Gun of something in one of the local hands, so other guns going off are ignored.
        /// </summary>
        private static void SelfFirePostfix(Gun __instance)
        {
            if (__instance == null) return;
            try
            {
                foreach (var h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
                {
                    var go = HeldGO(h);
                    if (go == null) continue;
                    if (go.GetComponentInParent<Gun>() != __instance) continue;
                    lastLocalFire = Time.realtimeSinceStartup;
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefix on damage data serialization; reading incoming data is skipped. An outgoing hit
        /// with invalid damage, a piercing hit with zero direction and normal, or a piercing hit
        /// long after any local shot or hold gets its damage set to 0 before it is written.
        /// </summary>
        private static void SelfHitPrefix(PlayerRepDamageData __instance, INetSerializer serializer)
        {
            if (__instance is null || serializer is null) return;
            try
            {
                if (serializer.IsReader) return;
                var atk = __instance.Attack != null ? __instance.Attack.Attack : null;
                if (atk is null) return;
                float dmg = atk.damage;
                bool bullet = atk.attackType == Il2CppSLZ.Marrow.Data.AttackType.Piercing;
                float now = Time.realtimeSinceStartup;
                string fake = null;
                // dmg != dmg catches NaN, and the negative test also catches negative infinity.
                if (dmg != dmg || dmg == float.PositiveInfinity || dmg < 0f) fake = "invalid damage";
                else if (dmg <= 0f) return;
                else if (bullet && atk.direction.sqrMagnitude == 0f && atk.normal.sqrMagnitude == 0f) fake = "forged hit (never fired)";
                else if (bullet && now - lastLocalFire > 6f && now - lastLocalHeld > HoldGrace) fake = "bullet hit without shooting";
                if (fake is null)
                {
                    // Real bullet hits within one second of a local shot are passed to
                    // RecordMyHit, with head hits marked.
                    if (GuardOn && bullet && now - lastLocalFire < 1.0f)
                    {
                        bool head = false; try { head = __instance.Part == PlayerDamageReceiver.BodyPart.Head; } catch { }
                        Instance?.RecordMyHit(dmg, head);
                    }
                    return;
                }
                atk.damage = 0f;
                var inst = Instance;
                if (inst is not null)
                {
                    inst.selfHitsBlocked++;
                    inst.SecLog("SELF-CHECK: your hit was sent with no damage (" + fake + ", " + dmg.ToString("0.#") + " dmg)");
                    // The on-screen notice is limited to one every 5 seconds; the counter and log
                    // entry are updated each time.
                    if (now - selfHitNote > 5f) { selfHitNote = now; inst.Notify("FusionGuard: your hit was blocked (" + fake + ")", 3f); }
                }
            }
            catch { }
        }

        /// <summary>
        /// False when both hands are empty; otherwise true only if every occupied hand holds a gun,
        /// e.g. empty left and a gun in the right gives true.
        /// </summary>
        private static bool HoldsOnlyGuns()
        {
            var lgo = HeldGO(BoneLib.Player.LeftHand);
            var rgo = HeldGO(BoneLib.Player.RightHand);
            if (lgo == null && rgo == null) return false;
            return (lgo == null || IsGunGO(lgo)) && (rgo == null || IsGunGO(rgo));
        }

        /// <summary>
        /// Host-only: teleports every other player onto an arc in front of the local player's feet,
        /// facing the head camera's horizontal direction. Each player's prior position is stored in
        /// tpBack so they can be sent back, and frozen players have their freeze point moved to the
        /// new spot.
        /// </summary>
        private void GatherAll()
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null || !NetworkInfo.IsHost) { Notify("Gather: only when you are host", 2.0f); return; }
            var list = PlayerIDManager.PlayerIDs.ToList().Where(p => p is not null && !p.IsMe).ToList();
            if (list.Count == 0) { Notify("Nobody else here", 2.0f); return; }
            Vector3 c = FeetOf(rig);
            Vector3 fwd = Vector3.forward;
            try
            {
                var cam = FindHeadCamera();
                if (cam != null)
                {
                    // The forward vector is flattened, with a fallback to world forward when
                    // looking almost straight up or down.
                    fwd = cam.transform.forward; fwd.y = 0;
                    if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
                    fwd.Normalize();
                }
            }
            catch { }
            // Radius grows with player count within 2 to 5 metres, e.g. 3 players give 2.25, 1
            // player gives 1.75 raised to 2, and 14 or more give 5.
            float r = Mathf.Clamp(1.5f + list.Count * 0.25f, 2.0f, 5.0f);
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var pid = list[i];
                byte sid = pid.SmallID;
                try
                {
                    // Players are spread evenly from -80 to 80 degrees, e.g. 3 players sit at -80,
                    // 0 and 80; a single player goes straight ahead.
                    float ang = list.Count == 1 ? 0f : Mathf.Lerp(-80f, 80f, i / (float)(list.Count - 1));
                    Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * fwd;
                    Vector3 dest = c + dir * r;
                    // A new return position is saved unless one is already pending and the player
                    // is still within 5 metres of where they were last sent, so repeated gathers
                    // keep the original spot.
                    if (TryGetPlayerPos(sid, out Vector3 cur) && (!(tpBack.TryGetValue(sid, out var old) && HasTpBack(sid)) || Vector3.Distance(cur, old.SentTo) > 5f))
                        tpBack[sid] = new TpBack { Pos = cur, Plat = FusionCompat.Plat(pid) };
                    if (tpBack.TryGetValue(sid, out var tb)) tb.SentTo = dest;
                    if (frozen.TryGetValue(sid, out var fz)) fz.Pos = dest;
                    // The destination is lifted by 0.1 metres.
                    PlayerSender.SendPlayerTeleport(sid, dest + Vector3.up * 0.1f);
                    n++;
                }
                catch (Exception e) { LoggerInstance.Warning("[Admin] gather: " + e.Message); }
            }
            AddLog("Gather: " + n + " player(s) brought around you");
            Notify(n + " player(s) gathered around you. 'Send Everyone Back' puts them back.", 3.0f);
            adminDirty = true;
        }

        /// <summary>
        /// Counts remote players that still have a pending return position.
        /// </summary>
        private int GatheredCount()
        {
            int n = 0;
            try { foreach (var p in PlayerIDManager.PlayerIDs.ToList()) if (p is not null && !p.IsMe && HasTpBack(p.SmallID)) n++; }
            catch { }
            return n;
        }
    }
}

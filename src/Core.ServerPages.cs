/*
 * Builds and rebuilds the FusionGuard admin menus: the pending page (explosive approvals, cheat
 * alerts and held spawns), the players list with per-player labels, the tools page with live
 * controls, ban and block lists, logs and cleanup, and a page that edits LabFusion's own server
 * settings. Each Build or Refresh method clears its page and fills it again from the shared state
 * dictionaries (holds, approvals, alerts, blocked, trusted, frozen, guardBans), so what a page
 * shows is a snapshot from its last rebuild. Button closures act on that same state and then call
 * RefreshPending or RefreshAdmin so the menus are rebuilt. Risky actions go through Confirm, which
 * asks for a second tap. BuildServerPage must run before BuildToolsPage, which attaches serverPage
 * under the tools page.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using LabFusion.Data;

using LabFusion.Network;

using LabFusion.Player;

using LabFusion.Utilities;

using LabFusion.Representation;

using LabFusion.Preferences;
using LabFusion.Preferences.Server;

using MelonLoader;

using UnityEngine;



namespace FusionGuard;



public partial class Core : MelonMod {
    /// <summary>
    /// Turning protection off releases every held player with the same Accept call the "Load All (+
    /// particles)" button makes, allows every pending explosive approval, then empties the guard's
    /// working sets. Turning it on only flips the flag and notifies.
    /// </summary>
    private void SetProtection(bool on) {
        protection = on;
        if (!on) {
            // Enumerates a snapshot of the values, so the loop stays valid even if Accept removes
            // the hold from the dictionary.
            foreach (var h in holds.Values.ToList()) Accept(h, false, true);
            // Each approval gets its own try/catch, so one that throws does not stop the others
            // from being allowed.
            foreach (var ap in approvals.Values.ToList()) { try { ResolveApproval(ap, true, false); } catch { } }
            approvals.Clear(); shieldDrop.Clear(); grabsOnMe.Clear(); poseQuarantine.Clear();
            Notify("Protection OFF: FusionGuard is completely disabled", 2.5f);
            LoggerInstance.Msg("Protection OFF: everything is disabled");
        }
        else { Notify("Protection ON", 1.5f); LoggerInstance.Msg("Protection ON"); }
    }

    /// <summary>
    /// Cycles preset through every index of PresetNames and wraps to 0. Only indices that also
    /// exist in PresetThreshold load values. With four names and three thresholds, index 3 is the
    /// custom slot, and stepping onto it leaves threshold and window as they are.
    /// </summary>
    private void NextPreset() {
        preset = (preset + 1) % PresetNames.Length;
        // applyingPreset is raised around the two assignments so that any path from them into
        // MarkCustom returns early and keeps the chosen preset.
        if (preset < PresetThreshold.Length) { applyingPreset = true; threshold = PresetThreshold[preset]; window = PresetWindow[preset]; applyingPreset = false; }
    }
    /// <summary>
    /// Moves preset to the last name, the custom slot, unless a preset is being applied or saved
    /// state is being loaded. Without this guard, loading or applying a preset would immediately
    /// mark it as custom.
    /// </summary>
    private void MarkCustom() { if (applyingPreset || loadingState) return; preset = PresetNames.Length - 1; }

    /// <summary>
    /// Rebuilds the pending page from scratch in three groups: explosive approvals, then cheat
    /// alerts, then held spawns. Each entry gets an unsaved subpage whose Tag is the underlying
    /// object.
    /// </summary>
    private void RefreshPendingPage() {
        pendingPage.Items.Clear();
        // iterate a copy (approvals can change between enumerations)
        foreach (var apk in approvals.Values.ToList()) {
            // Copied into a local that the button closures below capture.
            var ap = apk;
            // n is the queue size at build time, so the label does not update until the next
            // rebuild.
            int n = ap.Queue.Count;
            // Approval and alert subpages show a badge of 0. Only hold subpages count items.
            var dp = new MenuPage { Title = "EXPLOSIVE: " + ap.Name, Parent = pendingPage, NoSave = true, Tag = ap, Badge = () => 0 };
            pendingPage.Items.Add(new MenuItem { Label = "[?] " + ap.Name + " : explosive x" + n, Kind = ItemKind.Page, Target = dp });
            // Lists up to three spawn names, most frequent first.
            foreach (var kv in ap.Counts.OrderByDescending(k => k.Value).Take(3)) dp.Items.Add(Info(kv.Value + "x  " + kv.Key));
            dp.Items.Add(Button("Allow", TLoad, () => ResolveApproval(ap, true, false)));
            dp.Items.Add(Button("Allow + Trust Explosives", TTrust, () => ResolveApproval(ap, true, true)));
            dp.Items.Add(Button("Refuse", TRefuse, () => ResolveApproval(ap, false, false)));
            dp.Items.Add(Button("Refuse + Block Explosives", TBlock, () => ResolveApproval(ap, false, true)));
            // The timeout is rounded for display only, so 29.6 shows as 30.
            dp.Items.Add(Info("Auto refused after " + Mathf.RoundToInt(ApprovalTimeout) + " s"));
        }
        // cheat suspicions
        foreach (var alert in alerts.ToList()) {
            var a = alert;
            var da = new MenuPage { Title = "ALERT: " + a.Name, Parent = pendingPage, NoSave = true, Tag = a, Badge = () => 0 };
            // Maps the alert kind string to a short label. "kick" and "kickcheat" also depend on
            // Ban, and any kind not listed falls through to "fake kick".
            string what = a.Kind == "damage" ? "cheat damage" : a.Kind == "godmode" ? "god mode?" :
                          a.Kind == "fakeperm" ? "fake rank" : a.Kind == "hijack" ? "control hijack" :
                          a.Kind == "despawn" ? "despawn grief" : a.Kind == "avatar" ? "avatar spam" :
                          a.Kind == "healthhack" ? "health hack" : a.Kind == "badpose" ? "crash attempt" :
                          a.Kind == "flood" ? "network flood" : a.Kind == "remotefire" ? "remote gun fire" :
                          a.Kind == "slowmo" ? "forced slow-mo" : a.Kind == "advert" ? "link / huge text" :
                          a.Kind == "faketp" ? "fake teleport" : a.Kind == "spoof" ? "identity spoof" :
                          a.Kind == "gamemode" ? "fake gamemode event" : a.Kind == "tpspam" ? "teleport spam" :
                          a.Kind == "nukespam" ? "nuke / explosive spam" : a.Kind == "godgun" ? "modded gun (fire rate)" :
                          a.Kind == "infammo" ? "infinite ammo" : a.Kind == "watch" ? "WATCHLIST" :
                          a.Kind == "dmgmult" ? "damage multiplier" : a.Kind == "aimlock" ? "AIMBOT (snaps)" :
                          a.Kind == "silentaim" ? "silent aim?" : a.Kind == "remotegrab" ? "remote grab" :
                          a.Kind == "control" ? "player control / fling" :
                          a.Kind == "kick" ? (a.Ban ? "wants to ban" : "wants to kick") :
                          a.Kind == "kickcheat" ? (a.Ban ? "ban w/o perms" : "kick w/o perms") : "fake kick";
            pendingPage.Items.Add(new MenuItem { Label = "[!] " + a.Name + " : " + what, Kind = ItemKind.Page, Target = da });
            da.Items.Add(Info(a.Reason));
            // AlertPlayer returns null once the player has left. Moderation buttons below are
            // shown only while they are present.
            bool here = AlertPlayer(a) != null;   // present on the server at this moment
            bool canKick = CanModerate();
            // Status line: count, then KICKED, which takes precedence over LEFT. Non-hosts also
            // see whether their own permissions allow kicking.
            da.Items.Add(Info(a.Count + "x" + (a.Kicked ? "  |  KICKED" : !here ? "  |  LEFT" : "")
                + (NetworkInfo.IsHost ? "" : (canKick ? "  |  kick / ban with your perms" : "  |  no perms"))));
            // HOST: explicit allow for one confirmed kick/ban command
            if (a.Kind == "kick" && a.Allowed && NetworkInfo.IsHost && a.Target.HasValue)
                da.Items.Add(Button((a.Ban ? "Allow: ban " : "Allow: kick ") + a.TargetName, TTrust, () => AlertAllowCommand(a)));
            // Freeze / bring back: host only
            if (NetworkInfo.IsHost && here) {
                // The small ID and name are copied now, so the closures can still report and act
                // after the alert data changes.
                byte sId = a.Small;
                string sName = a.Name;
                da.Items.Add(FreezeItem(() => AlertPlayer(a), sId, sName));
                // Re-resolves the player at click time, because the page may be stale by the time
                // the button is pressed.
                da.Items.Add(Button("Freeze + TP To Me", TBlock, () => {
                    var pid = AlertPlayer(a);
                    if (pid == null) { Notify(sName + " already left", 2f); return; }
                    // Freezes only if not already frozen, so an already-frozen player is not
                    // toggled back.
                    if (!frozen.ContainsKey(sId)) SetFreeze(pid, true);
                    Bring(sId, sName);
                    RefreshPending(true);
                }));
                // Offered only when a return position is stored for this small ID.
                if (HasTpBack(sId)) da.Items.Add(Button("Bring Back (where he was)", TTrust, () => {
                    BringBack(sId, sName);
                    RefreshPending(true);
                }));
            }
            // Kick and ban need both moderation rights and the player's presence. Each confirm key
            // includes the small ID, so arming one player's kick does not arm another's.
            if (canKick && here) {
                da.Items.Add(Confirm("Kick " + a.Name, "akick" + a.Small, TRefuse, () => AlertKick(a, false)));
                da.Items.Add(Confirm("Ban " + a.Name, "aban" + a.Small, TBlock, () => AlertKick(a, true)));
            }
            // The confirm key uses the platform ID, so it matches the same person even if their
            // small ID changes.
            if (a.Kind == "damage") da.Items.Add(Confirm("False alarm: stop checking " + a.Name, "allowdmg|" + a.PlatformID, TTrust, () => AlertAllowDamage(a)));
            if (a.Kind == "godmode") da.Items.Add(Info("Guess only : check before you ban"));
            // Blocking needs a platform ID, and is skipped for godmode guesses and for players
            // already blocked.
            if (here && a.Kind != "godmode" && FusionCompat.Has(a.PlatformID) && !blocked.ContainsKey(a.PlatformID))
                da.Items.Add(Button("Block Their Spawns", TBlock, () => { SetBlocked(a.PlatformID, a.Name, a.Small, true); RefreshPending(true); }));
            da.Items.Add(Button("Ignore", COff, () => DismissAlert(a)));
        }
        // "Nothing on hold" appears only when alerts and approvals are empty as well. Replay
        // progress is shown whenever items are still queued.
        if (holds.Count == 0) {
            if (alerts.Count == 0 && approvals.Count == 0) pendingPage.Items.Add(Info("Nothing on hold"));
            if (replayQueue.Count > 0) pendingPage.Items.Add(Info("Loading: " + replayQueue.Count + " left"));
        } else foreach (var ph in holds.Values.ToList()) {
            var p = ph;
            // The badge lambda reads p each time it is drawn, so it follows the hold's live
            // totals.
            var dp = new MenuPage { Title = p.Name, Parent = pendingPage, NoSave = true, Tag = p, Badge = () => p.Total + p.Particles };
            pendingPage.Items.Add(new MenuItem { Label = p.Name + (p.ByParticles ? "  [FX]" : ""), Kind = ItemKind.Page, Target = dp });
            dp.Items.Add(Info(HoldInfo(p)));
            // Sorted most frequent first; top[0] is the dominant spawn type, and its display name
            // comes from p.Titles.
            var top = p.Counts.OrderByDescending(kv => kv.Value).ToList();
            if (top.Count > 0) dp.Items.Add(Info(top[0].Value + "x  " + p.Titles[top[0].Key]));
            // With particles queued, "Load Objects Only" appears only if there are also objects.
            // With no particles, a single Load button appears.
            if (p.Particles > 0) {
                if (p.Total > 0) dp.Items.Add(Button("Load Objects Only", TLoad, () => Accept(p, false, false)));
                dp.Items.Add(Button("Load All (+ particles)", TLoad, () => Accept(p, false, true)));
            } else dp.Items.Add(Button("Load", TLoad, () => Accept(p, false, false)));
            dp.Items.Add(Button("Load + Trust", TTrust, () => Accept(p, true, true)));
            if (top.Count > 0) {
                // The title is resolved once at build time, so the Block Item button names what
                // was on top when the page was built.
                string topTitle = GetCrateTitle(top[0].Key);
                dp.Items.Add(Button("Block Item: " + topTitle, TBlock, () => {
                    AddBlockedItem(topTitle);
                }));
            }
            dp.Items.Add(Button("Refuse", TRefuse, () => Decline(p, false)));
            dp.Items.Add(Button("Block Player", TBlock, () => Decline(p, true)));
            // Shows the second and third types below the actions.
            foreach (var kv in top.Skip(1).Take(2)) dp.Items.Add(Info(kv.Value + "x  " + p.Titles[kv.Key]));
            // Counts the types not shown: with 5 types, three are listed and "+ 2 other types" is
            // added.
            if (top.Count > 3) dp.Items.Add(Info("+ " + (top.Count - 3) + " other types"));
            // Dropped counts spawns discarded because the hold queue was full.
            if (p.Dropped > 0) dp.Items.Add(Info(p.Dropped + " dropped (queue full)"));
        }
    }

    /// <summary>
    /// Two-tap confirmation item that uses the shared confirmKey and confirmUntil fields, so only
    /// one item can be armed at a time. The first tap arms it for 3 seconds (a tap at t=10 sets
    /// confirmUntil to 13). A second tap before then runs the action, and a tap after that arms it
    /// again.
    /// </summary>
    private MenuItem Confirm(string label, string key, Color tint, Action action) {
        return new MenuItem {
            Label = label, Kind = ItemKind.Action, HasTint = true, Tint = tint, ConfirmKey = key,
            GetText = () => confirmKey == key && Time.time < confirmUntil ? "TAP AGAIN: " + label : label,
            Click = () => {
                // The key is cleared before the action runs, so an action that throws does not
                // stay armed. The exception is logged rather than propagated.
                if (confirmKey == key && Time.time < confirmUntil) { confirmKey = null; try { action(); } catch (Exception e) { LoggerInstance.Warning("[Admin] " + label + " : " + e.Message); } }
                else { confirmKey = key; confirmUntil = Time.time + 3f; Notify("Press again to confirm: " + label, 2f); }
            }
        };
    }
    /// <summary>
    /// Items built without Confirm have a null ConfirmKey, so they never count as armed.
    /// </summary>
    private bool IsArmed(MenuItem it) { return it.ConfirmKey != null && confirmKey == it.ConfirmKey && Time.time < confirmUntil; }

    // ===================================================================
    // P L A Y E R S  /  T O O L S
    private static int PermIndex(PermissionLevel l) { return Mathf.Clamp((int)l + 1, 0, PermNames.Length - 1); }
    /// <summary>
    /// Inverse of PermIndex: index 0 becomes the level with numeric value -1. Values outside the
    /// clamp range do not round-trip.
    /// </summary>
    private static PermissionLevel PermFromIndex(int i) { return (PermissionLevel)(sbyte)(i - 1); }

    /// <summary>
    /// The preference is passed as a getter and fetched on every read and write. A read that throws
    /// shows false, and a write that throws is logged.
    /// </summary>
    private MenuItem PrefToggle(string label, Func<FusionPref<bool>> pref) {
        return Toggle(label, () => { try { return pref().Value; } catch { return false; } },
                             v => { try { pref().Value = v; } catch (Exception e) { LoggerInstance.Warning("[Server] " + label + " : " + e.Message); } });
    }
    /// <summary>
    /// Each click advances one permission step and wraps from the last name back to index 0. A read
    /// failure shows "?".
    /// </summary>
    private MenuItem PrefPerm(string label, Func<FusionPref<PermissionLevel>> pref) {
        return Cycle(label, () => { try { return PermNames[PermIndex(pref().Value)]; } catch { return "?"; } },
                            () => { try { int i = (PermIndex(pref().Value) + 1) % PermNames.Length; pref().Value = PermFromIndex(i); }
                                    catch (Exception e) { LoggerInstance.Warning("[Server] " + label + " : " + e.Message); } });
    }
    /// <summary>
    /// Slider values are rounded for the int preference (2.6 stores 3). Read failures show min, and
    /// write failures are ignored silently.
    /// </summary>
    private MenuItem PrefInt(string label, Func<FusionPref<int>> pref, float min, float max, float step) {
        return Slider(label, () => { try { return pref().Value; } catch { return min; } },
                             v => { try { pref().Value = Mathf.RoundToInt(v); } catch { } }, min, max, step, "");
    }
    /// <summary>
    /// Same pattern as PrefInt without rounding; suffix is only display text.
    /// </summary>
    private MenuItem PrefFloat(string label, Func<FusionPref<float>> pref, float min, float max, float step, string suffix) {
        return Slider(label, () => { try { return pref().Value; } catch { return min; } },
                             v => { try { pref().Value = v; } catch { } }, min, max, step, suffix);
    }
    /// <summary>
    /// values and names must be parallel arrays.
    /// </summary>
    private MenuItem PrefEnum<T>(string label, Func<FusionPref<T>> pref, T[] values, string[] names) where T : struct {
        return Cycle(label, () => {
            // A current value not found in values shows its ToString.
            try { int i = Array.IndexOf(values, pref().Value); return i >= 0 ? names[i] : pref().Value.ToString(); } catch { return "?"; }
        }, () => {
            // If the value is not in the array, IndexOf gives -1, so the next click selects
            // values[0].
            try { int i = Array.IndexOf(values, pref().Value); pref().Value = values[(i + 1) % values.Length]; }
            catch (Exception e) { LoggerInstance.Warning("[Server] " + label + " : " + e.Message); }
        });
    }

    /// <summary>
    /// LabFusion's own server settings, the ones the guard reads back (LobbyInfo, SlowMoMode).
    /// Built once with no parent; BuildToolsPage hangs it under Server.
    /// </summary>
    private void BuildServerPage() {
        // Has no Parent here; BuildToolsPage attaches it on each rebuild.
        serverPage = new MenuPage { Title = "Fusion Server Settings", NoSave = true };
        serverPage.Items.Add(PrefToggle("Friendly Fire", () => SavedServerSettings.FriendlyFire));
        serverPage.Items.Add(PrefToggle("Mortality", () => SavedServerSettings.Mortality));
        serverPage.Items.Add(PrefToggle("Knockout", () => SavedServerSettings.Knockout));
        serverPage.Items.Add(PrefPerm("Dev Tools", () => SavedServerSettings.DevTools));
        // Enum.GetValues and Enum.GetNames list members in the same order, so index i in both
        // arrays refers to the same mode.
        serverPage.Items.Add(PrefEnum("Slow-Mo", () => SavedServerSettings.SlowMoMode, (TimeScaleMode[])Enum.GetValues(typeof(TimeScaleMode)), Enum.GetNames(typeof(TimeScaleMode))));
        serverPage.Items.Add(PrefPerm("Kicking", () => SavedServerSettings.Kicking));
        serverPage.Items.Add(PrefPerm("Banning", () => SavedServerSettings.Banning));
    }

    /// <summary>
    /// Rebuilds the players page: a summary line, an optional FusionGuard count, then one subpage
    /// per other player.
    /// </summary>
    private void BuildPlayersPage() {
        playersPage.Items.Clear();
        bool host = NetworkInfo.IsHost;
        if (!NetworkInfo.HasServer) { playersPage.Items.Add(Info("Not in a server")); return; }
        // Local player and null entries are skipped in the platform count.
        var pids = PlayerIDManager.PlayerIDs.ToList();
        int nPC = 0, nQ = 0, nOther = 0;
        foreach (var pid in pids) {
            if (pid == null || pid.IsMe) continue;
            string p = PlatformDetect.Get(FusionCompat.Plat(pid));
            // Any platform string starting with "PC" counts as PC, "QUEST" as Quest, and
            // everything else as unknown.
            if (p.StartsWith("PC")) nPC++; else if (p == "QUEST") nQ++; else nOther++;
        }
        // With 2 PC and 1 Quest, the suffix reads "  |  2 PC, 1 Quest"; the unknown count is added
        // only when above zero.
        playersPage.Items.Add(Info((host ? "HOST: blocks protect everyone" : "Not host: blocks are for you only")
            + (nPC + nQ + nOther > 0 ? "  |  " + nPC + " PC, " + nQ + " Quest" + (nOther > 0 ? ", " + nOther + " ?" : "") : "")));
        // [FG] = FusionGuard
        if (ShowFgUsers) {
            // Counts other players detected as running FusionGuard.
            int fgN = PlayerIDManager.PlayerIDs.ToList().Count(x => x != null && !x.IsMe && HasGuard(x));
            playersPage.Items.Add(Info("[FG] = FusionGuard: " + fgN + " player(s)" + (host ? "" : (HostHasGuard() ? "  |  host: YES (your auto kicks are off)" : "  |  host: no"))));
        }
        int shown = 0;
        // sort : trusted, frozen, then the rest
        foreach (var pid in PlayerIDManager.PlayerIDs.ToList().Where(x => x != null && !x.IsMe)
                 .OrderBy(x => { string pl = FusionCompat.Plat(x);
                                 // Sort key: trusted players with a platform ID first (0), then
                                 // frozen (1), then the rest (2). OrderBy is stable, so ties keep
                                 // the PlayerIDs order.
                                 return FusionCompat.Has(pl) && trusted.ContainsKey(pl) ? 0 : frozen.ContainsKey(x.SmallID) ? 1 : 2; }).ToList()) {
            // Frozen players are tinted with TFrozen; each player's subpage is rebuilt on every
            // call.
            bool isFrozen = frozen.ContainsKey(pid.SmallID);
            playersPage.Items.Add(new MenuItem {
                Label = PlayerLabel(pid), Kind = ItemKind.Page,
                Target = BuildPlayerPage(pid, host),
                HasTint = isFrozen, Tint = TFrozen
            });
            shown++;
        }
        // Shown when nobody but the local player is listed.
        if (shown == 0) playersPage.Items.Add(Info("Nobody else here"));
    }

    /// <summary>
    /// Rebuilds the tools page top to bottom: live controls, lists and logs, Fusion settings, then
    /// cleanup. Host-only sections are added only when host is true at build time.
    /// </summary>
    private void BuildToolsPage() {
        toolsPage.Items.Clear();
        bool host = NetworkInfo.IsHost;
        toolsPage.Items.Add(Info(!NetworkInfo.HasServer ? "Not in a server" : host ? "You are HOST: server tools on" : "Not host: local tools only"));

        // --- Live controls (top) ---
        toolsPage.Items.Add(Header("Live controls"));
        // Lockdown
        toolsPage.Items.Add(new MenuItem {
            Label = "Lockdown", Kind = ItemKind.Action, HasTint = true,
            Tint = lockdown ? TBlock : TTrust,
            GetText = () => lockdown ? "LOCKDOWN ON (only Trusted join)" : "Lockdown: OFF",
            Click = () => { lockdown = !lockdown; AddLog(lockdown ? "LOCKDOWN: nobody can join anymore (except Trusted)" : "Lockdown disabled"); SecLog(lockdown ? "LOCKDOWN ON" : "LOCKDOWN OFF");
                // The tint is fixed at build time, while GetText reads lockdown live. Non-hosts
                // are told the lockdown applies only once they host.
                Notify(lockdown ? "Lockdown: nobody can join anymore (except Trusted)" + (host ? "" : " (active when you host)") : "Lockdown disabled", 2.5f); adminDirty = true; }
        });
        // Mute All : mutes everyone except the host and staff
        toolsPage.Items.Add(new MenuItem {
            Label = "Mute All", Kind = ItemKind.Action, HasTint = true,
            Tint = muteAllNonStaff ? TBlock : TTrust,
            GetText = () => muteAllNonStaff ? "MUTE ALL ON (only host / staff talk)" : "Mute All (except host / staff): OFF",
            Click = () => { muteAllNonStaff = !muteAllNonStaff; staffCache.Clear();
                // The toggle above also empties staffCache, so no staff status cached before the
                // change carries over.
                AddLog(muteAllNonStaff ? "MUTE ALL: only the host, Operators and Owners can talk" : "Mute All disabled");
                // The notification scope depends on host status at click time, not at build time.
                Notify(muteAllNonStaff ? "Mute All: only host / Operators / Owners talk" + (NetworkInfo.IsHost ? " (whole server)" : " (for you only, you're not host)") : "Mute All disabled", 2.5f); adminDirty = true; }
        });
        // Megaphone : your voice is heard on the whole map
        toolsPage.Items.Add(new MenuItem {
            Label = "Megaphone", Kind = ItemKind.Action, HasTint = true,
            Tint = megaphone ? TBlock : TTrust,
            GetText = () => megaphone ? "MEGAPHONE ON (heard on the whole map)" : "Megaphone: OFF",
            Click = ToggleMegaphone
        });
        // shows who else has FusionGuard
        toolsPage.Items.Add(Info(() => ShowFgUsers
            ? "Megaphone: only players with FusionGuard hear it  |  " + MegaListeners()
            : "Megaphone: only players with FusionGuard hear it everywhere"));
        // Gather / Send Back : host, confirmed (moves the players)
        if (host) {
            // Gathering needs a confirm tap because it moves every player.
            toolsPage.Items.Add(Confirm("Gather Everyone Here", "gather", TTrust, GatherAll));
            // The button and its count reflect GatheredCount at build time.
            if (GatheredCount() > 0) toolsPage.Items.Add(Button("Send Everyone Back (" + GatheredCount() + ")", TTrust, SendEveryoneBack));
            // Vanish
            toolsPage.Items.Add(new MenuItem {
                Label = "Vanish", Kind = ItemKind.Action, HasTint = true,
                Tint = vanish ? TBlock : TTrust,
                GetText = () => vanish ? "VANISHED (invisible, ESP too) : tap = visible" : "Vanish: OFF",
                Click = ToggleVanish
            });
        }

        // --- FusionGuard Bans ---
        toolsPage.Items.Add(Header("Lists & logs"));
        // The badge counts bans live, while the info line below is fixed at build time.
        var gbPage = new MenuPage { Title = "FusionGuard Bans", Parent = toolsPage, NoSave = true, Tag = "gbans", Badge = () => guardBans.Count };
        toolsPage.Items.Add(new MenuItem { Label = "FusionGuard Bans", Kind = ItemKind.Page, Target = gbPage });
        gbPage.Items.Add(Info(guardBans.Count + " banned  |  file: UserData/FusionGuard/bans.txt"));
        gbPage.Items.Add(Button("Import (import_bans.txt)", TTrust, ImportBans));
        // Newest bans are listed first.
        foreach (var gb in guardBans.Values.OrderByDescending(x => x.Date).ToList()) {
            var g = gb;
            gbPage.Items.Add(Confirm("Unban " + g.Name, "gunban" + g.Plat, TTrust, () => {
                // Unbanning removes the player from the guard ban, temporary ban and sanction maps
                // and saves, before trying the Fusion pardon.
                guardBans.Remove(g.Plat); tempBans.Remove(g.Plat); sanctionDone.Remove(g.Plat); SaveBans();
                // ALSO unban in Fusion (so that the player does not stay Fusion banned)
                try { FusionCompat.Pardon(g.Plat); } catch { }
                // The log and refresh still run if the Fusion pardon throws, since that call is
                // wrapped in its own try.
                AddLog(g.Name + " unbanned (FusionGuard + Fusion)"); SecLog("UNBAN " + g.Name + " [" + g.Plat + "]"); RefreshAdmin(true);
            }));
        }

        // --- Fusion bans (host) ---
        if (host) {
            // Fusion's own ban list is read only when hosting.
            var banPage = new MenuPage { Title = "Fusion Bans", Parent = toolsPage, NoSave = true, Tag = "bans" };
            toolsPage.Items.Add(new MenuItem { Label = "Fusion Bans (host)", Kind = ItemKind.Page, Target = banPage });
            int nb = 0;
            try {
                // A throw partway through stops listing but keeps the entries already added. nb
                // then decides whether "Nobody banned" is shown.
                foreach (var b in BanManager.BanList.Bans.ToList()) {
                    if (b == null || b.Player == null) continue;
                    string plat = FusionCompat.BanPlat(b.Player);   // real platform ID
                    // Falls back to the platform ID when the username is empty.
                    string bname = string.IsNullOrEmpty(b.Player.Username) ? plat : b.Player.Username;
                    banPage.Items.Add(Confirm("Unban " + bname, "unban" + plat, TTrust, () => {
                        FusionCompat.Pardon(plat); AddLog(bname + " unbanned"); RefreshAdmin(true);
                    }));
                    nb++;
                }
            } catch (Exception e) { LoggerInstance.Warning("[Admin] ban list : " + e.Message); }
            if (nb == 0) banPage.Items.Add(Info("Nobody banned"));
        }

        // --- Blocked / Trusted ---
        var listPage = new MenuPage { Title = "Blocked / Trusted", Parent = toolsPage, NoSave = true, Tag = "lists", Badge = () => blocked.Count + fxBlocked.Count };
        toolsPage.Items.Add(new MenuItem { Label = "Blocked / Trusted", Kind = ItemKind.Page, Target = listPage });
        // Blocked and FX-blocked entries can be removed in one tap, while untrusting and clearing
        // all need a confirm.
        listPage.Items.Add(Info(blocked.Count + " blocked  |  " + fxBlocked.Count + " FX blocked  |  " + trusted.Count + " trusted"));
        foreach (var key in blocked.Keys.ToList()) {
            string id = key;
            listPage.Items.Add(Button("Unblock " + blocked[id], TTrust, () => { blocked.Remove(id); RefreshAdmin(true); }));
        }
        foreach (var key in fxBlocked.Keys.ToList()) {
            string id = key;
            listPage.Items.Add(Button("Unblock FX " + fxBlocked[id], TTrust, () => { fxBlocked.Remove(id); RefreshAdmin(true); }));
        }
        foreach (var key in trusted.Keys.ToList()) {
            string id = key, tn = trusted[id];
            listPage.Items.Add(Confirm("Untrust " + tn, "untrust" + id, TRefuse, () => { trusted.Remove(id); AddLog(tn + " no longer trusted"); RefreshAdmin(true); }));
        }
        // Clear All is offered only when at least one list has entries.
        if (blocked.Count + fxBlocked.Count + trusted.Count > 0)
            listPage.Items.Add(Confirm("Clear All Lists", "clearlists", TBlock, () => { blocked.Clear(); fxBlocked.Clear(); trusted.Clear(); RefreshAdmin(true); }));
        // Counts spawns and particles stopped by the block lists.
        if (blockedDropped + fxDropped > 0)
            listPage.Items.Add(Info(blockedDropped + " spawns + " + fxDropped + " particles stopped"));

        // --- Spawn Log ---
        var logPage = new MenuPage { Title = "Spawn Log", Parent = toolsPage, NoSave = true, Tag = "log", Badge = () => spawnLog.Count };
        toolsPage.Items.Add(new MenuItem { Label = "Spawn Log", Kind = ItemKind.Page, Target = logPage });
        // Shows every stored spawn log line, or a placeholder when there are none.
        if (spawnLog.Count == 0) logPage.Items.Add(Info("No alerts yet"));
        foreach (var line in spawnLog) logPage.Items.Add(Info(line));
        if (spawnLog.Count > 0) logPage.Items.Add(Button("Clear Log", TRefuse, () => { spawnLog.Clear(); adminDirty = true; RefreshAdmin(true); }));

        // --- Fusion server settings ---
        toolsPage.Items.Add(Header("Fusion"));
        // serverPage must already exist from BuildServerPage; it is reattached under toolsPage on
        // each rebuild.
        serverPage.Parent = toolsPage;
        toolsPage.Items.Add(new MenuItem { Label = "Fusion Server Settings", Kind = ItemKind.Page, Target = serverPage });

        // --- Cleanup ---
        toolsPage.Items.Add(Header("Cleanup"));
        // Local clear only; any hidden props can be restored with Show Hidden.
        toolsPage.Items.Add(Confirm("Clear Map (Local)", "clearlocal", TRefuse, ClearMapLocal));
        if (hiddenProps.Count > 0) toolsPage.Items.Add(Button("Show Hidden (" + hiddenProps.Count + ")", TTrust, ShowHiddenLocal));
        if (host) {
            // Host-only despawn of ALL props
            toolsPage.Items.Add(Confirm("Despawn All Props", "despawnall", TBlock, () => {
                // Host-only, behind a confirm, and logged.
                PooleeUtilities.DespawnAll();
                AddLog("All props despawned");
            }));
        }
    }

    /// <summary>
    /// Composes a player label in a fixed order: platform tag (omitted when the platform reads
    /// "?"), name, FusionGuard version, cheat tag, FROZEN, HOST, a list tag, HOLD, and the
    /// suspicion score. Example: "[PC] Name [FROZEN] [HOST] [TRUSTED]".
    /// </summary>
    private string PlayerLabel(PlayerID pid) {
        string platLabel = PlatformDetect.Get(FusionCompat.Plat(pid));
        string label = (platLabel == "?" ? "" : "[" + platLabel + "] ") + GetName(pid, pid.SmallID);
        if (ShowFgUsers && HasGuard(pid, out string fgVer, out string _)) label += " [FG " + fgVer + "]";
        // suspicious signature on this player
        if (GuardOn) { var tag = CheatTagOf(pid); if (tag != null) label += " [" + tag + "?]"; }
        // Frozen state is keyed by small ID, while list membership below is keyed by platform ID.
        if (frozen.ContainsKey(pid.SmallID)) label += " [FROZEN]";
        if (pid.IsHost) label += " [HOST]";
        string plat = FusionCompat.Plat(pid);
        if (FusionCompat.Has(plat)) {
            // BLOCKED takes precedence over NO FX, which takes precedence over TRUSTED, so at most
            // one of these tags appears.
            if (blocked.ContainsKey(plat)) label += " [BLOCKED]";
            else if (fxBlocked.ContainsKey(plat)) label += " [NO FX]";
            else if (trusted.ContainsKey(plat)) label += " [TRUSTED]";
        }
        if (holds.ContainsKey(pid.SmallID)) label += " [HOLD]";
        // The SUS tag appears only for a positive cheat score.
        if (FusionCompat.Has(plat) && cheatScore.TryGetValue(plat, out int cs) && cs > 0) label += " [SUS x" + cs + "]";
        return label;
    }

    /// <summary>
    /// Adds or removes a platform-ID block and notifies; without a platform ID nothing changes.
    /// </summary>
    private void SetBlocked(string plat, string name, byte small, bool on) {
        if (!FusionCompat.Has(plat)) { Notify(name + "'s ID not found", 2f); return; }
        if (on) {
            // Blocking removes trust, so a player is never in both lists.
            blocked[plat] = name; trusted.Remove(plat);
            // Spawns already queued are refused with the plain Refuse form, since the block is
            // already recorded above.
            if (holds.TryGetValue(small, out PlayerHold ph)) Decline(ph, false);   // refuse currently queued objects
        } else blocked.Remove(plat);
        AddLog(name + (on ? " blocked (props + particles)" : " unblocked"));
        Notify(on ? name + " can't spawn anything anymore" : name + " unblocked", 2f);
        // Flags the admin pages for rebuild so the new block state shows up.
        adminDirty = true;
    }
}

/*
 * Builds the mod's user interfaces and stores its settings. SetupBoneMenu mirrors the
 * MenuPage/MenuItem tree into BoneLib's BoneMenu once. RebuildBoneDynamic and RebuildBonePending
 * later clear and refill the Players, Server and Alerts pages from current state. A PC overlay is
 * drawn through OnGUI, while UpdateOverlay polls keys and runs the actions it queues. Settings
 * persist by walking the page tree into MelonPreferences entries (CollectState, LoadState).
 * Changes made from BoneMenu or the overlay reach QueueSave, which arms a flag and a two-second
 * timer, and SaveState then writes every entry at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace FusionGuard;

public partial class Core : MelonMod
{
    private TextMesh MakeText(Transform parent, string text, Vector3 pos, float height, Color color, TextAnchor anchor)
    {
        var go = new GameObject("fg_txt");
        go.layer = 0;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.identity;
        // The scale is linear in the requested height and the global textSize, e.g. height 0.024
        // with textSize 1 gives a uniform scale of 0.05.
        go.transform.localScale = Vector3.one * (height / 0.48f * textSize);

        var tm = go.AddComponent<TextMesh>();
        Font font = GetFont();
        if (font != null) tm.font = font;
        tm.fontSize = 48;
        tm.characterSize = 0.1f;
        tm.anchor = anchor;
        // Only MiddleLeft and MiddleRight get matching left or right alignment; every other anchor
        // centres the lines.
        tm.alignment = anchor == TextAnchor.MiddleLeft ? TextAlignment.Left
                     : anchor == TextAnchor.MiddleRight ? TextAlignment.Right
                     : TextAlignment.Center;
        tm.color = color;
        tm.text = text;

        // A Renderer is required to be seen: add one if missing
        var mr = go.GetComponent<MeshRenderer>();
        if (mr == null) mr = go.AddComponent<MeshRenderer>();
        // Shadows are turned off in both directions for the label.
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // If no text material is available, the renderer keeps whatever material it already has.
        Material mat = GetTextMat();
        if (mat != null) mr.sharedMaterial = mat;
        return tm;
    }

    // the head camera (normal or VR)
    private static Camera FindHeadCamera()
    {
        var main = Camera.main;
        if (main != null) return main;
        // Without a main camera, the first enabled camera rendering in stereo is used; callers get
        // null when neither exists.
        foreach (var c in Camera.allCameras)
            if (c != null && c.enabled && c.stereoEnabled) return c;
        return null;
    }

    // rebuild the dynamic BoneMenu pages (players / server)
    private void RebuildBoneDynamic()
    {
        // The page fields stay null until SetupBoneMenu has created them, so each block is skipped
        // before setup.
        if (bonePlayers != null)
        {
            try
            {
                // The page is emptied before refilling, so repeated rebuilds replace entries
                // instead of stacking duplicates.
                bonePlayers.RemoveAll();
                int n = 0;
                foreach (var it in playersPage.Items)
                {
                    // Only page items with a target become player sub-pages; a tinted item gets
                    // blue, the rest yellow.
                    if (it.Kind != ItemKind.Page || it.Target == null) continue;
                    var sub = bonePlayers.CreatePage(it.Label,
                        it.HasTint ? new Color(0.35f, 0.65f, 1f) : Color.yellow, 0);
                    foreach (var i in it.Target.Items) AddBoneItem(sub, i);
                    n++;
                }
                // The gray placeholder is a no-op button whose text depends on whether a server is
                // present.
                if (n == 0) bonePlayers.CreateFunction(
                    NetworkInfo.HasServer ? "Nobody else here" : "Not in a server", Color.gray, () => { });
            }
            catch (Exception e) { LoggerInstance.Warning("[BoneMenu] players : " + e.Message); }
        }

        if (boneTools != null)
        {
            try
            {
                boneTools.RemoveAll();
                boneTools.CreateFunction("Show Spawn Log", Color.white, () =>
                {
                    if (spawnLog.Count == 0) { Notify("No alerts yet", 2f); return; }
                    // At most the first four log entries are shown, one per line, in a five-second
                    // popup.
                    Notify(string.Join("\n", spawnLog.Take(4)), 5f);
                });
                boneTools.CreateFunction("Unblock Everyone", Color.green, () =>
                {
                    // Both block sets are emptied, and adminDirty is raised so the change is
                    // picked up elsewhere.
                    blocked.Clear(); fxBlocked.Clear(); adminDirty = true;
                    Notify("Nobody is blocked anymore", 2f);
                });
                foreach (var it in toolsPage.Items)
                {
                    if (it.Kind == ItemKind.Info || it.Kind == ItemKind.Header) continue;
                    // Info and header rows are dropped, and the page tagged "log" is skipped
                    // because the Show Spawn Log button above presents the log.
                    if (it.Kind == ItemKind.Page && it.Target != null && Equals(it.Target.Tag, "log")) { continue; }
                    AddBoneItem(boneTools, it);
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[BoneMenu] server : " + e.Message); }
        }
    }

    // BoneMenu: desktop/VR settings built from the same pages ///////////////

    // create the BoneMenu
    private void SetupBoneMenu()
    {
        // The returned sub-pages are kept in fields because the dynamic rebuilds refill them later
        // without recreating the root.
        var root = BoneLib.BoneMenu.Page.Root.CreatePage("Fusion Guard", new Color(0.2f, 0.85f, 1f), 0);
        root.CreateFunction("Open / Close Hand Menu", Color.white,
            () => SetMenuOpen(!menuOpen));
        // The PC overlay button exists only on non-Quest builds, matching SetOverlayOpen, which
        // ignores Quest.
        if (!IsQuest)
            root.CreateFunction("Open / Close PC Overlay", Color.white,
                () => SetOverlayOpen(!overlayOpen));
        // The initial toggle values are snapshots taken at setup; the callbacks push changes back
        // and trigger a menu refresh plus a queued save.
        root.CreateBool("Protection", Color.white, protection, v => { SetProtection(v); RefreshMenuIfOpen(); });
        root.CreateBool("Anti-Spawn", Color.green, antiSpawn, v => { SetAntiSpawn(v); RefreshMenuIfOpen(); });

        bonePending = root.CreatePage("Alerts", Color.yellow, 0);
        bonePlayers = root.CreatePage("Players", new Color(1f, 0.55f, 0.2f), 0);
        boneTools = root.CreatePage("Server", new Color(1f, 0.55f, 0.2f), 0);

        // These static pages are mirrored once here; the Players, Server and Alerts pages are
        // filled by the rebuild calls at the end.
        foreach (var p in new[] { filterPage, fxPage, securityPage, netPage, settingsPage })
        {
            var page = root.CreatePage(p.Title, new Color(0.2f, 0.85f, 1f), 0);
            if (p == filterPage)
            {
                try
                {
                    // The text entry is wrapped in its own try so a failure loses only this field;
                    // blank input is ignored.
                    page.CreateString("Add Blocked Item (name)", Color.red, "", v =>
                    {
                        if (string.IsNullOrWhiteSpace(v)) return;
                        AddBlockedItem(v); RefreshMenuIfOpen();
                    });
                }
                catch (Exception e) { LoggerInstance.Warning("[BoneMenu] add item : " + e.Message); }
            }
            foreach (var it in p.Items) AddBoneItem(page, it);
        }
        RebuildBoneDynamic();
        RebuildBonePending();
    }

    // transpose a MenuItem to BoneMenu
    private void AddBoneItem(BoneLib.BoneMenu.Page page, MenuItem it)
    {
        // Each item is converted inside its own try, so a failing item is logged by label and the
        // others are still built.
        try
        {
            switch (it.Kind)
            {
                case ItemKind.Toggle:
                    // The value shown comes from the item at build time; the callback writes back
                    // through the item's setter, then refreshes and queues a save.
                    page.CreateBool(it.Label, Color.white, it.GetBool(),
                        v => { it.SetBool(v); RefreshMenuIfOpen(); });
                    break;
                case ItemKind.Slider:
                    page.CreateFloat(it.Label, Color.white, it.GetFloat(), it.Step, it.Min, it.Max,
                        v => { it.SetFloat(v); RefreshMenuIfOpen(); });
                    break;
                case ItemKind.Cycle:
                    // A cycle becomes a button that advances the item one step and pops up the new
                    // value, e.g. "Mode: Strict".
                    page.CreateFunction(it.Label + " (next)", new Color(0.2f, 0.85f, 1f), () =>
                    {
                        it.Click();
                        Notify(it.Label + ": " + it.GetText(), 1.5f);
                        RefreshMenuIfOpen();
                    });
                    break;
                case ItemKind.Action:
                    // Actions without their own tint are shown in a reddish default colour.
                    page.CreateFunction(it.Label, it.HasTint ? it.Tint : new Color(1f, 0.35f, 0.35f), () =>
                    {
                        it.Click();
                        RefreshMenuIfOpen();
                    });
                    break;
                // Page items recurse into AddBoneItem for every child; Info and Header kinds match
                // no case and add nothing.
                case ItemKind.Page:
                    if (it.Target == null) break;
                    BoneLib.BoneMenu.Page sub = page.CreatePage(it.Label, new Color(0.2f, 0.85f, 1f), 0);
                    // The watch page alone receives an extra text field for adding names or IDs,
                    // with blank input ignored.
                    if (it.Target == watchPage)
                    {
                        try
                        {
                            sub.CreateString("Add Name or ID", Color.yellow, "", v =>
                            {
                                if (string.IsNullOrWhiteSpace(v)) return;
                                AddWatch(v); RefreshMenuIfOpen();
                            });
                        }
                        catch (Exception e) { LoggerInstance.Warning("[BoneMenu] watchlist : " + e.Message); }
                    }
                    foreach (var sp in it.Target.Items) AddBoneItem(sub, sp);
                    break;
            }
        }
        catch (Exception e) { LoggerInstance.Warning("[BoneMenu] " + it.Label + ": " + e.Message); }
    }

    // rebuild the Alerts page of BoneMenu
    private void RebuildBonePending()
    {
        // Nothing is built before SetupBoneMenu has created the Alerts page.
        if (bonePending == null) return;
        try
        {
            bonePending.RemoveAll();

            // explosive approvals: one page per player
            foreach (var ah in approvals.Values.ToList())
            {
                var sub = bonePending.CreatePage("[?] " + ah.Name + " : explosive x" + ah.Queue.Count,
                    new Color(1f, 0.55f, 0.2f), 0);
                // The five most frequent items are listed as inert buttons, highest count first.
                foreach (var item in ah.Counts.OrderByDescending(k => k.Value).Take(5))
                    sub.CreateFunction(item.Value + "x " + item.Key, Color.white, () => { });
                sub.CreateFunction("Allow", Color.green, () => ResolveApproval(ah, true, false));
                sub.CreateFunction("Allow + Trust Explosives", Color.cyan, () => ResolveApproval(ah, true, true));
                sub.CreateFunction("Refuse", Color.red, () => ResolveApproval(ah, false, false));
                sub.CreateFunction("Refuse + Block Explosives", new Color(0.6f, 0f, 0f), () => ResolveApproval(ah, false, true));
            }

            // suspicious players waiting for you
            foreach (var sa in alerts.ToList())
            {
                var sub = bonePending.CreatePage("[!] " + sa.Name, Color.red, 0);
                sub.CreateFunction(sa.Reason + " (" + sa.Count + "x)", Color.white, () => { });
                // The allow button appears only for kick alerts that are marked allowed and carry
                // a target.
                if (sa.Kind == "kick" && sa.Allowed && sa.Target.HasValue)
                    sub.CreateFunction((sa.Ban ? "Allow: ban " : "Allow: kick ") + sa.TargetName, Color.cyan, () => AlertAllowCommand(sa));
                sub.CreateFunction("Kick " + sa.Name, Color.red, () => AlertKick(sa, false));
                sub.CreateFunction("Ban " + sa.Name, new Color(0.6f, 0f, 0f), () => AlertKick(sa, true));
                if (sa.Kind == "damage")
                    sub.CreateFunction("False alarm: allow", Color.green, () => AlertAllowDamage(sa));
                sub.CreateFunction("Ignore", Color.gray, () => DismissAlert(sa));
            }

            // With no holds, the method returns here: the placeholder is shown only when alerts
            // and approvals are also empty, and the loading counter only while the replay queue is
            // non-empty.
            if (holds.Count == 0)
            {
                if (alerts.Count == 0 && approvals.Count == 0)
                    bonePending.CreateFunction("Nothing on hold", Color.gray, () => { });
                if (replayQueue.Count > 0)
                    bonePending.CreateFunction("Loading: " + replayQueue.Count + " left", Color.cyan, () => { });
                return;
            }
            foreach (var h in holds.Values.ToList())
            {
                var sub = bonePending.CreatePage(h.Name + " (" + HoldInfo(h) + ")", Color.yellow, 0);
                // When a hold includes particles, two load options appear, and objects-only is
                // offered only if there are objects to load.
                if (h.Particles > 0)
                {
                    if (h.Total > 0) sub.CreateFunction("Load Objects Only", Color.green, () => Accept(h, false, false));
                    sub.CreateFunction("Load All (+ particles)", Color.green, () => Accept(h, false, true));
                }
                else sub.CreateFunction("Load", Color.green, () => Accept(h, false, false));
                sub.CreateFunction("Load + Trust", Color.cyan, () => Accept(h, true, true));
                sub.CreateFunction("Refuse", Color.red, () => Decline(h, false));
                sub.CreateFunction("Block Player", new Color(0.6f, 0f, 0f), () => Decline(h, true));
                // Titles must contain every key of Counts; a missing key throws, and the outer
                // catch logs it and stops the rebuild.
                foreach (var item in h.Counts.OrderByDescending(k => k.Value).Take(8))
                    sub.CreateFunction(item.Value + "x " + h.Titles[item.Key], Color.white, () => { });
                // Types beyond the top eight are summarised, e.g. 11 types gives "+ 3 other
                // types".
                int more = h.Counts.Count - 8;
                if (more > 0) sub.CreateFunction("+ " + more + " other types", Color.gray, () => { });
                if (h.Dropped > 0) sub.CreateFunction(h.Dropped + " dropped (queue full)", Color.gray, () => { });
            }
        }
        catch (Exception e) { LoggerInstance.Warning("[BoneMenu] pending : " + e.Message); }
    }

    private void RefreshMenuIfOpen()
    {
        // The hand menu is rebuilt only while it is active; a save is queued in every case.
        if (menuRoot != null && menuRoot.activeSelf) RebuildMenu();
        QueueSave();
    }

    // -----------------------------------------------------------------
    // PC overlay: drawn with OnGUI on the game window.
    // Its actions are queued and run from the update.
    // -----------------------------------------------------------------

    // draw it on the game window
    public override void OnGUI()
    {
        // Drawing stops on Quest, while the overlay is closed, or once a draw has failed.
        if (IsQuest || !overlayOpen || overlayBroken) return;
        // This flag tells UpdateOverlay that OnGUI really runs, which suppresses its two-second
        // warning.
        overlayDrawn = true;
        if (!overlayLoggedDraw)
        {
            overlayLoggedDraw = true;
            LoggerInstance.Msg("[Overlay] drawing on the game window (" + Screen.width + "x" + Screen.height + ")");
        }
        try
        {
            PcOverlay.Draw(this);
        }
        catch (Exception e)
        {
            // overlayBroken stays set, so later open requests are refused with a notice instead of
            // failing again.
            overlayBroken = true;
            LoggerInstance.Warning("[Overlay] disabled (this game build can't draw it): " + e.Message);
            SetOverlayOpen(false);
        }
    }

    // polling and deferred actions
    private void UpdateOverlay()
    {
        if (IsQuest) return;
        try { PcOverlay.Poll(this); }
        catch (Exception e)
        {
            // Poll errors are logged at most once every 10 seconds of game time.
            if (Time.time >= nextOverlayErr) { nextOverlayErr = Time.time + 10f; LoggerInstance.Warning("[Overlay] key: " + e.Message); }
        }

        // Fires once if the overlay has been open for over two real-time seconds and OnGUI never
        // ran.
        if (overlayOpen && !overlayDrawn && !overlayNoGuiWarned
            && Time.realtimeSinceStartup - overlayOpenedAt > 2f)
        {
            overlayNoGuiWarned = true;
            LoggerInstance.Warning("[Overlay] opened but OnGUI is never called by MelonLoader here: the overlay can't be drawn");
            Notify("PC overlay: the game doesn't draw it on this install (see MelonLoader log)", 5f);
        }

        if (overlayActions.Count == 0) return;
        // The queue is copied and cleared before running, so an action that queues another leaves
        // it for the next update.
        var todo = overlayActions.ToList();
        overlayActions.Clear();
        foreach (var a in todo)
        {
            try { a(); }
            catch (Exception e) { LoggerInstance.Warning("[Overlay] " + e.Message); }
        }
        // After the actions run, the hand menu is rebuilt if it is active and a save is queued, as
        // in RefreshMenuIfOpen.
        if (menuRoot != null && menuRoot.activeSelf) RebuildMenu();
        QueueSave();
    }

    // open or close the overlay
    private void SetOverlayOpen(bool open)
    {
        if (IsQuest) return;
        if (open && overlayBroken)
        {
            Notify("PC overlay unavailable on this game build (see MelonLoader log)", 3f);
            return;
        }
        // Requesting the current state does nothing, so the cursor switch, the log line and the
        // notice are not repeated.
        if (open == overlayOpen) return;
        overlayOpen = open;
        // Cursor errors are swallowed so opening or closing still takes effect.
        try { if (open) PcOverlay.ShowCursor(); else PcOverlay.RestoreCursor(); } catch { }
        if (open && currentPage == null) currentPage = homePage;
        if (open) { overlayOpenedAt = Time.realtimeSinceStartup; overlayDrawn = false; }
        LoggerInstance.Msg("[Overlay] " + (open ? "opened" : "closed"));
        // overlayKey is clamped into the name table, so an out-of-range saved value still names a
        // key.
        if (open) Notify("PC overlay open: it's on the game window of your monitor (" + OverlayKeyNames[Mathf.Clamp(overlayKey, 0, OverlayKeyNames.Length - 1)] + " / Esc to close)", 3f);
    }

    private string OverlayStatus()
    {
        // Priority order: protection off, then pending work, then network role; e.g. one alert and
        // two holds give "3 pending".
        if (!protection) return "PROTECTION OFF";
        int pending = alerts.Count + approvals.Count + holds.Count;
        if (pending > 0) return pending + " pending";
        return NetworkInfo.IsHost ? "Host" : NetworkInfo.HasServer ? "Client" : "No server";
    }

    private static string KeyOf(string s)
    {
        var sb = "";
        // Only letters, digits and underscores are kept, e.g. "Filter_Max items" becomes
        // "Filter_Maxitems".
        foreach (var c in s) if (char.IsLetterOrDigit(c) || c == '_') sb += c;
        return sb;
    }

    // automatic save and reload: every page setting ////////////////////////

    // collect all saved settings in the menu
    private void CollectState(MenuPage page, string prefix)
    {
        foreach (var it in page.Items)
        {
            if (it.Kind == ItemKind.Page)
            {
                // Sub-pages recurse with the label and "_" appended to the prefix; pages marked
                // NoSave are skipped along with their children.
                if (it.Target != null && !it.Target.NoSave) CollectState(it.Target, prefix + it.Label + "_");
                continue;
            }
            if (it.Kind == ItemKind.Action || it.Kind == ItemKind.Info) continue;
            // An explicit Key on the item wins over the key derived from its label path.
            string key = it.Key ?? KeyOf(prefix + it.Label);
            var slot = new StateSlot { It = it };
            try
            {
                // CreateEntry defaults to the current value, so a first run stores the built-in
                // settings; kinds such as Header get a slot with no entry, and load and save skip
                // it.
                if (it.Kind == ItemKind.Toggle) slot.B = stateCat.CreateEntry(key, it.GetBool());
                else if (it.Kind == ItemKind.Slider) slot.F = stateCat.CreateEntry(key, it.GetFloat());
                else if (it.Kind == ItemKind.Cycle) slot.S = stateCat.CreateEntry(key, it.GetText());
                stateSlots.Add(slot);
            }
            catch (Exception e) { LoggerInstance.Warning("[Save] " + key + ": " + e.Message); }
        }
    }

    // restore saved settings from file
    private void LoadState()
    {
        stateCat = MelonPreferences.CreateCategory("FusionGuardState");
        // CollectState appends to stateSlots without clearing it, and it needs the page tree to be
        // already built.
        CollectState(homePage, "");
        // While this flag is set, SaveState returns early, so values are not written back halfway
        // through restoring.
        loadingState = true;
        int n = 0;
        foreach (var s in stateSlots)
        {
            var it = s.It;
            try
            {
                if (s.B != null)
                {
                    if (s.B.Value != it.GetBool()) { it.SetBool(s.B.Value); n++; }
                }
                else if (s.F != null)
                {
                    // Floats count as changed only beyond 0.0001, and the saved value is clamped
                    // into the slider range before it is applied.
                    if (Mathf.Abs(s.F.Value - it.GetFloat()) > 0.0001f)
                    {
                        it.SetFloat(Mathf.Clamp(s.F.Value, it.Min, it.Max));
                        n++;
                    }
                }
                else if (s.S != null)
                {
                    if (it.GetText() != s.S.Value)
                    {
                        // A cycle is advanced at most 12 times looking for the saved text; if it
                        // is never reached, the item stays where it stopped but is still counted.
                        for (int i = 0; i < 12 && it.GetText() != s.S.Value; i++) it.Click();
                        n++;
                    }
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Save] " + it.Label + ": " + e.Message); }
        }
        loadingState = false;
        LoggerInstance.Msg("[Save] " + n + " setting(s) restored from the last session");
    }

    // save if something has changed
    private void QueueSave()
    {
        saveQueued = true;
        // Each call sets the timer back to 2 seconds, so several quick changes share one pending
        // write.
        saveTimer = 2f;
    }

    // write to file
    private void SaveState()
    {
        // Writing is skipped before LoadState has created the category and while a restore is in
        // progress.
        if (stateCat == null || loadingState) return;
        foreach (var s in stateSlots)
        {
            try
            {
                if (s.B != null) s.B.Value = s.It.GetBool();
                else if (s.F != null) s.F.Value = s.It.GetFloat();
                else if (s.S != null) s.S.Value = s.It.GetText();
            }
            catch { }
        }
        // Each entry takes the item's current value first, then all preferences are written;
        // failures are swallowed.
        try { MelonPreferences.Save(); } catch { }
    }

    // --- helpers ----------------------------------------------------------

    // a player's in-game name or an id
    private static string GetName(PlayerID player, byte smallId)
    {
        try
        {
            // The display name has its tags cleaned; if cleaning leaves nothing, the raw name is
            // returned instead.
            if (player != null && MetadataHelper.TryGetDisplayName(player, out var n) && !string.IsNullOrWhiteSpace(n))
            {
                var clean = CleanTags(n).Trim();
                return string.IsNullOrWhiteSpace(clean) ? n : clean;
            }
        }
        catch { }
        // Any failure or missing name falls back to the small id, e.g. "Player #3".
        return "Player #" + smallId;
    }

    // name of a crate from its barcode
    private static string GetCrateTitle(string barcode)
    {
        try
        {
            var sc = new SpawnableCrateReference(barcode).Crate;
            // Crate lookup errors are swallowed so the barcode fallback below still runs.
            if (sc != null && !string.IsNullOrEmpty(sc.Title)) return CleanTags(sc.Title);
        }
        catch { }
        // Without a crate title, the text after the last dot is used, e.g. "Mod.Items.Pistol"
        // gives "Pistol"; with no dot or a trailing dot, the whole barcode is returned.
        int c = barcode.LastIndexOf('.');
        return c >= 0 && c < barcode.Length - 1 ? barcode.Substring(c + 1) : barcode;
    }

    private void Notify(string msg, float duration)
    {
        // Every message is logged, even when popups are off; send failures are ignored.
        LoggerInstance.Msg(msg);
        if (!notifications) return;
        try
        {
            Notifier.Send(new Notification()
            {
                Title = "Fusion Guard",
                Message = msg,
                Type = NotificationType.Warning,
                PopupLength = duration,
                ShowTitleOnPopup = true
            });
        }
        catch { }
    }
}

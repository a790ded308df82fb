/*
 * Runs the first-run hint bubble that floats over the menu hand, the background update check
 * against the Thunderstore API, and the finger-touch input that presses menu buttons, plus the
 * primitive-based drawing helpers for the menu card and sidebar. Per frame, UpdateHint builds or
 * repositions the hint until the tutorial is marked done, and HandleTouch reads the uiButtons list
 * that RebuildMenu refills through ClearMenu and the draw methods. The update check fetches on a
 * worker task, hands its result back through RunOnMain, and leaves a pending flag that
 * FlushUpdateNotify later turns into a notification. Touch presses rely on shared fields
 * (armedBtn, approachBtn, pressLock, settleUntil) that RebuildMenu carries over or resets
 * depending on whether the page changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using LabFusion.Network;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FusionGuard
{

    public partial class Core : MelonMod
    {
        private string HintText()
        {
            // menuHand 0 means the left controller with Y on top and X below; any other value
            // means the right one with B and A. Example: menuHand 1 with menuBind 1 gives "Click
            // the right stick + press B".
            string side = menuHand == 0 ? "left" : "right";
            string top = menuHand == 0 ? "Y" : "B";
            string bottom = menuHand == 0 ? "X" : "A";
            switch (menuBind)
            {
                case 0:
                    return "Press " + bottom + " + " + top + " on your " + side + " controller";
                case 1:
                    return "Click the " + side + " stick + press " + top;
                case 2:
                    return "Click the " + side + " stick";
                case 3:
                    return "Press " + top + " on your " + side + " controller";
                // Any bind outside 0 to 3 falls back to the BoneMenu route, including 4, for which
                // UpdateHint hides the bubble entirely.
                default:
                    return "Open it from BoneMenu > Fusion Guard";
            }
        }
        private void MarkTutorialDone()
        {
            // Returns early only when the session is already done and no bubble remains; if a
            // bubble still exists, the method runs again so the bubble still gets removed.
            if (tutorialSessionDone && hintRoot == null)
            {
                return;
            }
            tutorialSessionDone = true;
            try
            {
                // Saves only when the stored flag actually flips from false to true. Preference
                // errors are swallowed so the bubble below is destroyed regardless.
                if (tutorialPref != null && !tutorialPref.Value)
                {
                    tutorialPref.Value = true;
                    MelonPreferences.Save();
                }
            }
            catch
            {
            }
            DestroyHint();
        }
        /// <summary>
        /// Clears both session flags so the next UpdateHint rebuilds the bubble and shows the
        /// welcome notification again. The existing bubble is left for UpdateHint to rebuild.
        /// </summary>
        private void ResetTutorial()
        {
            tutorialSessionDone = false;
            hintNotified = false;
            try
            {
                if (tutorialPref != null)
                {
                    tutorialPref.Value = false;
                    MelonPreferences.Save();
                }
            }
            catch
            {
            }
        }
        private void UpdateHint(RigManager rm)
        {
            // Either the session flag or the persisted TutorialDone flag ends the tutorial.
            bool done = tutorialSessionDone || TutorialDone;
            if (done)
            {
                // Also runs when the root is gone but materials are still tracked, so none are
                // left behind.
                if (hintRoot != null || hintMats.Count > 0) DestroyHint();
                return;
            }
            // The bubble is only deactivated here, not destroyed, so it reappears without a
            // rebuild once the menu closes or its animation finishes.
            bool wantedHidden = menuBind == 4 || menuOpen || menuAnim > 0f;
            if (wantedHidden)
            {
                if (hintRoot != null) hintRoot.SetActive(false);
                return;
            }
            Camera head = FindHeadCamera();
            Hand hand = MenuHand(rm);
            if (head == null || hand == null) return;

            // Joins every setting that changes the bubble's text, colours or size. Changing any of
            // them, for example switching menuHand from 0 to 1, gives a different key and forces
            // BuildHint.
            string key = menuBind + "|" + menuHand + "|" + menuAccent + "|" + textSize;
            if (hintRoot == null || key != hintBind)
            {
                BuildHint();
                hintBind = key;
            }
            // Guards against BuildHint having left no root.
            if (hintRoot == null) return;
            if (!hintRoot.activeSelf) hintRoot.SetActive(true);

            // Floats just above the menu hand, turned toward the head.
            Transform palm = hand.palmPositionTransform != null ? hand.palmPositionTransform
                                                              : hand.transform;
            // A 2.2 rad/s sine with 0.006 amplitude moves the bubble between 0.104 and 0.116 above
            // the palm.
            float bob = Mathf.Sin(Time.time * 2.2f) * 0.006f;
            Vector3 pos = palm.position + Vector3.up * (0.11f + bob);
            Vector3 toCam = pos - head.transform.position;
            // When the bubble sits within 0.01 of the head, the direction is too short for
            // LookRotation, so the head's forward is used instead.
            if (toCam.sqrMagnitude < 0.0001f) toCam = head.transform.forward;

            Transform root = hintRoot.transform;
            root.position = pos;
            // Forward points away from the head, so the parts placed at negative local z end up on
            // the side nearest the viewer.
            root.rotation = Quaternion.LookRotation(toCam, Vector3.up);
            // The scale stays within 0.8 to 1.4 whatever menuSize holds.
            root.localScale = Vector3.one * Mathf.Clamp(menuSize, 0.8f, 1.4f);

            // Shown once per tutorial run; ResetTutorial clears hintNotified to allow it again.
            if (!hintNotified)
            {
                hintNotified = true;
                Notify("Welcome to FusionGuard! " + HintText()
                       + " to open the menu", 8f);
            }
        }
        /// <summary>
        /// Layers the bubble back to front using render queues: the accent outline and tail at
        /// 4001, the dark face at 4002, the accent dot at 4003, then the text placed nearer the
        /// viewer at z -0.005.
        /// </summary>
        private void BuildHint()
        {
            // Removes any earlier bubble and its materials first, so a rebuild never leaves a
            // second copy behind.
            DestroyHint();
            hintRoot = new GameObject("FG_OpenHint");
            hintRoot.layer = 0;
            Transform root = hintRoot.transform;
            Color accent = Accent();
            HintRound(root, new Vector3(0f, 0f, 0.001f), new Vector2(0.176f, 0.058f), 0.016f, accent, 4001);
            // Small tip under the bubble, pointing down at the hand.
            Renderer tail = HintRound(root, new Vector3(0f, -0.029f, 0.001f), new Vector2(0.014f, 0.014f), 0f, accent, 4001);
            // The square turned 45 degrees becomes a diamond. Centred at y -0.029, exactly the
            // outline's half-height of 0.058, its lower half pokes out under the bubble.
            if (tail != null) tail.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            HintRound(root, Vector3.zero, new Vector2(0.17f, 0.052f), 0.013f, CTop, 4002);
            HintRound(root, new Vector3(-0.072f, 0.0105f, -0.002f), new Vector2(0.012f, 0.012f), 0.006f, accent, 4003);
            MakeTextFit(root, "Open FusionGuard", new Vector3(-0.062f, 0.0105f, -0.005f), 0.0085f, CText,
                        TextAnchor.MiddleLeft, 0.13f);
            // The instruction line's reference is kept in hintLine2; DestroyHint clears it.
            hintLine2 = MakeTextFit(root, HintText(), new Vector3(0f, -0.0095f, -0.005f), 0.0064f, accent,
                                    TextAnchor.MiddleCenter, 0.158f);
        }
        /// <summary>
        /// Each call gets its own material, tracked in hintMats so DestroyHint can free it. All
        /// pieces of one rounded shape share that material.
        /// </summary>
        private Renderer HintRound(Transform parent, Vector3 pos, Vector2 size, float radius, Color color, int queue)
        {
            Material mat = MakeMat(color, queue, false);
            hintMats.Add(mat);
            return MakeRoundWith(parent, pos, size, radius, mat);
        }
        private void DestroyHint()
        {
            // The references are cleared even if Destroy throws. With hintBind set to null, the
            // next UpdateHint sees a changed key and rebuilds.
            try
            {
                if (hintRoot != null) UnityEngine.Object.Destroy(hintRoot);
            }
            catch
            {
            }
            hintRoot = null;
            hintLine2 = null;
            hintBind = null;
            foreach (Material m in hintMats)
            {
                try
                {
                    if (m != null) UnityEngine.Object.Destroy(m);
                }
                catch
                {
                }
            }
            hintMats.Clear();
        }
        /// <summary>
        /// Returns "?" when the mod info has no version; IsNewer cannot parse that, so no update is
        /// reported against it.
        /// </summary>
        private string CurrentVersion()
        {
            try
            {
                MelonInfoAttribute info = base.Info;
                if (info != null && !string.IsNullOrEmpty(info.Version)) return info.Version;
            }
            catch { }
            return "?";
        }
        /// <summary>
        /// Compares numerically with System.Version, so "1.10.0" counts as newer than "1.9.2". Null
        /// or unparsable strings on either side give false.
        /// </summary>
        private static bool IsNewer(string latest, string current)
        {
            Version lv, cv;
            if (!Version.TryParse(latest ?? "", out lv)) return false;
            if (!Version.TryParse(current ?? "", out cv)) return false;
            return lv > cv;
        }
        /// <summary>
        /// Uses the innermost exception's message, clipped to 70 characters plus "...".
        /// </summary>
        private static string ShortErr(Exception ex)
        {
            string s = (ex.GetBaseException().Message ?? ex.GetType().Name);
            return s.Length > 70 ? s.Substring(0, 70) + "..." : s;
        }
        /// <summary>
        /// The caller owns and disposes the client. The user agent carries the installed version.
        /// </summary>
        private static System.Net.Http.HttpClient MakeHttp(double seconds, string cur)
        {
            System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
            http.Timeout = TimeSpan.FromSeconds(seconds);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("FusionGuard/" + cur);
            return http;
        }
        private void CheckForUpdates(bool manual)
        {
            // Quest returns before any request is made.
            if (IsQuest) return; // no updater on Quest
            // updBusy lets only one check run at a time; a manual request during a check gets a
            // notice and nothing else.
            if (updBusy)
            {
                if (manual) Notify("Update check already running...", 3f);
                return;
            }
            updBusy = true;
            updStatus = "Checking...";
            RefreshMenuIfOpen();
            // The version is read here on the calling thread, and the task below only uses the
            // copy it captured.
            string cur = CurrentVersion();
            System.Threading.Tasks.Task.Run(async () =>
            {
                string latest = null;
                string err = null;
                try
                {
                    using (System.Net.Http.HttpClient http = MakeHttp(15d, cur))
                    {
                        // The FG_THUNDERSTORE environment variable, when set, replaces the base
                        // address.
                        string json = await http.GetStringAsync(
                            (Environment.GetEnvironmentVariable("FG_THUNDERSTORE") ?? "https://thunderstore.io") + "/api/experimental/package/" + TsNamespace + "/" + TsPackage + "/");
                        using (System.Text.Json.JsonDocument doc =
                               System.Text.Json.JsonDocument.Parse(json))
                        {
                            // GetProperty throws if "latest" or "version_number" is missing; that
                            // lands in the catch and is reported as a failed check.
                            System.Text.Json.JsonElement latestEl = doc.RootElement.GetProperty("latest");
                            latest = latestEl.GetProperty("version_number").GetString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    err = ShortErr(ex);
                }
                // Runs on success and on failure alike, so updBusy is cleared either way.
                // OnUpdateChecked is posted through RunOnMain rather than called on the worker
                // thread.
                RunOnMain(() => OnUpdateChecked(cur, latest, err, manual));
            });
        }
        private void OnUpdateChecked(string cur, string latest, string err, bool manual)
        {
            updBusy = false;
            if (err != null || string.IsNullOrEmpty(latest))
            {
                // An empty version with no exception is reported as "no version found".
                updStatus = "Check failed: " + (err ?? "no version found");
                LoggerInstance.Warning("[Update] " + updStatus);
                if (manual)
                    Notify("Update check failed: " + (err ?? "no version found"), 5f);
            }
            else if (IsNewer(latest, cur))
            {
                // Automatic checks that keep finding the same version notify only once; a manual
                // check queues the notice every time.
                bool isNew = latest != updLatest;
                updAvailable = true;
                updLatest = latest;
                updStatus = "Update available: v" + latest;
                LoggerInstance.Msg("[Update] v" + latest + " available on Thunderstore (installed: v" + cur + ")");
                // The notice is only queued here; FlushUpdateNotify shows it.
                if (isNew || manual) updNotifyPending = true;
            }
            else
            {
                updAvailable = false;
                // The Thunderstore version is recorded even when it is not newer, and the
                // available flag is cleared.
                updLatest = latest;
                updStatus = "Up to date";
                LoggerInstance.Msg("[Update] up to date (v" + cur + ", Thunderstore: v" + latest + ")");
                if (manual) Notify("FusionGuard is up to date (v" + cur + ")", 4f);
            }
            RefreshMenuIfOpen();
        }
        private void FlushUpdateNotify()
        {
            // One-shot: the flag is cleared before notifying, so each queued result is shown once.
            if (!updNotifyPending) return;
            updNotifyPending = false;
            Notify("Update available: v" + updLatest + " (you have v" + CurrentVersion() + ")\n"
                   + (IsQuest ? "Download it from Thunderstore (" + TsPackage + ")" : "Update it with r2modman / Thunderstore Mod Manager"), 8f);
        }
        // World tip of the click finger: the index finger when its bones
        // are mapped, otherwise the pointer hand's palm.
        private Vector3 FingerTip(RigManager rm)
        {
            // The humanoid Animator is looked up again when none is cached and at most once every
            // 2 seconds otherwise; the first humanoid Animator found is used.
            if (fingerAnim == null || Time.time >= nextFingerSearch)
            {
                nextFingerSearch = Time.time + 2f;
                fingerAnim = null;
                foreach (Animator a in rm.GetComponentsInChildren<Animator>())
                {
                    if (a != null && a.isHuman) { fingerAnim = a; break; }
                }
            }
            bool left = menuHand == 0;
            if (fingerAnim != null)
            {
                try
                {
                    // The click finger sits on the hand opposite the menu hand.
                    Transform dist = fingerAnim.GetBoneTransform(
                        left ? HumanBodyBones.RightIndexDistal : HumanBodyBones.LeftIndexDistal);
                    Transform prox = fingerAnim.GetBoneTransform(
                        left ? HumanBodyBones.RightIndexIntermediate : HumanBodyBones.LeftIndexIntermediate);
                    if (dist != null)
                    {
                        // Continues past the distal joint along the intermediate-to-distal bone by
                        // the bone's length, capped at 0.02. Example: a 0.03 bone moves the tip
                        // 0.02 forward, a 0.015 bone moves it 0.015. Without an intermediate bone
                        // the distal joint itself is used.
                        Vector3 dir = prox != null ? (dist.position - prox.position) : Vector3.zero;
                        float len = dir.magnitude;
                        return dist.position + (len > 0.0001f
                            ? (dir / len) * Mathf.Min(len, 0.02f) : Vector3.zero);
                    }
                }
                catch { }
            }
            Hand h = PointerHand(rm);
            // With no pointer hand, the world origin is returned.
            if (h == null) return Vector3.zero;
            return h.palmPositionTransform != null ? h.palmPositionTransform.position
                                                   : h.transform.position;
        }

        // Hover tracking and presses. A button arms when the finger reaches
        // it coming through the zone in front of the panel within 0.35 s,
        // and fires once it has stayed there for the dwell time. Buttons the
        // finger lands on any other way never fire.
        private void HandleTouch(RigManager rm, Vector3 tip)
        {
            // Works in the panel's local space. z from -0.075 to -0.012 is the approach zone in
            // front of the face, and -0.012 to 0.025 is the touching band.
            Vector3 localTip = menuRoot.transform.InverseTransformPoint(tip);
            float now = Time.time;

            Core.UiButton touching = null;
            Core.UiButton frontButton = null;
            foreach (Core.UiButton b in uiButtons)
            {
                if (b.Rend == null) continue;
                // The hit area is the button's half-size shrunk by HitInset on every side. When
                // buttons overlap, the last matching one in uiButtons wins.
                bool overButton = Mathf.Abs(localTip.x - b.Center.x) <= b.Half.x - HitInset
                               && Mathf.Abs(localTip.y - b.Center.y) <= b.Half.y - HitInset;
                if (!overButton) continue;
                if (localTip.z >= -0.012f && localTip.z <= 0.025f) touching = b;
                else if (localTip.z > -0.075f && localTip.z < -0.012f) frontButton = b;
            }

            // A button in front of the finger records a fresh approach.
            if (frontButton != null) { approachBtn = frontButton; approachTime = now; }

            // Leaving the touching band is the only thing that releases the lock and disarms.
            if (touching == null)
            {
                pressLock = false;
                armedBtn = null;
            }
            // Nothing fires during the settle window after a page opens: the
            // first push only becomes possible once the finger has cleared
            // the wall at least once.
            bool locked = pressLock || now < settleUntil;
            // A lock that starts while touching persists after the settle window ends, so the
            // finger has to pull out before anything can fire.
            if (locked && touching != null) pressLock = true;

            Color accent = Accent();
            Core.UiButton hovered = touching ?? frontButton;
            foreach (Core.UiButton b in uiButtons)
            {
                if (b.Rend == null) continue;
                // Armed buttons lean 60% toward COn. A hovered button leans toward the accent by
                // 15% when touching while locked, 45% when touching, and 25% when only approached.
                Color c = b.Base;
                if (b == armedBtn)
                    c = Color.Lerp(b.Base, COn, 0.6f);
                else if (b == hovered)
                    c = Color.Lerp(b.Base, accent,
                                   (b == touching && locked) ? 0.15f
                                   : (b == touching ? 0.45f : 0.25f));
                // Writing to the shared material recolours every piece of the rounded button at
                // once.
                SetMatColor(b.Rend.sharedMaterial, c);
            }
            if (pointerRend != null)
                SetMatColor(pointerRend.sharedMaterial,
                    armedBtn != null ? COn
                    : (touching != null && locked) ? COff
                    : hovered != null ? accent : Color.white);

            if (locked || touching == null) return;

            if (armedBtn != touching)
            {
                // A brand new touching button only counts as an approached
                // one when this is the thing that just came through the wall.
                bool approached = (approachBtn == touching) && (now - approachTime < 0.35f);
                // Example: the finger hovers in front at t=1.00 and crosses at t=1.10, so 0.10 <
                // 0.35 and the button arms. Sliding sideways onto a neighbour behind the face
                // gives a mismatched approachBtn, so the button locks instead.
                if (!approached) { pressLock = true; armedBtn = null; }
                else
                {
                    armedBtn = touching;
                    armedSince = now;
                    Haptic(PointerHand(rm), 0.015f, 0.25f);
                }
                return;
            }
            // The button fires only after it has stayed armed for DwellTime().
            if (now - armedSince < DwellTime()) return;
            Core.UiButton fire = armedBtn;
            // Disarming and locking happen before Press, so a redraw caused by the press starts
            // from a clean state, and the next press needs a fresh approach.
            armedBtn = null;
            approachBtn = null;
            pressLock = true;
            Haptic(PointerHand(rm), 0.04f, 0.7f);
            // A throwing action is logged and does not stop the redraw and save below.
            try { fire.Press(); }
            catch (Exception e) { LoggerInstance.Warning("[Menu] " + e.Message); }
            // Press may close the menu, so the redraw only happens while the root is still active.
            if (menuRoot != null && menuRoot.activeSelf) RebuildMenu();
            QueueSave();
        }

        private void Haptic(Hand hand, float duration, float amp)
        {
            // Skipped when haptics are turned off; controller errors are swallowed.
            if (!haptics || hand == null) return;
            try
            {
                hand.Controller.HapticAction(0f, duration, 160f, amp);
            }
            catch { }
        }

        // How many ON switches a page groups, recursively. A page with its
        // own badge callback reports that number instead.
        private int CountActive(MenuPage p)
        {
            // A Badge callback replaces counting, and a throwing callback counts as 0.
            if (p.Badge != null)
            {
                try { return p.Badge(); } catch { return 0; }
            }
            int n = 0;
            foreach (MenuItem it in p.Items)
            {
                if (it.Kind == ItemKind.Toggle)
                {
                    try { if (it.GetBool()) n++; } catch { }
                }
                else if (it.Kind == ItemKind.Page && it.Target != null && it.Target.Badge == null)
                    n += CountActive(it.Target);
            }
            return n;
        }

        private static string PagePath(MenuPage p)
        {
            // A null page or a page without a parent reads as HOME.
            if (p == null || p.Parent == null) return "HOME";
            string s = p.Title.ToUpperInvariant();
            // The loop stops before the parentless root, so its title never appears. Example: Logs
            // under Tools under home gives "TOOLS  /  LOGS".
            for (MenuPage c = p.Parent; c != null && c.Parent != null; c = c.Parent)
                s = c.Title.ToUpperInvariant() + "  /  " + s;
            return s;
        }

        private void RebuildMenu()
        {
            if (menuRoot == null) return;
            MenuPage page = currentPage ?? homePage;
            // Buttons are recreated on every redraw, so the armed and approached ones are
            // remembered by Key before ClearMenu destroys them.
            string armedKey = armedBtn != null ? armedBtn.Key : null;
            string approachKey = approachBtn != null ? approachBtn.Key : null;
            bool sameScreen = page == lastDrawnPage;
            ClearMenu();
            try
            {
                if (page == homePage) DrawHome(menuRoot.transform);
                else DrawList(menuRoot.transform, page);
            }
            catch (Exception e) { LoggerInstance.Warning("[Menu] draw: " + e.Message); }

            lastDrawnPage = page;
            // Records whether a confirmation is currently inside its time window.
            lastArmedState = confirmKey != null && Time.time < confirmUntil;
            if (sameScreen)
            {
                // On the same screen, the new buttons with matching keys take over, so a press in
                // progress survives the redraw. A key that no longer exists leaves null.
                armedBtn = armedKey != null ? uiButtons.FirstOrDefault(b => b.Key == armedKey) : null;
                approachBtn = approachKey != null ? uiButtons.FirstOrDefault(b => b.Key == approachKey) : null;
            }
            else
            {
                // A new screen drops any press in progress, locks, and starts the settle window,
                // so a finger resting where an old button was cannot fire a new one.
                armedBtn = null;
                approachBtn = null;
                pressLock = true;
                settleUntil = Time.time + SettleTime();
            }
        }

        private void ClearMenu()
        {
            // Counts down from the last child. Destroy is deferred to the end of the frame in
            // Unity, so the children stay in the hierarchy until then.
            for (int i = menuRoot.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(menuRoot.transform.GetChild(i).gameObject);
            foreach (Material mm in menuMats)
                if (mm != null) UnityEngine.Object.Destroy(mm);
            // The lists are emptied so HandleTouch and later accent updates no longer see
            // destroyed renderers.
            menuMats.Clear();
            uiButtons.Clear();
            accentRends.Clear();
            accentTexts.Clear();
        }

        private MenuPage RootOf(MenuPage p)
        {
            // Climbs until the parent is home or missing, giving the top-level category. Example:
            // Logs under Tools returns Tools. A null page gives homePage.
            MenuPage c = p;
            while (c != null && c.Parent != null && c.Parent != homePage) c = c.Parent;
            return c ?? homePage;
        }

        // One colour identity per category.
        private Color CatColor(MenuPage cat)
        {
            if (cat == pendingPage) return KAlerts;
            if (cat == playersPage) return KPlayers;
            if (cat == toolsPage) return KServer;
            if (cat == filterPage) return KSpawns;
            if (cat == fxPage) return KParticles;
            if (cat == securityPage) return KCheat;
            if (cat == netPage) return KNetwork;
            if (cat == settingsPage) return KSettings;
            // Home, and anything not directly in the tree yet.
            return Accent();
        }

        private Renderer MakePart(Transform parent, bool disc, Vector3 pos, Vector2 size, Material mat)
        {
            // Unity's cylinder primitive is 1 wide and 2 tall along local Y, so size sets the
            // disc's diameter and a Y scale of 0.0005 makes it 0.001 thick, the same as the boxes.
            GameObject o = GameObject.CreatePrimitive(disc ? PrimitiveType.Cylinder : PrimitiveType.Cube);
            o.name = disc ? "fg_disc" : "fg_box";
            o.layer = 0; // Default
            // Each part has its collider removed by KillCollider.
            KillCollider(o);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            if (disc)
            {
                // Cylinder axis is local Y: lie it flat on the panel face.
                o.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                o.transform.localScale = new Vector3(size.x, 0.0005f, size.y);
            }
            else
            {
                o.transform.localRotation = Quaternion.identity;
                o.transform.localScale = new Vector3(size.x, size.y, 0.001f);
            }

            // No cast or received shadows on menu parts.
            Renderer r = o.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // sharedMaterial is assigned so every part of a shape uses the same material instance.
            r.sharedMaterial = mat;
            return r;
        }

        // Rounded corners from plain primitives.
        private Renderer MakeRound(Transform parent, Vector3 pos, Vector2 size, float radius, Color color, int queue)
        {
            // Unlike the hint pieces, this material is created with MakeMat's third argument set
            // to true.
            return MakeRoundWith(parent, pos, size, radius, MakeMat(color, queue, true));
        }
        private Renderer MakeRoundWith(Transform parent, Vector3 pos, Vector2 size, float radius, Material mat)
        {
            // A rounded rectangle made of a horizontal bar (w-2r by h), a vertical bar (w by h-2r)
            // and four discs of diameter 2r at offsets of plus or minus (w/2-r, h/2-r). Example:
            // 0.176 by 0.058 with radius 0.016 gives bars of 0.144 by 0.058 and 0.176 by 0.026,
            // and discs at x ±0.072, y ±0.013.
            float w = Mathf.Max(0.0005f, size.x);
            float h = Mathf.Max(0.0005f, size.y);
            // The radius is clamped to half the shorter side so the bars never get negative sizes.
            float rad = Mathf.Clamp(radius, 0f, Mathf.Min(w, h) / 2f);
            Renderer last = null;
            // Radii below 0.0005 give a single plain box.
            if (rad < 0.0005f) return MakePart(parent, false, pos, new Vector2(w, h), mat);
            if (w - 2f * rad > 0.0002f)
                last = MakePart(parent, false, pos, new Vector2(w - 2f * rad, h), mat);
            if (h - 2f * rad > 0.0002f)
            {
                Renderer v = MakePart(parent, false, pos, new Vector2(w, h - 2f * rad), mat);
                if (last == null) last = v;
            }
            float ox = w / 2f - rad, oy = h / 2f - rad;
            // When a side is fully rounded its offset is zero and that axis uses one disc, so a
            // square with radius half its side becomes one disc.
            foreach (float sx in ox < 0.0001f ? new float[] { 0f } : new float[] { -1f, 1f })
                foreach (float sy in oy < 0.0001f ? new float[] { 0f } : new float[] { -1f, 1f })
                {
                    Renderer c = MakePart(parent, true,
                        pos + new Vector3(sx * ox, sy * oy, 0f),
                        new Vector2(2f * rad, 2f * rad), mat);
                    if (last == null) last = c;
                }
            // Returns the first part created; since all parts share one material, recolouring it
            // recolours the whole shape.
            return last;
        }
        private Renderer MakeDot(Transform parent, Vector3 pos, float d, Color color, int queue)
        {
            // A square with radius d/2, so MakeRoundWith draws a single disc of diameter d.
            return MakeRound(parent, pos, new Vector2(d, d), d / 2f, color, queue);
        }

        private void AddRoundButton(Transform parent, string key, Vector2 center, Vector2 size, float radius, Color color, Action press)
        {
            Renderer r = MakeRound(parent, new Vector3(center.x, center.y, 0f), size, radius, color, 4002);
            // The hit area recorded here is the same size as the drawn shape; HandleTouch shrinks
            // it by HitInset.
            uiButtons.Add(new Core.UiButton { Key = key, Rend = r, Center = center, Half = size / 2f, Base = color, Press = press });
        }

        private void DrawSwitch(Transform root, float x, float y, bool on, Color onCol)
        {
            // Pill track 0.038 by 0.019. The white knob sits 0.0095 to the right when on and to
            // the left when off, slightly nearer the viewer than the track.
            Renderer track = MakeRound(root, new Vector3(x, y, -0.003f),
                new Vector2(0.038f, 0.019f), 0.0095f, on ? onCol : CTrack, 4004);
            // Only a track drawn in the current accent colour is registered in accentRends.
            if (on && onCol == Accent()) accentRends.Add(track);
            MakeDot(root, new Vector3(x + (on ? 0.0095f : -0.0095f), y, -0.004f),
                0.015f, Color.white, 4005);
        }

        // Card frame: a rounded accent border, the rounded dark card, a
        // header strip, the brand dot+FG tile, the title, the room state
        // and a status tile whose colour and wording follow the protection
        // state.
        private void DrawFrame(Transform root)
        {
            float top = 0.18f;
            Color accent = Accent();
            // Render queues rise from 3995 for the outer border through 3999, drawing the frame
            // from the back forward.
            accentRends.Add(MakeRound(root, new Vector3(0f, 0f, 0.009f), new Vector2(0.375f, 0.365f), 0.0185f, accent, 3995));
            MakeRound(root, new Vector3(0f, 0f, 0.007f), new Vector2(PW, PH), 0.016f, CBg, 3996);
            float hdrY = top - 0.025f;
            MakeRound(root, new Vector3(0f, hdrY, 0.005f), new Vector2(0.354f, 0.036f), 0.012f, CTop, 3997);
            accentRends.Add(MakeDot(root, new Vector3(-0.159f, hdrY, 0.003f),
                0.026f, accent, 3998));
            MakeText(root, "FG", new Vector3(-0.159f, hdrY, -0.005f), 0.0092f, CBg, TextAnchor.MiddleCenter);
            MakeText(root, "FUSION GUARD",
                     new Vector3(-0.139f, hdrY + 0.0035f, -0.005f), 0.0105f, CText,
                     TextAnchor.MiddleLeft);
            // Room state under the title.
            string room = NetworkInfo.IsHost ? "Host"
                       : (NetworkInfo.HasServer ? "Client" : "Not in a server");
            MakeText(root, room,
                     new Vector3(-0.139f, hdrY - 0.0085f, -0.005f), 0.0056f, CSub,
                     TextAnchor.MiddleLeft);
            // Counts alerts, approvals and holds together, the same total the sidebar badge uses.
            int holdCount = alerts.Count + approvals.Count + holds.Count;
            string badge; Color badgeFill, badgeTextColor;
            // Checked in order: protection off, then pending items, vanish, anti-spawn, and
            // otherwise protected. Example: protection on with 2 alerts and 1 hold shows "3
            // PENDING" even while vanished.
            if (!protection)
            {
                // Standing down is the loudest state on the card.
                badge = "PROTECTION OFF";
                badgeFill = new Color(0.36f, 0.08f, 0.10f, 1f); badgeTextColor = CAlert;
            }
            else if (holdCount > 0)
            {
                badge = holdCount + " PENDING"; badgeFill = new Color(0.34f, 0.24f, 0.05f, 1f); badgeTextColor = CWarn;
            }
            else if (vanish)
            {
                badge = "VANISHED"; badgeFill = new Color(0.26f, 0.16f, 0.42f, 1f); badgeTextColor = KServer;
            }
            else if (antiSpawn)
            {
                badge = "ANTI-SPAWN ON"; badgeFill = new Color(0.34f, 0.24f, 0.05f, 1f); badgeTextColor = CWarn;
            }
            else
            {
                badge = "PROTECTED"; badgeFill = new Color(0.08f, 0.28f, 0.17f, 1f); badgeTextColor = COn;
            }
            float bx = 0.125f;
            MakeRound(root, new Vector3(bx, hdrY, 0.003f), new Vector2(0.088f, 0.021f), 0.0105f, badgeFill, 3998);
            MakeDot(root, new Vector3(bx - 0.034f, hdrY, 0.001f), 0.006f, badgeTextColor, 3999);
            MakeTextFit(root, badge, new Vector3(bx + 0.004f, hdrY, -0.005f), 0.0066f, badgeTextColor,
                        TextAnchor.MiddleCenter, 0.070f);
        }

        // Category strip running down the left side, under the header. Home
        // sits on top; each tile runs in its own category colour, and the
        // open one gets that colour as its wash and tick.
        private void DrawSidebar(Transform root, MenuPage page)
        {
            // The strip runs from 0.05 below the card top (0.13) down to -0.172.
            float sideX = -0.136f;
            float sideTop = 0.18f - 0.050f;
            float sideBot = -0.172f;
            MakeRound(root, new Vector3(sideX, (sideTop + sideBot) / 2f, 0.005f),
                      new Vector2(SideW, sideTop - sideBot), 0.012f, CSide,
                      3997);
            List<MenuPage> cats = new List<MenuPage> { homePage };
            // The category list comes from the page entries on the home page, in their order,
            // after Home itself.
            foreach (MenuItem it in homePage.Items)
                if (it.Kind == ItemKind.Page && it.Target != null) cats.Add(it.Target);
            // Rows split the strip evenly. Example: Home plus 7 categories gives (0.13 + 0.172 -
            // 0.008) / 8 = 0.03675 per row, and pills of min(0.030, 0.03175) = 0.030.
            float row = (sideTop - sideBot - 0.008f) / cats.Count;
            float pillH = Mathf.Min(0.030f, row - 0.005f);
            // The category the open screen belongs to stays lit while you go
            // deeper, so the strip still says where you are.
            MenuPage openCat = page == homePage ? homePage : RootOf(page);
            for (int i = 0; i < cats.Count; i++)
            {
                MenuPage cat = cats[i];
                // Row centres start half a row below a 0.004 margin at the strip top.
                float py = sideTop - 0.004f - row * (i + 0.5f);
                bool isCur = cat == openCat;
                Color catColor = CatColor(cat);
                // cat is declared inside the loop, so each tile's action captures its own
                // category.
                AddRoundButton(root, "side_" + cat.Title, new Vector2(sideX, py),
                    new Vector2(SideW - 0.008f, pillH), pillH / 2f,
                    isCur ? Color.Lerp(CSide, catColor, 0.32f) : CSide,
                    () => { currentPage = cat; });
                // The open tile's own tick, in its category colour.
                if (isCur)
                    MakeRound(root, new Vector3(sideX - SideW / 2f + 0.0025f, py, -0.003f),
                              new Vector2(0.0025f, pillH - 0.012f), 0.00125f, catColor,
                              4004);
                MakeDot(root, new Vector3(sideX - SideW / 2f + 0.013f, py, -0.003f),
                        0.008f, catColor, 4004);
                MakeTextFit(root, cat == homePage ? "Home" : cat.Title,
                    new Vector3(sideX - SideW / 2f + 0.021f, py, -0.005f), 0.0076f,
                    isCur ? CText : CTextDim, TextAnchor.MiddleLeft, SideW - 0.040f);
                // Pending holds show on the tile, so the count is visible
                // even before someone opens the page.
                int pending = cat == pendingPage
                    ? holds.Count + alerts.Count + approvals.Count : 0;
                if (pending > 0)
                {
                    float bx = sideX + SideW / 2f - 0.013f;
                    MakeRound(root, new Vector3(bx, py, -0.003f),
                        new Vector2(pending > 9 ? 0.020f : 0.015f, 0.013f), 0.0065f,
                        new Color(0.85f, 0.22f, 0.20f, 1f), 4004);
                    // Counts over 99 read "99", and counts from 10 upward get a wider pill.
                    MakeText(root, pending > 99 ? "99" : pending.ToString(),
                        new Vector3(bx, py, -0.005f), 0.0062f, Color.white, TextAnchor.MiddleCenter);
                }
            }
        }
    }
}

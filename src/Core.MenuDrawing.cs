/*
 * Draws a hand-pressable in-world menu out of primitives: a home dashboard, scrollable list pages
 * and their individual rows. It also holds the helpers those drawings rely on for sizing text,
 * building materials and finding a shader and font. DrawHome and DrawList each draw the frame and
 * sidebar, then set drawCat; DrawItem reads drawCat for section dots, headers and info bars, so
 * rows must be drawn after their page has set it. Buttons carry lambdas that change currentPage, a
 * page's Scroll or a setting, and the next redraw shows the result. Shader, font and text material
 * are looked up once and cached in fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Text.Json;
using UnityEngine;
using HarmonyLib;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using Il2CppSLZ.Marrow.Warehouse;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Lays out the home page from top to bottom: a status card, two master switches, three
        /// count chips that link to other pages, the latest spawn log lines, an update banner shown
        /// only when one exists, and a close hint.
        /// </summary>
        private void DrawHome(Transform root)
        {
            const float top = 0.180f, cx = CX;
            Color ac = Accent();
            DrawFrame(root);
            DrawSidebar(root, homePage);
            drawCat = ac;
            // Everything waiting on the user (alerts, approvals and holds) is folded into one
            // count that decides the card's colour and its big number.
            int issues = alerts.Count + approvals.Count + holds.Count;

            // ---- status card: one glance answers "is the protection up?" ----
            float cardY = top - 0.0880f;
            MakeRound(root, new Vector3(cx, cardY, 0.003f), new Vector2(CW, 0.070f), 0.012f, CCard, 4001);
            Color sc; string sMark, sMain; string sSub = ""; string sFoot;
            // Three exclusive states are checked in order: protection off wins even if issues
            // exist; otherwise any issue shows the warning; only a clean state shows "Protected".
            if (!protection) { sc = CAlert; sMark = "OFF"; sMain = "Protection OFF"; sSub = "FusionGuard is not checking anything"; sFoot = "Turn it back on below"; }
            else if (issues > 0)
            {
                sc = CWarn; sMark = issues.ToString(); sMain = "Needs your attention"; sFoot = "Open Alerts on the left";
                // Each non-zero part is added with a separator only if an earlier part was
                // written. Example: 2 alerts, 0 approvals and 1 hold give "2 alerts  |  1 on
                // hold".
                sSub = (alerts.Count > 0 ? alerts.Count + " alert" + (alerts.Count > 1 ? "s" : "") : "") + (approvals.Count > 0 ? (alerts.Count > 0 ? "  |  " : "") + approvals.Count + " to approve" : "")
                     + (holds.Count > 0 ? ((alerts.Count + approvals.Count) > 0 ? "  |  " : "") + holds.Count + " on hold" : "");
            }
            else { sc = COn; sMark = "ON"; sMain = "Protected";
                // The local player is excluded from the count, and the result is floored at 0 so
                // an empty or unready player list never shows a negative number.
                int others = Mathf.Max(0, PlayerIDManager.PlayerCount - 1);
                sSub = !NetworkInfo.HasServer ? "Not in a server" : (NetworkInfo.IsHost ? "Host: the whole server is protected" : "Client: you are protected");
                sFoot = NetworkInfo.HasServer ? (others + " other player" + (others == 1 ? "" : "s")
                    + (frozen.Count > 0 ? "  |  " + frozen.Count + " frozen" : "") + (lockdown ? "  |  LOCKDOWN" : "")) : "Join or host a server";
            }
            // A smaller card-coloured dot drawn over a larger status-coloured one leaves a
            // coloured ring, with the short mark centred inside it.
            float sx = -0.051f;
            MakeDot(root, new Vector3(sx, cardY, 0.002f), 0.054f, sc, 4002);
            MakeDot(root, new Vector3(sx, cardY, 0.001f), 0.045f, CCard, 4003);
            MakeTextFit(root, sMark, new Vector3(sx, cardY, -0.005f), 0.0125f, sc, TextAnchor.MiddleCenter, 0.040f);
            // Text starts right of the ring and may run to x = 0.167, so the usable width is
            // 0.182.
            float tx = -0.015f, tw = 0.167f - tx;
            MakeTextFit(root, sMain, new Vector3(tx, cardY + 0.0135f, -0.005f), 0.0125f, CText, TextAnchor.MiddleLeft, tw);
            MakeTextFit(root, sSub, new Vector3(tx, cardY - 0.002f, -0.005f), 0.0068f, CTextDim, TextAnchor.MiddleLeft, tw);
            MakeTextFit(root, sFoot, new Vector3(tx, cardY - 0.0155f, -0.005f), 0.0062f, CSub, TextAnchor.MiddleLeft, tw);

            // ---- two big switches -- one obvious choice per thought, nothing to decode ----
            float yP = top - 0.123f - 0.006f - 0.017f;        // just under the status card
            float yR = yP - 0.034f - 0.006f;
            // The armed state is read once so that the button colour and the hint text below agree
            // for this frame.
            bool armed = ProtectionArmed();
            AddRoundButton(root, "master_protection", new Vector2(cx, yP), new Vector2(CW, 0.034f), 0.010f,
                armed ? CArmed : CCard, PressProtection);
            MakeText(root, "Protection", new Vector3(-0.0750f, yP + 0.0055f, -0.005f), 0.0092f, CText, TextAnchor.MiddleLeft);
            // The hint has three cases: armed asks for the confirming second tap; on explains the
            // two-tap turn-off; off invites a single tap.
            MakeTextFit(root, armed ? "TAP AGAIN to turn everything OFF" : protection ? "All checks on  |  tap twice to turn off" : "Everything is off  |  tap to turn on",
                new Vector3(-0.0750f, yP - 0.0075f, -0.005f), 0.0058f, armed ? CText : CSub, TextAnchor.MiddleLeft, CW - 0.070f);
            DrawSwitch(root, CR - 0.026f, yP, protection, COn);
            AddRoundButton(root, "master_antispawn", new Vector2(cx, yR), new Vector2(CW, 0.034f), 0.010f,
                CCard, () => { SetAntiSpawn(!antiSpawn); });
            MakeText(root, "Anti-Spawn", new Vector3(-0.0750f, yR + 0.0055f, -0.005f), 0.0092f, CText, TextAnchor.MiddleLeft);
            // For a non-host the text notes that the setting only applies when hosting, because
            // the branch depends on NetworkInfo.IsHost.
            MakeTextFit(root, antiSpawn ? "Nobody else can spawn" + (NetworkInfo.IsHost ? "" : " (when you host)")
                                        : "Off  |  normal spawn limits apply",
                new Vector3(-0.0750f, yR - 0.0075f, -0.005f), 0.0058f, antiSpawn ? CWarn : CSub, TextAnchor.MiddleLeft, CW - 0.070f);
            DrawSwitch(root, CR - 0.026f, yR, antiSpawn, KSpawns);

            // ---- one summary line, then one-tap links to every page (all counts in one place) ----
            float chipY = yR - 0.017f - 0.007f - 0.023f;
            // Three chips plus two 0.006 gaps fill the content width between CL and CR, hence the
            // 0.012 subtracted before dividing by 3.
            float cw = (CR - CL - 0.012f) / 3f;
            // The "Blocked" chip sums every blocked, dropped and alert counter into one number, so
            // a rise in any of them shows up here.
            int blocked = combatBlocked + kicksBlocked + netBlocked + floodDropped + badPoses
                        + spoofBlocked + godAlerts + aimAlerts + aimLockAlerts + multAlerts;
            var chips = new[] { new KeyValuePair<string,int>("Alerts", alerts.Count + approvals.Count + holds.Count),
                                new KeyValuePair<string,int>("Players", Mathf.Max(0, PlayerIDManager.PlayerCount - 1)),
                                new KeyValuePair<string,int>("Blocked", blocked) };
            // Kept in the same order as chips, so that chip i opens targets[i].
            MenuPage[] targets = { pendingPage, playersPage, securityPage };
            for (int i = 0; i < 3; i++)
            {
                // Chip centres step by one chip width plus the 0.006 gap, starting half a chip in
                // from the left edge.
                float x = CL + cw / 2f + i * (cw + 0.006f);
                // tgt is a fresh local on each pass, so each chip's lambda keeps its own target
                // page rather than the last one in the loop.
                MenuPage tgt = targets[i]; Color chipColor = CatColor(tgt);
                AddRoundButton(root, "chip_" + i, new Vector2(x, chipY), new Vector2(cw, 0.046f), 0.010f, CCard, () => { currentPage = tgt; });
                // A zero count is drawn in the dim sub colour; only a non-zero count takes the
                // target page's category colour.
                MakeText(root, chips[i].Value.ToString(), new Vector3(x, chipY + 0.006f, -0.005f), 0.0165f, chips[i].Value > 0 ? chipColor : CSub, TextAnchor.MiddleCenter);
                MakeText(root, chips[i].Key.ToUpperInvariant(), new Vector3(x, chipY - 0.0135f, -0.005f), 0.0058f, CSub, TextAnchor.MiddleCenter);
            }
            float lateY = chipY - 0.023f - 0.011f;

            // ---- just happened: the most recent things, in one glance ----
            MakeText(root, "RECENT", new Vector3(-0.0830f, lateY, -0.005f), 0.0058f, CSub, TextAnchor.MiddleLeft);
            // A thin rounded bar used as a divider line to the right of the RECENT label.
            MakeRound(root, new Vector3(0.064f, lateY, 0.003f), new Vector2(0.212f, 0.0012f), 0.0006f, CChip, 4000);
            // At most the first two entries of spawnLog are shown; an empty log shows a
            // placeholder instead.
            var last = spawnLog.Take(2).ToList();
            if (last.Count == 0) MakeText(root, "Nothing happened yet", new Vector3(-0.0830f, lateY - 0.0130f, -0.005f), 0.0064f, CTextDim, TextAnchor.MiddleLeft);
            for (int i = 0; i < last.Count; i++) MakeTextFit(root, last[i], new Vector3(-0.0830f, lateY - 0.0130f - i * 0.0125f, -0.005f), 0.0064f, CTextDim, TextAnchor.MiddleLeft, 0.256f);

            // ---- update banner: only ever appears when there is actually an update ----
            if (updAvailable)
            {
                float byy = -0.14000f;
                // Tapping the banner only navigates if updPage exists, so a missing page leaves
                // the current page unchanged.
                AddRoundButton(root, "upd_banner", new Vector2(cx, byy), new Vector2(CW, 0.026f), 0.008f, CCard, () => { if (updPage != null) currentPage = updPage; });
                MakeTextFit(root, "Update available: v" + updLatest + (IsQuest ? "  |  download it from Thunderstore" : "  |  update it with r2modman"),
                    new Vector3(cx, byy, -0.005f), 0.0068f, CWarn, TextAnchor.MiddleCenter, 0.250f);
            }
            // When the bind reports "Off" the hint points to BoneMenu instead of naming a key.
            string hint = BindName() == "Off" ? "BoneMenu to close" : BindName() + " to close";
            MakeText(root, hint + "   |   v8.6.9", new Vector3(cx, -0.165f, -0.005f), 0.0056f, CSub, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Draws a list page: a header with a back arrow on nested pages, one screen of rows chosen
        /// by page.Scroll, and either a pager or a close hint at a fixed spot near the bottom.
        /// </summary>
        private void DrawList(Transform root, MenuPage page)
        {
            const float top = 0.180f, cx = CX;
            DrawFrame(root);
            DrawSidebar(root, page);
            // header: under a category, a back arrow + where you are
            MenuPage cat = RootOf(page);
            Color ac = CatColor(cat);
            drawCat = ac;
            float hy = top - 0.0660f;
            // Top-level pages, whose parent is null or the home page, get no back arrow. Deeper
            // pages get one that returns to the parent, and their title text shifts right to make
            // room.
            bool isSub = page.Parent != null && !ReferenceEquals(page.Parent, homePage);
            float tx = -0.084f;
            if (isSub)
            {
                MenuPage up = page.Parent;
                AddRoundButton(root, "nav_back", new Vector2(-0.071f, hy), new Vector2(0.032f, 0.028f), 0.014f, CChip, () => { currentPage = up; });
                MakeText(root, "<", new Vector3(-0.0715f, hy, -0.005f), 0.0130f, CText, TextAnchor.MiddleCenter);
                tx = -0.047f;
            }
            // Nested pages show the parent's path as a breadcrumb; top-level pages show their
            // description in capitals, with a null description treated as empty.
            string where = isSub ? PagePath(page.Parent) : (page.Desc ?? "").ToUpperInvariant();
            MakeTextFit(root, where, new Vector3(tx, hy + 0.0085f, -0.005f), 0.0058f, ac, TextAnchor.MiddleLeft, CR - tx);
            MakeTextFit(root, page.Title, new Vector3(tx, hy - 0.0035f, -0.005f), 0.0122f, CText, TextAnchor.MiddleLeft, CR - tx);

            // ---- accent rule under the header: section colour at a glance ----
            MakeRound(root, new Vector3(cx, top - 0.0855f, 0.003f), new Vector2(CW, 0.0012f), 0.0006f, CChip, 4000);
            MakeRound(root, new Vector3(-0.067f, top - 0.0855f, 0.002f), new Vector2(0.040f, 0.0018f), 0.0009f, ac, 4001);
            // Ceiling division with a floor of 1. Example: 13 items at 6 per page give (13+5)/6 =
            // 3 pages, and 0 items still give 1 page.
            int pages = Mathf.Max(1, (page.Items.Count + RowsPerPage - 1) / RowsPerPage);
            // Clamping here keeps Scroll valid after items shrink between frames, so firstAt never
            // points past the list.
            page.Scroll = Mathf.Clamp(page.Scroll, 0, pages - 1);
            int firstAt = page.Scroll * RowsPerPage;
            float rowY = top - 0.0920f - 0.0155f;                // centre of row slot 0
            for (int s = 0; s < RowsPerPage; s++)
            {
                if (firstAt + s >= page.Items.Count) break;
                // Each row is drawn inside its own try, so an item whose getters or drawing fail
                // only logs a warning and the remaining rows still appear.
                try { DrawItem(root, page.Items[firstAt + s], rowY - s * RowStep, firstAt + s); }
                catch (Exception ex) { LoggerInstance.Warning("[Menu] item: " + ex.Message); }
            }
            if (page.Items.Count == 0) MakeText(root, "Nothing here", new Vector3(cx, rowY, -0.005f), 0.0080f, CSub, TextAnchor.MiddleCenter);

            // ---- pager: always the same spot, so you always know where the arrows are ----
            float navY = -0.159f;
            if (pages > 1)
            {
                // The lambdas capture this copy of page and the pages count of this frame; the
                // next redraw recomputes both.
                MenuPage p = page;
                // Prev and Next wrap around: with 3 pages, Prev from 0 goes to (0+3-1)%3 = 2 and
                // Next from 2 goes to 0.
                AddRoundButton(root, "page_prev", new Vector2(-0.063f, navY), new Vector2(0.048f, 0.026f), 0.013f, CChip, () => { p.Scroll = (p.Scroll + pages - 1) % pages; });
                MakeText(root, "<  Prev", new Vector3(-0.063f, navY, -0.005f), 0.0068f, CText, TextAnchor.MiddleCenter);
                AddRoundButton(root, "page_next", new Vector2(0.151f, navY), new Vector2(0.048f, 0.026f), 0.013f, CChip, () => { p.Scroll = (p.Scroll + 1) % pages; });
                MakeText(root, "Next  >", new Vector3(0.151f, navY, -0.005f), 0.0068f, CText, TextAnchor.MiddleCenter);
                // At most 9 dots are shown, centred on cx. Pages past the ninth all highlight the
                // last dot, because the current index is capped at show-1.
                int show = Mathf.Min(pages, 9);
                float step = 0.011f, dx0 = cx - (show - 1) * step / 2f;
                for (int d = 0; d < show; d++)
                {
                    bool here = d == Mathf.Min(page.Scroll, show - 1);
                    if (here) MakeRound(root, new Vector3(dx0 + d * step, navY, -0.002f), new Vector2(0.012f, 0.005f), 0.0025f, ac, 4004);
                    else MakeDot(root, new Vector3(dx0 + d * step, navY, -0.002f), 0.005f, CTrack, 4004);
                }
            }
            else
            {
                string hint = BindName() == "Off" ? "BoneMenu to close" : BindName() + " to close";
                MakeText(root, hint, new Vector3(cx, navY, -0.005f), 0.0058f, CSub, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Draws one row at height y according to its kind. Getters are wrapped in try, so a
        /// failing getter falls back to false, 0 or an empty string instead of breaking the page.
        /// </summary>
        private void DrawItem(Transform root, MenuItem it, float y, int index)
        {
            const float cx = CX;
            const float x0 = -0.075f;   // label start
            const float vcx = 0.165f;   // value column
            // Button keys combine kind and label, so two rows with the same kind and label would
            // share a key; slider buttons append ":-" and ":+" to stay distinct.
            string id = it.Kind + ":" + it.Label;
            Color ac = Accent();
            switch (it.Kind)
            {
                case ItemKind.Toggle:
                {
                    bool on = false; try { on = it.GetBool(); } catch { }
                    AddRoundButton(root, id, new Vector2(cx, y), new Vector2(RW, RowH), 0.009f, CCard, it.Click);
                    MakeTextFit(root, it.Label, new Vector3(x0, y, -0.005f), 0.0088f, on ? CText : CTextDim, TextAnchor.MiddleLeft, 0.192f);
                    DrawSwitch(root, vcx - 0.016f, y, on, ac);
                    break;
                }
                case ItemKind.Slider:
                {
                    // A slider row has no whole-row button. Only the minus and plus buttons act,
                    // and each calls SliderStep, which reads the current value at press time.
                    float v = 0f; try { v = it.GetFloat(); } catch { }
                    MakeRound(root, new Vector3(cx, y, 0.001f), new Vector2(RW, RowH), 0.009f, CCard, 4001);
                    float mx = -0.068f, px = 0.156f;
                    AddRoundButton(root, id + ":-", new Vector2(mx, y), new Vector2(0.030f, 0.025f), 0.0125f, CChip, () => SliderStep(it, -1f));
                    MakeText(root, "-", new Vector3(mx, y + 0.001f, -0.005f), 0.0160f, CText, TextAnchor.MiddleCenter);
                    AddRoundButton(root, id + ":+", new Vector2(px, y), new Vector2(0.030f, 0.025f), 0.0125f, CChip, () => SliderStep(it, 1f));
                    MakeText(root, "+", new Vector3(px, y + 0.001f, -0.005f), 0.0140f, CText, TextAnchor.MiddleCenter);
                    // label + value on one line; the bar underneath
                    float bx0 = mx + 0.015f + 0.008f, bx1 = px - 0.015f - 0.008f, bw = bx1 - bx0;
                    string vstr = FormatValue(v) + it.Suffix;
                    float vw = TextWidth(vstr, 0.0088f * textSize);
                    // The label gets whatever width remains after the value text and a 0.006 gap,
                    // so a long value squeezes the label rather than overlapping it.
                    MakeTextFit(root, it.Label, new Vector3(bx0, y + 0.0055f, -0.005f), 0.0074f, CTextDim, TextAnchor.MiddleLeft, bw - vw - 0.006f);
                    accentTexts.Add(MakeText(root, vstr, new Vector3(bx1, y + 0.0055f, -0.005f), 0.0088f, ac, TextAnchor.MiddleRight));
                    // The fill fraction is clamped to 0..1, so a value outside Min..Max still
                    // draws within the track. Example: Min 0, Max 10, v 2.5 gives 0.25.
                    float frac = Mathf.Clamp01(Mathf.InverseLerp(it.Min, it.Max, v));
                    float barY = y - 0.0075f;
                    MakeRound(root, new Vector3((bx0 + bx1) / 2f, barY, -0.002f), new Vector2(bw, 0.003f), 0.0015f, CTrack, 4003);
                    // The fill is skipped at or below 1%, so an empty value shows only the track
                    // and the white knob at its left end.
                    if (frac > 0.010f) accentRends.Add(MakeRound(root, new Vector3(bx0 + bw * frac / 2f, barY, -0.003f), new Vector2(bw * frac, 0.003f), 0.0015f, ac, 4004));
                    MakeDot(root, new Vector3(bx0 + bw * frac, barY, -0.004f), 0.0090f, Color.white, 4005);
                    break;
                }
                case ItemKind.Cycle:
                {
                    string txt = ""; try { txt = it.GetText(); } catch { }
                    AddRoundButton(root, id, new Vector2(cx, y), new Vector2(RW, RowH), 0.009f, CCard, it.Click);
                    MakeTextFit(root, it.Label, new Vector3(x0, y, -0.005f), 0.0088f, CText, TextAnchor.MiddleLeft, CW * 0.48f);
                    // The value pill fits the text plus 0.030 of padding, but never narrower than
                    // 0.045 or wider than 46% of the content width.
                    float pw = Mathf.Clamp(TextWidth(txt, 0.0078f * textSize) + 0.030f, 0.045f, CW * 0.46f);
                    float pcx = vcx - pw / 2f;
                    MakeRound(root, new Vector3(pcx, y, -0.002f), new Vector2(pw, 0.021f), 0.0105f, CChip, 4003);
                    accentTexts.Add(MakeTextFit(root, txt, new Vector3(pcx - 0.004f, y, -0.005f), 0.0078f, ac, TextAnchor.MiddleCenter, pw - 0.022f));
                    MakeText(root, ">", new Vector3(vcx - 0.008f, y, -0.005f), 0.0085f, CSub, TextAnchor.MiddleCenter);
                    break;
                }
                case ItemKind.Page:
                {
                    MenuPage target = it.Target;
                    // A tinted page row blends 55% of its tint into the card colour, and its dot
                    // uses the players colour instead of the section colour.
                    Color rowBg = it.HasTint ? Color.Lerp(CCard, it.Tint, 0.55f) : CCard;
                    AddRoundButton(root, id, new Vector2(cx, y), new Vector2(RW, RowH), 0.009f, rowBg, () => { currentPage = target; });
                    MakeDot(root, new Vector3(x0 + 0.001f, y, -0.003f), 0.0070f, it.HasTint ? KPlayers : drawCat, 4004);   // section dot
                    int cnt = target != null ? CountActive(target) : 0;
                    MakeTextFit(root, it.Label, new Vector3(x0 + 0.010f, y, -0.005f), 0.0088f, CText, TextAnchor.MiddleLeft, CW - (cnt > 0 ? 0.075f : 0.045f));
                    if (cnt > 0)
                    {
                        // The badge is capped at "999+", and its pill is at least 0.018 wide,
                        // growing with the text.
                        string cs = cnt > 999 ? "999+" : cnt.ToString();
                        float pillW = Mathf.Max(0.018f, TextWidth(cs, 0.0064f * textSize) + 0.01f);
                        MakeRound(root, new Vector3(vcx - 0.018f - pillW / 2f, y, -0.002f), new Vector2(pillW, 0.014f), 0.0070f, CChip, 4003);
                        MakeText(root, cs, new Vector3(vcx - 0.018f - pillW / 2f, y, -0.005f), 0.0064f, CWarn, TextAnchor.MiddleCenter);
                    }
                    MakeText(root, ">", new Vector3(vcx - 0.003f, y, -0.005f), 0.0110f, CSub, TextAnchor.MiddleCenter);
                    break;
                }
                case ItemKind.Action:
                {
                    bool armed = IsArmed(it);
                    // An armed action shows the armed colour. Otherwise it uses its own tint if it
                    // has one, or the danger colour.
                    AddRoundButton(root, id, new Vector2(cx, y), new Vector2(RW, RowH), 0.0155f, armed ? CArmed : (it.HasTint ? it.Tint : CDanger), it.Click);
                    MakeTextFit(root, ActionLabel(it), new Vector3(cx, y, -0.005f), 0.0088f, CText, TextAnchor.MiddleCenter, 0.242f);
                    break;
                }
                case ItemKind.Header:
                    // Headers take the section colour from drawCat and are drawn with a thin
                    // divider below, not as a card.
                    MakeTextFit(root, it.Label.ToUpperInvariant(), new Vector3(x0 - 0.009f, y - 0.004f, -0.005f), 0.0066f, drawCat, TextAnchor.MiddleLeft, 0.252f);
                    MakeRound(root, new Vector3(cx, y - 0.0115f, 0.002f), new Vector2(CW, 0.0012f), 0.0006f, CChip, 4000);
                    break;
                case ItemKind.Info:
                    MakeRound(root, new Vector3(cx, y, 0.001f), new Vector2(RW, RowH), 0.009f, CInfo, 4001);
                    MakeRound(root, new Vector3(x0 - 0.008f, y, -0.002f), new Vector2(0.002f, 0.019f), 0.001f, Color.Lerp(CInfo, drawCat, 0.6f), 4003);
                    // Info text goes through ActionLabel, so it can be live text from GetText and
                    // falls back to the static label.
                    DrawWrapped(root, ActionLabel(it), 0.046f, y, CW - 0.020f, 0.0074f, CSub);
                    break;
            }
        }

        // long help lines: longer than a row -> two lines, split at a word
        private void DrawWrapped(Transform root, string text, float x, float y, float maxW, float h, Color col)
        {
            // Text that already fits, or has no space to split at, is drawn on one line and shrunk
            // or cut by MakeTextFit.
            text = text ?? "";
            if (TextWidth(text, h * textSize) <= maxW || text.IndexOf(' ') < 0) { MakeTextFit(root, text, new Vector3(x, y, -0.005f), h, col, TextAnchor.MiddleCenter, maxW); return; }
            // split on the space closest to the middle
            int mid = text.Length / 2, best = -1;
            // The search steps outward from the middle, checking right then left at each offset,
            // and stops at the first space found. Example: "abc def ghij" has mid 6; offset 1
            // finds the space at 7, giving "abc def" and "ghij".
            for (int o = 0; o < text.Length / 2 && best < 0; o++)
                if (mid + o < text.Length && text[mid + o] == ' ') best = mid + o; else if (mid - o > 0 && text[mid - o] == ' ') best = mid - o;
            if (best < 0) best = mid;
            // Both halves drop to 92% height and sit 0.0068 above and below the row centre.
            float sh = h * 0.92f;
            MakeTextFit(root, text.Substring(0, best).Trim(), new Vector3(x, y + 0.0068f, -0.005f), sh, col, TextAnchor.MiddleCenter, maxW);
            MakeTextFit(root, text.Substring(best).Trim(), new Vector3(x, y - 0.0068f, -0.005f), sh, col, TextAnchor.MiddleCenter, maxW);
        }

        // approximate advance width of a string (per-character widths roughly from Arial)
        private static float TextWidth(string s, float h)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float w = 0f;
            foreach (char ch in s)
            {
                if (ch == ' ') { w += 0.28f; continue; }
                if (ch == 'i' || ch == 'l' || ch == 'I' || ch == '.' || ch == ',' || ch == ':' || ch == '|' || ch == '\'' || ch == '!') { w += 0.26f; continue; }
                // Every uppercase letter falls in the wide class, which is also why the separate
                // 'M' and 'W' tests never change the result.
                if (char.IsUpper(ch) || ch == 'm' || ch == 'w' || ch == 'M' || ch == 'W') { w += 0.68f; continue; }
                if (char.IsDigit(ch)) { w += 0.55f; continue; }
                w += 0.52f;
            }
            return w * h;
        }

        // shrink (down to 72%) or cut a label so it always fits -- never pops out of the card
        private TextMesh MakeTextFit(Transform parent, string text, Vector3 pos, float height, Color color, TextAnchor anchor, float maxW)
        {
            text = text ?? "";
            // Width is measured with textSize applied (floored at 0.1), but the unscaled height is
            // passed on to MakeText.
            float textScale = Mathf.Max(0.1f, textSize);
            float w = TextWidth(text, height * textScale);
            if (w > maxW && w > 0f)
            {
                // Example: a request of 0.01 measuring 0.06 against maxW 0.05 gives 0.00833, which
                // is at least 0.0072 and is used. Measuring 0.10 gives 0.005, which is too small,
                // so trimming starts.
                float hFit = height * maxW / w;
                if (hFit >= height * 0.72f) height = hFit;
                else
                {
                    height *= 0.72f;
                    while (text.Length > 3 && TextWidth(text + "..", height * textScale) > maxW) text = text.Substring(0, text.Length - 1);   // shave chars
                    text = text.TrimEnd() + "..";
                }
            }
            return MakeText(parent, text, pos, height, color, anchor);
        }

        // live label of an action button
        private static string ActionLabel(MenuItem it)
        {
            // Returns live text when a GetText delegate exists; if that getter throws, the row
            // shows its static label instead.
            try { return it.GetText != null ? it.GetText() : it.Label; }
            catch { return it.Label; }
        }

        /// <summary>
        /// Rounds v to the nearest multiple of step; a zero or negative step leaves v unchanged.
        /// </summary>
        private static float Snap(float v, float step) { return step > 0f ? Mathf.Round(v / step) * step : v; }
        /// <summary>
        /// One slider step (dir -1 or +1) from the value read now, snapped, then clamped to Min..Max.
        /// </summary>
        private static void SliderStep(MenuItem it, float dir) { it.SetFloat(Mathf.Clamp(Snap(it.GetFloat() + dir * it.Step, it.Step), it.Min, it.Max)); }
        /// <summary>
        /// Values within 0.001 of an integer print without decimals; others keep up to two.
        /// Example: 2.0004 prints "2", 2.456 prints "2.46".
        /// </summary>
        private static string FormatValue(float v) { return Mathf.Abs(v - Mathf.Round(v)) < 0.001f ? Mathf.Round(v).ToString("0") : v.ToString("0.##"); }

        // the best shader the game ships for flat, always-readable UI
        private Shader GetMenuShader()
        {
            // The flag makes the search run once even if it fails, so a missing shader is not
            // looked up again on every draw.
            if (shaderSearched) return menuShader;
            shaderSearched = true;
            // ShaderNames is tried in order, and the first shader found wins.
            foreach (string n in ShaderNames)
            {
                try { Shader s = Shader.Find(n); if (s != null) { menuShader = s; break; } } catch { }
            }
            if (menuShader == null)
            {
                // fall back to the font's own shader
                try { Font f = GetFont(); if (f != null && f.material != null) menuShader = f.material.shader; } catch { }
            }
            LoggerInstance.Msg("[Menu] shader: " + (menuShader != null ? menuShader.name : "NOT FOUND"));
            return menuShader;
        }

        /// <summary>
        /// Writes both the standard main colour and a "_BaseColor" property when the shader has
        /// one, so either kind of shader shows the colour.
        /// </summary>
        private static void SetMatColor(Material m, Color c)
        {
            if (m == null) return;
            try { m.color = c; } catch { }
            try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); } catch { }
        }

        /// <summary>
        /// Builds one panel material: alpha-blended, double-sided, not writing depth and always
        /// passing the depth test, so panels draw over the world in render-queue order.
        /// </summary>
        private Material MakeMat(Color c, int queue, bool track = true)
        {
            Material m = new Material(GetMenuShader());
            m.hideFlags = HideFlags.HideAndDontSave;
            try
            {
                // These are Unity BlendMode values SrcAlpha (5) and OneMinusSrcAlpha (10); Cull 0
                // is Off and ZTest 8 is CompareFunction.Always.
                m.SetInt("_SrcBlend", 5); m.SetInt("_DstBlend", 10);   // alpha blending
                m.SetInt("_Cull", 0);
                m.SetInt("_ZWrite", 0);
                m.SetInt("_ZTest", 8);                                  // ztest always: visible in front of everything
            }
            catch { }
            SetMatColor(m, c);
            m.renderQueue = queue;
            // Tracked materials go into menuMats; untracked ones are only held by their caller.
            if (track) menuMats.Add(m);
            return m;
        }

        /// <summary>
        /// DestroyImmediate removes the collider at once instead of at the end of the frame.
        /// </summary>
        private static void KillCollider(GameObject go)
        {
            Collider col = go.GetComponent<Collider>();
            if (col != null) Component.DestroyImmediate(col);
        }

        // a thin box (unit cube scaled to size)
        private Renderer MakeBox(Transform parent, Vector3 pos, Vector2 size, float depth, Color color, int queue)
        {
            // A unit cube scaled to the panel size. Its collider is removed, so the panel does not
            // collide with the player or objects.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "fg_box";
            go.layer = 0;   // Default layer
            KillCollider(go);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(size.x, size.y, depth);
            Renderer r = go.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Each box gets its own new material, so recolouring one box does not affect others.
            r.sharedMaterial = MakeMat(color, queue, track: true);
            return r;
        }

        // a flat panel that can be pressed with the index fingertip
        private void AddButton(Transform parent, string key, Vector2 center, Vector2 size, Color color, Action press)
        {
            Renderer r = MakeBox(parent, new Vector3(center.x, center.y, 0f), size, 0.006f, color, 4002);   // on top of the card
            uiButtons.Add(new UiButton { Key = key, Rend = r, Center = center, Half = size / 2f, Base = color, Press = press });
        }

        private Font GetFont()
        {
            // Cached like the shader: the search runs once, and a missing font stays null
            // afterwards.
            if (fontSearched) return menuFont;
            fontSearched = true;
            // Arial first, then LegacyRuntime
            foreach (string want in new[] { "Arial.ttf", "LegacyRuntime.ttf" })
            {
                if (menuFont != null) break;
                // Loads a built-in font through the Il2Cpp type handle and casts the result; a
                // failed load moves on to the next name.
                try { var f = Resources.GetBuiltinResource(Il2CppInterop.Runtime.Il2CppType.Of<Font>(), want); if (f != null) menuFont = f.TryCast<Font>(); }
                catch { }
            }
            if (menuFont == null)
            {
                // Last resort: the first Font object Unity has loaded, whichever that is.
                try { var fonts = Resources.FindObjectsOfTypeAll<Font>(); if (fonts != null && fonts.Length > 0) menuFont = fonts[0]; }
                catch { }
            }
            LoggerInstance.Msg("[Menu] police: " + (menuFont != null ? menuFont.name : "NOT FOUND (no text)"));
            return menuFont;
        }

        // a dedicated, cloned material for TextMesh
        private Material GetTextMat()
        {
            // The clone is made once and reused for all labels, so changes to it affect every
            // label.
            if (textMat != null) return textMat;
            Font f = GetFont();
            // Returns null when no font or font material exists; callers then have no text
            // material.
            if (f == null || f.material == null) return null;
            textMat = new Material(f.material);
            textMat.hideFlags = HideFlags.HideAndDontSave;
            // Queue 4020 sits above every panel queue used here (4000–4005), so labels always draw
            // last.
            textMat.renderQueue = 4020;   // in front of the panels so the label is always readable
            // Sets the GUI text depth-test mode to Always (8), so text is not hidden behind
            // geometry.
            try { textMat.SetInt("unity_GUIZTestMode", 8); } catch { }
            return textMat;
        }
    }
}

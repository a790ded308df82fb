/*
 * Draws the FusionGuard settings overlay with immediate-mode GUI, as a panel anchored to the
 * top-right corner of the screen. Draw reads Event.current, so it is meant to run inside an
 * OnGUI-style callback. It derives one scale factor, then lays out a header, a sidebar of
 * categories and a content area. The content area shows either the home dashboard or the
 * scrollable item list of the current page. Sidebar entries, tiles and rows switch pages by
 * assigning c.currentPage inside click closures, and each page keeps its own scroll offset in a
 * static dictionary.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BoneLib;
using LabFusion;
using LabFusion.Data;
using LabFusion.Network;
using LabFusion.Extensions;
using LabFusion.Preferences;
using LabFusion.Marrow.Integration;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Preferences.Server;
using LabFusion.Utilities;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using LabFusion.Marrow;
using LabFusion.RPC;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        private static partial class PcOverlay
        {
            internal static void Draw(Core c)
            {
                Event e = Event.current;
                // The user scale is clamped to 0.6..2 and the screen-height factor to 0.75..2, and
                // the two are multiplied. For example, overlayScale 1 on a 1440-pixel-high screen
                // gives 1 * 1.333 = 1.333, while a 720-pixel-high screen still gets 0.75 rather
                // than 0.667.
                float s = Mathf.Clamp(c.overlayScale, 0.6f, 2f) * Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
                Styles(s);
                Color lit = c.Accent();
                // The width is capped so an 18*s margin stays on both sides of narrow screens, and
                // x0 right-aligns the panel. At s = 1 on a 1920-wide screen, W = 640 and x0 =
                // 1262.
                float W = Mathf.Min(640f * s, Screen.width - 36f * s), x0 = Screen.width - W - 18f * s, y0 = 18f * s;
                float H = Mathf.Min(Screen.height - 36f * s, 600f * s);
                Rect panel = new Rect(x0, y0, W, H);
                // The accent rectangle is drawn first, 2*s larger on every side, and the panel is
                // filled over it. Only a 2*s accent frame stays visible, so swapping the two fills
                // would hide the panel.
                Fill(new Rect(x0 - 2f * s, y0 - 2f * s, W + 4f * s, H + 4f * s), lit);
                Fill(panel, CBg);

                // A null currentPage falls back to the home page.
                MenuPage page = c.currentPage ?? c.homePage;
                float gap = 12f * s;
                float HDR = 46f * s;
                Fill(new Rect(x0, y0, W, HDR), CTop);
                Fill(new Rect(x0 + gap, y0 + 10f * s, 26f * s, 26f * s), lit);
                Text(new Rect(x0 + gap, y0 + 10f * s, 26f * s, 26f * s), "FG", sLabelC, CBg);
                Text(new Rect(x0 + gap + 34f * s, y0, W * 0.5f, HDR), "FUSION GUARD", sTitle, CText);
                Text(new Rect(x0 + W * 0.45f, y0, W * 0.55f - 48f * s, HDR), c.OverlayStatus(), sLabelR, c.protection ? CSub : CAlert);
                Btn(c, new Rect(x0 + W - 38f * s, y0 + 8f * s, 30f * s, 30f * s), CDanger, () => c.SetOverlayOpen(false));
                Text(new Rect(x0 + W - 38f * s, y0 + 8f * s, 30f * s, 30f * s), "X", sLabelC, CText);

                float SIDE = 150f * s;
                float bodyY = y0 + HDR + 8f * s, bodyH = H - HDR - 16f * s;
                Fill(new Rect(x0 + gap * 0.5f, bodyY, SIDE, bodyH), CSide);
                var cats = new List<MenuPage> { c.homePage };
                // The categories are the home page followed by every Page item on the home page
                // that has a non-null target, kept in menu order.
                foreach (MenuItem it in c.homePage.Items) if (it.Kind == ItemKind.Page && it.Target != null) cats.Add(it.Target);
                // Rows shrink so that every category fits the body height. With bodyH 538 and 10
                // categories, 530/10 = 53 is capped at 44; with 15 categories each row is about
                // 35.3.
                float rowA = Mathf.Min(44f * s, (bodyH - 8f * s) / cats.Count);
                // The highlighted category is the root of the current page, so a deep sub-page
                // still lights up its top-level entry.
                MenuPage hot = page == c.homePage ? c.homePage : c.RootOf(page);
                for (int i = 0; i < cats.Count; i++)
                {
                    MenuPage cat = cats[i];
                    Color catColor = c.CatColor(cat);
                    Rect r = new Rect(x0 + gap * 0.5f + 5f * s, bodyY + 4f * s + i * rowA, SIDE - 10f * s, rowA - 6f * s);
                    bool sel = cat == hot;
                    // cat is declared inside the loop, so each closure captures its own category
                    // rather than the last one.
                    Btn(c, r, sel ? Color.Lerp(CSide, catColor, 0.32f) : CSide, () => { c.currentPage = cat; });
                    if (sel) Fill(new Rect(r.x, r.y + 6f * s, 3f * s, r.height - 12f * s), catColor);
                    Fill(new Rect(r.x + 10f * s, r.y + r.height / 2f - 4f * s, 8f * s, 8f * s), catColor);
                    Text(new Rect(r.x + 24f * s, r.y, r.width - 50f * s, r.height), cat == c.homePage ? "Home" : cat.Title, sLabel, sel ? CText : CTextDim);
                    // Only the pending page gets a count, and that count is holds plus alerts plus
                    // approvals.
                    int cnt = cat == c.pendingPage ? c.holds.Count + c.alerts.Count + c.approvals.Count : 0;
                    if (cnt > 0)
                    {
                        Rect badgeRect = new Rect(r.xMax - 30f * s, r.y + r.height / 2f - 9f * s, 24f * s, 18f * s);
                        Fill(badgeRect, new Color(0.85f, 0.22f, 0.2f, 1f));
                        Text(badgeRect, cnt > 99 ? "99" : cnt.ToString(), sSmall, Color.white);
                    }
                }

                // The content column starts right of the sidebar. ch is the bottom limit for
                // content, leaving room for the footer drawn at y0 + H - 24*s.
                float cx = x0 + gap * 0.5f + SIDE + 10f * s, cw = x0 + W - gap - cx, cy = bodyY, ch = y0 + H - 26f * s;
                float rowH = 34f * s, gapR = 6f * s;
                Color curTint = c.CatColor(hot);
                if (page == c.homePage)
                {
                    int pendingCount = c.alerts.Count + c.approvals.Count + c.holds.Count;
                    // Protection being off outranks pending items, which outrank the normal on
                    // state. The headline and subLine below follow the same order.
                    Color state = !c.protection ? CAlert : pendingCount > 0 ? CWarn : COn;
                    string headline = !c.protection ? "Protection OFF" : pendingCount > 0 ? "Needs your attention" : "Protected";
                    string subLine = !c.protection ? "FusionGuard is not checking anything" : pendingCount > 0 ? pendingCount + " thing(s) waiting in Alerts" : !NetworkInfo.HasServer ? "Not in a server" : NetworkInfo.IsHost ? "Host: the whole server is protected" : "Client: you are protected";
                    Rect st = new Rect(cx, cy, cw, 78f * s);
                    Fill(st, CCard);
                    Fill(new Rect(st.x + 12f * s, st.y + 14f * s, 50f * s, 50f * s), state);
                    // A 40*s card-colored square is painted 5*s inside the 50*s state square,
                    // which leaves a 5*s colored ring around the status text.
                    Fill(new Rect(st.x + 17f * s, st.y + 19f * s, 40f * s, 40f * s), CCard);
                    Text(new Rect(st.x + 12f * s, st.y + 14f * s, 50f * s, 50f * s), !c.protection ? "OFF" : pendingCount > 0 ? pendingCount.ToString() : "ON", sLabelC, state);
                    Text(new Rect(st.x + 76f * s, st.y + 12f * s, cw - 86f * s, 28f * s), headline, sTitle, CText);
                    Text(new Rect(st.x + 76f * s, st.y + 40f * s, cw - 86f * s, 24f * s), subLine, sLabel, CSub);
                    cy += 78f * s + 8f * s;
                    if (c.updAvailable)
                    {
                        Rect banner = new Rect(cx, cy, cw, 28f * s);
                        // The banner does nothing when it is clicked while updPage is null.
                        Btn(c, banner, CCard, () => { if (c.updPage != null) c.currentPage = c.updPage; });
                        Text(new Rect(banner.x + 12f * s, banner.y, cw - 24f * s, banner.height),
                            "Update available: v" + c.updLatest + "  |  update it with r2modman", sLabel, CWarn);
                        cy += 34f * s;
                    }
                    // The button color and label follow ProtectionArmed, so the first click only
                    // arms the switch and the label asks for a second click.
                    bool armed = c.ProtectionArmed();
                    Rect br = new Rect(cx, cy, cw, 40f * s);
                    Btn(c, br, armed ? CArmed : CCard, c.PressProtection);
                    Text(new Rect(br.x + 12f * s, br.y, cw - 80f * s, br.height), armed ? "Protection: click again = OFF" : "Protection" + (c.protection ? "  (click twice to turn off)" : ""), sLabel, CText);
                    Pill(new Rect(br.xMax - 62f * s, br.y + 10f * s, 50f * s, 20f * s), c.protection, COn);
                    cy += 46f * s;
                    Rect ar = new Rect(cx, cy, cw, 40f * s);
                    Btn(c, ar, CCard, () => c.SetAntiSpawn(!c.antiSpawn));
                    Text(new Rect(ar.x + 12f * s, ar.y, cw - 80f * s, ar.height), "Anti-Spawn" + (c.antiSpawn ? "  (nobody else can spawn)" : ""), sLabel, CText);
                    Pill(new Rect(ar.xMax - 62f * s, ar.y + 10f * s, 50f * s, 20f * s), c.antiSpawn, KSpawns);
                    cy += 50f * s;
                    int blockedN = c.combatBlocked + c.kicksBlocked + c.netBlocked + c.floodDropped + c.badPoses + c.spoofBlocked + c.godAlerts + c.aimAlerts + c.aimLockAlerts + c.multAlerts;
                    // PLAYERS shows one less than PlayerIDManager.PlayerCount and never drops
                    // below 0.
                    int[] vals = { pendingCount, Mathf.Max(0, PlayerIDManager.PlayerCount - 1), blockedN };
                    string[] labels = { "ALERTS", "PLAYERS", "BLOCKED" };
                    // vals, labels and dst are read by the same index t, so all three must keep three
                    // entries in the same order.
                    MenuPage[] dst = { c.pendingPage, c.playersPage, c.securityPage };
                    // Three tiles share the width after two 6*s gaps. At cw = 450 and s = 1, each
                    // tile is 146 wide.
                    float tileW = (cw - 12f * s) / 3f;
                    for (int t = 0; t < 3; t++)
                    {
                        MenuPage target = dst[t];
                        Rect tr = new Rect(cx + t * (tileW + 6f * s), cy, tileW, 58f * s);
                        // target is a per-iteration local, so each tile opens its own page.
                        Btn(c, tr, CCard, () => { c.currentPage = target; });
                        Text(new Rect(tr.x, tr.y + 4f * s, tr.width, 32f * s), vals[t].ToString(), sTitle2, vals[t] > 0 ? c.CatColor(target) : CSub);
                        Text(new Rect(tr.x, tr.y + 36f * s, tr.width, 18f * s), labels[t], sSmall, CSub);
                    }
                    cy += 58f * s + 8f * s;

                    Text(new Rect(cx + 2f * s, cy, cw, 18f * s), "RECENT", sSmallL, CSub); cy += 20f * s;
                    // Only the first four spawnLog entries are listed.
                    List<string> recent = c.spawnLog.Take(4).ToList();
                    if (recent.Count == 0) Text(new Rect(cx + 2f * s, cy, cw, 18f * s), "Nothing happened yet", sSmallL, CTextDim);
                    foreach (string line in recent)
                    {
                        // Listing stops before a line would cross ch, so short panels show fewer
                        // than four entries.
                        if (cy + 18f * s > ch) break;
                        Text(new Rect(cx + 2f * s, cy, cw, 18f * s), line, sSmallL, CTextDim);
                        cy += 19f * s;
                    }
                }
                else
                {
                    // Pages below a top-level category get a back button and a parent path.
                    // Top-level pages show their Desc in upper case instead.
                    bool inSub = page.Parent != null && page.Parent != c.homePage;
                    float tx = cx;
                    if (inSub)
                    {
                        MenuPage parent = page.Parent;
                        Btn(c, new Rect(cx, cy + 4f * s, 34f * s, 34f * s), CChip, () => { c.currentPage = parent; });
                        Text(new Rect(cx, cy + 4f * s, 34f * s, 34f * s), "<", sLabelC, CText);
                        tx = cx + 44f * s;
                    }
                    Text(new Rect(tx, cy, cw - (tx - cx), 16f * s), inSub ? PagePath(page.Parent) : (page.Desc ?? "").ToUpperInvariant(), sSmallL, curTint);
                    Text(new Rect(tx, cy + 14f * s, cw - (tx - cx), 28f * s), page.Title, sTitle, CText);
                    Fill(new Rect(cx, cy + 46f * s, cw, 1f * s), CChip);
                    Fill(new Rect(cx, cy + 45f * s, 40f * s, 2f * s), curTint);
                    float listTop = cy + 54f * s;
                    List<MenuItem> items = page.Items;
                    float total = 0f;
                    // total sums every row height plus its gap. It must use the same RowHeight as
                    // the drawing loop, or the scroll range will not match the drawn rows.
                    foreach (MenuItem it in items) total += RowHeight(it, rowH) + gapR;
                    float view = ch - listTop;
                    scroll.TryGetValue(page, out float off);
                    // The wheel only scrolls while the mouse is over the panel, and e.Use consumes
                    // the event. Each delta unit moves the list by 22*s.
                    if (e.type == EventType.ScrollWheel && panel.Contains(e.mousePosition)) { off += e.delta.y * 22f * s; e.Use(); }
                    // The clamp keeps the offset between 0 and the overflow. With total 500 and
                    // view 300 the range is 0..200; when the list fits, the offset is 0.
                    off = Mathf.Clamp(off, 0f, Mathf.Max(0f, total - view));
                    // The offset is written back under the page key, so returning to a page keeps
                    // its scroll position.
                    scroll[page] = off;
                    float yy = listTop - off;
                    foreach (MenuItem it in items)
                    {
                        float rh = RowHeight(it, rowH);
                        // Only rows that lie fully inside the list area (with 1 pixel of slack)
                        // are drawn. Partly visible rows are skipped rather than clipped.
                        if (yy >= listTop - 1f && yy + rh <= ch + 1f) DrawRow(c, it, new Rect(cx, yy, cw - 8f * s, rh), lit);
                        yy += rh + gapR;
                    }
                    if (total > view)
                    {
                        // The thumb height is proportional to the visible fraction, with a floor
                        // of 20*s. For view 300 and total 600 the thumb is 150.
                        float thumbH = Mathf.Max(20f * s, view * view / total);
                        // The thumb moves by the offset's share of the overflow. With view 300,
                        // total 600 and off 150, thumbY = listTop + 150 * 0.5 = listTop + 75.
                        float thumbY = listTop + (view - thumbH) * (off / Mathf.Max(1f, total - view));
                        Fill(new Rect(cx + cw - 4f * s, thumbY, 3f * s, thumbH), curTint);
                    }
                }
                // overlayKey is clamped into the array's bounds before it is used as an index.
                string key = OverlayKeyNames[Mathf.Clamp(c.overlayKey, 0, OverlayKeyNames.Length - 1)];
                Text(new Rect(cx, y0 + H - 24f * s, cw, 22f * s), key + " / Esc: close   |   mouse wheel: scroll   |   v8.6.9", sSmall, CSub);
            }

            /// <summary>
            /// The knob is a white square of side r.height - 4, inset 2 pixels, and sits at the
            /// right end when on and the left end when off.
            /// </summary>
            private static void Pill(Rect r, bool on, Color onCol) { Fill(r, on ? onCol : CTrack); float kw = r.height - 4f; Fill(new Rect(on ? r.xMax - kw - 2f : r.x + 2f, r.y + 2f, kw, kw), Color.white); }

            /// <summary>
            /// Headers are 0.75 of a row and info rows 1.25, so with rowH 34 they are 25.5 and
            /// 42.5.
            /// </summary>
            private static float RowHeight(MenuItem it, float rowH)
            {
                if (it.Kind == ItemKind.Header) return rowH * 0.75f;
                if (it.Kind == ItemKind.Info) return rowH * 1.25f;
                return rowH;
            }

            /// <summary>
            /// This starts at -1, below the smallest scale Draw can compute (0.6 * 0.75 = 0.45).
            /// DrawRow uses it as its s, while Draw calls Styles(s) before any row is drawn.
            /// </summary>
            private static float styleScale = -1f;

            // where each sub-menu was scrolled to (per page, not per window)
            private static readonly Dictionary<MenuPage, float> scroll = new Dictionary<MenuPage, float>();

            private static float lastToggle = -10f;

            /// <summary>
            /// Each row is drawn according to the item's kind, and its clicks are wired to the
            /// item's own getters, setters or Click. Getter exceptions are swallowed, so a failing
            /// item still renders with a default value.
            /// </summary>
            private static void DrawRow(Core c, MenuItem it, Rect r, Color acc)
            {
                float s = styleScale;
                Rect txt = new Rect(r.x + 10f * s, r.y, r.width - 20f * s, r.height);
                switch (it.Kind)
                {
                    case ItemKind.Toggle:
                        bool on = false;
                        try { on = it.GetBool(); } catch { }
                        // The click reads GetBool again at click time and flips that value; it
                        // does not flip the on value captured when the row was drawn.
                        Btn(c, r, CRow, () => it.SetBool(!it.GetBool()));
                        if (on) Fill(new Rect(r.x, r.y + 4f * s, 4f * s, r.height - 8f * s), COn);
                        Text(txt, it.Label, sLabel, on ? CText : CTextDim);
                        Pill(new Rect(r.xMax - 58f * s, r.y + 8f * s, 46f * s, r.height - 16f * s), on, acc);
                        break;
                    case ItemKind.Slider:
                        float v = 0f;
                        try { v = it.GetFloat(); } catch { }
                        Fill(r, CRowSoft);
                        float bw = 40f * s;
                        Btn(c, new Rect(r.x, r.y, bw, r.height), CRow, () => SliderStep(it, -1f));
                        Text(new Rect(r.x, r.y, bw, r.height), "-", sLabelC, acc);
                        Btn(c, new Rect(r.xMax - bw, r.y, bw, r.height), CRow, () => SliderStep(it, 1f));
                        Text(new Rect(r.xMax - bw, r.y, bw, r.height), "+", sLabelC, acc);
                        Rect mid = new Rect(r.x + bw + 8f * s, r.y, r.width - 2f * bw - 16f * s, r.height);
                        Text(mid, it.Label, sLabel, CTextDim);
                        Text(mid, FormatValue(v) + it.Suffix, sLabelR, CText);
                        // The bar fill is the value's position between Min and Max, clamped to
                        // 0..1. With Min 0, Max 10 and v 2.5 the bar fills a quarter of its width.
                        float frac = Mathf.Clamp01(Mathf.InverseLerp(it.Min, it.Max, v));
                        Fill(new Rect(mid.x, r.yMax - 4f * s, mid.width, 2f * s), COff);
                        Fill(new Rect(mid.x, r.yMax - 4f * s, mid.width * frac, 2f * s), acc);
                        break;
                    case ItemKind.Cycle:
                        string cur = "";
                        try { cur = it.GetText(); } catch { }
                        Btn(c, r, CRow, it.Click);
                        Text(txt, it.Label, sLabel, CText);
                        Text(txt, "< " + cur + " >", sLabelR, acc);
                        break;
                    case ItemKind.Page:
                        MenuPage target = it.Target;
                        Btn(c, r, it.HasTint ? it.Tint : CRow, () => { if (target != null) c.currentPage = target; });
                        Fill(new Rect(r.x, r.y + 4f * s, 4f * s, r.height - 8f * s), acc);
                        // When the target page has active entries, their count is shown before the
                        // arrow in the warning color.
                        int live = target != null ? c.CountActive(target) : 0;
                        Text(txt, it.Label, sLabel, CText);
                        Text(txt, (live > 0 ? live + "   " : "") + ">", sLabelR, live > 0 ? CWarn : acc);
                        break;
                    case ItemKind.Action:
                        // The color is chosen in order: the armed color first, then the item's
                        // tint, then the danger color.
                        Btn(c, r, c.IsArmed(it) ? CArmed : (it.HasTint ? it.Tint : CDanger), it.Click);
                        Text(r, ActionLabel(it), sLabelC, CText);
                        break;
                    case ItemKind.Header:
                        Text(new Rect(r.x + 2f * s, r.y, r.width, r.height - 4f * s), (it.Label ?? "").ToUpperInvariant(), sLabel, acc);
                        Fill(new Rect(r.x, r.yMax - 2f * s, r.width, 1f * s), new Color(1f, 1f, 1f, 0.15f));
                        break;
                    case ItemKind.Info:
                        Fill(r, CRowSoft);
                        Text(new Rect(r.x + 6f * s, r.y, r.width - 12f * s, r.height), ActionLabel(it), sWrap, CSub);
                        break;
                }
            }
        }

        /// <summary>
        /// Groups one menu item with a bool, a float and a string preference entry.
        /// </summary>
        private class StateSlot
        {
            public MenuItem It;
            public MelonPreferences_Entry<bool> B;
            public MelonPreferences_Entry<float> F;
            public MelonPreferences_Entry<string> S;
        }
    }
}

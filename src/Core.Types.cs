/*
 * Defines the small state classes that Core uses to track players, lobbies, guns, aim, spawns and
 * network traffic, plus the model behind its menu: items, pages and buttons. Many one-line
 * accessors wrap Core's settings fields so that menu items can bind to them through the Func and
 * Action delegates on MenuItem. Part of a static PcOverlay helper is also here. Its Poll method
 * reads the keyboard each frame to open and close the desktop overlay, keeps the mouse cursor
 * usable while the overlay is open, and restores the cursor's earlier state afterwards. Its
 * drawing helpers build cached GUI styles at a scale factor and queue button clicks into
 * Core.overlayActions.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using LabFusion.Network;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// A ban entry stored as four strings, with no parsing of the date.
        /// </summary>
        private class GuardBan { public string Plat; public string Name; public string Reason; public string Date; }

        /// <summary>
        /// Start and LastDrop begin at -1, and MinRatio begins at 1, so a new tracker starts with
        /// no recorded times and the highest ratio.
        /// </summary>
        private class GodTrack
        {
            public int Hits; public float Start = -1f; public float MinRatio = 1f; public float LastDrop = -1f;
            public float LastH; public float LastM; public int BadHealth; public int AvatarId; public readonly List<float> RegenHits = new List<float>();
        }
        /// <summary>
        /// Per-sender traffic tallies: message count and byte total, with Over and OverBytes kept
        /// as separate counters beside them.
        /// </summary>
        private class MsgCounter { public float Since; public int Count; public int Over; public long Bytes; public int OverBytes; }
        /// <summary>
        /// One player line in a lobby listing, with every field held as display text plus the HasFg
        /// flag.
        /// </summary>
        private sealed class LobbyPlayerRow
        {
            public string Name, User, Id, Fg, Watch;
            public bool HasFg;
        }
        /// <summary>
        /// A lobby listing row. Players starts as an empty list, so a new row never has a null
        /// player list, and Join holds the row's own join callback.
        /// </summary>
        private sealed class LobbyRow
        {
            public string Key, Name, Host, Code, Level, Mode, Privacy, FgHostVer, FgHostPlat;
            public int Count, Max, FgCount;
            public bool FgHost, Open;
            public List<LobbyPlayerRow> Players = new List<LobbyPlayerRow>();
            public Action Join;
        }
        /// <summary>
        /// A watchlist match seen in a lobby, with First and Last timestamps and a Seen count for
        /// repeated sightings.
        /// </summary>
        private sealed class WatchSighting
        {
            public string Key, Name, User, Id, Term, Lobby, Host, Code, Map;
            public int Players, Max;
            public DateTime First, Last;
            public int Seen;
            public bool Mine;
            public Action Join;
        }
        private class TpBack { public Vector3 Pos; public Vector3 SentTo; public string Plat; }
        /// <summary>
        /// Times holds shot times in arrival order, and Aim pairs a time with a direction. LastAmmo
        /// starts at -1, below any real ammo count.
        /// </summary>
        private class GunTrack { public readonly Queue<float> Times = new Queue<float>(); public float LastShot; public int NoDrop; public readonly List<KeyValuePair<float, Vector3>> Aim = new List<KeyValuePair<float, Vector3>>(); public Gun Gun; public float GunAt; public int LastAmmo = -1; }
        private class LastShotInfo { public float Time; public ushort GunId; public Gun Gun; }
        private class RecentSpawn { public ushort Id; public byte Owner; public float Time; }
        private class RecentShot { public float Time; public Vector3 Muzzle; public Vector3 Forward; public float Spread; public float TurnSpeed; }
        private class GrabOnMe { public byte Sender; public Handedness Hand; public float Since; public float BadSince = -1f; }
        private class DmgSample { public byte Shooter; public float K; public string Gun; }
        private class FreezeState { public Vector3 Pos; public float LastTp; public string Name; }
        private class AimEval { public float Time; public bool Sus; public float Angle; }
        /// <summary>
        /// Target defaults to 255, the largest byte value, until a target is assigned.
        /// </summary>
        private class AimShot { public float Time; public byte Target = 255; public float Dist; public bool Snap; public float Peak; public bool Hit, Head, Moving; }
        /// <summary>
        /// A new blocked word is on by default and not set to Everywhere.
        /// </summary>
        private class BlockedWord { public string Word; public bool Everywhere, On = true; }
        /// <summary>
        /// Queue and Counts are readonly, so each hold keeps the same collections for its lifetime
        /// and only their contents change.
        /// </summary>
        private class ApprovalHold { public byte SmallID; public string PlatformID; public string Name; public float Since; public readonly List<PendingSpawn> Queue = new List<PendingSpawn>(); public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(); }
        /// <summary>
        /// Per-interval network counters, with Types counting messages by type name.
        /// </summary>
        private class NetStat
        {
            public int Msgs, Spawns, Despawns, Owners, Damage, Kicks; public long Bytes;
            public readonly Dictionary<string, int> Types = new Dictionary<string, int>();
        }

        /// <summary>
        /// These wrappers have the shapes of MenuItem's GetBool/SetBool and GetFloat/SetFloat
        /// delegates, so a setting can be handed to a menu item as a method group.
        /// </summary>
        private float GetAvatarMax() => avatarMax;
        private void SetAvatarMax(float v) => avatarMax = v;
        private bool GetAntiLinks() => antiLinks;
        private void SetAntiLinks(bool v) => antiLinks = v;
        private bool GetShieldMode() => shieldMode;
        private void SetShieldMode(bool v) => shieldMode = v;
        private float GetMenuSize() => menuSize;
        private void SetMenuSize(float v) => menuSize = v;
        private float GetTextSize() => textSize;
        private void SetTextSize(float v) => textSize = v;
        /// <summary>
        /// Returns 1 or 0 to match MenuPage.Badge, which is a Func&lt;int&gt;.
        /// </summary>
        private int UpdateBadge() => updAvailable ? 1 : 0;
        private string InstalledText() => "Installed: v" + CurrentVersion();
        private string UpdateStatusText() => "Installed: v" + CurrentVersion() + "  |  " + updStatus;
        private bool GetCheckUpdates() => checkUpdates;
        private void SetCheckUpdates(bool v) => checkUpdates = v;
        /// <summary>
        /// Picks one of three texts. When the shield is active, it shows the count of dropped
        /// spawns. Otherwise the host gets a note that the shield is not needed, and everyone else
        /// sees OFF.
        /// </summary>
        private string ShieldStatusText() => ShieldActive ? "ACTIVE  |  " + shieldDropped.ToString() + " spawns ignored for you" : NetworkInfo.IsHost ? "Host: not needed, the whole server is protected" : "OFF";
        private int UpdateAvailableCount() => updAvailable ? 1 : 0;
        private void SetLimitAvatarSpam(bool v) => limitAvatarSpam = v;
        private string MenuHandName() => menuHand == 0 ? "Left" : "Right";
        /// <summary>
        /// 1 - menuHand swaps 0 and 1. fingerAnim is cleared at the same time.
        /// </summary>
        private void SwitchMenuHand() { menuHand = 1 - menuHand; fingerAnim = null; }
        /// <summary>
        /// Wraps through the values 0 to 4, so 4 goes back to 0.
        /// </summary>
        private void CycleMenuBind() { menuBind = (menuBind + 1) % 5; }
        /// <summary>
        /// The name getters clamp the stored index, so an out-of-range value still yields a valid
        /// name. For example, -3 shows the first name and 99 shows the last.
        /// </summary>
        private string AccentName() => AccentNames[Mathf.Clamp(menuAccent, 0, AccentNames.Length - 1)];
        private string TouchSafetyName() => TouchNames[Mathf.Clamp(touchSafety, 0, TouchNames.Length - 1)];
        /// <summary>
        /// The cycle methods wrap with modulo. With three names, index 2 steps to 0.
        /// </summary>
        private void CycleAccent() { menuAccent = (menuAccent + 1) % AccentNames.Length; }
        private void CycleTouchSafety() { touchSafety = (touchSafety + 1) % TouchNames.Length; }
        private string OverlayKeyName() => OverlayKeyNames[Mathf.Clamp(overlayKey, 0, OverlayKeyNames.Length - 1)];
        private void CycleOverlayKey() { overlayKey = (overlayKey + 1) % OverlayKeyNames.Length; }
        private float GetOverlayScale() => overlayScale;
        private void SetOverlayScale(float v) => overlayScale = v;
        private bool GetHaptics() => haptics;
        private void SetHaptics(bool v) => haptics = v;
        /// <summary>
        /// Resets the tutorial and then tells the user which hand the hint will appear over once
        /// the menu closes.
        /// </summary>
        private void ShowHintAgain() { ResetTutorial(); Notify("Close the menu: the hint will show above your " + (menuHand == 0 ? "left" : "right") + " hand", 4f); }
        private void CheckUpdatesNow() => CheckForUpdates(true);
        private void ToggleOverlay() => SetOverlayOpen(!overlayOpen);
        /// <summary>
        /// While the overlay is marked broken, only the failure notice is shown. Otherwise the text
        /// names the bound key, clamped the same way as OverlayKeyName.
        /// </summary>
        private string OverlayHelpText() => overlayBroken ? "Overlay disabled: this game build can't draw it (see log)" : "Press " + OverlayKeyNames[Mathf.Clamp(overlayKey, 0, OverlayKeyNames.Length - 1)] + " on the PC keyboard (click the game window first) to control FusionGuard with the mouse";
        private bool GetNotifications() => notifications;
        private void SetNotifications(bool v) => notifications = v;
        private bool GetSecPopup() => secPopup;
        private void SetSecPopup(bool v) => secPopup = v;
        private bool GetStrongHaptics() => strongHaptics;
        private void SetStrongHaptics(bool v) => strongHaptics = v;
        private bool GetWarnBannedJoin() => warnBannedJoin;
        private void SetWarnBannedJoin(bool v) => warnBannedJoin = v;
        /// <summary>
        /// Joins every term from WatchTerms with commas.
        /// </summary>
        private string WatchingText() => "Watching: " + string.Join(", ", WatchTerms());
        private bool GetWatchScanLobbies() => watchScanLobbies;
        private void SetWatchScanLobbies(bool v) => watchScanLobbies = v;
        /// <summary>
        /// Does nothing if the preference is null. Otherwise it restores the default list, clears
        /// watchSeen so old sightings do not carry over, and queues a save.
        /// </summary>
        private void ResetWatchlist() { if (watchPref != null) { watchPref.Value = DefaultWatchlist; watchSeen.Clear(); QueueSave(); } }
        private bool GetSecurityLogFile() => securityLogFile;
        private void SetSecurityLogFile(bool v) => securityLogFile = v;
        private bool GetNetDebug() => netDebug;
        private void SetNetDebug(bool v) => netDebug = v;
        private float GetNetSummarySecs() => netSummarySecs;
        private void SetNetSummarySecs(float v) => netSummarySecs = v;
        private bool GetAdminLogFile() => adminLogFile;
        private void SetAdminLogFile(bool v) => adminLogFile = v;
        private bool GetAdminVerbose() => adminVerbose;
        private void SetAdminVerbose(bool v) => adminVerbose = v;
        private float GetAdminSnapSecs() => adminSnapSecs;
        private void SetAdminSnapSecs(float v) => adminSnapSecs = v;
        private bool GetWatchAutoScan() => watchAutoScan;
        private void SetWatchAutoScan(bool v) => watchAutoScan = v;
        private float GetWatchScanMins() => watchScanMins;
        private void SetWatchScanMins(float v) => watchScanMins = v;
        private bool GetProtection() => protection;
        private bool GetAntiSpawn() => antiSpawn;

        private enum ItemKind { Page, Toggle, Slider, Cycle, Action, Info, Header }
        /// <summary>
        /// Holds delegates for every ItemKind. Target links to the page a Page item opens.
        /// </summary>
        private class MenuItem
        {
            public string Label, Suffix = "";
            public ItemKind Kind;
            public Func<bool> GetBool; public Action<bool> SetBool;
            public Func<float> GetFloat; public Action<float> SetFloat;
            public float Min, Max, Step;
            public Func<string> GetText;
            public Action Click;
            public MenuPage Target;
            public bool HasTint; public Color Tint;
            public string Key;
            public string ConfirmKey;
        }
        /// <summary>
        /// Parent links pages into a tree for going back, and Scroll keeps the page's scroll
        /// position.
        /// </summary>
        private class MenuPage
        {
            public string Title;
            public MenuPage Parent;
            public List<MenuItem> Items = new List<MenuItem>();
            public int Scroll;
            public bool NoSave;
            public object Tag;
            public Func<int> Badge;
            public string Desc;
        }
        /// <summary>
        /// A hit area given as a center point and half-extents, with the color to draw and the
        /// action to run.
        /// </summary>
        private class UiButton
        {
            public Renderer Rend;
            public Vector2 Center, Half;
            public Color Base;
            public Action Press;
            public string Key;
        }

        private static partial class PcOverlay
        {
            /// <summary>
            /// Set only while a saved cursor state is held, so that saved state is not overwritten.
            /// </summary>
            private static bool cursorSaved;
            private static bool oldVisible;
            private static CursorLockMode oldLock;
            private static GUIStyle sLabel, sLabelR, sLabelC, sTitle, sTitle2, sSmall, sSmallL, sWrap;
            private static bool loggedInputSystem;
            /// <summary>
            /// Only the first call after a restore saves the cursor state. Later calls while the
            /// overlay is open would otherwise save the already-visible, unlocked cursor as the
            /// "old" state.
            /// </summary>
            internal static void ShowCursor()
            {
                if (!cursorSaved) { oldVisible = Cursor.visible; oldLock = Cursor.lockState; cursorSaved = true; }
                Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            }
            /// <summary>
            /// Does nothing unless a state was saved. It clears the flag so the next ShowCursor
            /// saves a fresh state.
            /// </summary>
            internal static void RestoreCursor()
            {
                if (!cursorSaved) return;
                cursorSaved = false; Cursor.visible = oldVisible; Cursor.lockState = oldLock;
            }
            /// <summary>
            /// Returns false when no keyboard is present.
            /// </summary>
            private static bool KeyDown(Core c)
            {
                Keyboard kb = Keyboard.current;
                if (kb == null) return false;
                KeyControl key = null;
                // Indices 0 to 6 must follow the order of OverlayKeyNames, since CycleOverlayKey cycles through
                // that array. Any other value leaves key null and no press is reported.
                switch (c.overlayKey)
                {
                    case 0: key = kb.f6Key; break;
                    case 1: key = kb.f7Key; break;
                    case 2: key = kb.f8Key; break;
                    case 3: key = kb.f9Key; break;
                    case 4: key = kb.f10Key; break;
                    case 5: key = kb.f11Key; break;
                    case 6: key = kb.insertKey; break;
                }
                // wasPressedThisFrame is true only in the frame the key goes down, so holding the
                // key does not repeat the toggle.
                return key != null && key.wasPressedThisFrame;
            }
            /// <summary>
            /// Runs once per frame. It toggles the overlay on the bound key, closes it on Escape,
            /// and otherwise keeps the cursor free while the overlay is open.
            /// </summary>
            internal static void Poll(Core c)
            {
                bool toggle = false;
                // An input system failure is logged once, through loggedInputSystem, and the
                // toggle stays false.
                try { toggle = KeyDown(c); }
                catch (Exception ex)
                {
                    if (!loggedInputSystem) { loggedInputSystem = true; c.LoggerInstance.Warning("[Overlay] Unity Input System keyboard unavailable: " + ex.Message); }
                }
                float now = Time.realtimeSinceStartup;
                // 0.3-second debounce. A press at 10.0 s opens the overlay, and a second press at
                // 10.2 s is ignored.
                if (toggle && now - lastToggle > 0.3f)
                {
                    lastToggle = now;
                    c.SetOverlayOpen(!c.overlayOpen);
                }

                // Escape and the cursor handling below apply only while the overlay is open.
                if (!c.overlayOpen) return;

                bool escape = false;
                try { Keyboard kb = Keyboard.current; if (kb != null && kb.escapeKey.wasPressedThisFrame) escape = true; }
                catch { }

                // Escape shares lastToggle with the key, so Escape within 0.3 s of opening does
                // not close the overlay.
                if (escape && now - lastToggle > 0.3f)
                {
                    lastToggle = now;
                    c.SetOverlayOpen(false);
                }
                else
                {
                    // Re-shows the cursor every frame if anything hid or locked it while the
                    // overlay is open.
                    try { if (!Cursor.visible || Cursor.lockState != CursorLockMode.None) ShowCursor(); } catch { }
                }
            }
            /// <summary>
            /// Copies the base style and sets its size, alignment and weight. richText is off, so
            /// markup in the text is drawn literally.
            /// </summary>
            private static GUIStyle Make(GUIStyle from, int size, TextAnchor anchor, bool bold, bool wrap)
            {
                GUIStyle s = new GUIStyle(from);
                s.fontSize = size; s.alignment = anchor; s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                s.wordWrap = wrap; s.richText = false; s.clipping = TextClipping.Clip;
                s.normal.textColor = Color.white;
                s.normal.background = s.hover.background = s.active.background = null;   // no white button boxes
                return s;
            }
            private static void Styles(float k)
            {
                // Rebuilds the styles only on the first call or when the scale changes by 0.001 or
                // more. At k = 1.2, labels become 18 px, titles 23 px (22.8 rounded) and small
                // text 14 px (14.4 rounded).
                if (Mathf.Abs(k - styleScale) < 0.001f && sLabel != null) return;
                styleScale = k;
                GUIStyle basis = GUI.skin.label;
                sLabel = Make(basis, Mathf.RoundToInt(15f * k), TextAnchor.MiddleLeft, false, false);
                sLabelR = Make(basis, Mathf.RoundToInt(15f * k), TextAnchor.MiddleRight, true, false);
                sLabelC = Make(basis, Mathf.RoundToInt(15f * k), TextAnchor.MiddleCenter, true, false);
                sTitle = Make(basis, Mathf.RoundToInt(19f * k), TextAnchor.MiddleLeft, true, false);
                sSmall = Make(basis, Mathf.RoundToInt(12f * k), TextAnchor.MiddleCenter, false, false);
                sSmallL = Make(basis, Mathf.RoundToInt(12f * k), TextAnchor.MiddleLeft, false, false);
                sTitle2 = Make(basis, Mathf.RoundToInt(24f * k), TextAnchor.MiddleCenter, true, false);
                sWrap = Make(basis, Mathf.RoundToInt(13f * k), TextAnchor.MiddleCenter, false, true);
            }
            private static void Fill(Rect r, Color col)
            {
                // Tints the white texture with col and then restores GUI.color, so later draws are
                // not tinted.
                Color old = GUI.color; GUI.color = col; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
            }
            private static void Text(Rect r, string s, GUIStyle st, Color col)
            {
                // A null string is drawn as empty, and the content color is restored afterwards.
                Color old = GUI.contentColor; GUI.contentColor = col; GUI.Label(r, s ?? "", st); GUI.contentColor = old;
            }
            private static void Btn(Core c, Rect r, Color bg, Action click)
            {
                // While the mouse is over the button, the fill blends 30% toward the accent color.
                bool over = r.Contains(Event.current.mousePosition);
                Fill(r, over ? Color.Lerp(bg, c.Accent(), 0.3f) : bg);
                // An invisible button over the filled rectangle catches the click. The action is
                // added to overlayActions instead of being run during the GUI call, and a null
                // click draws the button but queues nothing.
                if (GUI.Button(r, "", sSmall) && click != null) c.overlayActions.Add(click);
            }
        }
    }
}

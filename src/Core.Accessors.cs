/*
 * Holds the static lookup tables, word lists, patterns and colour palette of the partial Core mod
 * class, plus a long run of small accessors over per-instance settings and counters. Most Get/Set
 * pairs read or assign a single field, while a few setters also mark the preset as custom, post a
 * notification or reset cached lobby state. The status-text methods turn counters and flags into
 * display strings, and several index the name arrays by stored integers, so those integers must
 * stay inside the array ranges. Lobby-list callbacks are passed through RunOnMain rather than
 * handled where they arrive.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Data;
using LabFusion.Extensions;
using LabFusion.Network;
using LabFusion.Patching;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Utilities;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Events;
using Il2CppSLZ.Marrow.Audio;

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Starts at -1, which is neither 0 nor 1.
        /// </summary>
        static int _isQuest = -1;
        /// <summary>
        /// Indexed directly by preset in ProtText and PresetLabel without clamping, so preset must
        /// stay within 0 to 4. Index 4 is Custom, which has no entry in PresetThreshold or
        /// PresetWindow.
        /// </summary>
        static readonly string[] PresetNames = { "Low", "Normal", "High", "Max", "Custom" };
        static readonly string[] SpawnPermNames = { "Normal", "Trusted", "Blocked" };

        /// <summary>
        /// Read through PermIndex in ServerOpsText, so PermIndex must return a value from 0 to 3.
        /// </summary>
        static readonly string[] PermNames = { "Guest", "Default", "Operator", "Owner" };
        /// <summary>
        /// Entry i pairs with PresetNames[i] and PresetWindow[i]. For example, index 2 (High) gives
        /// threshold 8 and window 3. There are only four entries, so Custom (index 4) must not be
        /// used here.
        /// </summary>
        static readonly float[] PresetThreshold = { 40f, 15f, 8f, 4f };
        static readonly float[] PresetWindow = { 3f, 3f, 3f, 2f };

        static readonly string[] TouchNames = { "Normal", "Strict" };

        /// <summary>
        /// Rainbow, the sixth name, has no matching entry in AccentColors, so AccentColors can only
        /// be indexed from 0 to 4.
        /// </summary>
        static readonly string[] AccentNames = { "Cyan", "Purple", "Green", "Orange", "Pink", "Rainbow" };
        static readonly Color[] AccentColors = {
            new Color(0.20f, 0.85f, 1.00f, 1f), new Color(0.66f, 0.45f, 1.00f, 1f),
            new Color(0.25f, 0.90f, 0.50f, 1f), new Color(1.00f, 0.60f, 0.20f, 1f),
            new Color(1.00f, 0.40f, 0.75f, 1f)
        };

        /// <summary>
        /// Every entry is lowercase.
        /// </summary>
        static readonly string[] GunFxWords = { "muzzle", "tracer", "tracers", "casing", "casings", "shellcasing", "brass" };
        static readonly string[] FxWords =
        {
            "vfx", "fx", "particle", "particles", "smoke", "explosion", "explosions", "spark", "sparks", "effect", "effects",
            "firework", "fireworks", "confetti", "fog", "nuke", "blood", "splash", "flash"
        };
        /// <summary>
        /// HashSet with the default comparer, so lookups are case-sensitive and ordinal. The kinds
        /// hijack, damage and faketp appear only in this set.
        /// </summary>
        static readonly HashSet<string> SevereKinds = new HashSet<string>
        {
            "kickcheat", "spoof", "badpose", "flood", "hijack", "fakekick", "fakeperm", "remotefire", "damage", "faketp"
        };
        /// <summary>
        /// Overlaps with SevereKinds, but nukespam appears only here, and hijack, damage and faketp
        /// do not appear here.
        /// </summary>
        static readonly HashSet<string> ScoreKinds = new HashSet<string>
        {
            "kickcheat", "spoof", "fakekick", "fakeperm", "flood", "badpose", "remotefire", "nukespam"
        };
        /// <summary>
        /// Anchored at both ends, so the whole string must be the 8-4-4-4-12 hex form with hyphens,
        /// in either case of letters. A valid GUID with surrounding braces or spaces does not
        /// match.
        /// </summary>
        static readonly Regex GuidBarcode = new Regex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
        /// <summary>
        /// Because this is a readonly false value, ServerOpsText always returns the wording that
        /// does not name the host's mod.
        /// </summary>
        internal static readonly bool ShowFgUsers = false;
        /// <summary>
        /// A fixed point 4000 units straight down from the world origin.
        /// </summary>
        static readonly Vector3 VanishSpot = new Vector3(0f, -4000f, 0f);
        /// <summary>
        /// Every entry is lowercase.
        /// </summary>
        static readonly string[] CheatModNames = { "nyro", "nyroclient", "mrlarp" };
        /// <summary>
        /// Starts at -99, well before any non-negative time value.
        /// </summary>
        static float lastLocalFire = -99f;
        static float lastLocalHeld = -99f;
        static float selfHitNote = -99f;
        /// <summary>
        /// Reflection lookup of a public instance field. GetField returns null when no such field
        /// exists, so any use must handle null.
        /// </summary>
        static readonly FieldInfo _discPlatF = typeof(DisconnectMessageData).GetField("PlatformID", BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Same lookup as above, for the Reason field, with the same null case.
        /// </summary>
        static readonly FieldInfo _discReasonF = typeof(DisconnectMessageData).GetField("Reason", BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Maps an int layer key to a bool, so each key's result is stored once and reused.
        /// </summary>
        static readonly Dictionary<int, bool> solidLayerCache = new Dictionary<int, bool>();
        /// <summary>
        /// Every entry is lowercase.
        /// </summary>
        static readonly string[] SoftLayerWords =
        {
            "ignore", "nocollide", "trigger", "player", "ui", "water", "block", "clip", "nav", "invisible", "socket",
            "deciverse", "feet", "hand", "interactable", "ragdoll", "effect", "fx"
        };
        static readonly Handedness HandLeft = Handedness.LEFT;
        static readonly Regex LinkRegex = new Regex(
            "(https?://|www\\.|discord\\.gg|discord\\.com/invite|\\b[a-z0-9-]{2,}\\.(com|net|org|gg|fun|xyz|io|ru|tk|ly|me|tv|site|online|shop)\\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly string[] AmmoWords = { "magazine", "magazines", "mag", "mags", "ammo", "clip", "clips", "shell", "shells", "cartridge", "battery", "cell" };
        static readonly string[] DefaultBlockedItems = { "!nuke", "missile", "explosion", "explosive", "bomb", "c4", "!void spawn", "!void orb" };
        static readonly string[] AllowedItemWords = { "rpg", "launcher", "bazooka" };
        /// <summary>
        /// GetLaserAxis clamps its index into this array, and LaserCycleAxis wraps its index over
        /// this array.
        /// </summary>
        static readonly string[] LaserAxes = { "Controller", "Hand", "Finger" };
        static readonly string[] ExplosiveWords =
        {
            "explosive", "explosion", "grenade", "bomb", "c4", "missile", "rocket", "nuke", "mine", "landmine", "dynamite",
            "tnt", "claymore", "detonator", "frag", "molotov", "warhead"
        };
        /// <summary>
        /// Starts at -1, a value that is not a real managed thread id.
        /// </summary>
        static int mainThreadId = -1;
        /// <summary>
        /// Thread-safe queue of pending actions, so different threads can enqueue without a lock.
        /// </summary>
        static readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();

        // UI palette
        static readonly Color CBg = new Color(0.05f, 0.055f, 0.07f, 1f);
        static readonly Color CTop = new Color(0.075f, 0.082f, 0.104f, 1f);
        static readonly Color CSide = new Color(0.068f, 0.075f, 0.096f, 1f);
        static readonly Color CCard = new Color(0.108f, 0.118f, 0.150f, 1f);
        static readonly Color CInfo = new Color(0.080f, 0.088f, 0.112f, 1f);
        static readonly Color CChip = new Color(0.155f, 0.168f, 0.212f, 1f);
        static readonly Color CTrack = new Color(0.215f, 0.228f, 0.275f, 1f);
        static readonly Color COn = new Color(0.20f, 0.80f, 0.45f, 1f);
        static readonly Color COff = new Color(0.30f, 0.32f, 0.38f, 1f);
        static readonly Color CText = new Color(0.95f, 0.96f, 1f, 1f);
        static readonly Color CTextDim = new Color(0.76f, 0.79f, 0.87f, 1f);
        static readonly Color CSub = new Color(0.55f, 0.60f, 0.70f, 1f);
        static readonly Color CGood = new Color(0.11f, 0.42f, 0.25f, 1f);
        static readonly Color CDanger = new Color(0.50f, 0.12f, 0.15f, 1f);
        static readonly Color CArmed = new Color(0.90f, 0.15f, 0.12f, 1f);
        static readonly Color CWarn = new Color(1.00f, 0.78f, 0.30f, 1f);
        static readonly Color CAlert = new Color(1.00f, 0.45f, 0.45f, 1f);
        // Older names alias the palette.
        static readonly Color CHeader = CTop;
        /// <summary>
        /// The alias fields copy the palette values when the class initialises, so changing a
        /// palette entry here also changes each alias built from it.
        /// </summary>
        static readonly Color CRow = CCard;
        static readonly Color CRowSoft = CInfo;
        static readonly Color CTile = CCard;
        static readonly Color CNav = CChip;
        static readonly Color TLoad = new Color(0.13f, 0.50f, 0.30f, 1f);
        static readonly Color TTrust = new Color(0.12f, 0.36f, 0.55f, 1f);
        static readonly Color TRefuse = new Color(0.45f, 0.10f, 0.12f, 1f);
        static readonly Color TBlock = new Color(0.30f, 0.05f, 0.06f, 1f);
        static readonly Color TFrozen = new Color(0.10f, 0.32f, 0.72f, 1f);

        // Category colours: each settings block gets its own hue.
        static readonly Color KAlerts    = new Color(1.00f, 0.56f, 0.26f, 1f);
        static readonly Color KPlayers   = new Color(0.38f, 0.66f, 1.00f, 1f);
        static readonly Color KServer    = new Color(0.68f, 0.52f, 1.00f, 1f);
        static readonly Color KSpawns    = new Color(1.00f, 0.80f, 0.30f, 1f);
        static readonly Color KParticles = new Color(1.00f, 0.46f, 0.76f, 1f);
        static readonly Color KCheat     = new Color(1.00f, 0.36f, 0.40f, 1f);
        static readonly Color KNetwork   = new Color(0.30f, 0.86f, 0.76f, 1f);
        static readonly Color KSettings  = new Color(0.66f, 0.70f, 0.78f, 1f);

        // Shader candidates for the UI materials, in order.
        static readonly string[] ShaderNames =
        {
            "Hidden/Internal-Colored",
            "Universal Render Pipeline/Unlit",
            "Unlit/Color",
            "Sprites/Default",
            "UI/Default",
        };

        /// <summary>
        /// Eight entries, with Off last.
        /// </summary>
        static readonly string[] OverlayKeyNames =
        {
            "F6","F7","F8","F9","F10","F11","Insert","Off",
        };

        /// <summary>
        /// The lambda captures info, so the same callback object reaches OnLobbyList when RunOnMain
        /// invokes it, not on the calling path.
        /// </summary>
        void QueueLobbyList(LabFusion.Network.IMatchmaker.MatchmakerCallbackInfo info) => RunOnMain(() => OnLobbyList(info));
        /// <summary>
        /// Sums the sizes of the holds, alerts and approvals collections into one pending count.
        /// </summary>
        int HoldsCount() => holds.Count + alerts.Count + approvals.Count;
        int FxHistoryCount() => WatchActiveCount();
        /// <summary>
        /// Checks in a fixed order. Protection off short-circuits first. Otherwise the host/client
        /// wording is picked, and the preset name is always appended. For example, a client with
        /// clientFilter on and preset 1 gets "Client: anti-crash for you  |  Normal".
        /// </summary>
        string ProtText()
        {
            if (!protection) return "Protection is OFF";
            return (NetworkInfo.IsHost
                        ? (hostFilter ? "Host: filtering the whole server" : "Host: server filter OFF")
                        : (clientFilter ? "Client: anti-crash for you" : "Client: filter OFF"))
                   + "  |  " + PresetNames[preset];
        }
        string PresetLabel() => PresetNames[preset];
        float GetThreshold() => threshold;
        /// <summary>
        /// Any manual change to threshold calls MarkCustom after the assignment.
        /// </summary>
        void SetThreshold(float v) { threshold = v; MarkCustom(); }
        float GetWindow() => window;
        /// <summary>
        /// Same as SetThreshold: the new window is stored first, then MarkCustom runs.
        /// </summary>
        void SetWindow(float v) { window = v; MarkCustom(); }
        bool GetAskExplosives() => askExplosives;
        void SetAskExplosives(bool v) { askExplosives = v; }
        bool GetBlockItems() => blockItems;
        void SetBlockItems(bool v) { blockItems = v; }
        bool GetNoExplosiveExceptions() => noExplosiveExceptions;
        void SetNoExplosiveExceptions(bool v) { noExplosiveExceptions = v; }
        /// <summary>
        /// Counts only entries whose On is true, not the list length.
        /// </summary>
        int GetBlockedCount() => blockedItems.Count(x => x.On);
        bool GetLaserOn() => laserOn;
        /// <summary>
        /// The clamp keeps an out-of-range stored axis usable. For example, laserAxis 7 reads as
        /// Finger and -1 reads as Controller.
        /// </summary>
        string GetLaserAxis() => LaserAxes[Mathf.Clamp(laserAxis, 0, LaserAxes.Length - 1)];
        /// <summary>
        /// Wraps through the three axes: 0→1→2→0. A negative laserAxis would give a negative
        /// remainder here.
        /// </summary>
        void LaserCycleAxis() { laserAxis = (laserAxis + 1) % LaserAxes.Length; }
        int GetBlacklistCount() => blacklist.Count;
        bool GetNukeKick() => kickNukeSpam;
        void SetNukeKick(bool v) => kickNukeSpam = v;
        float GetNukeKickAt() => nukeKickAt;
        void SetNukeKickAt(float v) => nukeKickAt = v;
        float GetExplosiveKickAt() => explosiveKickAt;
        void SetExplosiveKickAt(float v) => explosiveKickAt = v;
        /// <summary>
        /// The time spans in this string are fixed text. Only spawnKicks changes.
        /// </summary>
        string NukeStatusText() => "Nukes counted over 2 min, explosives over 1 min  |  " + spawnKicks + " kick(s)";

        bool GetHostFilter() => hostFilter;
        void SetHostFilter(bool v) => hostFilter = v;
        bool GetClientFilter() => clientFilter;
        void SetClientFilter(bool v) => clientFilter = v;
        bool GetTrustHost() => trustHost;
        void SetTrustHost(bool v) => trustHost = v;
        bool GetAllowPerms() => allowPerms;
        void SetAllowPerms(bool v) => allowPerms = v;
        bool GetQuarantine() => quarantineOn;
        void SetQuarantine(bool v) => quarantineOn = v;
        float GetQuarantineSecs() => quarantineSecs;
        void SetQuarantineSecs(float v) => quarantineSecs = v;
        float GetLoadSpeed() => loadSpeed;
        void SetLoadSpeed(float v) => loadSpeed = v;
        float GetMaxQueue() => maxQueue;
        void SetMaxQueue(float v) => maxQueue = v;
        bool GetAutoOpen() => autoOpen;
        void SetAutoOpen(bool v) => autoOpen = v;
        bool GetAutoClose() => autoClose;
        void SetAutoClose(bool v) => autoClose = v;
        bool GetWarnHold() => warnHold;
        void SetWarnHold(bool v) => warnHold = v;
        bool GetWarnBlocked() => warnBlocked;
        void SetWarnBlocked(bool v) => warnBlocked = v;
        bool GetLogAll() => logAll;
        void SetLogAll(bool v) => logAll = v;
        /// <summary>
        /// Shows the count of activeFx and the sum of fxDropped and fxCapped as a single stopped
        /// figure.
        /// </summary>
        string FxActiveText() => activeFx.Count + " active  |  " + (fxDropped + fxCapped) + " stopped";
        void ClearNow() => ClearAllParticles(false);
        void ClearForced() => ClearAllParticles(true);

        bool GetBlockAllFx() => blockAllFx;
        /// <summary>
        /// The field is always assigned, but the notification is skipped while loadingState is
        /// true. That means restoring saved settings does not produce a message.
        /// </summary>
        void SetBlockAllFx(bool v) { blockAllFx = v; if (!loadingState) Notify(v ? "No more particles from other players" : "Particles from others allowed", 2f); }
        bool GetFxFilter() => fxFilter;
        void SetFxFilter(bool v) => fxFilter = v;
        float GetFxThreshold() => fxThreshold;
        void SetFxThreshold(float v) => fxThreshold = v;
        float GetFxWindow() => fxWindow;
        void SetFxWindow(float v) => fxWindow = v;
        float GetMaxActiveFx() => maxActiveFx;
        void SetMaxActiveFx(float v) => maxActiveFx = v;
        bool GetLimitSpawnFx() => limitSpawnFx;
        void SetLimitSpawnFx(bool v) => limitSpawnFx = v;
        float GetSpawnFxPerSec() => spawnFxPerSec;
        void SetSpawnFxPerSec(float v) => spawnFxPerSec = v;
        /// <summary>
        /// Joins three counters. No settings flag is read here.
        /// </summary>
        string FxStatusText() => combatBlocked + " hit(s) blocked  |  " + disarms + " disarmed  |  " + godAlerts + " god";
        bool GetAntiCheatDamage() => antiCheatDamage;
        void SetAntiCheatDamage(bool v) => antiCheatDamage = v;
        bool GetAntiNoShotDamage() => antiNoShotDamage;
        void SetAntiNoShotDamage(bool v) => antiNoShotDamage = v;
        bool GetAntiWallbang() => antiWallbang;
        void SetAntiWallbang(bool v) => antiWallbang = v;
        bool GetAntiKillAir() => antiKillAir;
        void SetAntiKillAir(bool v) => antiKillAir = v;
        float GetKillAirPct() => killAirPct;
        void SetKillAirPct(float v) => killAirPct = v;
        float GetMeleeRange() => meleeRange;
        void SetMeleeRange(float v) => meleeRange = v;
        string DamageAllowText()
        {
            // When the list is empty, a fixed message is returned. Otherwise up to the first four
            // values in dictionary enumeration order are joined. For example, six entries show
            // four names followed by "...".
            if (damageAllow.Count == 0) return "False Alarm list: empty (everyone is checked)";
            return "/!\\ NOT checked (False Alarm list): " + string.Join(", ", damageAllow.Values.Take(4))
                 + (damageAllow.Count > 4 ? "..." : "");
        }
        /// <summary>
        /// Clears the list and always posts the notification, even if it was already empty.
        /// </summary>
        void ClearDamageAllow() { damageAllow.Clear(); Notify("Nobody is ignored by the damage check anymore", 2f); }
        bool GetAntiGodGuns() => antiGodGuns;
        void SetAntiGodGuns(bool v) => antiGodGuns = v;
        float GetFireRateMargin() => fireRateMargin;
        void SetFireRateMargin(float v) => fireRateMargin = v;
        bool GetAntiInfiniteAmmo() => antiInfiniteAmmo;
        void SetAntiInfiniteAmmo(bool v) => antiInfiniteAmmo = v;
        bool GetDetectDmgMult() => detectDmgMult;
        void SetDetectDmgMult(bool v) => detectDmgMult = v;
        /// <summary>
        /// The factors in this string are fixed text. Only multAlerts varies.
        /// </summary>
        string MultiplierText() => "Multiplier: x1.4 = warning, x2 = gun removed (host)  |  " + multAlerts + " alert(s)";
        /// <summary>
        /// DmgRefGuns supplies the only live number in this string.
        /// </summary>
        string MultiplierInfo() => "Reference: your hits (" + DmgRefGuns() + " gun(s) saved),"
                                 + " else normal bullet: x2.2 = gun removed";
        bool GetAntiRemoteFire() => antiRemoteFire;
        void SetAntiRemoteFire(bool v) => antiRemoteFire = v;
        bool GetAntiSlowMo() => antiSlowMo;
        void SetAntiSlowMo(bool v) => antiSlowMo = v;
        string AmmoStatusText() => ammoAlerts + " ammo alert(s)";

        bool GetDetectAimLock() => detectAimLock;
        void SetDetectAimLock(bool v) => detectAimLock = v;
        float GetAimHeadshots() => aimHeadshots;
        void SetAimHeadshots(float v) => aimHeadshots = v;
        float GetAimDistance() => aimDistance;
        void SetAimDistance(float v) => aimDistance = v;
        /// <summary>
        /// The float settings are rounded only for display. The stored values stay unchanged.
        /// </summary>
        string AimlockStatusText() => "Aimbot: " + Mathf.RoundToInt(aimHeadshots) + " headshots > " + Mathf.RoundToInt(aimDistance) + " m, moving target, 0 miss  |  " + aimLockAlerts + " alert(s)";
        bool GetAntiSilentAim() => antiSilentAim;
        void SetAntiSilentAim(bool v) => antiSilentAim = v;
        float GetSilentShots() => silentShots;
        void SetSilentShots(float v) => silentShots = v;
        /// <summary>
        /// Same rounding rule as the aimbot text: silentShots is shown as a whole number, and the
        /// 30 s and 60 % figures are fixed.
        /// </summary>
        string SilentAimStatusText() => "Silent aim: " + Mathf.RoundToInt(silentShots) + "+ odd hits in 30 s (> 60 %)  |  " + aimAlerts + " alert(s)";
        bool GetGodDetect() => godDetect;
        void SetGodDetect(bool v) => godDetect = v;
        float GetGodHits() => godHits;
        void SetGodHits(float v) => godHits = v;
        bool GetAntiHealthHack() => antiHealthHack;
        void SetAntiHealthHack(bool v) => antiHealthHack = v;
        /// <summary>
        /// The net figure adds ten separate counters, so any new network counter has to be added to
        /// this sum to appear.
        /// </summary>
        string KickStatusText() => kicksBlocked + " kicks  |  "
            + (netBlocked + foreignDespawns + badPoses + floodDropped + remoteFireBlocked + spoofBlocked
               + triggersBlocked + tpBlocked + ghostDropped + grabsBlocked) + " net  |  "
            + joinsDenied + " joins denied";

        bool GetShareLobbyFg() => shareLobbyFg;
        /// <summary>
        /// Besides storing the flag, this clears lobbyFgSig and resets nextLobbyFgWrite to 0, so
        /// later steps that compare against these values do not see the state from before the
        /// change.
        /// </summary>
        void SetShareLobbyFg(bool v) { shareLobbyFg = v; lobbyFgSig = null; nextLobbyFgWrite = 0f; }
        bool GetAntiKickServer() => antiKickServer;
        void SetAntiKickServer(bool v) => antiKickServer = v;
        bool GetConfirmOpKicks() => confirmOpKicks;
        void SetConfirmOpKicks(bool v) => confirmOpKicks = v;
        bool GetAntiFakeKick() => antiFakeKick;
        void SetAntiFakeKick(bool v) => antiFakeKick = v;
        bool GetAntiSpoof() => antiSpoof;
        void SetAntiSpoof(bool v) => antiSpoof = v;
        bool GetAntiFakePerms() => antiFakePerms;
        void SetAntiFakePerms(bool v) => antiFakePerms = v;
        bool GetKickNotifs() => kickNotifs;
        void SetKickNotifs(bool v) => kickNotifs = v;
        /// <summary>
        /// Chooses the message from FusionCompat.StringIds. When that is false, a fixed string is
        /// returned and neither eosNativeOn nor ghostDropped is read.
        /// </summary>
        string EosNativeStatus() => FusionCompat.StringIds
            ? "Fusion native check (Epic): " + (eosNativeOn ? "re-enabled" : "unavailable") + "  |  " + ghostDropped + " ghost packets"
            : "SteamVR: Fusion native check already active";

        /// <summary>
        /// Checks in order: no server, host, host running the guard, then rank. Only the last
        /// branch calls Required and MyLevel. For example, with kickLevel at Operator and your
        /// level at Default, the kick part reads "no".
        /// </summary>
        string ServerOpsText()
        {
            if (!NetworkInfo.HasServer) return "Not in a server";
            if (NetworkInfo.IsHost) return "Host: crash spam = his props despawn (ban: your SUS sanctions)";
            if (HostHasGuard()) return ShowFgUsers ? "Host has FusionGuard: your auto kicks are off (manual only)" : "Auto kicks are off on this server (manual only)";
            // Required fills both levels through out parameters, and each level is compared with
            // >= against the caller's own level.
            Required(out var kickLevel, out var banLevel);
            var mine = MyLevel();
            return "Your rank: " + PermNames[PermIndex(mine)]
                 + "  |  kick " + (mine >= kickLevel ? "OK" : "no")
                 + "  |  ban " + (mine >= banLevel ? "OK" : "no")
                 + "  |  " + autoBans + " auto kick(s)";
        }
        bool GetOperatorMode() => operatorMode;
        void SetOperatorMode(bool v) => operatorMode = v;
        bool GetAutoBanCrashSpam() => autoBanCrashSpam;
        void SetAutoBanCrashSpam(bool v) => autoBanCrashSpam = v;
        bool GetHostCrashDespawn() => hostCrashDespawn;
        void SetHostCrashDespawn(bool v) => hostCrashDespawn = v;
        float GetCrashSpamSecs() => crashSpamSecs;
        void SetCrashSpamSecs(float v) => crashSpamSecs = v;
        bool GetAutoSanctions() => autoSanctions;
        void SetAutoSanctions(bool v) => autoSanctions = v;
        float GetSanctionBlockAt() => sanctionBlockAt;
        void SetSanctionBlockAt(float v) => sanctionBlockAt = v;
        float GetSanctionKickAt() => sanctionKickAt;
        void SetSanctionKickAt(float v) => sanctionKickAt = v;
        float GetSanctionBanAt() => sanctionBanAt;
        void SetSanctionBanAt(float v) => sanctionBanAt = v;
        bool GetAntiRejoin() => antiRejoin;
        void SetAntiRejoin(bool v) => antiRejoin = v;
        bool GetEpicAccountCheck() => epicAccountCheck;
        void SetEpicAccountCheck(bool v) => epicAccountCheck = v;

        bool GetAntiBadPose() => antiBadPose;
        void SetAntiBadPose(bool v) => antiBadPose = v;
        bool GetAntiFlood() => antiFlood;
        void SetAntiFlood(bool v) => antiFlood = v;
        /// <summary>
        /// Like the other setters, this has no range check, so any value the caller passes is
        /// stored as is.
        /// </summary>
        float GetFloodLimit() => floodLimit;
        void SetFloodLimit(float v) => floodLimit = v;
        float GetFloodKB() => floodKB;
        void SetFloodKB(float v) => floodKB = v;
        bool GetAntiGamemodeTriggers() => antiGamemodeTriggers;
        void SetAntiGamemodeTriggers(bool v) => antiGamemodeTriggers = v;
        bool GetLimitTeleports() => limitTeleports;
        void SetLimitTeleports(bool v) => limitTeleports = v;
        bool GetAntiFakeTp() => antiFakeTp;
        void SetAntiFakeTp(bool v) => antiFakeTp = v;
        bool GetAntiHijack() => antiHijack;
        void SetAntiHijack(bool v) => antiHijack = v;
        bool GetAntiForeignDespawn() => antiForeignDespawn;
        void SetAntiForeignDespawn(bool v) => antiForeignDespawn = v;
        /// <summary>
        /// Read-only access to limitAvatarSpam. Unlike its neighbours, it has no paired setter in
        /// this part of the class.
        /// </summary>
        bool GetLimitAvatarSpam() => limitAvatarSpam;
    }
}

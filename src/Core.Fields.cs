using MelonLoader;
using HarmonyLib;
using LabFusion.Representation;
using LabFusion.Player;
using LabFusion.Network;
using LabFusion.Data;
using LabFusion.Scene;
using UnityEngine;
using System;
using System.Linq;
using LabFusion.Utilities;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.AI;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Interaction;

namespace FusionGuard {
    public partial class Core : MelonMod {
        // ---------------- settings ----------------
        bool protection = true;
        /// <summary>
        /// Spawn blocking starts off while protection starts on, so blocking every spawn is
        /// something the user has to turn on.
        /// </summary>
        bool antiSpawn = false;
        bool allowPerms = true;
        int preset = 1;
        /// <summary>
        /// With the defaults, 15 spawns in a 3 second window averages 5 per second. Shrinking the
        /// window while the threshold stays the same makes the limit stricter.
        /// </summary>
        float threshold = 15f;
        float window = 3f;
        float loadSpeed = 4f;
        float maxQueue = 1500f;
        bool trustHost = true;
        bool autoOpen = true;
        bool autoClose = true;
        bool notifications = true;

        // split filters
        bool hostFilter = true;
        bool clientFilter = true;

        bool warnHold = true;
        bool warnBlocked = true;
        bool logAll = false;

        bool blockItems = true;

        bool askExplosives = true;
        bool noExplosiveExceptions = true;

        bool fxFilter = true;
        /// <summary>
        /// With the defaults, 10 effects in 3 seconds averages about 3.3 per second, a third of the
        /// 10 per second in spawnFxPerSec.
        /// </summary>
        float fxThreshold = 10f;
        float fxWindow = 3f;
        float maxActiveFx = 40f;
        bool blockAllFx = false;
        bool limitSpawnFx = true;
        float spawnFxPerSec = 10f;

        // anti cheat / security
        bool antiCheatDamage = true;
        bool autoKick = true;
        /// <summary>
        /// This counts strikes but is held as a float, so an integer count of 3 compares equal to
        /// 3f.
        /// </summary>
        float kickStrikes = 3f;
        float meleeRange = 3f;
        bool antiKickServer = true;
        bool antiFakeKick = true;
        bool kickNotifs = true;
        bool secPopup = true;
        bool godDetect = true;
        bool confirmOpKicks = false;
        bool antiFakePerms = true;
        bool antiHijack = true;
        bool antiForeignDespawn = true;
        bool limitAvatarSpam = true;
        bool antiHealthHack = true;
        float godHits = 10f;
        bool antiBadPose = true;
        bool antiFlood = true;
        float floodLimit = 3000f;   // messages this lobby, per sender
        float floodKB = 512f;       // kilobytes this lobby, per sender
        bool antiGamemodeTriggers = true;
        bool antiFakeTp = true;
        bool limitTeleports = true;

        // operator mode: this mod doubles as a lobby manager
        bool operatorMode = true;
        bool autoBanCrashSpam = true;
        bool hostCrashDespawn = true;
        bool kickNukeSpam = true;
        /// <summary>
        /// The defaults keep the nuke kick count (2) below the general explosive kick count (6).
        /// </summary>
        float nukeKickAt = 2f;
        float explosiveKickAt = 6f;
        float crashSpamSecs = 5f;

        // anti disarm (shield mode)
        bool shieldMode = false;

        // combat cheat guard
        bool antiGodGuns = true;
        bool antiSilentAim = true;
        bool detectAimLock = true;
        bool antiInfiniteAmmo = true;
        bool antiWallbang = true;
        bool antiNoShotDamage = true;
        bool antiRemoteGrab = true;
        bool antiFling = true;
        float flingSpeed = 60f;
        bool warnBannedJoin = true;
        bool watchScanLobbies = true;
        bool detectDmgMult = true;
        bool antiKillAir = true;
        bool antiRemoteFire = true;
        bool antiSlowMo = true;
        bool antiLinks = true;
        float avatarMax = 6f;
        bool applyingPreset = false;

        // ui
        int menuBind = 1;          // 0 hand / 1 palm 3s / 2 keyboard N / 3 B+Y together
        int menuHand = 0;          // 0 left / 1 right
        int menuAccent = 0;        // palette
        float menuSize = 1f;
        float textSize = 1f;
        bool haptics = true;
        int touchSafety = 0;       // 0 off / 1 scare 25% / 2 warn 50% / 3 act 100%
        readonly List<Material> hintMats = new List<Material>();  // bindings hint text fades with the menu

        // updater
        bool checkUpdates = true;
        string updStatus = "Not checked yet";

        // combat thresholds
        float aimHeadshots = 5f;
        float aimDistance = 15f;
        float silentShots = 4f;
        float fireRateMargin = 50f;
        float killAirPct = 50f;

        // ---------------- runtime state ----------------
        readonly Dictionary<byte, Queue<float>> recent = new Dictionary<byte, Queue<float>>();

        readonly Dictionary<byte, PlayerHold> holds = new Dictionary<byte, PlayerHold>();

        // verdicts: barcodes that are always allowed / blocked, no prompting
        readonly Dictionary<string, string> blocked = new Dictionary<string, string>();
        readonly Dictionary<string, string> trusted = new Dictionary<string, string>();

        // effects (on-hit blood / impact sparks / muzzle flash)
        readonly Dictionary<string, string> fxBlocked = new Dictionary<string, string>();
        readonly Dictionary<byte, Queue<float>> recentFx = new Dictionary<byte, Queue<float>>();
        readonly Dictionary<byte, Queue<float>> recentAmmo = new Dictionary<byte, Queue<float>>();
        readonly Dictionary<string, bool> fxCache = new Dictionary<string, bool>();
        readonly Dictionary<string, bool> fxGuess = new Dictionary<string, bool>();
        readonly Dictionary<int, FxEntry> activeFx = new Dictionary<int, FxEntry>();
        /// <summary>
        /// A single queue shared by all senders, unlike the per-slot queues above.
        /// </summary>
        readonly Queue<float> spawnFxTimes = new Queue<float>();

        // notification log (shown on the Notifications page)
        readonly List<SecAlert> alerts = new List<SecAlert>();

        // anti cheat tracking
        readonly Dictionary<byte, float> lastHeld = new Dictionary<byte, float>();
        readonly Dictionary<byte, List<float>> strikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<string, string> damageAllow = new Dictionary<string, string>();
        readonly Dictionary<string, float> lastSecNotify = new Dictionary<string, float>();
        readonly Dictionary<byte, GodTrack> godTrack = new Dictionary<byte, GodTrack>();

        // security extras
        readonly Dictionary<byte, Queue<float>> dmgRate = new Dictionary<byte, Queue<float>>();
        /// <summary>
        /// Per-slot float values, so a later write for the same slot replaces the earlier one.
        /// </summary>
        readonly Dictionary<byte, float> poseQuarantine = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> downUntil = new Dictionary<byte, float>();
        readonly Dictionary<byte, List<float>> badPoseStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> bigMsgStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> gunStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> slowMoStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, MsgCounter> msgCount = new Dictionary<byte, MsgCounter>();
        readonly Dictionary<string, int> cheatScore = new Dictionary<string, int>();
        readonly Dictionary<byte, List<float>> hijackStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> despawnStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, Queue<float>> avatarSwaps = new Dictionary<byte, Queue<float>>();
        readonly Dictionary<byte, float> lastDeath = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> godFlagged = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> hpFlagged = new Dictionary<byte, float>();
        /// <summary>
        /// A Queue is first in, first out, so held spawns come back out oldest first.
        /// </summary>
        readonly Queue<PendingSpawn> replayQueue = new Queue<PendingSpawn>();
        /// <summary>
        /// A List accepts the same id twice, so duplicates stay unless the caller checks before
        /// adding.
        /// </summary>
        readonly Dictionary<byte, List<ushort>> spawnedBy = new Dictionary<byte, List<ushort>>();
        readonly Dictionary<byte, int> spawnCount = new Dictionary<byte, int>();
        readonly List<string> spawnLog = new List<string>();   // readable spawn log
        readonly Dictionary<byte, float> lastWarn = new Dictionary<byte, float>();

        // admin list (trusted players)
        bool adminDirty = true;
        string boneAdminSig = "";
        readonly List<GameObject> hiddenProps = new List<GameObject>();

        // anti spoof + join gate
        bool antiSpoof = true;
        readonly Dictionary<string, List<float>> spoofStrikes = new Dictionary<string, List<float>>();
        /// <summary>
        /// String keys stay the same when a peer moves to a different slot, unlike the byte-keyed
        /// maps.
        /// </summary>
        readonly Dictionary<string, float> blockedPeers = new Dictionary<string, float>();
        readonly Dictionary<string, float> joinGrace = new Dictionary<string, float>();
        readonly Dictionary<string, float> peerCloseAt = new Dictionary<string, float>();
        readonly Dictionary<string, float> ghostLogAt = new Dictionary<string, float>();
        readonly Dictionary<string, int> ghostCount = new Dictionary<string, int>();

        // lockdown / sanctions / fingerprints
        bool lockdown = false;
        bool quarantineOn = true;
        float quarantineSecs = 45f;
        bool autoSanctions = true;
        float sanctionBlockAt = 2f;
        float sanctionKickAt = 3f;
        /// <summary>
        /// The defaults rise from block (2) to kick (3) to ban (5).
        /// </summary>
        float sanctionBanAt = 5f;
        bool antiRejoin = true;
        bool epicAccountCheck = true;
        bool securityLogFile = true;
        bool strongHaptics = true;
        readonly Dictionary<byte, float> firstSeen = new Dictionary<byte, float>();
        /// <summary>
        /// Starts at -1, below any time reading that counts up from zero.
        /// </summary>
        float serverSeenAt = -1f;
        readonly Dictionary<string, List<float>> kickHistory = new Dictionary<string, List<float>>();
        readonly Dictionary<string, float> tempBans = new Dictionary<string, float>();

        // join storm / punish success tracking
        readonly Dictionary<string, List<float>> joinAttempts = new Dictionary<string, List<float>>();
        /// <summary>
        /// The int per key is a running count, and a missing key reads as no entry rather than
        /// zero.
        /// </summary>
        readonly Dictionary<string, int> sanctionDone = new Dictionary<string, int>();
        readonly HashSet<string> epicKicked = new HashSet<string>();

        // ban watcher: kick joiners on the guard ban list (host id or epic id)
        readonly Dictionary<string, float> banKickAt = new Dictionary<string, float>();

        // mute a player's voice chat by host kick, re-applied on rejoin
        readonly Dictionary<string, int> voiceMute = new Dictionary<string, int>();

        // local ban list kept by the guard itself, real bans without the operator tools
        readonly Dictionary<string, GuardBan> guardBans = new Dictionary<string, GuardBan>();
        string trustedSig = "";

        // slot history: peers on a slot, so cheats aimed at that slot still count
        readonly Dictionary<byte, string> slotOwner = new Dictionary<byte, string>();
        /// <summary>
        /// Each slot stores a float beside the cached bool, so one lookup returns both.
        /// </summary>
        readonly Dictionary<byte, KeyValuePair<float, bool>> staffCache = new Dictionary<byte, KeyValuePair<float, bool>>();

        // mod checks that ran already, per peer, so results can ride a marker
        readonly Dictionary<string, float> lastNetCheat = new Dictionary<string, float>();

        // bad avatars stay a flag, not an auto kick
        readonly Dictionary<byte, List<float>> badAvatarStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, float> cullSeen = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> disarmAt = new Dictionary<byte, float>();
        readonly HashSet<byte> guardSeen = new HashSet<byte>();
        // players already reported for a cheat-menu tag in their metadata
        readonly HashSet<byte> nyroSeen = new HashSet<byte>();

        // other guard users, from their advertised marker
        readonly HashSet<byte> zendelixSeen = new HashSet<byte>();
        /// <summary>
        /// A plain bool with no per-slot state, so it applies to every peer at once.
        /// </summary>
        bool shareLobbyFg = true;

        // users on other lobbies, picked up from their websocket chatter
        readonly List<LobbyRow> lobbyRows = new List<LobbyRow>();
        /// <summary>
        /// Starts at -1, below any time reading that counts up from zero.
        /// </summary>
        float lobbyLoadedAt = -1f;
        string lobbyStatus = "Open this page to load the lobby list";

        // admin log file + watchlist
        bool adminLogFile = true;
        bool adminVerbose = true;
        float adminSnapSecs = 60f;
        bool watchAutoScan = true;
        /// <summary>
        /// This is in minutes, so the default of 2 equals 120 seconds.
        /// </summary>
        float watchScanMins = 2f;
        /// <summary>
        /// The first snapshot timer starts at 30, half of adminSnapSecs, and the first scan timer
        /// starts at 25 rather than at the full scan interval.
        /// </summary>
        float adminSnapTimer = 30f;
        float watchNextScan = 25f;
        readonly List<string> adminLogQueue = new List<string>();
        readonly Dictionary<byte, float> adminJoinAt = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> adminDumpAt = new Dictionary<byte, float>();
        readonly Dictionary<string, WatchSighting> watchSightings = new Dictionary<string, WatchSighting>();
        readonly Dictionary<byte, string> watchHits = new Dictionary<byte, string>();   // slot -> "Name/epic" last flagged for scoring

        // mod detection: a self-check never names itself, and marker mods leave traces
        readonly Dictionary<byte, KeyValuePair<float, bool>> megaCache = new Dictionary<byte, KeyValuePair<float, bool>>();
        readonly HashSet<int> megaApplied = new HashSet<int>();   // voices the megaphone made non-spatial
        /// <summary>
        /// Starts at -99, far below any time reading that counts up from zero.
        /// </summary>
        float vanishGrabNote = -99f;
        float selfNextCheck = 5f;
        readonly HashSet<string> selfNotified = new HashSet<string>();

        // anti crash spam (operator tools)
        readonly Dictionary<string, List<float>> crashSeconds = new Dictionary<string, List<float>>();
        readonly Dictionary<string, float> crashKickAt = new Dictionary<string, float>();
        readonly Dictionary<string, List<float>> nukeTries = new Dictionary<string, List<float>>();
        readonly Dictionary<string, List<float>> explosiveTries = new Dictionary<string, List<float>>();
        readonly Dictionary<string, float> spawnKickAt = new Dictionary<string, float>();

        // anti disarm
        readonly Dictionary<byte, float> shieldDrop = new Dictionary<byte, float>();

        // spawn history for host crash despawn, so a mod check can point at who brought in a bad crate
        readonly List<RecentSpawn> recentSpawns = new List<RecentSpawn>();

        // network debugger: everything that arrives and everything that leaves
        bool netDebug = true;
        /// <summary>
        /// With the default, summaries come 10 seconds apart.
        /// </summary>
        float netSummarySecs = 10f;
        readonly Dictionary<byte, NetStat> netStats = new Dictionary<byte, NetStat>();
        readonly Dictionary<byte, string> netRoster = new Dictionary<byte, string>();   // slot plus peer, like "slot 1 Name/epicid"
        readonly Dictionary<string, float> netLineAt = new Dictionary<string, float>();
        readonly Dictionary<string, string> netMetaLast = new Dictionary<string, string>();
        readonly Dictionary<string, int> netSkipped = new Dictionary<string, int>();   // dedup hits since the last printed line

        // combat cheat guard
        readonly Dictionary<byte, List<RecentShot>> recentShots = new Dictionary<byte, List<RecentShot>>();
        /// <summary>
        /// Keyed by ushort rather than slot byte, so up to 65,536 distinct ids fit.
        /// </summary>
        readonly Dictionary<ushort, GunTrack> gunTracks = new Dictionary<ushort, GunTrack>();
        readonly Dictionary<byte, LastShotInfo> lastShotBy = new Dictionary<byte, LastShotInfo>();
        readonly Dictionary<byte, float> lastRealShot = new Dictionary<byte, float>();
        readonly Dictionary<byte, float> lastFakeShot = new Dictionary<byte, float>();
        /// <summary>
        /// Adding an id that is already present returns false and leaves the set unchanged.
        /// </summary>
        readonly HashSet<ushort> everSpawnedIds = new HashSet<ushort>();
        readonly HashSet<byte> infAmmoPopped = new HashSet<byte>();
        readonly Dictionary<string, float> combatNotifyAt = new Dictionary<string, float>();
        readonly Dictionary<string, List<float>> combatStrikes = new Dictionary<string, List<float>>();
        readonly List<GrabOnMe> grabsOnMe = new List<GrabOnMe>();
        readonly Dictionary<string, float> bannedJoinAt = new Dictionary<string, float>();
        readonly Dictionary<byte, string> watchSeen = new Dictionary<byte, string>();
        readonly Dictionary<string, float> watchLobbyAt = new Dictionary<string, float>();
        readonly HashSet<string> knownAmmo = new HashSet<string>();
        /// <summary>
        /// Exactly two lists exist, both created here, so indexes 0 and 1 are never null and any
        /// other index throws.
        /// </summary>
        readonly List<DmgSample>[] dmgSamples = new List<DmgSample>[] { new List<DmgSample>(), new List<DmgSample>() };
        readonly Dictionary<byte, List<float>> shooterRatios = new Dictionary<byte, List<float>>();   // multiplier id -> dmg/proj
        readonly Dictionary<byte, float> multFlagged = new Dictionary<byte, float>();
        readonly Dictionary<string, List<float>> myDmgRef = new Dictionary<string, List<float>>();

        // freeze: froze the item + its grabbers in place until we approve
        readonly Dictionary<byte, FreezeState> frozen = new Dictionary<byte, FreezeState>();
        readonly Dictionary<byte, List<AimEval>> aimEvals = new Dictionary<byte, List<AimEval>>();
        readonly Dictionary<byte, List<AimShot>> aimShots = new Dictionary<byte, List<AimShot>>();

        // rig capture: grab hold records plus recent pelvis motion through walls
        readonly Dictionary<byte, List<KeyValuePair<float, Vector3>>> holdAim = new Dictionary<byte, List<KeyValuePair<float, Vector3>>>();
        /// <summary>
        /// Holds a single float and position pair per slot, and each new entry replaces the last
        /// one.
        /// </summary>
        readonly Dictionary<byte, KeyValuePair<float, Vector3>> pelvisLast = new Dictionary<byte, KeyValuePair<float, Vector3>>();
        readonly Dictionary<byte, float> pelvisSpeed = new Dictionary<byte, float>();
        readonly Dictionary<byte, List<float>> triggerTimes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> triggerStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> tpTimes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> tpStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<byte, List<float>> fakeTpStrikes = new Dictionary<byte, List<float>>();
        readonly Dictionary<string, bool> ammoCache = new Dictionary<string, bool>();

        // item blocker: crate barcodes that spawned but never resolved (building/hidden)
        readonly List<BlockedWord> blockedItems = new List<BlockedWord>();  // words including cashed builder ones
        readonly Dictionary<string, string> crateText = new Dictionary<string, string>();
        readonly Dictionary<string, BlockedWord> itemMatch = new Dictionary<string, BlockedWord>();
        readonly HashSet<string> unresolvedCrates = new HashSet<string>();
        readonly List<string> blacklist = new List<string>();

        // Mod command detection: every known mod menu bind we can see.
        bool laserLastTrig = true;   // left B is inverted, false while held
        /// <summary>
        /// Starts empty and is only a string, with no list of past titles.
        /// </summary>
        string laserTitle = "";   // server name at its fresh maximum, the injected line

        // explosives: ask before admitting, explosives are always named in the prompt
        readonly Dictionary<byte, ApprovalHold> approvals = new Dictionary<byte, ApprovalHold>();
        /// <summary>
        /// Separate from trusted and blocked, so a barcode's explosive verdict is stored apart from
        /// its general verdict.
        /// </summary>
        readonly Dictionary<string, string> explosiveTrusted = new Dictionary<string, string>();
        readonly Dictionary<string, string> explosiveBlocked = new Dictionary<string, string>();
        readonly Dictionary<string, bool> explosiveCache = new Dictionary<string, bool>();
        // ---------------- in-game menu ----------------
        bool menuOpen = false;
        bool lastCombo = false;
        readonly List<UiButton> uiButtons = new List<UiButton>();
        readonly List<Material> menuMats = new List<Material>();   // menu surfaces, faded as it opens
        readonly List<Renderer> accentRends = new List<Renderer>();   // pieces painted with the menu color
        readonly List<TextMesh> accentTexts = new List<TextMesh>();   // text in the menu color (callouts, toast)
        /// <summary>
        /// Starts at 0 while menuOpen starts false, so the closed menu and a zero animation value
        /// begin in step.
        /// </summary>
        float menuAnim = 0f;

        // ui font, custom if one ships in ui/font.ttf
        bool fontSearched = false;

        // Touch d-pad menu.
        bool pressLock = false;   // InputSystem path: one action per thumbstick push

        // teleport to a player after an admin check, hit back returns the way you came
        readonly Dictionary<byte, TpBack> tpBack = new Dictionary<byte, TpBack>();

        // admin overlay: floating buttons triggered by keys, edit mode moves them by hand
        int overlayKey = 2;   // 0 B, 1 Y, 2 A (right hand), 3 B (left hand)
        /// <summary>
        /// A scale of 1 leaves the overlay buttons at their base size.
        /// </summary>
        float overlayScale = 1f;
        /// <summary>
        /// Delegates run in list order, and invoking a null entry throws.
        /// </summary>
        readonly List<Action> overlayActions = new List<Action>();

        // save states: bookmark spots in the scene, load any of them to come back
        readonly List<StateSlot> stateSlots = new List<StateSlot>();
        /// <summary>
        /// Starts false, so no state load is marked as running at startup.
        /// </summary>
        bool loadingState = false;
    }
}

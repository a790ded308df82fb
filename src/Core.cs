/*
 * Core is the mod's entry point and the store of state shared across the class: counters, timers,
 * cached reflection handles and menu handles. On load it makes itself the single instance, refuses
 * to run beside a mod named "FusionGuard Admin", detects the platform and lowers two effect limits
 * on Quest. It then hooks Fusion's spawn-response, spawn-request, spawn-finished and spawn-effect
 * handlers with Harmony before building pages, loading saved state and setting up BoneMenu. Each
 * scene initialization drops handles to objects the old scene destroyed and restarts a grace
 * window, clearing pending state only when the active scene name changes. On quit it saves trusted
 * data, the damage roster and state.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using BoneLib;
using BoneLib.BoneMenu;

[assembly: MelonInfo(typeof(FusionGuard.Core), "FusionGuard", "8.6.9", "ObriBex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace FusionGuard
{
    public partial class Core : MelonMod
    {
        /// <summary>
        /// Set first in OnInitializeMelon and set back to null when the mod disables itself;
        /// GuardOn reads it, so static code sees protection as off while it is null.
        /// </summary>
        internal static Core Instance;
        internal static bool Replaying;

        /// <summary>
        /// Both are found by name through reflection in PatchFusion and stay null if the lookup
        /// fails.
        /// </summary>
        static MethodInfo handleMethod;
        static MethodInfo requestMethod;

        int triggersBlocked = 0;
        int tpBlocked = 0;
        int ghostDropped = 0;
        int spawnKicks = 0;
        int shieldDropped = 0;
        int autoBans = 0;
        int combatBlocked = 0;
        int flingsStopped = 0;
        int ammoAlerts = 0;
        int multAlerts = 0;
        int godScanHits = 0;

        /// <summary>
        /// 256 * 1024 is 262,144 bytes.
        /// </summary>
        const int MaxMessageBytes = 256 * 1024;
        const int MaxMetadataChars = 1024;
        const int BindCount = 5;

        MelonPreferences_Entry<bool> tutorialPref;
        GameObject hintRoot;
        TextMesh hintLine2;
        string hintBind;
        bool hintNotified;

        const string TsNamespace = "ObriBex";
        /// <summary>
        /// Marked volatile, so each read fetches the current value instead of a copy cached by
        /// another thread.
        /// </summary>
        volatile bool updBusy = false;
        bool updAvailable = false, updNotifyPending = false;
        string updLatest = null;
        MenuPage updPage;

        // Quest standalone (LemonLoader) vs PC mod
        internal static bool IsQuest { get { if (_isQuest < 0) { try { _isQuest = Application.platform == RuntimePlatform.Android ? 1 : 0; } catch { _isQuest = Environment.OSVersion.Platform == PlatformID.Unix ? 1 : 0; } } return _isQuest == 1; } }

        /// <summary>
        /// Chooses the package name by platform, so Quest and PC use separate names.
        /// </summary>
        static string TsPackage { get { return IsQuest ? "FusionGuard_Quest" : "FusionGuard"; } }

        /// <summary>
        /// Holds a realtimeSinceStartup deadline; a scene initialized at t = 100 s sets it to 112
        /// s.
        /// </summary>
        float graceUntil = 0f;
        const float GraceSeconds = 12f;
        int fxDropped = 0;
        int fxCapped = 0;
        int dmgBlocked = 0;
        int kicksBlocked = 0;

        float heldTimer = -1f;
        const float HoldGrace = 6f;
        SecAlert autoOpenAlert = null;
        float godTimer = 0f;
        float permTimer = 0f;
        int badPoses = 0;
        int floodDropped = 0;
        int remoteFireBlocked = 0;
        int netBlocked = 0;
        int foreignDespawns = 0;
        int godAlerts = 0;
        int spawnFxSkipped = 0;
        float fxTimer = 0f;

        int blockedDropped = 0;
        bool holdsDirty = false;
        float holdsRefreshTimer = 999f;
        bool menuAutoOpened = false;
        bool pendingAutoOpen = false;
        PlayerHold autoOpenTarget = null;
        float adminTimer = 0f;

        // Double-click confirmation
        static bool GuardOn { get { return Instance != null && Instance.protection; } }
        /// <summary>
        /// A null preference counts as not done, but an exception while reading it counts as done,
        /// so a broken preference never brings the hint back.
        /// </summary>
        bool TutorialDone { get { try { return tutorialPref != null && tutorialPref.Value; } catch { return true; } } }
        string confirmKey;
        float confirmUntil = 0f;

        string lastActiveScene = null;

        // Discovery logs
        /// <summary>
        /// These flags are per-thread, so a value set while handling a message on one thread is
        /// never seen on another.
        /// </summary>
        [ThreadStatic] static string _eosPeer;
        [ThreadStatic] static bool _eosFresh;
        [ThreadStatic] static bool _eosNetDisconnect, _eosServerHandled, _eosNativeCheck;
        static bool eosPatched, eosNativeOn;

        // EOS profile id spoofing
        int spoofBlocked = 0;
        static FieldInfo _backupIdField;
        static bool eosIdsMatch = true;

        // EOS P2P receive address spoofing
        static FieldInfo _rcvP2P, _p2pPool, _p2pLocalId;
        static MethodInfo _poolReturn;
        static bool _poolInit;
        static long _selfPackets;
        static bool _selfLogged;

        // Entry guard
        int joinsDenied = 0;
        bool hapticPending;
        static PlatSetter _setPlat;
        float lastDenyNotify = -100f;
        static PropertyInfo _recvPlatProp;

        // Server muting
        bool muteAllNonStaff = false;

        // Avatar stats + content culling
        static FieldInfo[] _avStatFields;
        int badAvatars;
        const float CullGrace = 3f;

        // Shot-spoof detection
        static bool shotWatchPatched;

        // Disarm mult / fake shots
        int disarms = 0;
        const float PoseLimit = 1e5f;
        static FieldInfo _bodiesField;
        static PropertyInfo _bodiesProp;
        static bool _bodiesInit;
        static FieldInfo _gunIdF;
        static FieldInfo _gunF;
        static FieldInfo _entF;
        static FieldInfo _idF;
        static bool _gunInit;

        // Fresh-instance guard
        const string GuardKey = "FusionGuard";
        const string NyroKey = "RuntimePlatform";
        const string MrLarpKey = "GreyHeron";
        /// <summary>
        /// Because this is a const, any branch on it is fixed when the code is compiled.
        /// </summary>
        internal const bool AdminBuild = false;
        float guardTimer = 0f;
        int guardTries = 0;

        const string LobbyGuardKey = "FusionGuard";
        bool lobbyFgPatched;
        string lobbyFgSig;
        float nextLobbyFgWrite;

        MenuPage pendingPage;

        MenuPage lobbyPage;
        bool lobbyBusy;
        float lobbyReqAt;

        float adminFlushTimer = 999f;
        float watchFileSaveAt;
        float watchPageBuiltAt;
        bool adminLogHeader;
        /// <summary>
        /// 20 * 1024 * 1024 is 20,971,520 bytes.
        /// </summary>
        const long AdminLogMax = 20L * 1024 * 1024;
        MenuPage watchAdminPage;
        bool watchSightDirty;
        bool watchFileDirty;
        bool watchLoaded;

        const string MegaKey = "FusionGuard.Mega";
        bool megaphone;
        bool vanish;
        bool vanishPatched;
        float vanishDropCheck = 0f;
        bool selfWasInServer;
        int selfRemoved;
        int selfHitsBlocked;
        bool selfHitPatched;
        float netSummaryTimer = 0f;
        float netStatusTimer = 0f;
        float netRosterTimer = 0f;

        [ThreadStatic] static bool _fgDropped;

        const byte NetNoSender = 255;
        int fakeShots = 0;

        [ThreadStatic] static bool _dmgCertain;
        static FieldInfo _ammoF;
        static bool _ammoInit;
        static FieldInfo _gunIdxF;
        static FieldInfo _gunIdxInner;
        static bool _gunIdxInit;
        static FieldInfo _magGunF;
        static FieldInfo _magEjGunF;
        float flingWatchUntil = 0f;
        float flingNotifyAt = 0f;
        Rigidbody[] myRbs = null;
        float myRbsAt = -100f;
        const string DefaultWatchlist = "nyro,nyro.dll";
        const int WatchlistVersion = 2;
        MelonPreferences_Entry<string> watchPref;
        MelonPreferences_Entry<int> watchVer;

        // Damage-source roster
        bool dmgRefDirty = false;
        bool dmgRefLoaded = false;
        [ThreadStatic] static bool _freezeTp;
        int aimAlerts = 0;
        int aimLockAlerts = 0;
        // Aim test (RecordAimShot): points nearer the muzzle than CloseRange (m) give no usable
        // angle; HeadBaseHeight (m) is the base of the head (neck) relative to the head point.
        const float CloseRange = 2f;
        const float HeadBaseHeight = -0.16f;

        static bool vfxBroken;

        // Blocked items
        const int BlockedItemsVersion = 3;
        MelonPreferences_Entry<string> blockedItemsPref;
        MelonPreferences_Entry<int> blockedItemsVer;
        int itemsBlocked;
        MenuPage itemsPage;

        // Item blacklist
        MelonPreferences_Entry<string> blacklistPref;
        MenuPage blacklistPage;
        int blacklistStopped;
        bool laserOn;
        int laserAxis;
        UnityEngine.GameObject laserBeam, laserDot, laserLabelGo;
        TextMesh laserLabel;
        Material laserMat;
        string laserTarget;
        Poolee laserPoolee;
        string lastBlacklisted;
        ApprovalHold autoOpenApproval = null;
        int explosivesRefused;
        const int MaxApprovalQueue = 30;
        const float ApprovalTimeout = 90f;
        float nextMenuErr;
        float nextLaserErr;

        // Tablet menu
        GameObject menuRoot;
        GameObject pointerBall;
        Renderer pointerRend;
        MenuPage homePage, currentPage;
        MenuPage playersPage, filterPage, fxPage, watchPage, securityPage, netPage, toolsPage, settingsPage;
        Animator fingerAnim;
        float nextFingerSearch = 0f;
        UnityEngine.Font menuFont;
        Material textMat;
        UiButton armedBtn, approachBtn;
        float armedSince = -100f;
        float approachTime = -100f;
        float settleUntil = 0f;
        const int HiddenLayer = 0;

        const float PW = 0.37f, PH = 0.36f;   // panel 37x36 cm
        const float MW = 0.37f, MH = 0.36f;   // mirror image panel, same size
        const float SideW = 0.082f;
        /// <summary>
        /// CW equals CR - CL (0.175 + 0.087 = 0.262), and CX is the column centre: (-0.087 + 0.175)
        /// / 2 = 0.044.
        /// </summary>
        const float CL = -0.087f, CR = 0.175f, CW = 0.262f, CX = (CL + CR) / 2;
        const float RW = CW;                  // form-row button width = column width
        /// <summary>
        /// RowStep is 0.007 larger than RowH.
        /// </summary>
        const float RowH = 0.031f, RowStep = 0.038f;
        const int RowsPerPage = 6;
        const float HitInset = 0.002f;

        MenuPage serverPage, resumePage;
        bool tutorialSessionDone;
        float nextHintErr;
        MenuPage lastDrawnPage;
        bool lastArmedState;

        Color drawCat;

        // ========== BoneLib BoneMenu ==========
        BoneMenu.Page bonePending, bonePlayers, boneTools;

        // Overlay
        bool overlayOpen;
        bool overlayBroken;
        float overlayOpenedAt;
        bool overlayDrawn;
        bool overlayNoGuiWarned;
        bool overlayLoggedDraw;
        float nextOverlayErr;

        // Saved state
        MelonPreferences_Category stateCat;
        bool saveQueued;
        float saveTimer;

        static bool shaderSearched = false;
        static Shader menuShader;

        /// <summary>
        /// A word matches only when it has a space on both sides in CrateWords' output, so whole
        /// words match and text inside a longer word does not; an empty GunFxWords gives false.
        /// </summary>
        bool IsGunFx(string barcode)
        {
            string words = CrateWords(barcode);
            foreach (string w in GunFxWords)
                if (words.Contains(" " + w + " ")) return true;
            return false;
        }

        // =====================
        // Fusion compatibility
        // =====================
        public override void OnInitializeMelon()
        {
            Instance = this;
            // Stores the ID of the thread running initialization, which is Unity's main thread.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;

            // Refuse to coexist with FusionGuard Admin
            try
            {
                // The name test is exact and case-sensitive. Any exception during the check is
                // swallowed and loading goes on as if no such mod were present.
                if (MelonBase.RegisteredMelons.Any(m => m != null && m != this && m.Info != null && m.Info.Name == "FusionGuard Admin"))
                {
                    LoggerInstance.Error("FusionGuard Admin is also installed: this FusionGuard disables itself. Keep only one of the DLLs.");
                    // Clearing Instance before unregistering makes GuardOn report false. The early
                    // return skips every patch, so nothing gets hooked.
                    Instance = null;
                    try { Unregister("FusionGuard Admin already installed", false); } catch { }
                    return;
                }
            }
            catch { }

            // Init has to run before Mode is read for the log line.
            FusionCompat.Init();
            LoggerInstance.Msg("Fusion version detected: " + FusionCompat.Mode);
            LoggerInstance.Msg("Platform: " + (IsQuest ? "Quest standalone (Android / LemonLoader)" : "PC"));
            if (IsQuest)
            {
                // These values are set before pages are built and saved state is loaded.
                maxActiveFx = 25f;
                spawnFxPerSec = 6f;
            }

            PatchFusion();
            BuildPages();
            LoadState();
            LoadTrusted();
            SetupBoneMenu();

            // Tutorial flag is persistent so the hint never comes back once dismissed
            try
            {
                // If creating the category or the entry throws, tutorialPref stays null and
                // TutorialDone reports false.
                var tcat = MelonPreferences.CreateCategory("FusionGuard");
                tutorialPref = tcat.CreateEntry("TutorialDone", false, null, "true once the hand menu has been opened (hides the \"how to open\" hint)", false, false, null, null);
            }
            catch (Exception e) { LoggerInstance.Warning("[Tutorial] " + e.Message); }

            // Update checks run only on PC and only when checkUpdates is set.
            if (!IsQuest && checkUpdates) CheckForUpdates(false);

            // A menuHand of 0 is reported as the left hand; any other value is reported as the
            // right.
            LoggerInstance.Msg("FusionGuard 8.6.9 loaded. Hand menu: " + BindName() + " on the " + (menuHand == 0 ? "left" : "right") + " hand");
        }
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // These objects belonged to the previous scene and are gone now; clearing the handles
            // and lists keeps later code from touching destroyed objects and lets them be rebuilt.
            menuRoot = null;
            pointerBall = null;
            menuOpen = false;
            menuAnim = 0f;
            laserBeam = laserDot = laserLabelGo = null;
            laserLabel = null;
            laserTarget = null;
            laserPoolee = null;
            uiButtons.Clear();
            menuMats.Clear();

            // Runtime-created hint objects were destroyed with the scene: reset the handles
            DestroyHint();
            hintRoot = null;

            // Math.Min only brings the next check forward and never delays it. With selfNextCheck
            // = 50 and now = 10 it becomes 13; with selfNextCheck = 11 it stays 11.
            selfNextCheck = Math.Min(selfNextCheck, Time.realtimeSinceStartup + 3f);

            fingerAnim = null; armedBtn = null; approachBtn = null;
            lastDrawnPage = null;
            accentRends.Clear();
            accentTexts.Clear();
            // This restarts the grace window on every scene initialization, including one that
            // repeats the same scene.
            graceUntil = Time.realtimeSinceStartup + GraceSeconds;

            // Clear pending state on a real scene change
            string cur = sceneName ?? "";
            // The active scene's name is preferred. If SceneManager throws, the passed sceneName
            // is kept, and "" is used when that is null.
            try { cur = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? cur; } catch { }
            // The first call always clears, because lastActiveScene starts null and cur is never
            // null. Later initializations under the same active scene name keep pending state.
            if (cur != lastActiveScene)
            {
                lastActiveScene = cur;
                try { ClearPending(); } catch (Exception e) { LoggerInstance.Warning("[Map] " + e.Message); }
            }
        }
        public override void OnApplicationQuit()
        {
            // These two saves are wrapped separately so a failure in either one still lets
            // SaveState run. SaveState itself is not wrapped.
            try { SaveTrustedIfChanged(); } catch { }
            try { SaveDmgRefIfDirty(); } catch { }
            SaveState();
        }

        /// <summary>
        /// The work is split into two independent try blocks. A failure in the first one, which
        /// covers the spawn handlers, does not stop the spawn-effect patch or PatchSecurity.
        /// </summary>
        void PatchFusion()
        {
            try
            {
                // Private as well as public instance methods are searched.
                handleMethod = typeof(SpawnResponseMessage).GetMethod(
                    "OnHandleMessage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Returning here skips the request and spawn-finished patches, but the
                // spawn-effect patch and PatchSecurity still run, since they sit outside this try.
                if (handleMethod == null)
                {
                    LoggerInstance.Error("SpawnResponseMessage.OnHandleMessage not found (different Fusion version?)");
                    return;
                }

                // The prefix is looked up by name as a static non-public method on Core. An
                // exception anywhere in this block leaves the remaining patches in the block
                // unapplied and is logged as an error.
                HarmonyInstance.Patch(handleMethod, prefix: new HarmonyMethod(
                    typeof(Core).GetMethod("SpawnPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("[Guard] patch spawn Fusion OK");

                requestMethod = typeof(SpawnRequestMessage).GetMethod(
                    "OnHandleMessage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // The host-side prefix is optional: if the request handler is missing, only a
                // warning is logged and the block continues.
                if (requestMethod != null)
                {
                    HarmonyInstance.Patch(requestMethod, prefix: new HarmonyMethod(
                        typeof(Core).GetMethod("ServerSpawnPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    LoggerInstance.Msg("[Guard] anti-spawn host OK");
                }
                else LoggerInstance.Warning("[Guard] SpawnRequestMessage.OnHandleMessage not found, host anti-spawn disabled");

                // Native particle tracking: patch the response handler that finishes spawned objects
                var spawnFin = typeof(SpawnResponseMessage).GetMethod(
                    "OnSpawnFinished", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Unlike the handlers above, this one is looked up as a static method. It gets a
                // postfix, which runs after Fusion has finished the spawned object.
                if (spawnFin != null)
                {
                    HarmonyInstance.Patch(spawnFin, postfix: new HarmonyMethod(
                        typeof(Core).GetMethod("SpawnFinishedPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                    LoggerInstance.Msg("[Guard] particle tracking OK");
                }
                else LoggerInstance.Warning("[Guard] SpawnResponseMessage.OnSpawnFinished not found, active particle limit disabled");
            }
            catch (Exception e) { LoggerInstance.Error("[Guard] Fusion patch failed: " + e); }

            try
            {
                var spawnFx = typeof(SpawnEffects)
                    .GetMethod("CallSpawnEffect", BindingFlags.Public | BindingFlags.Static);
                // If CallSpawnEffect is not found, this patch is skipped without any log message.
                if (spawnFx != null)
                {
                    HarmonyInstance.Patch(spawnFx, prefix: new HarmonyMethod(
                        typeof(Core).GetMethod("SpawnEffectPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    LoggerInstance.Msg("[Guard] spawn effect limit OK");
                }
            }
            catch (Exception e) { LoggerInstance.Error("[Guard] Fusion patch failed: " + e); }

            // Runs whatever happened in the two blocks above, but it is not inside a try here.
            PatchSecurity();
        }
    }
}

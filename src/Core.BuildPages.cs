/*
 * Builds the mod's hand-menu page tree and its status logic, all within the shared partial Core
 * class. BuildPages creates the Home page and every sub-page, wiring each row to lambdas or
 * Get/Set methods over Core's fields, and giving pages badge lambdas that re-read that state each
 * time they are called. TileStatus turns the same fields into a short text and colour for each
 * top-level page. PressProtection and ProtectionArmed share confirmKey and confirmUntil with
 * Time.time to require a second press within three seconds before protection turns off.
 * SetAntiSpawn flips the anti-spawn flag and, outside loadingState, declines every held spawn.
 */
using MelonLoader;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Voice;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using HarmonyLib;
using BoneLib;
using LabFusion.Data;
using LabFusion.Representation;
using LabFusion.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.IO;
using System.Net.Http;
using UnityEngine.SceneManagement;
using LabFusion.Scene;

namespace FusionGuard;

public partial class Core : MelonMod
{
    /// <summary>
    /// Creates every page in a fixed order, then refreshes the pending page, builds the player and
    /// tool pages, and finally sets currentPage to Home. Row order on a page follows the order of
    /// the Items.Add calls, so moving a call moves the row. Getters and setters are lambdas, so
    /// every row reads and writes the live Core fields rather than values copied at build time.
    /// </summary>
    private void BuildPages()
    {
        // Home is created first because every top-level NewPage call below passes it as the
        // parent.
        homePage = new MenuPage { Title = "Home" };

        // The live-list pages (alerts, players, server tools, blocked items, blacklist) set
        // NoSave, while settings pages such as Spawns, Particles and Anti-Cheat leave it unset.
        pendingPage = NewPage("Alerts", homePage, "Popups, spawns on hold");
        pendingPage.NoSave = true;
        // Badges are closures over the fields, so the number is recomputed on each call: 2 alerts
        // plus 1 approval gives 3.
        pendingPage.Badge = () => alerts.Count + approvals.Count;

        playersPage = NewPage("Players", homePage, "Freeze, TP, kick, trust");
        playersPage.NoSave = true;
        // Uses the player count minus one, clamped at zero, which TileStatus reports as "Alone" at
        // zero. A count of 4 gives 3, and a count of 0 gives 0 rather than -1.
        playersPage.Badge = () => Mathf.Max(0, PlayerIDManager.PlayerCount - 1);

        BuildServerPage();

        toolsPage = NewPage("Server", homePage, "Lockdown, bans, cleanup");
        toolsPage.NoSave = true;
        // Converts the lockdown flag to a 0 or 1 badge. The same pattern is used for most boolean
        // badges below.
        toolsPage.Badge = () => (lockdown ? 1 : 0);

        filterPage = NewPage("Spawns", homePage, "Spam limits, items");
        filterPage.Badge = () => (protection ? 1 : 0);
        filterPage.Items.Add(Info(() => "Protection: " + (protection ? "ON" : "OFF") + (ShieldActive ? " (auto shield ON)" : "")));
        // The row shows PresetNames[preset], so preset must stay a valid index into that array for
        // both this row and TileStatus.
        filterPage.Items.Add(K(Cycle("Preset", () => PresetNames[preset], NextPreset), "SpamFilter_Preset"));
        // Slider arguments are label, getter, setter, minimum, maximum, step and unit suffix. The
        // (int) cast truncates toward zero, so a value of 7.9 would be stored as 7.
        filterPage.Items.Add(K(Slider("Spawn Limit", () => GetThreshold(), v => SetThreshold((int)v), 3f, 100f, 1f, ""), "SpamFilter_SpawnLimit"));
        // Unlike the spawn limit, the window is passed as a float, so half-second steps such as
        // 2.5 s are kept.
        filterPage.Items.Add(K(Slider("Time Window", () => GetWindow(), v => SetWindow(v), 0.5f, 15f, 0.5f, "s"), "SpamFilter_TimeWindow"));
        var explosivesPage = NewPage("Explosives & Items", filterPage);
        explosivesPage.Badge = () => (antiSpawn ? 1 : 0);
        // Some rows bind a field directly, as here, while others go through Get/Set methods whose
        // extra work is defined elsewhere.
        explosivesPage.Items.Add(K(Toggle("Ask Before Explosives", () => askExplosives, v => askExplosives = v), "SpamFilter_AskExplosives"));
        explosivesPage.Items.Add(K(Toggle("Block Listed Items", () => blockItems, v => blockItems = v), "SpamFilter_BlockItems"));
        explosivesPage.Items.Add(K(Toggle("No Exceptions (Trusted + Host)", () => GetNoExplosiveExceptions(), v => SetNoExplosiveExceptions(v)), "SpamFilter_NoExplosiveExceptions"));
        explosivesPage.Items.Add(Info("ON: Trusted players and the host can't spawn forbidden items, and their explosives wait for your OK too"));

        // Blocked Items is a child of the explosives page. Its badge is the live size of blocked.
        itemsPage = NewPage("Blocked Items", explosivesPage);
        itemsPage.NoSave = true;
        itemsPage.Badge = () => blocked.Count;
        // The page is created and stored in itemsPage before the saved list is loaded and the page
        // rebuilt.
        LoadBlockedItems();
        RebuildItemsPage();

        explosivesPage.Items.Add(Header("Blacklist (laser)"));
        explosivesPage.Items.Add(Toggle("Blacklist Laser", () => GetLaserOn(), v => SetLaser(v)));
        // Changing the laser direction calls QueueSave itself in the lambda. The same pattern
        // appears below for touch safety and the PC overlay rows.
        explosivesPage.Items.Add(K(Cycle("Laser Direction", () => GetLaserAxis(), () => { LaserCycleAxis(); QueueSave(); }), "Blacklist_LaserAxis"));
        blacklistPage = NewPage("Blacklisted Objects", explosivesPage);
        blacklistPage.NoSave = true;
        blacklistPage.Badge = () => blacklist.Count;
        RebuildBlacklistPage();

        explosivesPage.Items.Add(Header("Kick spammers (host / Operator)"));
        explosivesPage.Items.Add(K(Toggle("Kick Nuke / Explosive Spam", () => GetNukeKick(), v => SetNukeKick(v)), "Security_KickNukeSpam"));
        // The value is written straight to nukeKickAt with no setter method, and is limited to 1–5
        // by the slider range.
        explosivesPage.Items.Add(K(Slider("Forbidden Items Before Kick", () => nukeKickAt, v => nukeKickAt = (int)v, 1f, 5f, 1f, ""), "Security_NukeKickAt"));
        explosivesPage.Items.Add(K(Slider("Explosives / min Before Kick", () => GetExplosiveKickAt(), v => SetExplosiveKickAt((int)v), 3f, 15f, 1f, ""), "Security_ExplosiveKickAt"));
        explosivesPage.Items.Add(Info(() => NukeStatusText()));

        var filterWhoPage = NewPage("Who Gets Filtered", filterPage);
        // Lights only when this client is the host and hostFilter is on, so a client with
        // hostFilter set shows no badge.
        filterWhoPage.Badge = () => (LabFusion.Network.NetworkInfo.IsHost && hostFilter ? 1 : 0);
        filterWhoPage.Items.Add(K(Toggle("Host Filter (whole server)", () => hostFilter, v => hostFilter = v), "SpamFilter_HostFilter"));
        filterWhoPage.Items.Add(K(Toggle("Anti-Crash Other Servers", () => GetClientFilter(), v => SetClientFilter(v)), "SpamFilter_AntiCrashOtherServers"));
        filterWhoPage.Items.Add(K(Toggle("Trust Host", () => GetTrustHost(), v => SetTrustHost(v)), "SpamFilter_TrustHost"));
        filterWhoPage.Items.Add(K(Toggle("Anti-Spawn: Allow Perms", () => GetAllowPerms(), v => SetAllowPerms(v)), "SpamFilter_AntiSpawnAllowPerms"));
        filterWhoPage.Items.Add(K(Toggle("New Player Quarantine", () => GetQuarantine(), v => SetQuarantine(v)), "Security_Quarantine"));
        // The range is 15–180 s in 15 s steps, so values run 15, 30 and so on up to 180.
        filterWhoPage.Items.Add(K(Slider("Quarantine Time", () => quarantineSecs, v => quarantineSecs = v, 15f, 180f, 15f, "s"), "Security_QuarantineSecs"));
        filterWhoPage.Items.Add(Info("Trusted players are never filtered"));

        var filterLoadingPage = NewPage("Loading & Warnings", filterPage);
        // Lights once loadSpeed exceeds 10, so 10 shows no badge and 11 shows 1.
        filterLoadingPage.Badge = () => (loadSpeed > 10 ? 1 : 0);
        filterLoadingPage.Items.Add(K(Slider("Load Speed", () => loadSpeed, v => loadSpeed = (int)v, 1f, 30f, 1f, "/f"), "SpamFilter_LoadSpeed"));
        filterLoadingPage.Items.Add(K(Slider("Max Kept", () => GetMaxQueue(), v => SetMaxQueue((int)v), 100f, 5000f, 100f, ""), "SpamFilter_MaxKept"));
        filterLoadingPage.Items.Add(K(Toggle("Auto Open Menu", () => GetAutoOpen(), v => SetAutoOpen(v)), "Settings_AutoOpen"));
        filterLoadingPage.Items.Add(K(Toggle("Auto Close Menu", () => GetAutoClose(), v => SetAutoClose(v)), "Settings_AutoClose"));
        filterLoadingPage.Items.Add(K(Toggle("Mass Spawn Warning", () => GetWarnHold(), v => SetWarnHold(v)), "SpamFilter_MassSpawnWarning"));
        filterLoadingPage.Items.Add(K(Toggle("Blocked Player Warning", () => GetWarnBlocked(), v => SetWarnBlocked(v)), "SpamFilter_BlockedWarning"));
        filterLoadingPage.Items.Add(K(Toggle("Log All Spawns", () => GetLogAll(), v => SetLogAll(v)), "SpamFilter_LogAllSpawns"));
        fxPage = NewPage("Particles", homePage, "Limit + clear FX");
        // Lights when all particles are blocked or when at least one active particle system is
        // tracked.
        fxPage.Badge = () => (blockAllFx || activeFx.Count > 0 ? 1 : 0);
        // The "ALL BLOCKED" text takes precedence over the active count.
        fxPage.Items.Add(Info(() => (blockAllFx ? "ALL BLOCKED" : activeFx.Count + " active particle systems")));
        fxPage.Items.Add(Button("Clear Particles (Local)", TTrust, ClearNow));
        fxPage.Items.Add(Button("Clear Particles (Server)", TRefuse, ClearForced));
        fxPage.Items.Add(K(Toggle("Block All Particles", () => GetBlockAllFx(), v => SetBlockAllFx(v)), "Particles_BlockAll"));
        fxPage.Items.Add(K(Toggle("Particle Filter", () => GetFxFilter(), v => SetFxFilter(v)), "Particles_Filter"));
        fxPage.Items.Add(K(Slider("Particle Limit", () => GetFxThreshold(), v => SetFxThreshold((int)v), 3f, 100f, 1f, ""), "Particles_Limit"));
        fxPage.Items.Add(K(Slider("Particle Window", () => fxWindow, v => fxWindow = v, 0.5f, 15f, 0.5f, "s"), "Particles_Window"));
        fxPage.Items.Add(K(Slider("Max Active", () => GetMaxActiveFx(), v => SetMaxActiveFx((int)v), 5f, 300f, 5f, ""), "Particles_MaxActive"));
        fxPage.Items.Add(K(Toggle("Limit Spawn FX", () => GetLimitSpawnFx(), v => SetLimitSpawnFx(v)), "Particles_LimitSpawnFx"));
        fxPage.Items.Add(K(Slider("Spawn FX / sec", () => GetSpawnFxPerSec(), v => SetSpawnFxPerSec((int)v), 1f, 60f, 1f, ""), "Particles_SpawnFxPerSec"));

        securityPage = NewPage("Anti-Cheat", homePage, "Aimbot, god mode, damage");
        // The five counters are summed only to test for a non-zero total, so the badge is 0 or 1,
        // not the total.
        securityPage.Badge = () => (combatBlocked + godAlerts + aimAlerts + aimLockAlerts + multAlerts > 0 ? 1 : 0);
        // The counts appear only while the master toggle is on. Aim alerts shown here combine
        // aimAlerts and aimLockAlerts.
        securityPage.Items.Add(Info(() => antiCheatDamage
            ? "Blocked " + combatBlocked + "   God alerts " + godAlerts + "   Aim alerts " + (aimAlerts + aimLockAlerts) + "   Mults " + multAlerts
            : "Off"));
        securityPage.Items.Add(K(Toggle("Block Cheat Damage (master)", () => antiCheatDamage, v => antiCheatDamage = v), "Security_BlockCheatDamage"));

        var securityDmgPage = NewPage("Damage Checks", securityPage);
        // Lights if any one of the three damage checks is on.
        securityDmgPage.Badge = () => (antiNoShotDamage || antiWallbang || antiKillAir ? 1 : 0);
        securityDmgPage.Items.Add(K(Toggle("Block Bullets w/o Shooting", () => GetAntiNoShotDamage(), v => SetAntiNoShotDamage(v)), "Security_BlockNoShotV2"));
        securityDmgPage.Items.Add(K(Toggle("Block Wallbang", () => GetAntiWallbang(), v => SetAntiWallbang(v)), "Security_BlockWallbangV2"));
        securityDmgPage.Items.Add(K(Toggle("Block Kill Air (empty hands)", () => GetAntiKillAir(), v => SetAntiKillAir(v)), "Security_BlockKillAir"));
        // Stored as a whole percentage from 20 to 100 in steps of 10.
        securityDmgPage.Items.Add(K(Slider("Kill Air: Min Hit", () => GetKillAirPct(), v => SetKillAirPct((int)v), 20f, 100f, 10f, "%"), "Security_KillAirPct"));
        securityDmgPage.Items.Add(K(Slider("Melee Range", () => GetMeleeRange(), v => SetMeleeRange(v), 1.5f, 8f, 0.5f, "m"), "Security_MeleeRange"));
        securityDmgPage.Items.Add(Info("Always blocked: invalid value, x50 one-shot, > 60 hits / s"));
        securityDmgPage.Items.Add(Info(() => DamageAllowText()));
        // Empties the False Alarm list, so everyone's damage is checked again.
        securityDmgPage.Items.Add(Confirm("Reset 'False Alarm' List", "resetallow", TRefuse, ClearDamageAllow));

        var securityWeaponsPage = NewPage("Weapons", securityPage);
        securityWeaponsPage.Badge = () => (antiGodGuns || antiInfiniteAmmo || antiRemoteFire ? 1 : 0);
        securityWeaponsPage.Items.Add(K(Toggle("Warn: Modded Fire Rate", () => antiGodGuns, v => antiGodGuns = v), "Security_AntiGodGuns"));
        securityWeaponsPage.Items.Add(K(Slider("Fire Rate Margin", () => GetFireRateMargin(), v => SetFireRateMargin(v), 25f, 150f, 25f, "%"), "Security_FireRateMargin"));
        securityWeaponsPage.Items.Add(K(Toggle("Warn: Infinite Ammo", () => GetAntiInfiniteAmmo(), v => SetAntiInfiniteAmmo(v)), "Security_AntiInfAmmo"));
        securityWeaponsPage.Items.Add(K(Toggle("Damage Multiplier Check", () => GetDetectDmgMult(), v => SetDetectDmgMult(v)), "Security_DmgMult"));
        securityWeaponsPage.Items.Add(Info(() => AmmoStatusText()));
        securityWeaponsPage.Items.Add(Info(() => MultiplierText() + "  |  " + MultiplierInfo()));
        securityWeaponsPage.Items.Add(Confirm("Reset Damage Reference", "resetdmgref", TRefuse, ResetDmgRef));
        securityWeaponsPage.Items.Add(K(Toggle("Block Remote Gun Fire", () => GetAntiRemoteFire(), v => SetAntiRemoteFire(v)), "Security_RemoteFire"));
        securityWeaponsPage.Items.Add(K(Toggle("Block Forced Slow-Mo", () => GetAntiSlowMo(), v => SetAntiSlowMo(v)), "Security_SlowMo"));
        securityWeaponsPage.Items.Add(Info(() => remoteFireBlocked + " remote shot(s) blocked"));

        var securityAimPage = NewPage("Aim", securityPage);
        // Adds two flags, so this badge can reach 2 when both aim checks are on, unlike the 0/1
        // badges elsewhere.
        securityAimPage.Badge = () => (detectAimLock ? 1 : 0) + (antiSilentAim ? 1 : 0);
        securityAimPage.Items.Add(K(Toggle("Detect Aimbot (snap + headshots)", () => GetDetectAimLock(), v => SetDetectAimLock(v)), "Security_AimLock"));
        securityAimPage.Items.Add(K(Slider("Aimbot: Headshots Needed", () => aimHeadshots, v => aimHeadshots = (int)v, 3f, 10f, 1f, ""), "Security_AimHeadshots"));
        securityAimPage.Items.Add(K(Slider("Aimbot: Min Distance", () => GetAimDistance(), v => SetAimDistance(v), 10f, 40f, 5f, "m"), "Security_AimDistance"));
        securityAimPage.Items.Add(Info(() => AimlockStatusText()));
        securityAimPage.Items.Add(K(Toggle("Warn: Silent Aim", () => GetAntiSilentAim(), v => SetAntiSilentAim(v)), "Security_SilentAimV2"));
        securityAimPage.Items.Add(K(Slider("Silent Aim: Shots Needed", () => GetSilentShots(), v => SetSilentShots((int)v), 3f, 10f, 1f, ""), "Security_SilentShots"));
        securityAimPage.Items.Add(Info(() => SilentAimStatusText()));

        var securityHealthPage = NewPage("God Mode & Health", securityPage);
        securityHealthPage.Badge = () => (godDetect || antiHealthHack ? 1 : 0);
        securityHealthPage.Items.Add(K(Toggle("God Mode Detector", () => GetGodDetect(), v => SetGodDetect(v)), "Security_GodDetect4"));
        securityHealthPage.Items.Add(K(Slider("God Mode: Hits / 12 s", () => GetGodHits(), v => SetGodHits((int)v), 5f, 30f, 1f, ""), "Security_GodHits"));
        securityHealthPage.Items.Add(K(Toggle("Health Hack Detector", () => antiHealthHack, v => antiHealthHack = v), "Security_HealthHack"));
        securityHealthPage.Items.Add(Button("Scan God Mode Now", TTrust, ScanGodNow));
        securityHealthPage.Items.Add(Info("Off when Knockout is on or Mortality is off"));
        securityPage.Items.Add(Info("Combat cheats: never auto kick / ban. Hit blocked, gun removed (host)"));

        netPage = NewPage("Network", homePage, "Anti-kick, crash, flood");
        netPage.Badge = () => (kicksBlocked > 0 ? 1 : 0);
        // The "Blocked" figure sums five counters, while the Network page badge above reacts to
        // kicksBlocked alone.
        netPage.Items.Add(Info(() => "Blocked: " + (kicksBlocked + netBlocked + floodDropped + badPoses + spoofBlocked) + "   Bad poses " + badPoses + "   Flood " + floodDropped));
        netPage.Items.Add(Info(() => ServerOpsText()));
        netPage.Items.Add(K(Toggle("Share FG Info in Lobby List (Host)", () => GetShareLobbyFg(), v => SetShareLobbyFg(v)), "Network_ShareLobbyFg"));

        var kickPage = NewPage("Anti-Kick", netPage);
        kickPage.Badge = () => (kicksBlocked > 0 ? 1 : 0);
        kickPage.Items.Add(K(Toggle("Kick Needs Perms (Host)", () => antiKickServer, v => antiKickServer = v), "Security_AntiKickServer"));
        kickPage.Items.Add(K(Toggle("Confirm Operator Kicks", () => confirmOpKicks, v => confirmOpKicks = v), "Security_ConfirmOpKicks"));
        kickPage.Items.Add(K(Toggle("Block Fake Kicks", () => antiFakeKick, v => antiFakeKick = v), "Security_AntiFakeKick"));
        kickPage.Items.Add(K(Toggle("Fix Epic Network Exploits", () => antiSpoof, v => antiSpoof = v), "Security_AntiSpoof"));
        kickPage.Items.Add(K(Toggle("Block Fake Ranks (Host)", () => antiFakePerms, v => antiFakePerms = v), "Security_AntiFakePerms"));
        kickPage.Items.Add(K(Toggle("Kick Notifications", () => kickNotifs, v => kickNotifs = v), "Security_KickNotifs"));
        kickPage.Items.Add(Info(() => KickStatusText()));

        var opPage = NewPage("Operator & Sanctions", netPage);
        opPage.Badge = () => (autoBans > 0 ? 1 : 0);
        opPage.Items.Add(Info(() => ServerOpsText()));
        opPage.Items.Add(K(Toggle("Operator Mode (kick / ban with perms)", () => GetOperatorMode(), v => SetOperatorMode(v)), "Security_OperatorMode"));
        opPage.Items.Add(K(Toggle("Auto Kick Crash Spam (Operator)", () => GetAutoBanCrashSpam(), v => SetAutoBanCrashSpam(v)), "Security_AutoBanCrash"));
        opPage.Items.Add(K(Toggle("Host: Despawn Crasher's Stuff", () => GetHostCrashDespawn(), v => SetHostCrashDespawn(v)), "Security_HostCrashDespawn"));
        opPage.Items.Add(K(Slider("Crash Spam: Secs in 20 s", () => crashSpamSecs, v => crashSpamSecs = v, 3f, 10f, 1f, ""), "Security_CrashSpamSecs"));
        opPage.Items.Add(Header("SUS score (real proof only)"));
        opPage.Items.Add(K(Toggle("Auto Sanctions (SUS score)", () => autoSanctions, v => autoSanctions = v), "Security_AutoSanctions"));
        // The sanction sliders start at 0, the value the info row below describes as disabled. Ban
        // allows up to 15, while block and kick stop at 10.
        opPage.Items.Add(K(Slider("Auto Block at SUS", () => GetSanctionBlockAt(), v => SetSanctionBlockAt(v), 0f, 10f, 1f, ""), "Security_SanctionBlock"));
        opPage.Items.Add(K(Slider("Auto Kick at SUS (Host)", () => GetSanctionKickAt(), v => SetSanctionKickAt(v), 0f, 10f, 1f, ""), "Security_SanctionKick"));
        opPage.Items.Add(K(Slider("Auto Ban at SUS (Host)", () => GetSanctionBanAt(), v => SetSanctionBanAt(v), 0f, 15f, 1f, ""), "Security_SanctionBan"));
        opPage.Items.Add(Info("0 = disabled. Operators / Trusted are never sanctioned"));
        opPage.Items.Add(K(Toggle("Anti Rejoin Loop (Host)", () => GetAntiRejoin(), v => SetAntiRejoin(v)), "Security_AntiRejoin"));
        opPage.Items.Add(K(Toggle("Epic: Kick Weird Accounts", () => GetEpicAccountCheck(), v => SetEpicAccountCheck(v)), "Security_EpicAccounts"));

        var attackPage = NewPage("Network Attacks", netPage);
        // Uses the network counters except kicksBlocked, which the Anti-Kick page badge covers.
        attackPage.Badge = () => (netBlocked + badPoses + floodDropped + spoofBlocked > 0 ? 1 : 0);
        attackPage.Items.Add(K(Toggle("Block Corrupted Positions", () => GetAntiBadPose(), v => SetAntiBadPose(v)), "Security_BadPose"));
        attackPage.Items.Add(K(Toggle("Anti-Flood (Host)", () => antiFlood, v => antiFlood = v), "Security_AntiFlood"));
        attackPage.Items.Add(K(Slider("Flood: Msgs / s", () => GetFloodLimit(), v => SetFloodLimit((int)v), 1000f, 10000f, 500f, ""), "Security_FloodLimit"));
        attackPage.Items.Add(K(Slider("Flood: KB / s", () => GetFloodKB(), v => SetFloodKB((int)v), 128f, 2048f, 64f, ""), "Security_FloodKB"));
        attackPage.Items.Add(K(Toggle("Block Fake Gamemode Events", () => GetAntiGamemodeTriggers(), v => SetAntiGamemodeTriggers(v)), "Security_GamemodeTriggers"));
        attackPage.Items.Add(K(Toggle("Limit Teleport Spam (Host)", () => limitTeleports, v => limitTeleports = v), "Security_LimitTeleports"));
        attackPage.Items.Add(K(Toggle("Block Fake Teleports", () => antiFakeTp, v => antiFakeTp = v), "Security_AntiFakeTp"));
        attackPage.Items.Add(K(Toggle("Block Control Hijack (Host)", () => antiHijack, v => antiHijack = v), "Security_AntiHijack"));
        attackPage.Items.Add(K(Toggle("Block Foreign Despawns (Host)", () => antiForeignDespawn, v => antiForeignDespawn = v), "Security_AntiForeignDespawn"));
        attackPage.Items.Add(K(Toggle("Limit Avatar Spam", () => GetLimitAvatarSpam(), v => SetLimitAvatarSpam(v)), "Security_LimitAvatarSpam"));
        attackPage.Items.Add(K(Slider("Avatar Swaps / 10 s", () => GetAvatarMax(), v => SetAvatarMax((int)v), 3f, 20f, 1f, ""), "Security_AvatarMax"));
        attackPage.Items.Add(K(Toggle("Block Links & Huge Names (Host)", () => antiLinks, v => antiLinks = v), "Security_AntiLinks"));

        var shieldPage = NewPage("Shield Mode", netPage);
        // Lights for the manual toggle or for an active shield, so an automatically raised shield
        // shows a badge even with shieldMode off.
        shieldPage.Badge = () => (shieldMode || ShieldActive ? 1 : 0);
        // The setter stores the flag and then immediately calls ShieldOn or ShieldOff, so toggling
        // applies the shield at once rather than only saving the choice.
        shieldPage.Items.Add(K(Toggle("Shield Mode (client)", () => shieldMode, v => { shieldMode = v; if (v) ShieldOn(); else ShieldOff(); }), "Security_ShieldMode"));
        shieldPage.Items.Add(Confirm("PANIC: Hide Others' Last 30 s", "panic", TBlock, PanicClear));
        shieldPage.Items.Add(Info(() => ShieldActive ? "Shield is ACTIVE (manual or 3 crashes in a row)" : "Off"));
        shieldPage.Items.Add(Info("Others' explosives + particles refused, spam = ignored for 20 s"));
        shieldPage.Items.Add(Info("Protects YOU only: what is blocked only disappears for you"));

        settingsPage = NewPage("Settings", homePage, "Menu, alerts, watchlist");
        settingsPage.Badge = () => (WatchTerms().Count > 0 ? 1 : 0);

        var menuPage = NewPage("Hand Menu", settingsPage);
        menuPage.Badge = () => (overlayOpen ? 1 : 0);
        // Menu appearance rows call RefreshMenuIfOpen after changing their value, so an open menu
        // redraws with the new hand, size, text size or colour.
        menuPage.Items.Add(K(Cycle("Menu Hand", () => MenuHandName(), () => { SwitchMenuHand(); RefreshMenuIfOpen(); }), "Settings_MenuHand"));
        menuPage.Items.Add(K(Cycle("Open Bind", BindName, CycleMenuBind), "Settings_OpenBind"));
        menuPage.Items.Add(K(Slider("Menu Size", () => GetMenuSize(), v => { SetMenuSize(v); RefreshMenuIfOpen(); }, 0.6f, 1.6f, 0.1f, "x"), "Settings_MenuSize"));
        menuPage.Items.Add(K(Slider("Text Size", () => GetTextSize(), v => { SetTextSize(v); RefreshMenuIfOpen(); }, 0.6f, 1.6f, 0.1f, "x"), "Settings_TextSize"));
        menuPage.Items.Add(K(Cycle("Color", () => AccentName(), () => { CycleAccent(); RefreshMenuIfOpen(); }), "Settings_Accent"));
        // Cycles the two TouchNames states: 0 Normal, 1 Strict, then back to 0.
        menuPage.Items.Add(K(Cycle("Touch Safety", () => TouchSafetyName(), () => { CycleTouchSafety(); QueueSave(); }), "Settings_TouchSafety"));
        menuPage.Items.Add(Info("Strict: hold your finger a bit longer on a button to press it"));
        menuPage.Items.Add(K(Toggle("Haptics", () => GetHaptics(), v => SetHaptics(v)), "Settings_Haptics"));
        menuPage.Items.Add(Button("Show the \"How to Open\" Hint Again", TTrust, ShowHintAgain));

        updPage = NewPage("Updates", settingsPage);
        // The badge stays dark while the latest version reads "?", even if updAvailable is set.
        updPage.Badge = () => (updAvailable && updLatest != "?" ? 1 : 0);
        // On Quest the update page gets only static text and the installed version, with no check
        // toggle or button. The PC Overlay page below is created only when IsQuest is false.
        if (IsQuest)
        {
            updPage.Items.Add(Info(() => InstalledText()));
            updPage.Items.Add(Info("Quest: no automatic check. Look for new versions on Thunderstore (ObriBex-" + TsPackage + ")"));
            updPage.Items.Add(Info("To update: download it and replace FusionGuard.dll in your Mods folder"));
        }
        else
        {
            updPage.Items.Add(Info(() => UpdateStatusText()));
            updPage.Items.Add(K(Toggle("Check for Updates at Start", () => checkUpdates, v => checkUpdates = v), "Settings_CheckUpdates"));
            updPage.Items.Add(Button("Check Now", TTrust, CheckUpdatesNow));
            updPage.Items.Add(Info("Only checks the version on thunderstore.io (ObriBex-" + TsPackage + "). It never downloads anything"));
            updPage.Items.Add(Info("To update: use r2modman / Thunderstore Mod Manager (or download it from Thunderstore)"));
        }

        if (!IsQuest)
        {
            var pcPage = NewPage("PC Overlay", settingsPage);
            pcPage.Badge = () => (overlayOpen ? 1 : 0);
            // The getter clamps, so a saved key index beyond the current list still maps to a
            // valid name instead of going out of range.
            pcPage.Items.Add(K(Cycle("Overlay Key", () => OverlayKeyName(), () => { CycleOverlayKey(); QueueSave(); }), "PcOverlay_Key"));
            // The overlay size runs 0.7–1.6 in steps of 0.1, and each change queues a save.
            pcPage.Items.Add(K(Slider("Overlay Size", () => GetOverlayScale(), v => { SetOverlayScale(v); QueueSave(); }, 0.7f, 1.6f, 0.1f, "x"), "PcOverlay_Scale"));
            pcPage.Items.Add(Button("Open / Close Overlay Now", TTrust, () => ToggleOverlay()));
            pcPage.Items.Add(Info(() => "Opens a floating window next to your screen (box on the right edge). Works on PC and Linux. Look:  Mods\\FusionGuard\\FusionGuard-PC.exe"));
        }

        var notifyPage = NewPage("Notifications & Alerts", settingsPage);
        notifyPage.Badge = () => (secPopup ? 1 : 0);
        notifyPage.Items.Add(K(Toggle("Notifications", () => GetNotifications(), v => SetNotifications(v)), "Settings_Notifications"));
        notifyPage.Items.Add(K(Toggle("Alert Popup (opens the menu)", () => GetSecPopup(), v => SetSecPopup(v)), "Security_Popup"));
        notifyPage.Items.Add(K(Toggle("Strong Vibration", () => GetStrongHaptics(), v => SetStrongHaptics(v)), "Security_StrongHaptics"));
        notifyPage.Items.Add(K(Toggle("Warn Banned Join Attempts", () => GetWarnBannedJoin(), v => SetWarnBannedJoin(v)), "Security_WarnBannedJoin"));
        notifyPage.Items.Add(Info("Popups never switch pages while the menu is already open"));

        watchPage = NewPage("Watchlist", settingsPage);
        // The badge shows how many names are on the list.
        watchPage.Badge = () => WatchTerms().Count;
        watchPage.Items.Add(Info(() => (WatchTerms().Count == 0 ? "Watchlist is EMPTY - add banned / suspicious names:" : WatchTerms().Count + " name(s) on the watchlist")));
        watchPage.Items.Add(K(Toggle("Also Scan Lobby List", () => GetWatchScanLobbies(), v => SetWatchScanLobbies(v)), "Security_WatchLobbies"));
        watchPage.Items.Add(Info("Add names: BoneMenu > Fusion Guard > Settings > Watchlist"));
        watchPage.Items.Add(Confirm("Reset Watchlist (default)", "resetwatch", TRefuse, ResetWatchlist));

        var logPage = NewPage("Logs", settingsPage);
        logPage.Badge = () => (securityLogFile ? 1 : 0);
        logPage.Items.Add(K(Toggle("Security Log File", () => GetSecurityLogFile(), v => SetSecurityLogFile(v)), "Security_LogFile"));
        logPage.Items.Add(Info("File: UserData/FusionGuard/security.log"));
        logPage.Items.Add(K(Toggle("Network Log (MelonLoader)", () => GetNetDebug(), v => SetNetDebug(v)), "Security_NetDebug"));
        logPage.Items.Add(K(Slider("Net Summary Every", () => GetNetSummarySecs(), v => SetNetSummarySecs(v), 5f, 60f, 5f, "s"), "Security_NetSummarySecs"));
        logPage.Items.Add(Info("[NET] lines in the console = traffic. Blocks are in [Log]"));

        // Home's two toggles pass SetProtection and SetAntiSpawn as method groups, so flipping
        // them runs those methods, including the notifications in SetAntiSpawn.
        homePage.Items.Add(K(Toggle("Protection", () => protection, SetProtection), "Protection"));
        homePage.Items.Add(K(Toggle("Anti-Spawn", () => antiSpawn, SetAntiSpawn), "AntiSpawn"));

        // These run after every page field is assigned, and currentPage is set last, so the menu
        // opens on Home.
        RefreshPendingPage();
        BuildPlayersPage();
        BuildToolsPage();

        currentPage = homePage;
    }

    /// <summary>
    /// Turning protection on takes one press, but turning it off takes two within three seconds.
    /// For example, a press at t=10 arms it until 13; a second press at 12.5 turns it off, while
    /// one at 13.2 only re-arms it until 16.2.
    /// </summary>
    void PressProtection()
    {
        // Enabling clears confirmKey so a stale "protoff" confirmation cannot carry over into the
        // next disable attempt.
        if (!protection) { confirmKey = null; SetProtection(true); }
        else if (confirmKey == "protoff" && Time.time < confirmUntil) { confirmKey = null; SetProtection(false); }
        else { confirmKey = "protoff"; confirmUntil = Time.time + 3f; Notify("Press again to turn Protection OFF", 2f); }
    }

    /// <summary>
    /// True only during the armed window: protection is still on, the last press stored "protoff",
    /// and the three seconds have not passed. Because confirmKey holds a single key, setting it to
    /// anything else ends the window early.
    /// </summary>
    bool ProtectionArmed() { return protection && confirmKey == "protoff" && Time.time < confirmUntil; }

    /// <summary>
    /// Fills info and col for one top-level page by comparing target with the stored page fields. A
    /// page matched by no branch keeps "-" and COff.
    /// </summary>
    void TileStatus(MenuPage target, out string info, out Color col)
    {
        // The out values are set before the try so both are defined even if a branch throws. The
        // empty catch returns whatever was assigned up to that point.
        info = "-"; col = COff;
        try
        {
            if (target == pendingPage)
            {
                // Priority is alerts, then approvals, then holds. Two alerts give "2 ALERTS" and
                // one gives "1 ALERT", in CAlert; approvals and holds use CWarn.
                if (alerts.Count > 0) { info = alerts.Count + " ALERT" + (alerts.Count > 1 ? "S" : ""); col = CAlert; }
                else if (approvals.Count > 0) { info = approvals.Count + " to approve"; col = CWarn; }
                else if (holds.Count > 0) { info = holds.Count + " on hold"; col = CWarn; }
                else info = "All clear";
            }
            else if (target == playersPage)
            {
                // With 4 connected and 2 frozen, n is 3 and the text reads "3 players  |  2
                // frozen" in the accent colour.
                int n = Mathf.Max(0, PlayerIDManager.PlayerCount - 1);
                // The no-server case is tested first, so "No server" wins even if the player count
                // is above 1.
                if (!NetworkInfo.HasServer) info = "No server";
                else if (n == 0) info = "Alone";
                else { info = n + " player" + (n > 1 ? "s" : "") + (frozen.Count > 0 ? "  |  " + frozen.Count + " frozen" : ""); col = Accent(); }
            }
            else if (target == toolsPage)
            {
                // Lockdown outranks mute-all, and only without either does the tile show host or
                // local tools, coloured COn for the host.
                if (lockdown) { info = "LOCKDOWN"; col = CAlert; }
                else if (muteAllNonStaff) { info = "MUTE ALL"; col = CWarn; }
                else { info = NetworkInfo.IsHost ? "Host tools" : "Local tools"; col = NetworkInfo.IsHost ? COn : COff; }
            }
            else if (target == filterPage)
            {
                // The "(server)" suffix needs both host status and hostFilter, matching the Who
                // Gets Filtered badge.
                if (!protection) info = "OFF";
                else { info = PresetNames[preset] + (NetworkInfo.IsHost && hostFilter ? " (server)" : ""); col = Accent(); }
            }
            else if (target == fxPage)
            {
                if (blockAllFx) { info = "ALL BLOCKED"; col = CAlert; }
                else { info = activeFx.Count + " active"; col = activeFx.Count > 0 ? Accent() : COff; }
            }
            else if (target == securityPage)
            {
                int tot = combatBlocked + godAlerts + aimAlerts + aimLockAlerts + multAlerts;
                // With the master off the tile reads "OFF" whatever the counters hold. With it on,
                // a total of 3 reads "3 caught" in CWarn, and 0 reads "ON" in COn.
                info = !antiCheatDamage ? "OFF" : (tot > 0 ? tot + " caught" : "ON"); col = !antiCheatDamage ? COff : (tot > 0 ? CWarn : COn);
            }
            else if (target == netPage)
            {
                int tot = kicksBlocked + netBlocked + floodDropped + badPoses + spoofBlocked;
                // Any blocked count outranks the shield text. "SHIELD ON" still uses COn, the same
                // colour as plain "ON".
                info = tot > 0 ? tot + " blocked" : (ShieldActive ? "SHIELD ON" : "ON"); col = tot > 0 ? CWarn : COn;
            }
            else if (target == settingsPage)
            {
                // menuHand 0 reads "Left" and any other value reads "Right".
                info = (menuHand == 0 ? "Left" : "Right") + "  |  " + BindName(); col = CSub;
            }
            // Runs after every branch, so with protection off all tiles except Settings show
            // "PROTECTION OFF" in CAlert, even during a lockdown or with pending alerts.
            if (!protection && target != settingsPage) { info = "PROTECTION OFF"; col = CAlert; }
        }
        catch { }
    }

    /// <summary>
    /// While loadingState is set only the flag changes: held spawns are not declined and no
    /// notification is shown.
    /// </summary>
    void SetAntiSpawn(bool on)
    {
        antiSpawn = on;
        // Enabling declines every spawn currently on hold. It loops over a copy of the values so
        // the loop stays valid even if Decline changes holds.
        if (on && !loadingState) { foreach (var h in holds.Values.ToArray()) Decline(h, false); }
        // A non-host enabling it is told the block is active only when hosting.
        if (!loadingState) Notify(on ? "Anti-Spawn ON: nobody can spawn" + (NetworkInfo.IsHost ? "" : " (active when you host)") : "Anti-Spawn OFF", 2f);
    }
}

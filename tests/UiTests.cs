/*
 * Drives the host with text scripts that build a lobby, open the hand menu and touch rows by their
 * label, then checks the console, menu dumps and files. Shared fragments (Open, Lobby, Spawns,
 * KickCheat) are joined into each script, so their order decides when players exist, when the menu
 * opens and when spawn requests arrive. Most runs pass Host.NoNet. One test builds its Host by
 * hand so it can fill the Mods folder before calling Again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FusionGuard.Tests
{
    // Tools, the menus and notices (each kind of menu row) and logging.
    public class UiTests
    {
        /// <summary>
        /// Waits a second after start-up and then presses the Stick + Y bind on the left hand;
        /// tests that set up a lobby put this after the setup.
        /// </summary>
        const string Open = "wait 1\npress stick y left\n";
        /// <summary>
        /// Hosts, registers the box crate that Spawns asks for by default, and adds Bob as player
        /// 1, so Spawns(1, n) has both a sender and a known barcode.
        /// </summary>
        const string Lobby = "host\ncrate fg.prop.box Box\nplayer 1 Bob\n";
        /// <summary>
        /// Repeats one SpawnRequestMessage line n times from player id from, so Spawns(1, 2) gives
        /// two "send 1 SpawnRequestMessage barcode=fg.prop.box" lines and n of 0 gives an empty
        /// string.
        /// </summary>
        static string Spawns(int from, int n, string barcode = "fg.prop.box") =>
            string.Concat(Enumerable.Repeat("send " + from + " SpawnRequestMessage barcode=" + barcode + "\n", n));

        [Fact]
        public void VanishSendsYourPoseUnderTheMapAndStopsGrabsUntilYouAreNoLongerHost()
        {
            // The grab attempt comes while Vanish is still on, so it is refused. Disconnecting
            // afterwards is what ends hosting and turns Vanish off.
            var h = Host.Run(Lobby + Open + "touch Server\ntouch Next >\ntouch Vanish: OFF\nme 0 0 1\nmyhold left fg.prop.box\n"
                + "disconnect\nwait 1\n", Host.NoNet);
            h.Has("[Log] VANISH ON: nobody sees you anymore (ESP included), grabbing is off")
             .Has("PelvisPose={Position=(0.00, -4000.00, 0.00)")
             .Has("Vanish: you can't grab anything (turn Vanish off first)").Has("[Game] your left hand is empty")
             .Has("[Log] Vanish OFF (you are not host anymore)");
        }

        [Fact]
        public void ClearMapHidesPropsForYouUntilShowHidden()
        {
            // Bob's two spawns make the props, and Clear Map acts only on its second "TAP AGAIN"
            // touch. The Lacks check shows the props were only hidden, never despawned.
            var h = Host.Run(Lobby + "wait 1\n" + Spawns(1, 2) + "wait 1\npress stick y left\ntouch Server\ntouch Next >\ntouch Next >\n"
                + "touch Clear Map (Local)\ntouch TAP AGAIN: Clear Map (Local)\nwait 2\ntouch Show Hidden\n", Host.NoNet);
            h.Has("[Log] 2 props hidden for you (Clear Map Local)").Has("2 props shown again").Lacks("despawned #1000");
        }

        [Fact]
        public void DespawnTheirStuffThenDespawnAllProps()
        {
            // Bob spawns two props and Eve one. Bob's two are removed first from his page, so
            // Despawn All Props then finds only Eve's, which is why the count is 1.
            var h = Host.Run("host\ncrate fg.prop.box Box\nplayer 1 Bob\nplayer 2 Eve\nwait 1\n" + Spawns(1, 2) + Spawns(2, 1) + "wait 1\n"
                + "press stick y left\ntouch Players\ntouch Bob\ntouch Next >\ntouch Next >\ntouch Despawn Their Stuff\n"
                + "touch TAP AGAIN: Despawn Their Stuff\ntouch Server\ntouch Next >\ntouch Next >\n"
                + "touch Despawn All Props\ntouch TAP AGAIN: Despawn All Props\n", Host.NoNet);
            h.Has("[Log] Bob: 2 props despawned").Has("[Fusion] DespawnAll: 1 prop(s) despawned").Has("[Log] All props despawned");
        }

        // The cheat melon (tests/Cheat, NyroClient.dll) gives infinite ammo through a Harmony prefix on Gun.Fire.
        [Fact]
        public void SelfCheckTurnsOffACheatClientInALobbyOnly()
        {
            // Built with new Host rather than Run so the Mods folder exists and is filled before
            // the first session; Again then starts that session with both DLLs in place.
            var h = new Host();
            string mods = Directory.CreateDirectory(Path.Combine(h.Dir, "Mods")).FullName;
            File.Copy(Built("stubs/Game", "net10.0/Mods/FusionGuard.dll"), Path.Combine(mods, "FusionGuard.dll"));
            File.Copy(Built("tests/Cheat", "net6.0/NyroClient.dll"), Path.Combine(mods, "NyroClient.dll"));
            // The pistol fires once outside a lobby, where the cheat keeps the ammo at 30. After
            // hosting and a two-second wait the SelfCheck has turned the cheat off, so the next
            // shot drops the count to 29.
            h.Again("crate fg.gun.pistol Pistol tags=Gun\nmyhold right fg.gun.pistol\nfire\nhost\nwait 2\nfire\n", Host.NoNet);
            h.Has("[Game] Loaded NyroClient").Has("you fire Pistol (30 rounds left)")
             .Has("[SelfCheck] NyroClient (cheat client): its changes to the game are turned off while you are in a Fusion lobby")
             .Has("you fire Pistol (29 rounds left)");
        }

        /// <summary>
        /// Finds another project's build output from the test binary folder. Four Parent steps from
        /// tests/bin/&lt;Config&gt;/net10.0 reach the root, and bin.Parent.Name reuses the same
        /// configuration folder. For example, Built("stubs/Game", "net10.0/Mods/FusionGuard.dll")
        /// becomes &lt;root&gt;/stubs/Game/bin/&lt;Config&gt;/net10.0/Mods/FusionGuard.dll.
        /// </summary>
        static string Built(string project, string file)
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));  // tests/bin/<Config>/net10.0
            return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, project, "bin", bin.Parent.Name, file);
        }

        [Fact]
        public void HandMenuOpensOnTheBindAndItsRowsWork()
        {
            // The Open Bind row is cycled to Stick Click, so at the end a plain left-stick press,
            // with no Y, closes the menu.
            var h = Host.Run(Open + "wait 0.5\nshow menu\ntouch Settings\ntouch Hand Menu\ntouch Open Bind\ntouch + @2\nshow menu\n"
                + "touch Next >\ntouch Haptics\nshow menu\npress stick left\nwait 0.5\nshow menu\n", Host.NoNet);
            h.Has("[Menu] side: Home  |  Alerts  |  Players").Has("[Menu] Open Bind  |  Stick Click  |  >")
             .Has("[Menu] Text Size  |  1.1x").Has("[Menu] Haptics  |  [off]").Has("[Game] the hand menu is closed");
        }

        [Fact]
        public void MenuOpensItselfForAnApprovalAndClosesWhenNothingIsLeft()
        {
            // Nothing in this script opens the menu by hand, so the EXPLOSIVE row can only appear
            // because Bob's held C4 request opened it. Allowing that request leaves nothing
            // pending, and the menu closes.
            var h = Host.Run("host\ncrate fg.c4 C4 Bomb\nplayer 1 Bob\nwait 13\n" + Spawns(1, 1, "fg.c4") + "wait 1\nshow menu\n"
                + "touch Allow @1\nwait 1\nshow menu\n", Host.NoNet);
            h.Has("[Menu] EXPLOSIVE: Bob").Has("[Log] Bob: explosives allowed (1x C4 Bomb)").Has("[Game] the hand menu is closed");
        }

        [Fact]
        public void HowToOpenHintShowsUntilTheMenuWasOpenedOnceAndCanBeShownAgain()
        {
            const string hint = "the hint over your hand shows: Open FusionGuard  |  Click the left stick + press Y";
            // The first session opens and closes the menu once. The second session, run again in
            // the same folder, then shows neither the hint nor the welcome. The third session
            // brings the hint back through the Settings row.
            var h = Host.Run("wait 1\nshow menu\npress stick y left\nwait 0.5\npress stick y left\nwait 0.5\n", Host.NoNet).Has(hint);
            h.Again("wait 1\nshow menu\n", Host.NoNet).Lacks("Welcome to FusionGuard!").Lacks(hint);
            h.Again(Open + "touch Settings\ntouch Hand Menu\ntouch Next >\ntouch Show the \"How to Open\" Hint Again\n"
                + "press stick y left\nwait 0.5\nshow menu\n", Host.NoNet).Has(hint);
        }

        [Fact]
        public void BoneMenuMirrorsSwitchesSlidersAndCyclesIntoTheHandMenu()
        {
            // Bone-menu paths are split by slashes: "= 5" sets a slider and "(next)" cycles a
            // choice. The hand menu opened from the bone menu then shows the new bind and the
            // Spawn Limit value.
            var h = Host.Run("wait 1\nbone Fusion Guard/Anti-Spawn\nbone Fusion Guard/Spawns/Spawn Limit = 5\n"
                + "bone Fusion Guard/Settings/Hand Menu/Open Bind (next)\nbone Fusion Guard/Open / Close Hand Menu\nwait 0.5\n"
                + "show menu\ntouch Spawns\nshow menu\n", Host.NoNet);
            h.Has("[BoneMenu] Anti-Spawn: on").Has("Nobody else can spawn (when you host)").Has("Open Bind: Stick Click")
             .Has("[Menu] Stick Click to close").Has("[Menu] Spawn Limit  |  5");
        }

        [Fact]
        public void PcOverlayOpensOnF8ChangesSettingsByClickAndClosesOnEscape()
        {
            // Clicks in the overlay reach the same Settings rows as hand-menu touches. F8 opens
            // the overlay, Escape closes it, and a short wait comes before each key takes effect.
            var h = Host.Run("wait 1\nkey f8\nwait 0.1\nclick Settings\nclick Hand Menu\nclick Haptics\nshow overlay\n"
                + "wait 0.5\nkey escape\nwait 0.1\nshow overlay\n", Host.NoNet);
            h.Has("PC overlay open: it's on the game window of your monitor (F8 / Esc to close)")
             .Has("[Overlay] [Haptics] [off]").Has("[FusionGuard] [Overlay] closed").Has("[Game] the overlay is closed");
        }

        [Fact]
        public void PlayersPageListsEachPlayerWithPlatformAndOpensTheirPage()
        {
            // account=Oculus makes Eve count as Quest. That gives the "1 PC, 1 Quest" summary and
            // the [QUEST] label the script touches to open her page.
            var h = Host.Run("host\nplayer 1 Bob\nplayer 2 Eve account=Oculus\n" + Open + "touch Players\nshow menu\n"
                + "touch [QUEST] Eve\nshow menu\n", Host.NoNet);
            h.Has("[Menu] HOST: blocks protect everyone  |  1 PC, 1 Quest").Has("[Menu] [PC] Bob  |  >")
             .Has("[Menu] [QUEST] Eve  |  >").Has("[Menu] Platform: Quest / Meta");
        }

        // Off takes two taps within 3 s; a late second tap only arms it again. Turning it off releases pending approvals.
        [Fact]
        public void ProtectionSwitchNeedsTwoQuickTapsAndReleasesWhatIsHeld()
        {
            // The first tap arms the switch, and the 3.5 s wait lets it lapse, so the second tap
            // only arms it again. The third tap turns Protection off, and Bob's held C4 request is
            // then handled.
            var h = Host.Run("host\ncrate fg.c4 C4 Bomb\nplayer 1 Bob\nwait 13\n" + Spawns(1, 1, "fg.c4") + "wait 0.5\ntouch Home\n"
                + "touch Protection\nwait 3.5\ntouch Protection\ntouch Protection\nwait 0.5\n", Host.NoNet);
            // Exactly two arming prompts are expected: one from the lapsed first tap and one from
            // the tap that is then confirmed.
            Assert.Equal(2, Regex.Matches(h.Out, @"\[FusionGuard\] Press again to turn Protection OFF").Count);
            h.Has("Protection OFF: everything is disabled").Has("[Fusion] handled SpawnRequestMessage from Bob #1: fg.c4 gets entity");
        }

        [Fact]
        public void NotificationsOffKeepsTheLogLineButNoPopup()
        {
            // Notifications is switched off before Anti-Spawn is toggled from the bone menu, so
            // the log line still appears but no popup does.
            var h = Host.Run(Open + "touch Settings\ntouch Notifications & Alerts\ntouch Notifications\nbone Fusion Guard/Anti-Spawn\n", Host.NoNet);
            h.Has("[FusionGuard] Anti-Spawn ON: nobody can spawn").Lacks("[Notify] Fusion Guard: Anti-Spawn ON");
        }

        // A slider row (Spawn Limit 15 -> 14) and a toggle row (Log All Spawns) change what the spawn checks do.
        [Fact]
        public void HandMenuSliderAndToggleRowsChangeTheSettingsTheChecksRead()
        {
            // The "-" row lowers Spawn Limit from 15 to 14, so Bob's 14 spawns reach the limit and
            // go on hold. Log All Spawns being on is what puts "Bob : Box" into the show log dump.
            var h = Host.Run(Lobby + "wait 13\npress stick y left\ntouch Spawns\ntouch - @1\ntouch Next >\ntouch Loading & Warnings\n"
                + "touch Next >\ntouch Log All Spawns\n" + Spawns(1, 14) + "show log\n", Host.NoNet);
            h.Has("[Log] Bob mass spawns (Box...) → on hold").Has("  Bob : Box");
        }

        // Server > Fusion Server Settings; the kick level set there is what the mod's kick-permission check requires.
        [Fact]
        public void FusionServerSettingsPageChangesTheKickLevelTheModChecks()
        {
            // Bob, as an operator, can kick Eve at the starting kick level. Once Kicking is set to
            // Owner, his same request against Zed is refused.
            var h = Host.Run("host\nplayer 1 Bob perm=OPERATOR\nplayer 2 Eve\nplayer 3 Zed\nwait 1\n"
                + "send 1 PermissionCommandRequestMessage Type=KICK OtherPlayer=2\npress stick y left\ntouch Server\ntouch Next >\n"
                + "touch Next >\ntouch Fusion Server Settings\ntouch Kicking\nshow menu\n"
                + "send 1 PermissionCommandRequestMessage Type=KICK OtherPlayer=3\n", Host.NoNet);
            h.Has("[Fusion] kicked Eve #2").Has("[Menu] Kicking  |  Owner  |  >")
             .Has("[Log] Bob tried to kick Zed without perms (Operator): refused");
        }

        // With Shield Mode on a mass spawn is ignored for you; turned off again, the same spam is put on hold.
        [Fact]
        public void ShieldModeFromTheMenuChangesWhatAMassSpawnDoes()
        {
            // Here someone else hosts (join), so Bob is player 2 and Shield Mode is the client
            // setting. The first 15 spawns are ignored, and after Shield Mode is switched off the
            // next 15 go on hold.
            var h = Host.Run("join Hostman\ncrate fg.prop.box Box\nplayer 2 Bob\nwait 13\npress stick y left\ntouch Network\n"
                + "touch Next >\ntouch Shield Mode\ntouch Shield Mode (client)\n" + Spawns(2, 15) + "touch Shield Mode (client)\n"
                + Spawns(2, 15), Host.NoNet);
            h.Has("[Log] Bob mass spawns → ignored for you for 20 s (Shield Mode)").Has("[Log] Bob mass spawns (Box...) → on hold");
        }

        /// <summary>
        /// Bob has the default rank and asks to kick Eve, which gives the refused-kick event that
        /// the logging tests read back.
        /// </summary>
        const string KickCheat = "host\nplayer 1 Bob\nplayer 2 Eve\nwait 1\nsend 1 PermissionCommandRequestMessage Type=KICK OtherPlayer=2\n";

        [Fact]
        public void SecurityLogFileGetsTimestampedLinesWhileItsSwitchIsOn()
        {
            // The kick comes before the bone toggle and the ban after it. The file keeps the kick
            // line but has no ban line, so the toggle switches the file off.
            var h = Host.Run(KickCheat + "bone Fusion Guard/Settings/Logs/Security Log File\n"
                + "send 1 PermissionCommandRequestMessage Type=BAN OtherPlayer=2\n", Host.NoNet);
            string log = h.File("security.log");
            // Each line begins with a yyyy-MM-dd HH:mm:ss stamp, followed by the event, the
            // sender, a bracketed word and the message.
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| KICK CHEAT Bob \[\w+\] : tried to kick Eve", RegexOptions.Multiline), log);
            Assert.DoesNotContain("tried to ban", log);
        }

        [Fact]
        public void LogLinesGoToTheConsoleTheSpawnLogAndHomeRecent()
        {
            var h = Host.Run(KickCheat + "wait 0.5\ntouch Home\nshow menu\nshow log\n", Host.NoNet);
            h.Has("[Log] Bob tried to kick Eve without perms (Default): refused");
            // Both the Home recent list and the show log dump put an HH:mm time before the text,
            // which is matched loosely with \d\d:\d\d.
            Assert.Matches(@"\[Menu\] \d\d:\d\d  Bob tried to kick Eve", h.Out);
            Assert.Matches(@"\[FusionGuard\] \d\d:\d\d  Bob tried to kick Eve", h.Out);
        }

        [Fact]
        public void NetworkTraceLinesStopWhenNetworkLogIsOff()
        {
            // As with the security file, the toggle sits between the kick and the ban: the kick is
            // traced with Bob's rank, and nothing is traced for the ban.
            var h = Host.Run(KickCheat + "bone Fusion Guard/Settings/Logs/Network Log (MelonLoader)\n"
                + "send 1 PermissionCommandRequestMessage Type=BAN OtherPlayer=2\n", Host.NoNet);
            h.Has("[NET] + Bob #1 | ? | rank Default").Has("[NET] COMMAND KICK by Bob #1 [Default] → Eve #2").Lacks("[NET] COMMAND BAN");
        }
    }
}

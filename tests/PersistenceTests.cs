using System.IO;
using Xunit;

namespace FusionGuard.Tests
{
    // Settings, FusionGuard prefs and the data files, written in one session and read back in the next.
    public class PersistenceTests
    {
        const string HandMenuPage2 = "wait 1\npress stick y left\ntouch Settings\ntouch Hand Menu\ntouch Next >\n";

        // A host whose UserData already holds a file (path under UserData/).
        static Host With(string path, string text)
        {
            var h = new Host();
            string file = Path.Combine(h.Dir, "UserData", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return h;
        }

        [Fact]
        public void MenuSettingIsSavedAfterTheDelayAndRestoredNextSession()
        {
            var h = Host.Run(HandMenuPage2 + "touch Haptics\nwait 3\nshow files MelonPreferences\n", Host.NoNet).Has("[File]   Settings_Haptics = false");
            h.Again(HandMenuPage2 + "show menu\n", Host.NoNet).Has("[Save] 1 setting(s) restored from the last session").Has("[Menu] Haptics  |  [off]");
        }

        // A saved slider value out of range is clamped; a cycle value that does not exist leaves the cycle on a real value.
        [Fact]
        public void SavedValuesOutOfRangeAreClampedAndUnknownCycleValuesIgnored()
        {
            var h = With("MelonPreferences.cfg", "[FusionGuardState]\nSpamFilter_SpawnLimit = 500.0\nSettings_MenuHand = \"Middle\"\n");
            h.Again("wait 1\npress stick y left\ntouch Spawns\nshow menu\n", Host.NoNet)
             .Has("[Menu] Spawn Limit  |  100").Has("Hand menu: Stick + Y on the left hand");
            Assert.Contains("Settings_MenuHand = \"Left\"", File.ReadAllText(Path.Combine(h.Dir, "UserData", "MelonPreferences.cfg")));
        }

        [Fact]
        public void BlockedItemAddedInBoneMenuIsSavedAndEnforcedNextSession()
        {
            var h = Host.Run("bone Fusion Guard/Spawns/Add Blocked Item (name) = Ray Gun\n", Host.NoNet).Has("Nobody can spawn this anymore: ray gun");
            h.Again("host\ncrate fg.raygun Ray Gun Mk2\nplayer 1 Bob\nsend 1 SpawnRequestMessage barcode=fg.raygun\n", Host.NoNet)
             .Has("[Log] Bob tried to spawn Ray Gun Mk2 (forbidden item: ray gun)").Has("[Fusion] dropped SpawnRequestMessage from Bob #1");
        }

        // An old list (version 1): prefixes and case read, blanks and repeats dropped, rocket removed, words made
        // "everywhere" except the spawn-gun ones, void orb added, saved back in the current format.
        [Fact]
        public void OldBlockedItemsListIsParsedMigratedAndSavedBack()
        {
            var h = With("MelonPreferences.cfg", "[FusionGuard]\nBlockedItems = \"rocket,Nuke , bomb,-c4,!nuke,,-\"\nBlockedItemsVersion = 1\n");
            h.Again("show files MelonPreferences\n", Host.NoNet).Has("[Items] list updated (rocket removed for RPGs)")
             .Has("[File]   BlockedItems = \"!nuke,bomb,-c4,!void orb\"").Has("[File]   BlockedItemsVersion = 3");
        }

        [Fact]
        public void TrustedPlayerIsWrittenToTrustedTxtAndTrustedAgainNextSession()
        {
            const string bob = "host\nplayer 1 Bob\nwait 1\npress stick y left\ntouch Players\n";
            var h = Host.Run(bob + "touch Bob\ntouch Next >\ntouch Next >\ntouch Trusted\nwait 2.5\n", Host.NoNet);
            Assert.Matches(@"\n\w+\tBob\r?\n", h.File("trusted.txt"));
            h.Again(bob + "show menu\n", Host.NoNet).Has("[Trusted] 1 trusted player(s) loaded").Has("[Menu] [PC] Bob [TRUSTED]  |  >");
        }

        // damage_ref.txt: your own hits, saved on quit and counted on next session; bad numbers and lines without a tab are skipped.
        [Fact]
        public void OwnHitReferenceIsSavedAndReadBackSkippingBadValues()
        {
            const string hit = "host\ncrate fg.gun.pistol Pistol tags=Gun\nplayer 1 Bob\nwait 7\nmyhold right fg.gun.pistol\nfire\nhit 1 30 head\n";
            var h = Host.Run(hit, Host.NoNet).Has("MY HIT fg.gun.pistol head : 30 dmg, k 30.00 (1 saved)");
            Assert.Contains("\nfg.gun.pistol|h\t30", h.File("damage_ref.txt"));
            File.AppendAllText(Path.Combine(h.Dir, "UserData", "FusionGuard", "damage_ref.txt"), "fg.gun.pistol|b\t20,abc,-5,Infinity,25\nbroken line\n");
            h.Again(hit + "wait 2.1\nfire\nhit 1 30 chest\n", Host.NoNet).Has("head : 30 dmg, k 30.00 (2 saved)").Has("body : 30 dmg, k 30.00 (3 saved)");
        }

        // Comments, blank lines and lines without an ID are skipped; an ID alone is enough; the first ban of an ID wins.
        [Fact]
        public void MalformedLinesOfTrustedAndBansFilesAreSkipped()
        {
            var h = With("FusionGuard/trusted.txt", "# comment\n\n\tNoId\nplatX\n");
            File.WriteAllText(Path.Combine(h.Dir, "UserData", "FusionGuard", "bans.txt"),
                "# header\n\tNobody\tspam\nd3f791f59cbeff0ec06afb94bb23e772\n d3f791f59cbeff0ec06afb94bb23e772 \tEve2\tdup\n");
            h.Again("host\nplayer 2 Eve\n", Host.NoNet).Has("[Trusted] 1 trusted player(s) loaded").Has("[Bans] 1 FusionGuard ban(s) loaded")
             .Has("Connection refused (?): Banned (FusionGuard)");
        }

        // A ban from the menu lands in bans.txt and refuses the player next session; importing adds only IDs not banned yet.
        [Fact]
        public void BanIsKeptInBansTxtAndImportAddsOnlyNewIds()
        {
            var h = Host.Run("host\nplayer 1 Bob\nwait 1\npress stick y left\ntouch Players\ntouch Bob\ntouch Next >\n"
                + "touch Ban Bob\ntouch TAP AGAIN: Ban Bob\n", Host.NoNet);
            Assert.Matches(@"\n\w+\tBob\tBanned by the host\t", h.File("bans.txt"));
            File.WriteAllText(Path.Combine(h.Dir, "UserData", "FusionGuard", "import_bans.txt"), "aaaa\tAl\tspam\t2024-01-01\n\nbbbb\n");
            const string import = "bone Fusion Guard/Server/FusionGuard Bans/Import (import_bans.txt)\n";
            h.Again("host\nplayer 1 Bob\n" + import + import, Host.NoNet).Has("[Bans] 1 FusionGuard ban(s) loaded")
             .Has("Connection refused (Bob): Banned (FusionGuard) : Banned by the host").Has("[Log] 2 ban(s) imported from import_bans.txt")
             .Has("Nothing to import (UserData/FusionGuard/import_bans.txt)");
            Assert.Contains("aaaa\tAl\tspam\t2024-01-01", h.File("bans.txt"));
        }
    }
}

/*
 * Runs scripted sessions through the offline host harness and checks the printed log, the security
 * log and the saved preferences for voice muting, mute-all, the megaphone, avatar checks, the
 * lobby listing and the watchlist. Each test builds one script of command lines, runs it once
 * through Run, then chains Has/Lacks checks or counts matching lines. The shared Lobby prefix has
 * to come first so that Eve (#2) and Tom (#3, Operator) exist before any message names them.
 * WatchlistEditing also reads the preferences file and reruns the same host with Again to check
 * that the list persists.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FusionGuard.Tests
{
    // Voice, avatar, lobby and watchlist protection.
    public class LobbyTests
    {
        /// <summary>
        /// You host, Eve joins as #2 with no rank and Tom as #3 with perm=OPERATOR; the wait lets
        /// both joins settle. Tests that need you as a client replace "host\n" with a join line.
        /// </summary>
        const string Lobby = "host\nplayer 2 Eve\nplayer 3 Tom perm=OPERATOR\nwait 2\n";
        /// <summary>
        /// Watch is a BoneMenu path prefix, so callers append an element label such as "Add Name or
        /// ID = x" plus a newline.
        /// </summary>
        const string EveTalks = "send 2 PlayerVoiceChatMessage\n", Watch = "bone Fusion Guard/Settings/Watchlist/";

        static Host Run(string script) => Host.Offline(script);
        /// <summary>
        /// The barcode is appended raw, so extra fields such as "height=NaN" can ride along after
        /// it on the same line.
        /// </summary>
        static string Avatar(int from, string barcode) => "send " + from + " PlayerRepAvatarMessage Barcode=" + barcode + "\n";

        // Muted for you: still relayed, not played; muted for everyone (host): not relayed either.
        [Fact]
        public void VoiceMutePerPlayer()
        {
            // Each press of Voice (next) steps Eve one state further: the first gives muted for
            // you, the second muted for everyone. One voice message follows each press so that
            // both states are observed.
            const string next = "bone Fusion Guard/Players/[PC] Eve/Voice (next)\n";
            var h = Run(Lobby + next + EveTalks + next + EveTalks);
            h.Has("[Log] Eve : voice muted for you").Has("[Log] Eve : voice muted for everyone")
             .Has("relayed PlayerVoiceChatMessage from Eve #2 to 1 client(s)").Has("not relayed PlayerVoiceChatMessage from Eve #2");
            // Both messages are dropped locally: the first is still relayed to 1 client (Tom) and
            // the second is not, but neither plays, so the count is exactly 2.
            Assert.Equal(2, h.Count("dropped PlayerVoiceChatMessage from Eve #2"));
        }

        [Fact]
        public void MuteAllKeepsStaffTalking()
        {
            // Tom's perm=OPERATOR lets his voice through Mute All while Eve's is neither relayed
            // nor played.
            Run(Lobby + "bone Fusion Guard/Server/Mute All\n" + EveTalks + "send 3 PlayerVoiceChatMessage\n")
                .Has("[Log] MUTE ALL: only the host, Operators and Owners can talk").Has("not relayed PlayerVoiceChatMessage from Eve #2")
                .Has("dropped PlayerVoiceChatMessage from Eve #2").Has("handled PlayerVoiceChatMessage from Tom #3");
            // As a client (for you only), the Operator's rank is the one he publishes.
            Run(Lobby.Replace("host\n", "join Hosty\n") + "bone Fusion Guard/Server/Mute All\n" + EveTalks + "send 3 PlayerVoiceChatMessage\n")
                .Has("dropped PlayerVoiceChatMessage from Eve #2").Has("handled PlayerVoiceChatMessage from Tom #3");
        }

        [Fact]
        public void MegaphoneNeedsARank()
        {
            // The first press happens as a client without rank and is refused. After "host" the
            // same press succeeds and publishes FusionGuard.Mega = 1 on your own player #0.
            Run("join Bob\nbone Fusion Guard/Server/Megaphone\nhost\nbone Fusion Guard/Server/Megaphone\n")
                .Has("Megaphone: you need to be host, Operator or Owner").Has("[Log] Megaphone ON: players with FusionGuard hear you everywhere")
                .Has("metadata of Player #0 (you): FusionGuard.Mega = 1");
        }

        // A listener hears the host's and an Operator's megaphone without 3D; a plain player's flag changes nothing.
        [Fact]
        public void HostMegaphoneIsHeardEverywhere()
        {
            // The host's Mega flag arrives as a metadata response, and wait 1.1 gives it time to
            // apply. The host (#0) and Tom (Operator) are then heard with 3D 0, while Eve's flag
            // is ignored and she stays at 3D 1.
            Run("join Bob\nplayer 2 Eve FusionGuard.Mega=1\nplayer 3 Tom perm=OPERATOR FusionGuard.Mega=1\nwait 1\n"
                + "send 0 PlayerMetadataResponseMessage Key=FusionGuard.Mega Value=1\nwait 1.1\nsend 0 PlayerVoiceChatMessage\n" + EveTalks + "send 3 PlayerVoiceChatMessage\n")
                .Has("PlayerVoiceChatMessage from Bob #0: voice 64 bytes, heard (3D 0,").Has("PlayerVoiceChatMessage from Eve #2: voice 64 bytes, heard (3D 1,")
                .Has("PlayerVoiceChatMessage from Tom #3: voice 64 bytes, heard (3D 0,");
        }

        // Six swaps in 10 s pass, the seventh is dropped.
        [Fact]
        public void AvatarSwapSpamIsDropped()
        {
            // Strong1 to Strong7 are sent with no wait between them, and distinct barcodes make
            // each one a real swap rather than a repeat.
            var h = Run("join Bob\nplayer 2 Eve\nwait 1\n" + string.Concat(Enumerable.Range(1, 7).Select(i => Avatar(2, "SLZ.Avatar.Strong" + i))));
            h.Has("[Log] Eve : avatar spam (blocked)").Has("dropped PlayerRepAvatarMessage from Eve #2");
            // Six are handled inside the 10 s window; the seventh is the one dropped.
            Assert.Equal(6, h.Count("handled PlayerRepAvatarMessage from Eve #2"));
        }

        [Fact]
        public void BrokenAvatarIsDropped()
        {
            // Tom's barcode has no dotted form, while Eve's first swap carries a NaN height. Eve's
            // later valid swap is still handled, so a broken avatar does not block the sender's
            // next one.
            var h = Run("join Bob\nplayer 2 Eve\nplayer 3 Tom\nwait 1\n" + Avatar(3, "not_a_barcode") + Avatar(2, "SLZ.Avatar.Tall height=NaN") + Avatar(2, "SLZ.Avatar.Tall"));
            h.Has("[Log] Tom : broken avatar (blocked)").Has("dropped PlayerRepAvatarMessage from Tom #3").Has("handled PlayerRepAvatarMessage from Eve #2");
            // security.log keeps the reason together with the offending value.
            string log = h.File("security.log");
            Assert.Contains("BAD AVATAR Tom : invalid avatar barcode 'not_a_barcode'", log);
            Assert.Contains("BAD AVATAR Eve : broken avatar stats (", log);
        }

        [Fact]
        public void HostWithFusionGuardTurnsAutoKicksOff()
        {
            // The host (#0) publishes FusionGuard metadata, which turns your auto kicks off; wait
            // 3 leaves time for that. As a client you are player #1 here.
            Run("join Bob\nsend 0 PlayerMetadataResponseMessage Key=FusionGuard Value=FG|8.6.9|PC\nwait 3\n")
                .Has("metadata of Player #1 (you): FusionGuard = FG|8.6.9|PC").Has("[Log] Your auto actions (kick) are off on this server, manual only");
        }

        [Fact]
        public void CheatTagIsShown()
        {
            // Only Eve carries the RuntimePlatform value, so only her entry gets the tag; the log
            // marks it as info only, and Tom's entry stays plain.
            Run("host\nplayer 2 Eve RuntimePlatform=WindowsPlayer\nplayer 3 Tom\nwait 3\nshow bone Fusion Guard/Players\n")
                .Has("[Log] Eve may be using nyro (cheat menu trace in his player data, info only)").Has("[BoneMenu]   [PC] Eve [nyro?]/")
                .Has("[BoneMenu]   [PC] Tom/");
        }

        // The host's lobby listing carries the FusionGuard info until the setting is turned off.
        [Fact]
        public void FusionGuardInfoInTheLobbyList()
        {
            // The first listing has the FG info appended after "players Player". The toggle is
            // then pressed and wait 3 lets the listing refresh, so the second listing shows the
            // bare "players Player".
            Run("host\nwait 1\nshow lobbies\nbone Fusion Guard/Network/Share FG Info in Lobby List (Host)\nwait 3\nshow lobbies\n")
                .Has("players Player | FusionGuard FG|8.6.9|PC|fcb49864b6e379ec4b1bd6216751f2ae~8.6.9~PC\n").Has("players Player\n");
        }

        [Fact]
        public void WatchlistPlayerInYourLobby()
        {
            // The name contains a default watchlist term, so it is flagged without any edit to the
            // list.
            var h = Run("host\nplayer 3 nyro_fan\nwait 3\n");
            h.Has("[Log] WATCHLIST: nyro_fan is in your lobby").Has("/!\\ WATCHLIST: nyro_fan (nyro) is in your lobby!");
            Assert.Contains("WATCHLIST IN LOBBY nyro_fan", h.File("security.log"));
        }

        // Reported once per lobby and player within 120 s, however often the list is read.
        [Fact]
        public void WatchlistPlayerInTheLobbyList()
        {
            // The listing is read twice, 1 s apart, yet the report for that lobby and player is
            // logged once.
            var h = Run(Watch + "Add Name or ID = griefer42\nhost\nlobby Chill Lobby host=Joe players=Joe,griefer42,Sam code=ABC123\nshow lobbies\nwait 1\nshow lobbies\n");
            Assert.Equal(1, h.Count("[Log] WATCHLIST: \"griefer42\" (griefer42) is in the lobby Chill Lobby (host Joe, code ABC123)"));
        }

        // Names match inside nicknames, IDs only whole; a 1-letter term is ignored; the list is saved, and reset to the default.
        [Fact]
        public void WatchlistEditing()
        {
            // Five additions: "x" is one letter and is ignored, while "Griefer" is stored in lower
            // case. Tom is matched by his whole ID, the same one shown for him in NetworkTests,
            // and Zed by his platform ID.
            var h = Run(Watch + "Add Name or ID = x\n" + Watch + "Add Name or ID = Griefer\n" + Watch + "Add Name or ID = d9ffaca46d5990ec39501bcdf22ee7a1\n"
                + Watch + "Add Name or ID = 82e335f7ac0e0e41\n" + Watch + "Add Name or ID = oculus.1234567890123\nhost\nplayer 2 big_griefer\nplayer 3 Tom\nplayer 4 Ann\nplayer 5 Zed plat=oculus.1234567890123\nwait 3\n");
            h.Has("Watchlist: griefer added").Lacks("Watchlist: x added").Has("[Log] WATCHLIST: big_griefer is in your lobby")
             .Has("[Log] WATCHLIST: Tom is in your lobby").Lacks("WATCHLIST: Ann").Has("/!\\ WATCHLIST: Zed (ID oculus.1234567890123)");
            string prefs = Path.Combine(h.Dir, "UserData", "MelonPreferences.cfg");
            // The saved order is the default terms first, then the accepted additions in the order
            // they were added.
            Assert.Contains("Watchlist = \"nyro,nyro.dll,griefer,d9ffaca46d5990ec39501bcdf22ee7a1,82e335f7ac0e0e41,oculus.1234567890123\"", File.ReadAllText(prefs));
            // Again runs a second script on the same host folder with no network, and the reset
            // button is pressed twice before the file is read again.
            h.Again(Watch + "Reset Watchlist (default)\n" + Watch + "Reset Watchlist (default)\nwait 3\n", Host.NoNet);
            Assert.Contains("Watchlist = \"nyro,nyro.dll\"", File.ReadAllText(prefs));
        }
    }
}

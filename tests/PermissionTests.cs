using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FusionGuard.Tests
{
    // Permissions, kicks and bans, then the ban, trust and rejoin rules they rest on.
    public class PermissionTests
    {
        const string Lobby = "host\nplayer 2 Eve\nplayer 3 Tom\nplayer 4 Ann\nwait 2\n";
        const string Players = "bone Fusion Guard/Players/[PC] ";
        const string Tom = "d9ffaca46d5990ec39501bcdf22ee7a1", Ann = "82e335f7ac0e0e412b2ae15abe662110", Zed = "039c82509dd13bb913d4c1d881ca14aa";

        static Host Run(string script) => Host.Offline(script);
        static string Twice(string line) => line + "\n" + line + "\n";   // Confirm buttons: the first press arms, the second acts
        static string BanAnn => Twice(Players + "Ann/Ban Ann") + "wait 2\n";

        [Fact]
        public void HostKicksFromThePlayersPage()
        {
            var h = Run(Lobby + Players + "Tom/Kick Tom\nwait 4\n" + Twice(Players + "Tom/Kick Tom"));   // an armed press expires after 3 s
            h.Has("[Fusion] kicked Tom #3").Has("[Log] Tom : kicked");
            Assert.Equal(2, h.Count("[Notify] Fusion Guard: Press again to confirm: Kick Tom"));
            Assert.Contains("KICK Tom [" + Tom + "]", h.File("security.log"));
        }

        [Fact]
        public void OperatorKicksThroughAPermissionRequest()
        {
            var h = Run("join Bob\nplayer 2 Eve\nsend 0 PlayerMetadataResponseMessage PlayerID=1 Key=PermissionLevel Value=OPERATOR\nwait 2\n" + Twice(Players + "Eve/Kick Eve"));
            h.Has("sent PermissionCommandRequestMessage to the host: {Type=KICK, OtherPlayer=2}").Has("[Log] Eve : kicked (with your perms)");
            Assert.Contains("KICK with your perms (Operator) Eve", h.File("security.log"));
        }

        // An alert lists the player in Alerts with its kick button; a player who left is not kicked.
        [Fact]
        public void AlertsOfferAKick()
        {
            var h = Run(Lobby + "send 2 EntityOwnershipRequestMessage Entity=0\nsend 3 EntityOwnershipRequestMessage Entity=0\nwait 2\nleave 3\n"
                + "bone Fusion Guard/Alerts/[!] Tom/Kick Tom\nbone Fusion Guard/Alerts/[!] Eve/Kick Eve\n");
            h.Has("Tom already left").Has("[Log] Eve: kicked (alert)").Has("[Fusion] kicked Eve #2").Lacks("kicked Tom");
            Assert.Contains("ALERT hijack Eve [", h.File("security.log"));
        }

        // SUS score: fake rank (1), then flood (2: block), then a spoofed sender (3: kick).
        [Fact]
        public void SusScoreBlocksThenKicks()
        {
            Run(Lobby + "send 2 PlayerMetadataRequestMessage Key=PermissionLevel Value=OWNER\nwait 6\n"
                + Twice("send 2 PlayerVoiceChatMessage Bytes=300000") + "wait 6\nsend 2 PlayerRepActionMessage sender=3\n")
                .Has("[Log] Eve auto-blocked (no more spawns) (SUS x2)").Has("[Log] Eve auto-kicked (SUS x3)").Has("[Fusion] kicked Eve #2");
        }

        // A host ban is also a FusionGuard ban: the rejoin is refused until "Unban" on the FusionGuard Bans page.
        [Fact]
        public void GuardBanRefusesTheJoinUntilUnbanned()
        {
            var h = Run(Lobby + BanAnn + "player 4 Ann\n" + Twice("bone Fusion Guard/Server/FusionGuard Bans/Unban Ann") + "player 4 Ann\n");
            h.Has("[Log] Ann (banned) tried to join your lobby: refused").Has("P2P connection from [" + Ann + "] refused")
             .Has("[Log] Ann unbanned (FusionGuard + Fusion)");
            Assert.Equal(2, h.Count("Ann #4 [" + Ann + "] joined"));
            Assert.DoesNotContain(Ann, h.File("bans.txt"));
        }

        [Fact]
        public void TwoKicksIn30MinBlockTheRejoin()
        {
            string kick = Twice(Players + "Tom/Kick Tom") + "wait 11\n";   // past the 10 s peer block
            Run(Lobby + kick + "player 3 Tom\nwait 2\n" + kick + "player 3 Tom\n")
                .Has("[Log] Tom kicked 2x in 30 min → can't rejoin for 10 min").Has("join denied to [" + Tom + "]: Kicked too often, try again in 10 min");
        }

        // Lockdown refuses joins until it is turned off; it is not kept for the next session.
        [Fact]
        public void LockdownRefusesJoins()
        {
            const string lockdown = "bone Fusion Guard/Server/Lockdown\n";
            var h = Run("host\nwait 2\n" + lockdown + "player 5 Zed\n" + lockdown + "player 6 Kim\n");
            h.Has("[Log] LOCKDOWN: nobody can join anymore (except Trusted)").Has("join denied to [" + Zed + "]: Server locked (lockdown)")
             .Has("[Log] Lockdown disabled").Has("Kim #6 [");
            h.Again("host\nplayer 5 Zed\n", Host.NoNet).Has("Zed #5 [");
        }

        // Unban on Fusion's own bans page also lifts the FusionGuard ban.
        [Fact]
        public void FusionUnbanAlsoLiftsTheGuardBan()
        {
            var h = Run(Lobby + BanAnn + Twice("bone Fusion Guard/Server/Fusion Bans (host)/Unban Ann") + "player 4 Ann\n");
            h.Has("pardoned [" + Ann + "]").Has("[Log] Ann unbanned\n");
            Assert.Equal(2, h.Count("Ann #4 [" + Ann + "] joined"));
            Assert.DoesNotContain(Ann, h.File("bans.txt"));
        }

        [Fact]
        public void FusionPermCycles()
        {
            Run(Lobby + Players + "Eve/Fusion Perm (next)\n")
                .Has("permission of Eve [d3f791f59cbeff0ec06afb94bb23e772] set to OPERATOR").Has("[Log] Eve : Fusion perm Operator");
        }

        [Fact]
        public void EpicOnlyAccountIsKicked()
        {
            Run("host\nplayer 6 Kim account=Epic\nplayer 7 Oli account=Oculus\nwait 3\n")
                .Has("[Log] Kim: Epic account with no Steam / Oculus (PC (Epic)) → kick").Has("[Fusion] kicked Kim #6").Lacks("kicked Oli");
        }

        // Trusted is kept in trusted.txt, read back by the next session, and can be taken back.
        [Fact]
        public void TrustedListIsSavedAndReadBack()
        {
            var h = Run(Lobby + Players + "Eve/Trusted\nwait 3\n");
            h.Has("[Log] Eve trusted");
            Assert.Contains("d3f791f59cbeff0ec06afb94bb23e772\tEve", h.File("trusted.txt"));
            h.Again(Lobby + Twice("bone Fusion Guard/Server/Blocked / Trusted/Untrust Eve") + "wait 3\n", Host.NoNet)
             .Has("[Trusted] 1 trusted player(s) loaded").Has("[Log] Eve no longer trusted");
            Assert.DoesNotContain("Eve", h.File("trusted.txt"));
        }

        // Players already there when the server starts are a snapshot; a later join is logged.
        [Fact]
        public void JoinsAreLogged()
        {
            var h = Run("host\nplayer 2 Eve\nwait 11\nplayer 3 Tom\nwait 1\n");
            string log = h.File("security.log");
            Assert.Contains("JOIN Tom [" + Tom + "] (PC)", log);
            Assert.DoesNotContain("JOIN Eve", log);
        }

        // Kicking raised to Owner: an operator's kick command is then refused by the guard.
        [Fact]
        public void ServerSettingsPage()
        {
            const string page = "bone Fusion Guard/Server/Fusion Server Settings/";
            Run("host\nplayer 3 Tom perm=OPERATOR\nplayer 4 Ann\nwait 2\n" + page + "Friendly Fire\n" + page + "Kicking (next)\n"
                + "send 3 PermissionCommandRequestMessage Type=KICK OtherPlayer=4\n")
                .Has("[Fusion] server setting FriendlyFire = False").Has("[Fusion] server setting Kicking = OWNER")
                .Has("[Log] Tom tried to kick Ann without perms (Operator): refused");
        }

        // ---- ban, trust and rejoin rules
        [Fact]
        public void Bans_AreKeptForTheNextSession()
        {
            var h = Run(Lobby + BanAnn);
            Assert.Contains(Ann + "\tAnn\tBanned by the host\t", h.File("bans.txt"));
            h.Again("host\nplayer 4 Ann\n", Host.NoNet).Has("[Bans] 1 FusionGuard ban(s) loaded").Has("Connection refused: Banned (FusionGuard) : Banned by the host");
        }

        // Comments, lines without an ID and repeated IDs are skipped; a second import finds nothing new.
        [Fact]
        public void Bans_ImportSkipsMalformedLines()
        {
            var h = new Host();
            Directory.CreateDirectory(Path.Combine(h.Dir, "UserData", "FusionGuard"));
            File.WriteAllText(Path.Combine(h.Dir, "UserData", "FusionGuard", "import_bans.txt"),
                "# shared list\n" + Zed + "\tZed\tgriefer\t2026-01-01 10:00\n\tNoId\tbad\n\n" + Zed + "\tZed again\tother\n");
            const string import = "bone Fusion Guard/Server/FusionGuard Bans/Import (import_bans.txt)\n";
            h.Again("host\nwait 2\n" + import + import + "player 5 Zed\n", Host.NoNet)
             .Has("[Log] 1 ban(s) imported from import_bans.txt").Has("Nothing to import (UserData/FusionGuard/import_bans.txt)")
             .Has("Connection refused: Banned (FusionGuard) : griefer");
            Assert.Equal(2, h.File("bans.txt").Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
        }

        // Trusted players join during a lockdown and are never sanctioned.
        [Fact]
        public void Trusted_AreExemptFromLockdownAndSanctions()
        {
            Run(Lobby + Players + "Eve/Trusted\nbone Fusion Guard/Server/Lockdown\nleave 2\nplayer 2 Eve\nplayer 5 Zed\n"
                + "send 2 PlayerMetadataRequestMessage Key=PermissionLevel Value=OWNER\nwait 6\n" + Twice("send 2 PlayerVoiceChatMessage Bytes=300000"))
                .Has("join denied to [" + Zed + "]: Server locked (lockdown)").Has("huge message").Lacks("auto-blocked")
                .Lacks("join denied to [d3f791f59cbeff0ec06afb94bb23e772]");
        }

        // Six connection attempts in 60 s pass, the seventh is refused for 10 min.
        [Fact]
        public void Rejoin_TooManyConnectionAttempts()
        {
            string loop = "";
            for (int i = 0; i < 7; i++) loop += "player 7 Joe\nleave 7\n";
            var h = Run("host\nwait 1\n" + loop);
            h.Has("join denied to [3a368818b7341d48660e8dd6c5a77dbe]: Too many connection attempts, try again in 10 min");
            Assert.Equal(6, h.Count("Joe #7 ["));
        }
    }
}

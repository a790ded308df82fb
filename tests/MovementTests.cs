/*
 * Checks movement protection: teleports that did not come from the host, the relay limit on
 * teleports, corrupted or out-of-range poses, freezing, and the admin teleports from BoneMenu and
 * the F8 overlay. Each test runs one offline script and asserts on the printed lines. Positions in
 * the expected lines follow the fixed standing spots in Lobby, so the expected teleport targets
 * depend on them.
 */
using System.Linq;
using Xunit;

namespace FusionGuard.Tests
{
    // Movement protection and the pose limits (src/Core.DamageChecks.cs BadRigPose / BadBody, src/Core.NetChecksAndLobbies.cs
    // OnBadPose).
    public class MovementTests
    {
        // You host; Eve #2 stands at (4,0,3), Tom #3 at (6,0,3).
        const string Lobby = "host\nplayer 2 Eve\nplayer 3 Tom\nwait 1\n";

        static Host Run(string script) => Host.Offline(script);

        [Fact]
        public void ClientDropsTeleportsNotFromTheHost()
        {
            // You are client Bob. Eve's two teleports to y = -500 are dropped and reported, then
            // the host's (#0) teleport to (1, 0, 1) is applied.
            Run("join Bob\nplayer 2 Eve\nwait 1\n" + Host.Rep("send 2 PlayerRepTeleportMessage Position=0,-500,0\n", 2) + "send 0 PlayerRepTeleportMessage Position=1,0,1\n")
                .Has("[Fusion] dropped PlayerRepTeleportMessage from Eve #2")
                .Has("[Log] Eve : sent fake teleports (only the host can TP players): blocked")
                .Has("handled PlayerRepTeleportMessage from Bob #0: you were teleported to (1.00, 0.00, 1.00)")
                .Lacks("you were teleported to (0.00, -500.00, 0.00)");
        }

        [Fact]
        public void HostDoesNotRelayTeleportsBetweenPlayers()
        {
            // As host you receive Eve's teleport aimed at Tom, and by default it is relayed to
            // nobody.
            Run(Lobby + Host.Rep("send 2 PlayerRepTeleportMessage target=3 Position=0,-500,0\n", 2))
                .Has("[Fusion] not relayed PlayerRepTeleportMessage from Eve #2")
                .Has("[Log] Eve : sent fake teleports (only the host can TP players): blocked")
                .Lacks("relayed PlayerRepTeleportMessage from Eve #2 to");
        }

        [Fact]
        public void TeleportSpamLimitRelaysFourIn20Seconds()
        {
            // The toggle changes the fake-teleport handling so that relaying is allowed under a
            // limit. Five are sent at once: 4 fit in 20 s and the fifth is held. After wait 21 the
            // window is empty, so the sixth is relayed, giving 4 + 1 = 5 relayed and 1 held.
            var h = Run(Lobby + "bone Fusion Guard/Network/Network Attacks/Block Fake Teleports\n"
                + Host.Rep("send 2 PlayerRepTeleportMessage target=3 Position=0,-500,0\n", 5) + "wait 21\nsend 2 PlayerRepTeleportMessage target=3 Position=0,-500,0\n");
            Assert.Equal(5, h.Count("relayed PlayerRepTeleportMessage from Eve #2 to Tom #3"));
            Assert.Equal(1, h.Count("not relayed PlayerRepTeleportMessage from Eve #2"));
        }

        [Fact]
        public void CorruptedPositionsAreNotAppliedAndReported()
        {
            // Tom sends three bad poses: a NaN coordinate, a coordinate of 1e6 and a non-unit
            // rotation quaternion (5, 0, 0, 1). Eve's ball becomes entity #1000, the first spawned
            // id, and its NaN pose is not applied.
            Run("crate Test.Ball Ball\n" + Lobby + "send 3 PlayerPoseUpdateMessage Position=NaN,0,0\nsend 3 PlayerPoseUpdateMessage Position=1e6,0,0\n"
                + "send 3 PlayerPoseUpdateMessage Rotation=5,0,0,1\nsend 2 SpawnRequestMessage Barcode=Test.Ball\nsend 2 EntityPoseUpdateMessage Entity=1000 Position=NaN,1,1\n")
                .Has("pose of Tom #3, pelvis (NaN, 0.00, 0.00): not applied")
                .Has("[Log] Tom : sends corrupted positions (player, crash attempt): blocked")
                .Has("handled EntityPoseUpdateMessage from Eve #2: pose of #1000, 1 body(ies): not applied");
        }

        [Fact]
        public void FrozenPlayerIsPulledBackAndHarmless()
        {
            const string freeze = "bone Fusion Guard/Players/[PC] Eve/Freeze\n";
            // rig moves Eve to (10, 0, 10), and after wait 1 she is pulled back to her frozen
            // spot, 0.1 above ground. Freeze is then pressed twice: the first press asks to
            // confirm and the second unfreezes her.
            Run(Lobby + freeze + "rig 2 10 0 10\nwait 1\nsend 2 PlayerRepDamageMessage damage=5 attackType=Blunt\n" + freeze + freeze)
                .Has("[Log] Eve frozen (no movement, grabs, spawns or damage)")
                .Has("[Fusion] teleported Eve #2 to (4.00, 0.10, 3.00)")
                .Has("[Fusion] dropped PlayerRepDamageMessage from Eve #2")
                .Has("Press again to unfreeze Eve").Has("[Log] Eve is no longer frozen");
        }

        [Fact]
        public void AdminTeleports()
        {
            // "Bring Back" shows only on the overlay: BoneMenu's player page is not rebuilt after "Bring Here".
            Run(Lobby + "me 20 0 20\nbone Fusion Guard/Players/[PC] Tom/Bring Here\nbone Fusion Guard/Players/[PC] Eve/Freeze + TP To Me\n"
                + "bone Fusion Guard/Players/[PC] Tom/Teleport To Him\nwait 1\nkey f8\nwait 0.5\nclick Players\nclick Tom\nclick Bring Back (where he was)\n")
                .Has("[Fusion] teleported Tom #3 to (20.00, 0.10, 21.20)").Has("[Log] Tom brought to you")
                .Has("[Log] Eve frozen").Has("[Log] Eve brought to you")
                .Has("[Notify] Fusion Guard: Teleported to Tom")
                .Has("[Fusion] teleported Tom #3 to (6.00, 0.10, 3.00)").Has("[Log] Tom sent back where he was");
        }

        [Fact]
        public void GatherEveryoneAndSendThemBack()
        {
            // Gather is pressed twice, and the overlay button still shows 2 players. The first
            // Send Everyone Back empties that list, so the second click finds nobody.
            Run(Lobby + Host.Rep("bone Fusion Guard/Server/Gather Everyone Here\n", 2) + "key f8\nwait 0.5\nclick Server\nwait 0.5\n"
                + "click Send Everyone Back (2)\nwait 0.5\nclick Send Everyone Back (2)\n")
                .Has("[Log] Gather: 2 player(s) brought around you")
                .Has("[Fusion] teleported Eve #2 to (4.00, 0.10, 3.00)").Has("[Notify] Fusion Guard: 2 player(s) sent back where they were")
                .Has("Nobody to send back");
        }

        [Fact]
        public void PoseLimits_DropBadValuesAndQuarantineTheSender()
        {
            // Each of Tom's poses breaks one limit; Eve's stays just inside them all.
            var h = Run(Lobby + "send 3 PlayerPoseUpdateMessage Velocity=2e5,0,0\nsend 3 PlayerPoseUpdateMessage CrouchTarget=5000\n"
                + "send 3 PlayerPoseUpdateMessage FeetOffset=-2000\nsend 3 PlayerPoseUpdateMessage TrackedPlayspaceExpanded=0,3,0,1\n"
                + "send 2 PlayerPoseUpdateMessage Position=4,0,3 Velocity=99999,0,0 CrouchTarget=999 Rotation=0,0,0.7071,0.7071\n"
                + "wait 9\nsend 3 PlayerPoseUpdateMessage Position=6,0,3\nwait 2\nsend 3 PlayerPoseUpdateMessage Position=6,0,3\n");
            // Each of Tom's four broken poses prints his pelvis at (6, 1, 3) and is refused,
            // because the broken field is not the position.
            Assert.Equal(4, h.Count("pose of Tom #3, pelvis (6.00, 1.00, 3.00): not applied"));
            // Eve's pose appears but without "not applied", so values just under each limit pass.
            h.Has("pose of Eve #2, pelvis (4.00, 0.00, 3.00)").Lacks("pose of Eve #2, pelvis (4.00, 0.00, 3.00): not applied");
            // quarantine: relayed before the first bad pose only and again once 10 s have passed
            Assert.Equal(4, h.Count("not relayed PlayerPoseUpdateMessage from Tom #3"));
            // Tom's last two poses are valid; the second one comes 11 s after the bad ones, which
            // is past the 10 s quarantine.
            Assert.Equal(2, h.Count("relayed PlayerPoseUpdateMessage from Tom #3 to"));
        }
    }
}

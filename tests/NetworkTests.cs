/*
 * Checks the network guards on forged or oversized messages: huge payloads, taking over a player,
 * foreign despawns, fake gamemode events, fake ranks, links in profiles, fake disconnects, kick
 * commands, spoofed senders, kick blocks and crash spam. It ends with the flood limits on size,
 * message rate and data rate. Every test runs one offline script and checks or counts printed
 * lines. The Voice and Relayed/Held constants let the flood tests count Eve's relayed and held
 * voice messages directly.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FusionGuard.Tests
{
    // Network flood and forged messages, then the flood limits they rest on.
    public class NetworkTests
    {
        /// <summary>
        /// The ball crate is registered first so that spawn requests resolve, and Eve is #2 and Tom
        /// #3.
        /// </summary>
        const string Lobby = "crate Test.Ball Ball\nhost\nplayer 2 Eve\nplayer 3 Tom\nwait 1\n";
        /// <summary>
        /// Callers append " Bytes=N" for a payload size or just a newline.
        /// </summary>
        const string Voice = "send 2 PlayerVoiceChatMessage";
        /// <summary>
        /// Relayed stops at "to", so it matches whatever recipient follows.
        /// </summary>
        const string Relayed = "relayed PlayerVoiceChatMessage from Eve #2 to", Held = "not relayed PlayerVoiceChatMessage from Eve #2";

        static Host Run(string script) => Host.Offline(script);

        [Fact]
        public void HugeMessageIsNotRelayed()
        {
            // 300000 bytes / 1024 = 292.97, which is shown as 292 KB. Two copies are sent because
            // the first oversized one is dropped without a report.
            Run(Lobby + Voice + " Bytes=300000\n" + Voice + " Bytes=300000\n")
                .Has("[Log] Eve : huge message (292 KB, crash attempt): blocked").Lacks(Relayed);
        }

        [Fact]
        public void OwnershipOfAPlayerIsRefused()
        {
            // Entity 0 is a player, so the ownership request is refused.
            Run(Lobby + "send 2 EntityOwnershipRequestMessage Entity=0\n")
                .Has("[Log] Eve : tried to take control of a player (blocked)").Has("dropped EntityOwnershipRequestMessage from Eve #2");
        }

        [Fact]
        public void ForeignDespawnIsRefused()
        {
            // Tom's ball becomes #1000, and Eve asks three times to despawn it; it must still
            // exist afterwards.
            Run(Lobby + "bone Fusion Guard/Server/Fusion Server Settings/Dev Tools (next)\nsend 3 SpawnRequestMessage Barcode=Test.Ball\n"
                + Host.Rep("send 2 DespawnRequestMessage Entity=1000" + "\n", 3))
                .Has("[Log] Eve : despawns other people's objects (blocked)").Has("dropped DespawnRequestMessage from Eve #2").Lacks("despawned #1000");
        }

        [Fact]
        public void FakeGamemodeEventsAreDropped()
        {
            // You are client Bob, and Eve is not the host, so all three of her trigger messages
            // are dropped.
            var h = Run("join Bob\nplayer 2 Eve\nwait 1\n" + Host.Rep("send 2 GamemodeTriggerResponseMessage GamemodeBarcode=Lakatos.Deathmatch TriggerName=Kill TriggerValue=1" + "\n", 3));
            h.Has("[Log] Eve : sends fake gamemode events: blocked");
            Assert.Equal(3, h.Count("dropped GamemodeTriggerResponseMessage from Eve #2"));
        }

        [Fact]
        public void FakeRankIsBlockedAndFixed()
        {
            // Eve's request for OWNER is dropped. Tom joined showing OPERATOR while his real level
            // is Default, so his metadata is rewritten to DEFAULT.
            Run("host\nplayer 2 Eve\nplayer 3 Tom PermissionLevel=OPERATOR\nwait 1\nsend 2 PlayerMetadataRequestMessage Key=PermissionLevel Value=OWNER\n")
                .Has("[Log] Eve tried to set himself OWNER (real level Default): blocked").Has("dropped PlayerMetadataRequestMessage from Eve #2")
                .Has("[Log] Tom showed OPERATOR instead of Default → fixed").Has("metadata of Tom #3: PermissionLevel = DEFAULT");
        }

        [Fact]
        public void LinksInProfilesAreBlockedAndRemoved()
        {
            // Eve's nickname change with a link is dropped before it applies. Ann joined with a
            // link in Description, which is emptied to nothing before the newline.
            Run("host\nplayer 2 Eve\nplayer 4 Ann Description=join discord.gg/cheats\nwait 1\nsend 2 PlayerMetadataRequestMessage Key=Nickname Value=visit www.cheat.gg now\n")
                .Has("[Log] Eve: advertising link in his profile: blocked").Has("dropped PlayerMetadataRequestMessage from Eve #2")
                .Has("[Log] Ann: link / huge text removed from his profile").Has("metadata of Ann #4: Description = \n");
        }

        // A disconnect from another client is blocked; the host's goes through.
        [Fact]
        public void OnlyTheHostCanDisconnectYou()
        {
            // Peer 0 is the host, so only its DisconnectMessage ends the session.
            Run("join Bob\nplayer 2 Eve\nwait 1\nsend 2 DisconnectMessage\nsend 0 DisconnectMessage Reason=Bye\n")
                .Has("[Log] Eve tried to kick you (fake disconnect): blocked").Has("dropped DisconnectMessage from Eve #2")
                .Has("[Fusion] disconnected: Bye");
        }

        // A guest's kick is refused, a kick of the host too; with Confirm Operator Kicks an operator's kick waits for "Allow".
        [Fact]
        public void KickCommandsNeedPermsAndYourOk()
        {
            // Eve has no rank and is refused. Tom's kick of Ann waits until Allow in Alerts, and
            // his later kick of the host (0) is refused.
            var h = Run("host\nplayer 2 Eve\nplayer 3 Tom perm=OPERATOR\nplayer 4 Ann\nbone Fusion Guard/Network/Anti-Kick/Confirm Operator Kicks\n"
                + "send 2 PermissionCommandRequestMessage Type=KICK OtherPlayer=4\nsend 3 PermissionCommandRequestMessage Type=KICK OtherPlayer=4\n"
                + "wait 2\nbone Fusion Guard/Alerts/[!] Tom/Allow: kick Ann\nsend 3 PermissionCommandRequestMessage Type=KICK OtherPlayer=0\n");
            h.Has("[Log] Eve tried to kick Ann without perms (Default): refused").Has("[Log] Tom tried to kick the host: refused")
             .Has("[Log] Tom wants to kick Ann: allow it in Alerts").Has("[Log] Ann kicked (requested by Tom)").Has("[Fusion] kicked Ann #4");
            // All three requests are dropped on arrival, including the allowed one, which the host
            // then carries out itself.
            Assert.Equal(3, h.Count("dropped PermissionCommandRequestMessage"));
        }

        // A message sent as another player disconnects its real sender; packets under your own id are dropped.
        [Fact]
        public void SpoofedSenderIsDisconnected()
        {
            // Tom's first jump is normal. Eve claiming sender=3 gets her disconnected, and Tom's
            // packet claiming peer 0, your id as host, is dropped.
            Run(Lobby + "send 3 PlayerRepActionMessage Type=JUMP\nsend 2 PlayerRepActionMessage sender=3 Type=DEATH\nsend 3 PlayerRepActionMessage peer=0 Type=JUMP\n")
                .Has("handled PlayerRepActionMessage from Tom #3").Has("[Log] Eve sent messages as another player: disconnected")
                .Has("[Fusion] Eve #2 left").Has("[Log] Epic packets sent under your own id: dropped");
        }

        // A kicked player's peer is blocked for 10 s: refused at once, let in after.
        [Fact]
        public void KickedPeerIsRefusedUntilTheBlockEnds()
        {
            // Tom is kicked, rejoins at once and is refused, then rejoins after wait 11, which is
            // past the 10 s block.
            var h = Run("host\nplayer 3 Tom\nwait 2\nbone Fusion Guard/Players/[PC] Tom/Kick Tom\nbone Fusion Guard/Players/[PC] Tom/Kick Tom\n"
                + "player 3 Tom\nwait 11\nplayer 3 Tom\n");
            h.Has("Connection refused: Kicked, try again in a few seconds").Has("P2P connection from [d9ffaca46d5990ec39501bcdf22ee7a1] refused");
            // Two joins are counted: the first one and the one after the block ends.
            Assert.Equal(2, h.Count("Tom #3 [d9ffaca46d5990ec39501bcdf22ee7a1] joined"));
        }

        [Fact]
        public void NetworkTraceLinesAreLogged()
        {
            Run(Lobby + "send 2 SpawnRequestMessage Barcode=Test.Ball\nleave 2\nwait 1\n")
                .Has("[NET] + Eve #2 | ").Has("[NET] SPAWN requested by Eve #2 : Test.Ball").Has("[NET] - Eve #2 left").Has("[NET] STATUS: HOST");
        }

        // Corrupted poses in 5 distinct seconds: the host despawns all of the player's props.
        [Fact]
        public void CrashSpamDespawnsTheProps()
        {
            // The NaN poses are 1.1 s apart, so five land in five distinct seconds, and Tom's ball
            // #1000 is despawned.
            Run(Lobby + "send 3 SpawnRequestMessage Barcode=Test.Ball\n" + Host.Rep("send 3 PlayerPoseUpdateMessage Position=NaN,0,0\nwait 1.1" + "\n", 5))
                .Has("[Log] Tom spams crash attempts (corrupted positions) → all his props despawned").Has("despawned #1000 Test.Ball (owner Tom #3)");
        }

        // ---- flood limits (host relay): size, message rate, data rate; under each limit passes; Anti-Flood off lets all through
        [Fact]
        public void Flood_SizeLimitIs256KB()
        {
            // 262139 + 5 = 262144 = 256 × 1024 exactly, and 262140 + 5 = 262145 is one byte over.
            // Anti-Flood is then turned off, so the 300000-byte message passes, which makes 2
            // relayed and 1 held.
            var h = Run(Lobby + Voice + " Bytes=262139\nwait 1.1\n" + Voice + " Bytes=262140\nwait 1.1\n"   // 5 bytes of header: 256 KB, then 1 byte over
                + "bone Fusion Guard/Network/Network Attacks/Anti-Flood (Host)\n" + Voice + " Bytes=300000\n");
            Assert.Equal(2, h.Count(Relayed));
            Assert.Equal(1, h.Count(Held));
            h.Lacks("huge message");   // the first oversized message is dropped without a report
        }

        [Fact]
        public void Flood_MessageRateDropsOnlyThePartOverTheLimit()
        {
            // Each burst is one message over the 1000/s limit, so one is held per burst, 2 in all,
            // and the last single message passes.
            string burst = Host.Rep(Voice + "\n", 1001);
            var h = Run(Lobby + "bone Fusion Guard/Network/Network Attacks/Flood: Msgs / s = 1000\n" + burst + "wait 1\n" + burst + "wait 1\n" + Voice + "\n");
            Assert.Equal(2, h.Count(Held));
            h.Has("[Log] Eve : network flood (1002 messages/s): extra messages dropped");   // reported after two bad seconds in a row
        }

        [Fact]
        public void Flood_DataRateDropsOnlyThePartOverTheLimit()
        {
            string burst = Host.Rep(Voice + " Bytes=60000" + "\n", 3);   // 2 x 60 KB fit in 128 KB/s, the third does not
            var h = Run(Lobby + "bone Fusion Guard/Network/Network Attacks/Flood: KB / s = 128\n" + burst + "wait 1\n" + burst + "wait 1\n" + Voice + "\n");
            // Per burst, 3 × (60000 + 5) = 180015 bytes, and 180015 / 1024 = 175.8, which is shown
            // as 175 KB/s. One message is held per burst.
            Assert.Equal(2, h.Count(Held));
            h.Has("[Log] Eve : data flood (175 KB/s): extra messages dropped");
        }
    }
}

/*
 * Checks spawn and particle protection, both as host (SpawnRequestMessage) and as client
 * (SpawnResponseMessage). The checks come in a fixed order: trust, item words, blacklist,
 * per-player blocks, then the 3 s rate windows, the explosive approval queue and the spawn holds,
 * whose Alerts buttons replay or refuse held spawns. Every script starts with the same crates, and
 * tests that count served spawns first wait 13 s to leave the grace after a level load. Entity ids
 * start at #1000 in spawn order, which the despawn and effect checks rely on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FusionGuard.Tests
{
    // Spawn and FX protection, then the rules they rest on: the order of the spawn
    // checks, the rate windows, the explosive approval queue and the spawn holds.
    public class SpawnTests
    {
        /// <summary>
        /// Display names matter: "Big Nuke" matches the nuke word, "Frag Grenade" is an explosive,
        /// "Pistol Magazine" is ammo, and the "fx" suffix marks Sparks as a particle.
        /// </summary>
        const string Crates = "crate Test.Nuke.Big Big Nuke\ncrate Test.Ball Ball\ncrate Test.Grenade Frag Grenade\n"
            + "crate Test.Sparks Sparks fx\ncrate Test.Mag Pistol Magazine\n";
        /// <summary>
        /// Hosting makes you the host who receives requests, while Joined makes you client Bob who
        /// receives orders.
        /// </summary>
        const string Hosting = "host\nplayer 2 Eve\nplayer 3 Tom\n", Joined = "join Bob\nplayer 2 Eve\nplayer 3 Tom\n";
        const string Bone = "bone Fusion Guard/", Items = Bone + "Spawns/Explosives & Items/", Alerts = Bone + "Alerts/";
        const string Players = Bone + "Players/[PC] ", Fx = Bone + "Particles/", Shield = Bone + "Network/Shield Mode/";

        /// <summary>
        /// Crates is put in front of every script, and the run has no network.
        /// </summary>
        static Host Run(string script) => Host.Run(Crates + script, Host.NoNet);
        // n spawn requests to us as host / n spawn orders to us as client; SpawnSource Mod = menu, Player = spawn gun.
        static string Req(int id, string bc, int n = 1, string src = "Mod") => Host.Rep($"send {id} SpawnRequestMessage Barcode={bc} SpawnSource={src}" + "\n", n);
        /// <summary>
        /// Resp defaults to the spawn gun while Req defaults to the menu, which matters where words
        /// apply only to spawn-gun spawns.
        /// </summary>
        static string Resp(int id, string bc, int n = 1, string src = "Player") => Host.Rep($"send {id} SpawnResponseMessage Barcode={bc} SpawnSource={src}" + "\n", n);
        // what the host's server / our client prints when a spawn went through
        static string Served(string who, string bc) => "SpawnRequestMessage from " + who + ": " + bc + " gets";
        /// <summary>
        /// Served matches the host's line and Spawned the client's line, so a zero count means the
        /// spawn never went through.
        /// </summary>
        static string Spawned(string who, string bc) => "from " + who + ": spawned " + bc + " as";

        // ---------------------------------------------------------------- spawn and FX protection

        [Fact]
        public void ClientFilterDropsForbiddenSpawnAndPassesOthers()
        {
            Run(Joined + "wait 1\n" + Resp(2, "Test.Nuke.Big") + Resp(2, "Test.Ball"))
                .Has("[Log] Eve tried to spawn Big Nuke (forbidden item: nuke)").Has("dropped SpawnResponseMessage from Eve #2")
                .Has(Spawned("Eve #2", "Test.Ball"));
        }

        [Fact]
        public void HostFilterJudgesRequestsAndDropsFrozenPlayers()
        {
            // Tom is frozen between the two requests, so his ball request is dropped and never
            // served.
            var h = Run(Hosting + "wait 1\n" + Req(2, "Test.Nuke.Big") + Players + "Tom/Freeze\n" + Req(3, "Test.Ball"))
                .Has("[Log] Eve tried to spawn Big Nuke (forbidden item: nuke)").Has("dropped SpawnRequestMessage from Eve #2")
                .Has("dropped SpawnRequestMessage from Tom #3");
            Assert.Equal(0, h.Count(Served("Tom #3", "Test.Ball")));
        }

        [Fact]
        public void MassSpawnIsHeldThenLoaded()
        {
            // Of 16 balls, 14 pass the 3 s window and 2 are held, which is why the alert reads
            // "Eve (2 objects)". Load replays them, so 16 are served.
            var h = Run(Hosting + "wait 13\n" + Req(2, "Test.Ball", 16) + "wait 1\n" + Alerts + "Eve (2 objects)/Load\nwait 1\n")
                .Has("[Log] Eve mass spawns (Ball...) → on hold for the whole server").Has("Loading 2 props from Eve...");
            Assert.Equal(16, h.Count(Served("Eve #2", "Test.Ball")));
        }

        [Fact]
        public void ExplosiveWaitsForApprovalThenReplays()
        {
            // Eve's grenade waits until Allow and is then replayed. Tom's Explosives setting is
            // stepped to allowed, so his grenade is served at once.
            Run(Hosting + "wait 1\n" + Req(2, "Test.Grenade") + "wait 1\n" + Alerts + "[?] Eve : explosive x1/Allow\nwait 1\n"
                + Players + "Tom/Explosives (next)\n" + Req(3, "Test.Grenade"))
                .Has("[Log] Eve wants to spawn Frag Grenade → waiting for your approval (whole server)")
                .Has("[Log] Eve: explosives allowed (1x Frag Grenade)").Has("[Log] Tom : explosives allowed")
                .Has(Served("Eve #2", "Test.Grenade")).Has(Served("Tom #3", "Test.Grenade"));
        }

        [Fact]
        public void BlockedItemByNameIsRefusedAndKept()
        {
            var h = Run(Hosting + "wait 1\n" + Bone + "Spawns/Add Blocked Item (name) = Ball\n" + Req(2, "Test.Ball"))
                .Has("[Log] Blocked item added: ball").Has("[Log] Eve tried to spawn Ball (forbidden item: ball)");
            // Again reuses the same folder with a fresh script, so the saved blocked name still
            // refuses Tom's ball.
            h.Again(Crates + Hosting + "wait 1\n" + Req(3, "Test.Ball")).Has("[Log] Tom tried to spawn Ball (forbidden item: ball)");
        }

        [Fact]
        public void BlacklistLaserRemovesTheCrateForGood()
        {
            // The ball is placed at (0.25, 1.2, 2), in front of you, so the laser and the right
            // trigger hit it. Later spawns of that crate are refused, also after Again.
            var h = Run(Joined + "wait 1\nsend 2 SpawnResponseMessage Barcode=Test.Ball Position=0.25,1.2,2\n" + Items + "Blacklist Laser\n"
                + "wait 0.2\npress trigger right\nwait 0.5\n" + Resp(2, "Test.Ball"))
                .Has("[Log] Blacklisted: Ball (Test.Ball), 1 removed").Has("[Log] Eve tried to spawn Ball (blacklisted)");
            Assert.Contains("BLACKLIST + Ball (Test.Ball)", h.File("security.log"));
            h.Again(Crates + Joined + "wait 1\n" + Resp(3, "Test.Ball")).Has("[Log] Tom tried to spawn Ball (blacklisted)");
        }

        [Fact]
        public void AntiSpawnRemovesSpawnsOfPlayersWithoutPerms()
        {
            // Op has perm=OPERATOR, so Anti-Spawn does not stop him.
            Run(Hosting + "player 4 Op perm=OPERATOR\nwait 1\n" + Bone + "Anti-Spawn\n" + Req(2, "Test.Ball") + Req(4, "Test.Ball"))
                .Has("Anti-Spawn ON: nobody can spawn").Has("[Log] Eve tried to spawn Ball (removed)").Has(Served("Op #4", "Test.Ball"));
        }

        [Fact]
        public void BlockSpawnsAndBlockParticlesPerPlayer()
        {
            // Block Particles on Tom stops his Sparks only; his ball still spawns.
            Run(Joined + "wait 1\n" + Players + "Eve/Block Spawns\n" + Resp(2, "Test.Ball") + Players + "Tom/Block Particles\n"
                + Resp(3, "Test.Sparks") + Resp(3, "Test.Ball"))
                .Has("[Log] Eve tried to spawn Ball (blocked by Block Spawns: Players > Eve to unblock)")
                .Has("[Log] Tom tried to spawn particles (Sparks, blocked)").Has(Spawned("Tom #3", "Test.Ball"));
        }

        [Fact]
        public void NewPlayerSpawnsWaitInQuarantine()
        {
            // The join comes after the grace, and the spawn is sent from the spawn gun, so it
            // waits the 45 s quarantine; wait 46 ends it and the spawn is loaded.
            Run("host\nwait 13\nplayer 3 Newbie\nwait 1\n" + Req(3, "Test.Ball", 1, "Player") + "wait 46\n")
                .Has("[Log] Newbie: new player, spawns in quarantine (45 s)")
                .Has("[Log] Newbie: quarantine over, nothing suspicious → spawns loaded").Has(Served("Newbie #3", "Test.Ball"));
        }

        [Fact]
        public void NukeAndExplosiveSpamIsKicked()
        {
            // Two forbidden nukes get Tom kicked. Six unapproved grenades get Eve kicked as well.
            var h = Run(Hosting + "wait 1\n" + Req(3, "Test.Nuke.Big", 2) + Req(2, "Test.Grenade", 6))
                .Has("[Log] Tom spawned 2 forbidden items (Big Nuke) → kicked").Has("[Fusion] kicked Tom #3")
                .Has("[Log] Eve spawned 6 unapproved explosives → kicked");
            Assert.Contains("NUKE SPAM", h.File("security.log"));
        }

        [Fact]
        public void ShieldModeRefusesExplosivesAndPanicHides()
        {
            // The ball and Sparks pass before Shield Mode, the grenade is refused after it, and
            // Panic hides those 2 earlier objects.
            Run(Joined + "wait 1\n" + Resp(2, "Test.Ball") + Resp(2, "Test.Sparks") + Shield + "Shield Mode (client)\n" + Resp(2, "Test.Grenade")
                + Shield + "PANIC: Hide Others' Last 30 s\n" + Shield + "PANIC: Hide Others' Last 30 s\n")
                .Has("[Log] Eve spawned Frag Grenade (explosive, Shield Mode: not for you)")
                .Has("[Log] Panic: 2 props / effects from others hidden for you (last 30 s)");
        }

        [Fact]
        public void ParticleSpamIsHeldAndBlockAllDropsParticles()
        {
            // Ten Sparks after the grace trip the particle hold. After Block All Particles, Tom's
            // single Sparks is dropped.
            Run(Hosting + "wait 13\n" + Req(2, "Test.Sparks", 10) + Fx + "Block All Particles\n" + Req(3, "Test.Sparks"))
                .Has("[Log] Eve spams particles (Sparks...) → on hold for the whole server")
                .Has("No more particles from other players").Has("dropped SpawnRequestMessage from Tom #3");
        }

        [Fact]
        public void ParticlesOverTheCapAreDespawnedOldestFirst()
        {
            // With a cap of 5, seven Sparks (#1000–#1006) despawn the two oldest, #1000 and #1001,
            // and #1002 stays.
            Run(Hosting + "wait 1\n" + Fx + "Max Active = 5\n" + Req(3, "Test.Sparks", 7) + "wait 1\n")
                .Has("despawned #1000 Test.Sparks").Has("despawned #1001 Test.Sparks").Lacks("despawned #1002");
        }

        [Fact]
        public void SpawnEffectsAreLimitedPerSecond()
        {
            // At 1 s, inside the grace, none of the 11 balls is held; they become #1000–#1010. Ten
            // effects play and the eleventh (#1010) does not, and after 1.1 s the twelfth (#1011)
            // plays again.
            Run(Hosting + "wait 1\n" + Req(2, "Test.Ball", 11) + "wait 1.1\n" + Req(2, "Test.Ball"))
                .Has("spawn effect of #1010 not played").Lacks("#1009 not played").Lacks("#1011 not played");
        }

        [Fact]
        public void ClearParticlesOfOnePlayerOrTheServer()
        {
            // Tom has 3 Sparks and Eve 2. Clearing Tom's removes 3, then the server clear removes
            // Eve's 2. After reconnecting as client Bob, the server clear is refused.
            Run(Hosting + "wait 1\n" + Req(3, "Test.Sparks", 3) + Req(2, "Test.Sparks", 2) + "wait 1\n" + Players + "Tom/Clear Their Particles\n"
                + Fx + "Clear Particles (Server)\ndisconnect\njoin Bob\n" + Fx + "Clear Particles (Server)\n")
                .Has("[Log] Tom: 3 particles removed").Has("[Log] 2 effects removed + 0 particles cleared (server)")
                .Has("Only when you are host (use Clear Particles Local)");
        }

        [Fact]
        public void SpawnLogKeepsWarningsAndOthersSpawnsOnRequest()
        {
            // The log is empty at first, and Eve's first ball is not logged. After Log All Spawns
            // her second ball makes one entry.
            var h = Run(Joined + "wait 1\nshow log\n" + Resp(2, "Test.Ball") + Bone + "Spawns/Loading & Warnings/Log All Spawns\n"
                + Resp(2, "Test.Ball") + "show log\n").Has("No alerts yet");
            Assert.Equal(2, h.Count("  Eve : Ball"));   // one entry, printed by the notice and the console
        }

        // ---------------------------------------------------------------- order of the checks

        [Fact]
        public void Order_TrustedPassRateAndStrikesButNotItemsOrBlacklist()
        {
            // Trusted Eve skips the rate window (all 20 balls served) and strikes, so two nukes
            // bring no kick, but items are still judged. Once No Exceptions is switched, her nuke
            // is served. Tom's placed ball is then blacklisted by laser, and wait 6 passes before
            // her next ball, which is refused.
            var h = Run(Hosting + "wait 13\n" + Players + "Eve/Trusted\n" + Req(2, "Test.Ball", 20) + Req(2, "Test.Nuke.Big", 2)
                + Req(2, "Test.Grenade") + Items + "No Exceptions (Trusted + Host)\n" + Req(2, "Test.Nuke.Big")
                + "send 3 SpawnRequestMessage Barcode=Test.Ball Position=0.25,1.2,2\n" + Items + "Blacklist Laser\nwait 0.2\n"
                + "press trigger right\nwait 6\n" + Req(2, "Test.Ball"))
                .Has("[Log] Eve tried to spawn Big Nuke (forbidden item: nuke)").Lacks("kicked")
                .Has("[Log] Eve wants to spawn Frag Grenade").Has(Served("Eve #2", "Test.Nuke.Big"))
                .Has("[Log] Eve tried to spawn Ball (blacklisted)");
            // Only the 20 early balls count; the last one is blacklisted.
            Assert.Equal(20, h.Count(Served("Eve #2", "Test.Ball")));
        }

        [Fact]
        public void Order_HostIsTrustedAndClientFilterCanBeOff()
        {
            string who = Bone + "Spawns/Who Gets Filtered/";
            // The host's first 16 as Bob trip the hold. After Trust Host, its next 15 spawn, and
            // Bob's total is 30. Turning off Anti-Crash Other Servers then lets all 16 of Eve's
            // through.
            var h = Run(Joined + "wait 13\n" + Resp(0, "Test.Ball", 16) + who + "Trust Host\n" + Resp(0, "Test.Ball", 15)
                + who + "Anti-Crash Other Servers\n" + Resp(2, "Test.Ball", 16))
                .Has("[Log] Bob mass spawns (Ball...) → on hold\n");
            Assert.Equal(30, h.Count(Spawned("Bob #0", "Test.Ball")));
            Assert.Equal(16, h.Count(Spawned("Eve #2", "Test.Ball")));
        }

        [Fact]
        public void Order_AmmoPassesBlockSpawnsAndExplosivesComeBeforeSpawnGunWords()
        {
            // Eve's menu magazine passes Block Spawns as ammo, while her spawn-gun magazine is
            // dropped. Tom's spawn-gun bomb waits for approval; once Ask Before Explosives is off,
            // Ann's spawn-gun bomb hits the bomb word and her menu bomb is served.
            Run("crate Test.Bomb Pipe Bomb\n" + Hosting + "player 4 Ann\nwait 1\n" + Players + "Eve/Block Spawns\n"
                + Req(2, "Test.Mag") + Req(2, "Test.Mag", 1, "Player") + Req(3, "Test.Bomb", 1, "Player")
                + Items + "Ask Before Explosives\n" + Req(4, "Test.Bomb", 1, "Player") + Req(4, "Test.Bomb"))
                .Has(Served("Eve #2", "Test.Mag")).Has("dropped SpawnRequestMessage from Eve #2")
                .Has("[Log] Tom wants to spawn Pipe Bomb").Has("[Log] Ann tried to spawn Pipe Bomb (forbidden item: bomb)")
                .Has(Served("Ann #4", "Test.Bomb"));
        }

        [Fact]
        public void Order_BlockedWordsEverywhereOrSpawnGunPluralsSafeWordsAndBadInput()
        {
            string list = Items + "Blocked Items/";
            // An unknown barcode with Nuke in it is refused under its last segment, and an empty
            // barcode is served. With the nuke word switched to its next scope, Eve's menu nuke
            // passes while Tom's spawn-gun Mini Nukes is refused. "!" is rejected as a term.
            Run("crate Test.Nukes Mini Nukes\ncrate Test.NukeRpg Nuke RPG\n" + Hosting + "player 4 Ann\nplayer 5 Joe\nwait 1\n"
                + Req(5, "Mod.Nuke.Unknown") + Req(5, "") + Items + "Ask Before Explosives\n" + list + "nuke from (next)\n"
                + Req(2, "Test.Nuke.Big") + Req(3, "Test.Nukes", 1, "Player") + Req(4, "Test.NukeRpg", 1, "Player")
                + list + "Block: nuke (all)\n" + Req(2, "Test.Nukes", 1, "Player") + Bone + "Spawns/Add Blocked Item (name) = !\n")
                .Has("[Log] Joe tried to spawn Unknown (forbidden item: nuke)").Has(Served("Joe #5", ""))
                .Has(Served("Eve #2", "Test.Nuke.Big")).Has("[Log] Tom tried to spawn Mini Nukes (forbidden item: nuke)")
                .Has(Served("Ann #4", "Test.NukeRpg")).Has(Served("Eve #2", "Test.Nukes")).Lacks("Blocked item added");
        }

        // ---------------------------------------------------------------- rate windows

        [Fact]
        public void Rate_SlidingWindowHoldsTheSpawnThatReachesTheLimit()
        {
            // 10 at t=0, then 4 at t=2 make 14. At t=3.5 the first 10 have left the window, so 4 +
            // 11 reach 15 and the 25th is held. Under the High preset Tom gets 7 of 8.
            var h = Run(Hosting + "wait 13\n" + Req(2, "Test.Ball", 10) + "wait 2\n" + Req(2, "Test.Ball", 4) + "wait 1.5\n"
                + Req(2, "Test.Ball", 10) + Req(2, "Test.Ball") + Bone + "Spawns/Preset (next)\n" + Req(3, "Test.Ball", 8))
                .Has("[Log] Eve mass spawns (Ball...)").Has("[Log] Tom mass spawns (Ball...)");
            Assert.Equal(24, h.Count(Served("Eve #2", "Test.Ball")));   // 14 in any 3 s pass; the 25th makes 15 and is held
            Assert.Equal(7, h.Count(Served("Tom #3", "Test.Ball")));    // preset High: 8 within 3 s
        }

        [Fact]
        public void Rate_NothingIsHeldDuringTheGraceAfterALevelLoads()
        {
            // 20 inside the first grace and 20 inside the grace after the Lab load all pass. Past
            // the grace, 15 give 14 served, so 20 + 20 + 14 = 54.
            var h = Run(Hosting + "wait 1\n" + Req(2, "Test.Ball", 20) + "wait 13\nscene Lab\n" + Req(2, "Test.Ball", 20)
                + "wait 13\n" + Req(2, "Test.Ball", 15)).Has("[Log] Eve mass spawns (Ball...)");
            Assert.Equal(54, h.Count(Served("Eve #2", "Test.Ball")));
        }

        [Fact]
        public void Rate_AmmoParticlesAndGunEffectsCountApart()
        {
            // Eve's balls and magazines count apart: 14 + 14 with no hold. Tom's muzzle flashes
            // are not counted, and 9 of his 10 Sparks pass. With Particle Filter off, all 12 of
            // Ann's pass.
            var h = Run("crate Test.Muzzle Muzzle Flash fx\n" + Hosting + "player 4 Ann\nwait 13\n" + Req(2, "Test.Ball", 14)
                + Req(2, "Test.Mag", 14) + Req(3, "Test.Muzzle", 20) + Req(3, "Test.Sparks", 10) + Fx + "Particle Filter\n"
                + Req(4, "Test.Sparks", 12))
                .Lacks("Eve mass spawns").Has("[Log] Tom spams particles (Sparks...) → on hold");
            Assert.Equal(28, h.Count("SpawnRequestMessage from Eve #2: Test."));
            Assert.Equal(29, h.Count("SpawnRequestMessage from Tom #3: Test."));   // 20 muzzle flashes + 9 sparks
            Assert.Equal(12, h.Count(Served("Ann #4", "Test.Sparks")));
        }

        // ---------------------------------------------------------------- approval queue

        [Fact]
        public void Approval_AllowRefuseAndTheirSessionChoices()
        {
            // Tom is refused and blocked, Ann allowed and trusted, Joe refused. Ann's count is her
            // replayed grenade plus the new one.
            var h = Run(Hosting + "player 4 Ann\nplayer 5 Joe\nwait 1\n" + Req(3, "Test.Grenade")
                + Req(4, "Test.Grenade") + Req(5, "Test.Grenade") + "wait 1\n" + Alerts + "[?] Tom : explosive x1/Refuse + Block Explosives\n"
                + Alerts + "[?] Ann : explosive x1/Allow + Trust Explosives\n" + Alerts + "[?] Joe : explosive x1/Refuse\nwait 1\n"
                + Req(3, "Test.Grenade") + Req(4, "Test.Grenade"))
                .Has("[Log] Tom tried to spawn Frag Grenade (explosives blocked for him)").Has("[Log] Joe: explosives refused (1x Frag Grenade)");
            Assert.Equal(2, h.Count(Served("Ann #4", "Test.Grenade")));
            Assert.Equal(0, h.Count(Served("Joe #5", "Test.Grenade")));
        }

        [Fact]
        public void Approval_KeepsThirtyExpiresAndGoesWithALeaver()
        {
            // Kick spam is turned off so 31 grenades do not kick Eve; the queue keeps 30. Joe's
            // entry goes when he leaves. Tom's is never answered, so after wait 91 it expires as
            // refused.
            var h = Run(Hosting + "player 4 Joe\nwait 1\n" + Items + "Kick Nuke / Explosive Spam\n" + Req(2, "Test.Grenade", 31)
                + Req(3, "Test.Grenade") + Req(4, "Test.Grenade") + "leave 4\nwait 1\n" + Alerts + "[?] Eve : explosive x30/Allow\nwait 91\n")
                .Has("[Log] Eve: explosives allowed (30x Frag Grenade)").Has("[Log] Tom: explosives refused (1x Frag Grenade)")
                .Lacks("Joe: explosives");
            Assert.Equal(30, h.Count(Served("Eve #2", "Test.Grenade")));
        }

        // ---------------------------------------------------------------- spawn holds

        [Fact]
        public void Hold_RefuseBlockTrustAndAnOwnerWhoLeft()
        {
            var h = Run(Hosting + "player 4 Ann\nplayer 5 Joe\nwait 13\n" + Req(2, "Test.Ball", 16) + Req(3, "Test.Ball", 16)
                + Req(4, "Test.Ball", 16) + Req(5, "Test.Ball", 16) + "wait 1\n" + Alerts + "Eve (2 objects)/Refuse\n"
                + Alerts + "Tom (2 objects)/Block Player\n" + Alerts + "Ann (2 objects)/Load + Trust\n" + Alerts + "Joe (2 objects)/Load\n"
                + "leave 5\nwait 1\n" + Req(2, "Test.Ball") + Req(3, "Test.Ball") + Req(4, "Test.Ball", 16))
                .Has("[Log] Eve : 2 props refused").Has("Tom blocked for the session (2 props refused)")
                .Has("[Log] Tom tried to spawn Ball (blocked by Block Spawns");
            // Each sent 16, served 14 and held 2. Eve's refusal gives 14 + 1 later = 15. Tom's
            // block gives 14, with his later ball refused. Ann's Load + Trust gives 14 + 2 + 16 =
            // 32.
            Assert.Equal(new[] { 15, 14, 32 }, new[] { "Eve #2", "Tom #3", "Ann #4" }.Select(p => h.Count(Served(p, "Test.Ball"))));
            Assert.Equal(14, h.Count("#5: Test.Ball gets"));   // none of Joe's replayed once he left
        }

        [Fact]
        public void Hold_MaxKeptBlockItemAndALevelChange()
        {
            // Of 120 balls, 14 pass and 106 are held, so 100 are kept and 6 dropped. The Alerts
            // item adds Ball to the blocked names, and the level change clears every hold.
            Run(Hosting + "wait 13\n" + Bone + "Spawns/Loading & Warnings/Max Kept = 100\n" + Req(2, "Test.Ball", 120) + "wait 1\n"
                + "show bone Fusion Guard/Alerts\ntouch Block Item: Ball\n" + Req(3, "Test.Ball") + "scene Lab\nwait 1\n"
                + "show bone Fusion Guard/Alerts\n")
                .Has("[BoneMenu]   Eve (100 objects)/").Has("6 dropped (queue full)").Has("[Log] Blocked item added: ball")
                .Has("[Log] Tom tried to spawn Ball (forbidden item: ball)").Has("Nothing on hold");
        }

        [Fact]
        public void Hold_QuarantineSparesStaffAndNonGunSpawnsAndAsksAfterDetections()
        {
            // Newbie's spawn-gun ball is quarantined and his menu ball served, and his fake OWNER
            // request counts as a detection. Kim's ball leaves with her, and Staff's passes at
            // once as Operator.
            var h = Run("host\nwait 13\n" + Bone + "Network/Operator & Sanctions/Auto Sanctions (SUS score)\nplayer 3 Newbie\nplayer 4 Kim\n"
                + "player 5 Staff perm=OPERATOR\nwait 1\n" + Req(3, "Test.Ball", 1, "Player") + Req(3, "Test.Ball") + Req(4, "Test.Ball", 1, "Player")
                + Req(5, "Test.Ball", 1, "Player") + "send 3 PlayerMetadataRequestMessage Key=PermissionLevel Value=OWNER\nleave 4\nwait 46\n")
                .Has("Newbie: detections during quarantine, decide in Alerts").Lacks("quarantine over").Has(Served("Staff #5", "Test.Ball"));
            Assert.Equal(1, h.Count(Served("Newbie #3", "Test.Ball")));
            Assert.Equal(0, h.Count(Served("Kim #4", "Test.Ball")));
        }

        [Fact]
        public void Hold_ShieldPassesUntrustedHostParticlesAndIgnoresAMassSpawnerFor20s()
        {
            // As a client in Shield Mode with Trust Host on, the host's Sparks show while Tom's do
            // not. Tom's 15th ball trips mass spawn, so his ball at 19 s is ignored and the one at
            // 21 s shows: 14 + 1 = 15.
            var h = Run(Joined + Shield + "Shield Mode (client)\n" + Bone + "Spawns/Who Gets Filtered/Trust Host\nwait 13\n" + Resp(0, "Test.Sparks") + Resp(3, "Test.Sparks")
                + Resp(3, "Test.Ball", 15) + "wait 19\n" + Resp(3, "Test.Ball") + "wait 2\n" + Resp(3, "Test.Ball"))
                .Has(Spawned("Bob #0", "Test.Sparks")).Lacks(Spawned("Tom #3", "Test.Sparks"))
                .Has("[Log] Tom mass spawns → ignored for you for 20 s (Shield Mode)");
            Assert.Equal(15, h.Count(Spawned("Tom #3", "Test.Ball")));
        }
    }
}

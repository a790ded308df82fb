/*
 * Runs scripted offline sessions through Host and checks the text they print, covering how damage,
 * shots, grabs and slow-mo sent by other players are blocked, warned about or let through. Most
 * tests start from Lobby and append commands such as send, hold, rig, wait and bone, then look for
 * lines with Has, Lacks and Count. A bone command presses a menu entry by its path; this is how a
 * check is switched off or a list is reset partway through a script. Host.Rep repeats a fragment a
 * given number of times, so a count in an expected line usually traces back to a Rep argument.
 */
using System.Linq;
using Xunit;

namespace FusionGuard.Tests
{
    // Combat protection, then the damage checks' reasons (src/Core.DamageChecks.cs IsCheatDamage, the multiplier check in
    // src/Core.MultiplierAndWatchlist.cs).
    public class CombatTests
    {
        // You host; Eve #2 stands at (4,0,3), Tom #3 at (6,0,3); Test.Pistol is a gun (damage multiplier 1).
        const string Lobby = "crate Test.Pistol Pistol tags=Gun\nhost\nplayer 2 Eve\nplayer 3 Tom\nwait 1\n";
        /// <summary>
        /// Appended last in a script: it waits one second and then prints security.log, which is
        /// where the ALERT, DISARM and SELF-CHECK lines checked below appear.
        /// </summary>
        const string SecLog = "wait 1\nshow files security.log\n";

        /// <summary>
        /// Every test starts a fresh offline host; only Reason_MultiplierUsesYourSavedReference
        /// carries one on into a second session with Again.
        /// </summary>
        static Host Run(string script) => Host.Offline(script);
        // Player ID shoots his held gun and hits you for DAMAGE.
        static string Shot(int id, string damage) => "send " + id + " GunShotMessage\nsend " + id + " PlayerRepDamageMessage damage=" + damage + "\n";


        [Fact]
        public void CheatDamageOnYouIsDroppedAndAlerted()
        {
            // Both values are invalid for any hit: −5 is negative and NaN is not a number. The −5
            // reason is checked in the security log and the NaN one in the console log, and
            // neither message reaches the handler.
            Run(Lobby + "send 2 PlayerRepDamageMessage damage=-5\nsend 2 PlayerRepDamageMessage damage=NaN\n" + SecLog)
                .Has("[Notify] Fusion Guard: /!\\ Eve: cheat damage on you (blocked)")
                .Has("[FusionGuard] [Log] Eve: Invalid damage value (NaN) on you (blocked)")
                .Has("ALERT damage Eve [d3f791f59cbeff0ec06afb94bb23e772] : Invalid damage value (-5)")
                .Lacks("handled PlayerRepDamageMessage from Eve");
        }

        [Fact]
        public void HostDoesNotRelayCheatDamageOnAnotherPlayer()
        {
            // You host, so Eve's NaN hit aimed at Tom stops with you. Tom's valid 5-point Blunt
            // hit on Eve is passed on to her, so only the forged message is held back.
            Run(Lobby + "send 2 PlayerRepDamageMessage target=3 damage=NaN\nsend 3 PlayerRepDamageMessage target=2 damage=5 attackType=Blunt\n")
                .Has("/!\\ Eve: cheat damage on Tom (blocked)")
                .Has("[Fusion] not relayed PlayerRepDamageMessage from Eve #2")
                .Has("[Fusion] relayed PlayerRepDamageMessage from Tom #3 to Eve #2");
        }

        [Fact]
        public void CheaterIsDisarmed()
        {
            // Tom holds the pistol but never sends GunShotMessage, so both damage messages are
            // bullets without a shot; the pistol, entity #1000 here, is then despawned from his
            // hand.
            Run(Lobby + "hold 3 right Test.Pistol\n" + Host.Rep("send 3 PlayerRepDamageMessage damage=1\n", 2) + SecLog)
                .Has("[Fusion] despawned #1000 Test.Pistol (owner Tom #3)")
                .Has("[Notify] Fusion Guard: Tom disarmed: Bullet damage without shooting")
                .Has("| DISARM Tom : Bullet damage without shooting");
        }

        [Fact]
        public void GodModeAndInstantRegenAreDetected()
        {
            // Eve takes 11 of your 5-damage shots, 0.3 s apart, yet stays at 100/100, which gives
            // the 11-hit god-mode line. Tom drops to 40 and is back at 100 half a second later,
            // twice over, which counts as an instant reset.
            var h = Run(Lobby + "health 2 100 100\nmyhold right Test.Pistol\n" + Host.Rep("fire\nhit 2 5\nwait 0.3\n", 11)
                + "health 3 100 100\nwait 1\n" + Host.Rep("health 3 40 100\nwait 0.5\nhealth 3 100 100\nwait 1\n", 2) + "wait 10\n");
            h.Has("[Log] Eve: god mode (11 hits, health never dropped)").Has("[Notify] Fusion Guard: /!\\ Eve has god mode (11 hits, 0 damage)")
             .Has("[Log] Tom: health reset to full right after a hit").Has("/!\\ Tom: god mode (health reset instantly)");
            // With Mortality off nobody loses health, so many hits prove nothing.
            Run(Lobby + "bone Fusion Guard/Server/Fusion Server Settings/Mortality\nhealth 2 100 100\nmyhold right Test.Pistol\n"
                + Host.Rep("fire\nhit 2 5\nwait 0.3\n", 11) + "wait 10\n").Has("server setting Mortality = False").Lacks("Eve: god mode");
        }

        [Fact]
        public void HealthHackIsDetectedAndScanned()
        {
            // Tom's NaN health is flagged as modified on its own. The scan button then checks both
            // players: Eve's 100/100 is OK, and Tom is the one suspect.
            Run(Lobby + "health 2 100 100\nhealth 3 NaN 100\nwait 3\nbone Fusion Guard/Anti-Cheat/God Mode & Health/Scan God Mode Now\n")
                .Has("[Log] Tom: modified health (NaN / infinite health)")
                .Has("Health scan Eve: 100 / 100 → OK")
                .Has("[Notify] Fusion Guard: God mode scan: 2 player(s), 1 suspect(s)");
        }

        [Fact]
        public void ShotsFromSomeoneElsesGunAreDropped()
        {
            // Eve holds the pistol (#1000), so her shot is handled as gun #1000 firing. Tom's four
            // shots name that same gun with Gun=1000 although he does not hold it, and they are
            // dropped.
            Run(Lobby + "hold 2 right Test.Pistol\nsend 2 GunShotMessage\n" + Host.Rep("send 3 GunShotMessage Gun=1000\n", 4))
                .Has("handled GunShotMessage from Eve #2: gun #1000 fires")
                .Has("[Fusion] dropped GunShotMessage from Tom #3")
                .Has("[Log] Tom : fires other people's guns: blocked");
        }

        [Fact]
        public void ModdedFireRateAndInfiniteAmmoWarn()
        {
            // One burst is 26 shots sent one frame apart, followed by a magazine insert. Three
            // bursts give Eve a measured rate of 17 shots/s against the pistol's 10, which is
            // enough to disarm her.
            string burst = Host.Rep("send 2 GunShotMessage\nframes 1\n", 26) + "send 2 MagazineInsertMessage\n";
            // All of Tom's 13 shots, 0.1 s apart, report AmmoCount=30, so his magazine never goes
            // down.
            var h = Run(Lobby + "hold 2 right Test.Pistol\nhold 3 right Test.Pistol\n" + Host.Rep(burst, 3)
                + Host.Rep("send 3 GunShotMessage AmmoCount=30\nwait 0.1\n", 13));
            h.Has("[Log] Eve : modded gun? (17 shots/s instead of 10)").Has("[Log] Eve disarmed (modded gun (fire rate))")
             .Has("[Log] Tom : infinite ammo (his magazine never goes down)");
        }

        [Fact]
        public void SilentAimWarnsAndDisarms()
        {
            // Tom's gun points +z, you stand at his back-left: every bullet is ~117° off his barrel.
            Run(Lobby + "hold 3 right Test.Pistol\n" + Host.Rep(Shot(3, "1") + "wait 0.5\n", 4))
                .Has("[Log] Tom : likely silent aim (4 of 4 shots, bullets ~117° off his barrel)")
                .Has("[Log] Tom disarmed (silent aim)");
        }

        [Fact]
        public void AimbotSnapsAndLongHeadshotsWarn()
        {
            // Eve (20 m off) turns 20° away, snaps onto the moving Tom and lands a headshot, 6 times.
            string round(int z) => "send 2 PlayerPoseUpdateMessage Rotation=0,0.9848,0,0.1736\nframes 4\nsend 2 PlayerPoseUpdateMessage Rotation=0,1,0,0\nframes 3\n"
                + "rig 3 -0.25 0 " + z + "\nframes 1\nsend 2 GunShotMessage\nsend 2 PlayerRepDamageMessage target=3 Part=Head damage=1\n";
            // You stand at (50,0,50), away from both of them, so the headshots land on Tom and the
            // judged target is not you.
            Run("crate Test.Pistol Pistol tags=Gun\nhost\nme 50 0 50\nplayer 2 Eve\nplayer 3 Tom\nrig 2 0 0 20\nrig 3 -0.25 0 0\nhold 2 right Test.Pistol\nwait 1\n"
                + Host.Rep(round(-1) + round(0), 3))
                .Has("[Log] Eve : aimbot (5 long-range headshots (~20 m) on a moving target, 0 miss, 5 snaps)")
                .Has("[Log] Eve disarmed (aimbot)");
        }

        [Fact]
        public void DamageMultiplierIsBlockedAndReferenceCanBeReset()
        {
            // Eve fires two 40-damage shots 0.2 s apart. Against the pistol's multiplier of 1 each
            // reads as x40.0, and acting on it removes her gun; the reference-reset button is then
            // pressed twice.
            var h = Run(Lobby + "hold 2 right Test.Pistol\n" + Shot(2, "40") + "wait 0.2\n" + Shot(2, "40")
                + Host.Rep("bone Fusion Guard/Anti-Cheat/Weapons/Reset Damage Reference\n", 2));
            h.Has("[Log] Eve : damage multiplier x40.0 → gun removed").Has("[Log] Eve disarmed (damage multiplier x40.0)")
             .Has("Damage reference cleared: shoot a friend a few times with each gun to rebuild it");
            Assert.Equal(1, h.Count("handled PlayerRepDamageMessage from Eve #2"));   // the first hit alone never judges
        }

        [Fact]
        public void YourOwnHitWithoutAShotIsSentWithNoDamage()
        {
            // The first hit of 20 is sent while you hold nothing and have not fired, so it goes
            // out with damage=0. After you hold the pistol and fire, the hit of 30 goes out
            // unchanged.
            Run(Lobby + "hit 2 20\nwait 1\nmyhold right Test.Pistol\nfire\nhit 2 30\n" + SecLog)
                .Has("[Notify] Fusion Guard: FusionGuard: your hit was blocked (bullet hit without shooting)")
                .Has("Attack={Attack={damage=0,").Has("Attack={Attack={damage=30,")
                .Has("SELF-CHECK: your hit was sent with no damage");
        }

        [Fact]
        public void FalseAlarmStopsDamageChecksUntilReset()
        {
            const string nan = "send 3 PlayerRepDamageMessage damage=NaN\n";
            // Tom's first NaN hit is dropped. After his False alarm entry is pressed, the second
            // NaN is handled. After the reset is pressed, the third is dropped again, which gives
            // the two drops counted below.
            var h = Run(Lobby + nan + "wait 1\nbone Fusion Guard/Alerts/[!] Tom/False alarm: allow\n" + nan
                + Host.Rep("bone Fusion Guard/Anti-Cheat/Damage Checks/Reset 'False Alarm' List\n", 2) + nan);
            h.Has("Tom's damage is no longer checked until you restart (Anti-Cheat > Damage Checks > Reset to undo)")
             .Has("[Log] Tom added to the False Alarm list: his damage is no longer checked")
             .Has("handled PlayerRepDamageMessage from Tom #3: you took NaN damage");
            Assert.Equal(2, h.Count("dropped PlayerRepDamageMessage from Tom #3"));
        }

        [Fact]
        public void GrabFromFarAwayIsBlocked()
        {
            // Tom, moved 40 m away, grabs you and the grab is dropped; Eve, moved to 3 m, grabs
            // with her left hand and the grab is handled.
            Run(Lobby + "rig 3 40 0 0\nsend 3 PlayerRepGrabMessage Entity=0 Handedness=RIGHT\nrig 2 3 0 0\nsend 2 PlayerRepGrabMessage Entity=0 Handedness=LEFT\n")
                .Has("[Log] Tom : grabbed you from far away (Black Hole / Drag): blocked")
                .Has("[Fusion] dropped PlayerRepGrabMessage from Tom #3")
                .Has("handled PlayerRepGrabMessage from Eve #2: Eve #2 grabs #0 with the LEFT hand");
        }

        [Fact]
        public void HandDraggingYouAwayIsReleasedAndTheFlingStopped()
        {
            // Eve grabs you from close by, then her hand alone flies 10 m away with you in it (the fling notice
            // waits for 15 s of game time, as after a real start).
            Run(Lobby + "wait 15\nrig 2 0 0 -2\nsend 2 PlayerRepGrabMessage Entity=0 Handedness=LEFT\nwait 1.5\nrig 2 left 0 1 -12\nwait 3\n")
                .Has("Thrown at 309 m/s: stopped")
                .Has("[Log] Eve : controls you (Black Hole / Fling): released")
                .Has("[Fusion] grab released: Eve #2 LEFT hand");
        }

        [Fact]
        public void ForcedSlowMoIsBlockedUnlessEveryoneMayUseIt()
        {
            // Eve's two slow-mo presses are refused. The setting button is then pressed twice to
            // step SlowMoMode to EVERYONE, after which Tom's press is handled.
            Run(Lobby + Host.Rep("send 2 SlowMoButtonMessage\n", 2) + Host.Rep("bone Fusion Guard/Server/Fusion Server Settings/Slow-Mo (next)\n", 2) + "send 3 SlowMoButtonMessage\n")
                .Has("[Log] Eve : forces slow-mo without the right: blocked")
                .Has("[Fusion] not relayed SlowMoButtonMessage from Eve #2")
                .Has("[Fusion] server setting SlowMoMode = EVERYONE")
                .Has("handled SlowMoButtonMessage from Tom #3: slow-mo");
        }

        // ---- the damage checks' reasons ----

        [Fact]
        public void Reason_OneHitAboveFiftyTimesMaxHealth()
        {
            // Max health is 100, so the one-hit limit is 50 × 100 = 5000: Eve's 4999 passes and
            // Tom's 5001 is flagged. Eve is first moved to 1 m so that her Blunt hit is within
            // reach.
            var h = Run(Lobby + "rig 2 0 0 -1\nsend 2 PlayerRepDamageMessage damage=4999 attackType=Blunt\nsend 3 PlayerRepDamageMessage damage=5001 attackType=Blunt\n" + SecLog);
            h.Has("handled PlayerRepDamageMessage from Eve #2: you took 4999 damage")
             .Has("ALERT damage Tom [d9ffaca46d5990ec39501bcdf22ee7a1] : Insane one-hit damage (5001 vs 100 HP)");
        }

        [Fact]
        public void Reason_ForgedBulletWithoutDirection()
        {
            // Eve's hit has a zero direction and normal and no shot before it; its 20 damage is
            // reported as 20% of a 100-health player. Tom's hit, after a real shot from a held
            // pistol, is handled.
            Run(Lobby + "send 2 PlayerRepDamageMessage damage=20 direction=0,0,0 normal=0,0,0\nhold 3 right Test.Pistol\n" + Shot(3, "1") + SecLog)
                .Has("ALERT damage Eve [d3f791f59cbeff0ec06afb94bb23e772] : Forged bullet damage, never fired (nyro kill / kill loop, 20% of his health)")
                .Has("handled PlayerRepDamageMessage from Tom #3: you took 1 damage (Chest, Piercing)");
        }

        [Fact]
        public void Reason_MoreThanSixtyHitsASecond()
        {
            // All 61 hits come in one burst: the first 60 are handled and the 61st is dropped with
            // the spam reason.
            var h = Run(Lobby + Host.Rep("send 3 PlayerRepDamageMessage damage=0.1 attackType=Blunt\n", 61) + SecLog);
            Assert.Equal(60, h.Count("handled PlayerRepDamageMessage from Tom #3"));
            h.Has("[Fusion] dropped PlayerRepDamageMessage from Tom #3").Has("Damage spam (61 hits / s)");
        }

        [Fact]
        public void Reason_BulletWithoutARealShot()
        {
            // Eve: a shot from a gun that doesn't exist; Tom: empty hands; Ann: 200 m away (culled), never shot.
            var h = Run(Lobby + "player 4 Ann\nrig 4 0 0 -200\nsend 2 GunShotMessage Gun=1234\nsend 2 PlayerRepDamageMessage damage=1\n"
                + Host.Rep("send 3 PlayerRepDamageMessage damage=1\nsend 4 PlayerRepDamageMessage damage=1\n", 2)
                + "bone Fusion Guard/Anti-Cheat/Damage Checks/Block Bullets w/o Shooting\nwait 6\nsend 3 PlayerRepDamageMessage damage=1\n" + SecLog);
            h.Has("Bullet from a gun that doesn't exist (invisible / local gun)")
             .Has("[Log] Tom: Bullet from an invisible gun (empty hands, no shot, 6.6 m) on you (blocked)")
             .Has("[Log] Ann: Bullet without any shot (invisible gun, far away) on you (blocked)")
             .Has("[BoneMenu] Block Bullets w/o Shooting: off").Has("handled PlayerRepDamageMessage from Tom #3: you took 1 damage");
        }

        [Fact]
        public void Reason_ShotThroughAWall()
        {
            // The wall stands between you and both shooters; Tom shoots after "Block Wallbang" is off.
            var h = Run(Lobby + "wall 2 1.5 1.5 0.2 4 4\nhold 2 right Test.Pistol\n" + Shot(2, "1") + Shot(2, "1")
                + "bone Fusion Guard/Anti-Cheat/Damage Checks/Block Wallbang\nhold 3 right Test.Pistol\n" + Shot(3, "1") + Shot(3, "1"));
            h.Has("[Log] Eve: Shot through a wall (6 m) on you (blocked)").Lacks("handled PlayerRepDamageMessage from Eve");
            Assert.Equal(2, h.Count("handled PlayerRepDamageMessage from Tom #3: you took 1 damage"));
        }

        [Fact]
        public void Reason_EmptyHandHitBeyondMeleeRange()
        {
            // Tom, at z=−30 with empty hands, sends two 60-damage Blunt hits, which are blocked,
            // then a 40-damage one that is let through. Eve, moved to 1 m, lands 60.
            var h = Run(Lobby + "rig 3 0 0 -30\n" + Host.Rep("send 3 PlayerRepDamageMessage damage=60 attackType=Blunt\n", 2)
                + "send 3 PlayerRepDamageMessage damage=40 attackType=Blunt\nrig 2 0 0 -1\nsend 2 PlayerRepDamageMessage damage=60 attackType=Blunt\n");
            h.Has("[Log] Tom: Damage with empty hands from 29.7 m (Blunt, 60% of his health) on you (blocked)")
             .Has("handled PlayerRepDamageMessage from Tom #3: you took 40 damage")     // under "Kill Air: Min Hit" (50%)
             .Has("handled PlayerRepDamageMessage from Eve #2: you took 60 damage");    // within reach
        }

        [Fact]
        public void Reason_MultiplierBetweenWarnAndActOnlyWarns()
        {
            // No reference: k 1.0 is assumed; x2.0 is above warn (1.5) but not act (2.2).
            var h = Run(Lobby + "hold 3 right Test.Pistol\n" + Shot(3, "2") + "wait 1\n" + Shot(3, "2"));
            h.Has("[Log] Tom : damage multiplier x2.0").Lacks("→ gun removed");
            Assert.Equal(2, h.Count("handled PlayerRepDamageMessage from Tom #3: you took 2 damage"));
        }

        [Fact]
        public void Reason_MultiplierUsesYourSavedReference()
        {
            // Your hits of 30 with the pistol are saved; next session Tom's 30s match them (x1.0) instead of x30.
            var h = Run(Lobby + "myhold right Test.Pistol\n" + Host.Rep("fire\nhit 2 30\nwait 0.3\n", 3) + "wait 6\n");
            Assert.Contains("Test.Pistol|b\t30,30,30", h.File("damage_ref.txt"));
            // Each of Tom's 30-damage shots divided by the saved 30 gives x1.00, so there is no
            // multiplier warning and both shots are handled.
            h.Again(Lobby + "hold 3 right Test.Pistol\n" + Shot(3, "30") + "wait 0.3\n" + Shot(3, "30"), Host.NoNet)
             .Has("vs ref 30.00 (your hits with this gun) = x1.00").Lacks("damage multiplier x");
            Assert.Equal(2, h.Count("handled PlayerRepDamageMessage from Tom #3: you took 30 damage"));
        }
    }
}

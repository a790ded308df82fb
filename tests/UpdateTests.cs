/*
 * Checks the update checker against a version given by environment at start or by the thunderstore
 * script command later. Each case looks at the request sent, the [Update] log, the notifications
 * and the Home banner.
 */
using Xunit;

namespace FusionGuard.Tests
{
    // The update check against the stand-in Thunderstore (FG_THUNDERSTORE_LATEST at start, `thunderstore` later).
    public class UpdateTests
    {
        /// <summary>
        /// Pairs the bone-menu Check Now with a thunderstore wait so each answer is logged before
        /// the script goes on.
        /// </summary>
        const string CheckNow = "bone Fusion Guard/Settings/Updates/Check Now\nthunderstore wait\n";

        [Fact]
        public void CheckAtStartAnnouncesANewerVersionWithAHomeBanner()
        {
            var h = Host.Run("thunderstore wait\nwait 1\npress stick y left\nwait 0.5\nshow menu\n", ("FG_THUNDERSTORE_LATEST", "9.1.0"));
            h.Has("GET /api/experimental/package/ObriBex/FusionGuard/ (FusionGuard/8.6.9)")
             .Has("[Update] v9.1.0 available on Thunderstore (installed: v8.6.9)")
             .Has("[Notify] Fusion Guard: Update available: v9.1.0 (you have v8.6.9)")
             .Has("[Menu] Update available: v9.1.0  |  update it with r2modman");
        }

        [Fact]
        public void CheckNowSaysUpToDateOrFailed()
        {
            // "thunderstore down" makes the second Check Now fail with status 503, and that
            // message is passed on in the notification.
            var h = Host.Run("thunderstore wait\n" + CheckNow + "thunderstore down\n" + CheckNow, ("FG_THUNDERSTORE_LATEST", "8.6.9"));
            h.Has("[Update] up to date (v8.6.9, Thunderstore: v8.6.9)").Has("[Notify] Fusion Guard: FusionGuard is up to date (v8.6.9)")
             .Has("[Notify] Fusion Guard: Update check failed: Response status code does not indicate success: 503");
        }

        // Versions compare field by field (8.6.10 is newer than 8.6.9); an older, a single-number or an unparsable one is no update.
        [Fact]
        public void VersionsCompareByNumberAndUnparsableOnesAreNoUpdate()
        {
            // At start, 8.6.8 is older and counts as up to date. 8.6.10 is newer because the third
            // field compares 10 against 9. "9" has a single number and "banana" cannot be parsed,
            // so both count as up to date.
            var h = Host.Run("thunderstore wait\nthunderstore 8.6.10\n" + CheckNow + "thunderstore 9\n" + CheckNow + "thunderstore banana\n" + CheckNow,
                ("FG_THUNDERSTORE_LATEST", "8.6.8"));
            h.Has("[Update] up to date (v8.6.9, Thunderstore: v8.6.8)").Has("[Update] v8.6.10 available on Thunderstore (installed: v8.6.9)")
             .Has("[Update] up to date (v8.6.9, Thunderstore: v9)").Has("[Update] up to date (v8.6.9, Thunderstore: vbanana)");
        }

        [Fact]
        public void CheckAtStartTurnedOffIsSavedAndSkippedNextSession()
        {
            var env = ("FG_THUNDERSTORE_LATEST", "9.1.0");
            var h = Host.Run("thunderstore wait\nbone Fusion Guard/Settings/Updates/Check for Updates at Start\n", env).Has("[Update] v9.1.0 available");
            // Switching the start check off in the first session is saved, so the next session's
            // start makes no request and logs no [Update] line.
            h.Again("thunderstore wait 1\n", env).Has("[Game] no request reached the stand-in Thunderstore").Lacks("[Update]");
        }
    }
}

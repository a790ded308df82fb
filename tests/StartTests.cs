/*
 * Runs the host for one second with nothing else in the script, then checks the start-up log. It
 * expects the Fusion flavour and platform to be detected and every patch group to report OK. It
 * also expects the ban count and the loaded banner, with no failed patch and no error line.
 */
using Xunit;

namespace FusionGuard.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsAndAppliesEveryPatchGroup()
        {
            // The script only waits and quits, so every line checked below can come only from
            // start-up.
            var h = Host.Run("wait 1\nquit\n");
            h.Has("Fusion version detected: Fusion EOS (Epic/Quest)").Has("Platform: PC")
             .Has("[Guard] patch spawn Fusion OK").Has("[Security] cheat damage guard OK")
             .Has("[Security] lockdown / bans / anti-rejoin / voice OK").Has("[Security] corrupted position guard OK")
             .Has("[Security] Epic exploits: fixed (packets True, sender True, disconnect True)")
             .Has("[Bans] 0 FusionGuard ban(s) loaded")
             .Has("[FusionGuard] FusionGuard 8.6.9 loaded. Hand menu: Stick + Y on the left hand")
             .Lacks("patch failed").Lacks("[ERROR]");
        }
    }
}

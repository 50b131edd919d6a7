/*
 * Runs the game host through HostRun and checks its printed markers and exit code. The smoke test
 * passes only the -rentenix-smoke flag with an empty script. The give test types the same command
 * before and after /play, so it is tried both without and with a player.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Jobs 1, 3 and 4: the plug-in loads and wires, the smoke start, the give commands.</summary>
    public class StartTests
    {
        [Fact]
        public void SmokeStartRegistersEveryRuneAndExitsZero()
        {
            var run = HostRun.Start("", "-rentenix-smoke");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("RENTENIX_TEST_LOADED version=0.14.0", run.Output);
            Assert.Contains("RENTENIX_PLUGIN_PATH", run.Output);
            Assert.Contains("RENTENIX_MENU_READY", run.Output);
            Assert.Contains("RENTENIX_SMOKE_PASS", run.Output);
            Assert.DoesNotContain("RENTENIX_ISOLATION_FAILED", run.Output);
        }

        [Fact]
        public void GiveCommandsPutRunesIntoTheInventoryOnlyWithAPlayer()
        {
            var run = HostRun.Start("rentenix_missile\n/play\nrentenix_missile\nrentenix_bag\nrentenix_nosuch\n/show\n");
            Assert.Equal(0, run.ExitCode);
            // Keeps everything from the first "Entered world" onward. If that marker never prints,
            // IndexOf gives -1 and Substring throws, which fails the test.
            string world = run.Output.Substring(run.Output.IndexOf("Entered world"));
            Assert.Contains("SCREEN item hotbar 1: Runa de Magic Missile x1 (RenteNix_MagicMissileRune)", world);
            Assert.Contains("(RenteNix_RuneBag)", world);
            // Searched in the full output: exactly one match means the rentenix_missile typed
            // before /play gave nothing.
            Assert.Single(Regex.Matches(run.Output, "SCREEN item .*RenteNix_MagicMissileRune"));
            Assert.Contains("Unknown command: rentenix_nosuch", world);
        }
    }
}

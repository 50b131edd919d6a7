/*
 * Starts the plug-in's in-game suites with HostRun.Suite in a fresh lab game folder and checks
 * their pass markers and exit code. Each suite is picked by a command-line flag; no flag runs the
 * full scenario. Some tests first place files in the lab folder, which is the game folder's
 * parent: vfx presets, the shipped creature rules, a reserved world name or a config. Afterward
 * they read files back to check what the suite wrote or left unchanged.
 */
using System.IO;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Job 42: the in-game test suites, started in the lab with -rentenix-gameplay-test.</summary>
    public class SuiteTests
    {
        [Fact]
        public void RegistrySuiteRunsItsChecksAndTheHotbarTestThenPassesWithExitZero()
        {
            var run = HostRun.Suite(HostRun.NewLabGameFolder(), "-rentenix-registry-test");
            Assert.Contains("RENTENIX_ASSERT_PASS all twenty-eight lab runes registered centrally", run.Output);
            Assert.Contains("RENTENIX_HOTBAR_PASS", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: common rune registry and hotbars", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void AwakenSuitePassesWithTheShippedRulesCopiedIntoTheLab()
        {
            string game = HostRun.NewLabGameFolder(), creatures = Path.Combine(game, "..", "creatures");
            Directory.CreateDirectory(creatures);
            // Copies the rules embedded in the plug-in assembly as CreaturesNatureAwakening.json
            // into the lab as NatureAwakening.json. If the resource is missing,
            // GetManifestResourceStream returns null and CopyTo throws.
            using (var shipped = typeof(Plugin).Assembly.GetManifestResourceStream("CreaturesNatureAwakening.json"))
            using (var copy = File.Create(Path.Combine(creatures, "NatureAwakening.json"))) shipped.CopyTo(copy);
            var run = HostRun.Suite(game, "-rentenix-awaken-test");
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: Nature's Awakening only", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void FullScenarioPassesARigidBodyStopsAtTheRootCage()
        {
            // No flag: the full scenario.
            var run = HostRun.Suite(HostRun.NewLabGameFolder());
            Assert.Contains("Root Cage blocks moving physics body", run.Output);
            Assert.Contains("Vine Swarm projectiles damage hostile target", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: hotbar, equipment", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void IceBreathSuitePassesAFrozenMonstersAttackIsHeldByItsPausedAnimation()
        {
            var run = HostRun.Suite(HostRun.NewLabGameFolder(), "-rentenix-ice-breath-test");
            Assert.Contains("frozen monster starts no attacks, lands no hits and its animation is paused", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: Ice Breath only", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void ProjectileCatalogSuitePassesThroughTheWorkbenchAndPutsThePresetBack()
        {
            string game = HostRun.NewLabGameFolder(), lab = Path.Combine(game, "..");
            Directory.CreateDirectory(Path.Combine(lab, "vfx"));
            // The preset the suite must leave as written, checked at the end.
            File.WriteAllText(Path.Combine(lab, "vfx", "ThunderclapProjectile.json"), "{\"useDefault\":true}");
            var run = HostRun.Suite(game, "-rentenix-projectile-catalog-test");
            Assert.Contains("PROJECTILE_CATALOG_PASS safe appearance preview GoblinShaman_projectile_fireball", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: projectile catalog", run.Output);
            Assert.Equal(0, run.ExitCode);
            // The game's own projectiles only, not the plug-in's clones.
            string[] catalog = File.ReadAllLines(Path.Combine(lab, "evidence", "native-projectiles.txt"));
            Assert.Contains("BombBlob_Poison_projectile", catalog);
            Assert.DoesNotContain("RenteNix_BlobBombProjectile", catalog);
            // The preset file must still hold exactly what was written before the run.
            Assert.Equal("{\"useDefault\":true}", File.ReadAllText(Path.Combine(lab, "vfx", "ThunderclapProjectile.json")));
        }

        [Fact]
        public void AFailedCheckEndsWithFailAndExitThreeAndTheConfigFileKeepsItsOwnValues()
        {
            // A world reserved under a name without the MagicTest_ prefix fails the first world check.
            string game = HostRun.NewLabGameFolder(), evidence = Path.Combine(game, "..", "evidence");
            Directory.CreateDirectory(evidence);
            File.WriteAllText(Path.Combine(evidence, "test-world.txt"), "MyWorld");
            // WriteConfig returns the config path, which is read again at the end.
            string config = HostRun.WriteConfig(game, "[VineSwarm]\nSpreadDegrees = 20\n");
            var run = HostRun.Suite(game, "-rentenix-registry-test");
            // The exception text names the failed check, and no world marker is printed after it.
            Assert.Contains("RENTENIX_GAMEPLAY_FAIL System.InvalidOperationException: integration world has reserved name", run.Output);
            Assert.DoesNotContain("RENTENIX_GAMEPLAY_WORLD", run.Output);
            // A failing run exits with 3 instead of the 0 of a pass.
            Assert.Equal(3, run.ExitCode);
            // The SpreadDegrees value written before the run must survive it.
            Assert.Contains("SpreadDegrees = 20", File.ReadAllText(config));
        }
    }
}

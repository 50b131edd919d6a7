/*
 * Casts each strike and projectile rune in a scripted HostRun session, then checks the plug-in's
 * markers and the numbers read back from /show lines. Cast builds the common script: enter the
 * world, give the rune, spawn a creature, aim with /look, press hotbar key 1 and /show, then add
 * the test's own steps. Creature and Stamina parse every matching SCREEN line in output order.
 * Index 0 is the /show right after the key press, and higher indexes belong to later /show
 * commands. Expected values are a creature's base health minus the rune's damage, or 100 minus the
 * rune's stamina cost.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>
    /// Jobs 5, 7, 8, 9, 11, 16, 17, 24 and 25: strike and projectile runes given by their console
    /// command, cast from hotbar key 1 at a creature placed by the game console's spawn, and the
    /// rules they share (cooldown refusal, aimed target). Health follows the default settings.
    /// </summary>
    public class StrikeRuneTests
    {
        // Every /show of a creature, in order: health and position.
        static (float health, float y, float z)[] Creature(HostRun run, string name) =>
            Regex.Matches(run.Output, "SCREEN creature " + Regex.Escape(name) + @"\(Clone\) health=([\d.]+)/[\d.]+ .*at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")
                .Select(m => (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value))).ToArray();

        /// <summary>
        /// Group 1 is the current stamina. The /100 in the pattern matches only player lines whose
        /// health maximum is 100.
        /// </summary>
        static float[] Stamina(HostRun run) =>
            Regex.Matches(run.Output, @"SCREEN player health=[\d.]+/100 stamina=([\d.]+)/").Select(m => float.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// The rune is given after /play because give commands need a player, and the creature is
        /// spawned before the key press. The after text is appended as it stands, so it must end
        /// with its own newline for its last command to be read.
        /// </summary>
        static HostRun Cast(string rune, string creature, string look, string after) =>
            HostRun.Start($"/play\n{rune}\nspawn {creature}\n/look {look}\n/key 1\n/show\n{after}");

        [Fact]
        public void ThunderclapHitsWithLightningAndPushes()
        {
            // The trailing /wait 1 and /show give reading index 1, taken after the impact.
            var run = Cast("rentenix_rune", "Greydwarf", "0 1 4", "/wait 1\n/show\n");
            Assert.Contains("RENTENIX_CAST count=1 weapons_preserved=true", run.Output);
            Assert.Contains("RENTENIX_IMPACT targets=1 electrical=25 push=20", run.Output);
            // Read right after the cast: 100 minus a cost of 10.
            Assert.Equal(90f, Stamina(run)[0]);
            var dwarf = Creature(run, "Greydwarf");
            // Greydwarf base health 40 minus the 25 electrical damage named in the impact marker.
            Assert.Equal(40f - 25f, dwarf[1].health);
            // Only the z coordinate is checked: after the hit it must exceed 3.
            Assert.True(dwarf[1].z > 3f, "pushed away from the impact");
        }

        [Fact]
        public void ThunderclapSuiteFindsThePresetVisualOnTheMissileAndHitsInsideAnEnemyAtTheEnemy()
        {
            // The lab's own Thunderclap checks, with the three preset files the lab keeps in vfx/.
            string game = HostRun.NewLabGameFolder(), lab = Path.GetDirectoryName(game);
            // The lab folder is the game folder's parent, and the vfx presets go there, not into
            // the game folder.
            Directory.CreateDirectory(Path.Combine(lab, "vfx"));
            // Each stage file holds only useDefault true, which is enough for the suite to find a
            // preset for launch, projectile and impact.
            foreach (string stage in new[] { "ThunderclapLaunch", "ThunderclapProjectile", "ThunderclapImpact" })
                File.WriteAllText(Path.Combine(lab, "vfx", stage + ".json"), "{\"useDefault\":true}");
            // Suite selects the lab's in-game checks with the flag instead of running a typed
            // script.
            var run = HostRun.Suite(game, "-rentenix-thunderclap-test");
            Assert.Contains("THUNDERCLAP_EFFECT_PASS overlapping hit stays at enemy, not world origin", run.Output);
            Assert.Contains("THUNDERCLAP_EFFECT_PASS preset replaces projectile without rebuild", run.Output);
            Assert.Contains("RENTENIX_GAMEPLAY_PASS: Thunderclap effects only", run.Output);
            // The exit code is checked last, so a failing run first reports which marker was
            // missing.
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void MagicMissileSeeksATargetBesideTheAim()
        {
            // Aim 1.5 1.5 4 is off the creature. The impact marker shows the missile locked onto
            // it and hit it anyway.
            var run = Cast("rentenix_missile", "Greydwarf", "1.5 1.5 4", "/wait 1\n/show\n");
            Assert.Contains("MAGIC_MISSILE_IMPACT id=1 hit=Greydwarf(Clone) locked=Greydwarf(Clone)", run.Output);
            // 100 minus the missile's cost of 8.
            Assert.Equal(92f, Stamina(run)[0]);
            // Base 40 minus 20 missile damage.
            Assert.Equal(40f - 20f, Creature(run, "Greydwarf")[1].health);
        }

        [Fact]
        public void SpiritBallIsSteeredAndReleasedBySecondUse()
        {
            // Held attack steers the orb instead of swinging, so it costs no stamina.
            var run = Cast("rentenix_spiritball", "Greydwarf", "0 1.5 10", "/wait 0.3\n/key Attack 0.5\n/show\n/key 1\n/wait 0.2\n");
            // Three charges at cast; one hit leaves two. The later key 1 press is the second use
            // that releases the orb.
            Assert.Contains("SPIRIT_BALL_CAST id=1 charges=3", run.Output);
            Assert.Contains("SPIRIT_BALL_HIT id=1 target=Greydwarf(Clone) chargesLeft=2", run.Output);
            Assert.Contains("SPIRIT_BALL_RELEASE id=1", run.Output);
            float[] stamina = Stamina(run);
            // Cost 15, taken at the cast.
            Assert.Equal(85f, stamina[0]);
            // stamina[1] comes from the /show after Attack was held for 0.5 s, and it must not be
            // lower.
            Assert.True(stamina[1] >= stamina[0], "attack went to the orb");
            // Base 40 minus two separate amounts, 25 and 10.
            Assert.Equal(40f - 25f - 10f, Creature(run, "Greydwarf")[1].health);
        }

        [Fact]
        public void SlimeBombPoisonsACreatureAndSummonsTamedSlimesUpToTheCap()
        {
            // Two slimes per fragment with a cap of one: the second summon unsummons the first.
            string game = HostRun.NewGameFolderWithConfig("[BlobBomb]\nMaxSlimes = 1\nSlimesPerFragment = 2\n");
            // StartWithSaves runs on the prepared folder, so this config is used. The first cast
            // is aimed at the elite. The second, after /wait 10, is aimed at -4 0 0 and ends as a
            // ground fragment.
            var run = HostRun.StartWithSaves(game, "/play\nrentenix_blob\nspawn Greydwarf_Elite\n/look 0 1 4\n/key 1\n/show\n/wait 10\n/show\n/look -4 0 0\n/key 1\n/wait 3\n/show\n");
            // The first blast is neither a fragment nor on the ground.
            Assert.Contains("BLOB_BOMB_EXPLODE fragment=False ground=False", run.Output);
            Assert.Equal(80f, Stamina(run)[0]);
            // Elite base 150 minus 20.
            Assert.Equal(150f - 20f, Creature(run, "Greydwarf_Elite")[1].health);
            Assert.Contains("BLOB_BOMB_EXPLODE fragment=True ground=True", run.Output);
            Assert.Contains(" active=2", run.Output);
            // Exactly one tamed slime, with maximum health 40, is still shown although two were
            // summoned.
            Assert.Single(Regex.Matches(run.Output, @"SCREEN creature RenteNix_BlobBombSlime\(Clone\) health=[\d.]+/40 tamed"));
        }

        [Fact]
        public void WindScarSlashesACreatureAndFellsATree()
        {
            // The tree is spawned while looking along x and the elite while looking along z. The
            // first cast is at the creature; the next two are aimed at the tree side, first
            // higher, then low.
            var run = HostRun.Start("/play\nrentenix_wind\n/look 4 1 0\n/wait 0.5\nspawn Beech1\n/look 0 1 4\n/wait 0.5\nspawn Greydwarf_Elite\n/key 1\n/show\n"
                + "/wait 2\n/look 2 1.5 0\n/key 1\n/wait 1\n/show\n/wait 1\n/look 2 0.3 0\n/key 1\n/wait 1\n/show\n");
            // 100 minus a cost of 15.
            Assert.Equal(85f, Stamina(run)[0]);
            // The last reading, after all three casts: 150 minus 40.
            Assert.Equal(150f - 40f, Creature(run, "Greydwarf_Elite").Last().health);
            // Splitting ahead of each SCREEN player line gives one chunk per /show, with shows[0]
            // holding everything before the first.
            string[] shows = Regex.Split(run.Output, "(?=SCREEN player )");
            // The first cast left the tree at its full 100.
            Assert.Contains("SCREEN object Beech1(Clone) health=100", shows[1]);
            // 200 chop fells the tree (100) into a log and a stump, then breaks the log (60).
            Assert.DoesNotContain("Beech1(Clone)", shows[2]);
            Assert.Contains("SCREEN object Beech_log(Clone) health=60", shows[2]);
            // After the third cast only the stump is left, at 40.
            Assert.Contains("SCREEN object Beech_Stub(Clone) health=40", shows[3]);
            Assert.DoesNotContain("Beech_log", shows[3]);
        }

        [Fact]
        public void LightningChainDragsItsTargetUntilReleased()
        {
            // The second use releases at no cost; only the third meets the cooldown.
            var run = Cast("rentenix_chain", "Greydwarf", "0 1 4", "/key Backward 1\n/show\n/key 1\n/key 1\n");
            // A single cast marker shows the later presses did not cast again.
            Assert.Single(Regex.Matches(run.Output, "RENTENIX_CHAIN_CAST target=Greydwarf\\(Clone\\)"));
            Assert.Equal(85f, Stamina(run)[0]);
            var dwarf = Creature(run, "Greydwarf");
            // The reading after walking backward for 1 s must have z more than 1 below the reading
            // taken right after the cast.
            Assert.True(dwarf[1].z < dwarf[0].z - 1f, "dragged after the walking player");
            // Exactly one refusal message.
            Assert.Single(Regex.Matches(run.Output, "Lightning Chain recarregando."));
        }

        [Fact]
        public void LightningBeaconStrikesTheAimedEnemyWithPureDamage()
        {
            var run = Cast("rentenix_beacon", "Greydwarf_Elite", "0 1 4", "/wait 0.5\n/show\n");
            // pureBase 100 leaves 50 of the elite's base 150.
            Assert.Contains("RENTENIX_BEACON_CAST target=Greydwarf_Elite(Clone) pureBase=100", run.Output);
            // 100 minus a cost of 25.
            Assert.Equal(75f, Stamina(run)[0]);
            Assert.Equal(150f - 100f, Creature(run, "Greydwarf_Elite")[1].health);
        }

        [Fact]
        public void VineSwarmChannelsPierceUntilSecondUseOrBlock()
        {
            // The first key 1 starts the channel and the second, 0.5 s later, stops it. After a 5
            // s wait a third press starts it again, and Block stops it.
            var run = Cast("rentenix_vines", "Greydwarf_Elite", "0 1.2 4", "/wait 0.5\n/key 1\n/wait 1\n/show\n/wait 1\n/show\n/wait 5\n/key 1\n/wait 0.5\n/key Block\n/wait 1\n/show\n/wait 1\n/show\n");
            // One channel marker for each of the two starts.
            Assert.Equal(2, Regex.Matches(run.Output, "RENTENIX_VINES_CHANNEL").Count);
            Assert.Equal(80f, Stamina(run)[0]);
            float[] health = Creature(run, "Greydwarf_Elite").Select(c => c.health).ToArray();
            // Each vine deals 8 pierce; once stopped, no more vines come.
            Assert.True(health[1] < 150f && (150f - health[1]) % 8f == 0f, "vines hit");
            // A second later no more damage has been dealt.
            Assert.Equal(health[1], health[2]);
            Assert.True(health[3] < health[2] && (150f - health[3]) % 8f == 0f, "vines hit again");
            Assert.Equal(health[3], health[4]);
        }

        [Fact]
        public void TectonicSpikeDamagesAndThrowsUpward()
        {
            var run = Cast("rentenix_tectonicspike", "Greydwarf_Elite", "0 1 6", "/wait 0.3\n/show\n");
            // The elite is not a boss, so it is launched.
            Assert.Contains("TECTONIC_SPIKE_CAST rocks=12", run.Output);
            Assert.Contains("TECTONIC_SPIKE_HIT target=Greydwarf_Elite(Clone) boss=False launch=True", run.Output);
            // 100 minus a cost of 30.
            Assert.Equal(70f, Stamina(run)[0]);
            var elite = Creature(run, "Greydwarf_Elite")[1];
            Assert.Equal(150f - 35f, elite.health);
            // A y above 1 after 0.3 s means the elite is in the air.
            Assert.True(elite.y > 1f, "thrown into the air");
        }

        [Fact]
        public void ASecondUseInsideTheCooldownIsRefusedWithTheRunesMessageAndCostsNothing()
        {
            // The five runes fill hotbar keys 1 to 5 in the order they were given, and each key is
            // pressed twice in a row.
            var run = HostRun.Start("/play\nrentenix_rune\nrentenix_missile\nrentenix_wind\nrentenix_blob\nrentenix_tectonicspike\n/look 0 0 10\n"
                + "/key 1\n/key 1\n/key 2\n/key 2\n/key 3\n/key 3\n/key 4\n/key 4\n/key 5\n/key 5\n/show\n");
            // Each second press is refused. The remaining time shows 2.x seconds here and 1.x
            // seconds for Magic Missile.
            Assert.Matches(@"Runa recarregando: 2\.\ds", run.Output);
            Assert.Matches(@"Magic Missile recarregando: 1\.\ds", run.Output);
            Assert.Contains("Wind Scar recarregando.", run.Output);
            Assert.Matches(@"Slime Bomb recarregando: [\d.]+s", run.Output);
            Assert.Matches(@"Tectonic Spike recarregando: [\d.]+s", run.Output);
            // Only the first press of each rune is charged: 10 + 8 + 15 + 20 + 30.
            Assert.Equal(100f - 10f - 8f - 15f - 20f - 30f, Stamina(run)[0]);
        }

        [Fact]
        public void RunesThatNeedAnAimedEnemyRefuseWithoutOne()
        {
            // Nothing aimed, then a boss: the chain refuses both, the beacon only the empty aim.
            var run = HostRun.Start("/play\nrentenix_beacon\nrentenix_chain\n/look 0 1 10\n/key 1\n/key 2\n/show\nspawn Eikthyr\n/look 0 2 4\n/key 2\n/show\n");
            // The beacon's refusal for the empty aim.
            Assert.Contains("Mire diretamente em um inimigo.", run.Output);
            // The chain's message appears twice: once for the empty aim, once for the boss.
            Assert.Equal(2, Regex.Matches(run.Output, Regex.Escape("Mire em uma criatura hostil com caminho livre (exceto chefes).")).Count);
            Assert.DoesNotContain("RENTENIX_CHAIN_CAST", run.Output);
            Assert.DoesNotContain("RENTENIX_BEACON_CAST", run.Output);
            // Every reading stays at 100, so refusals cost nothing.
            Assert.All(Stamina(run), s => Assert.Equal(100f, s));
        }
    }
}

/*
 * Each test types a script into the host after /play, then reads the captured console text: game
 * messages in Portuguese, cast log lines such as RENTENIX_CAST_CAST, and SCREEN snapshots of the
 * player, camera and creatures. The helpers cut the output down to the part after entering the
 * world, count literal matches and parse creature health. Each test checks one rune: its stamina
 * cost, whom it may target, the status it applies, how it shares damage, and what ends it. The
 * exact message text is part of what is asserted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Jobs 10, 18-22 and 28-31 (aimed, summoning and control runes) and 33 (rune locks), typed into the host.</summary>
    public class AimedRuneTests
    {
        /// <summary>
        /// Every script starts with /play, so the lines that follow run inside a world.
        /// </summary>
        static string Play(string lines) => World(HostRun.Start("/play\n" + lines));

        static string World(HostRun run)
        {
            // The exit code is checked first. If "Entered world" is missing, IndexOf gives -1 and
            // Substring throws, so the test fails.
            Assert.Equal(0, run.ExitCode);
            return run.Output.Substring(run.Output.IndexOf("Entered world"));
        }

        /// <summary>
        /// Regex.Escape makes parentheses and dots count as plain text. Matches never overlap.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// Takes the first match only and reads the number before the slash with the invariant
        /// culture. For example "Greydwarf_Elite(Clone) health=120.5/150" gives 120.5. With no
        /// match the group is empty and float.Parse throws.
        /// </summary>
        static float Health(string output, string creature) =>
            float.Parse(Regex.Match(output, Regex.Escape(creature) + @"\(Clone\) health=([\d.]+)/").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void RootCageCancelsOnBlockOrReuseAndAttackRaisesRootsThatHit()
        {
            string o = Play("rentenix_cage\n/look 0 0 3\n/key 1\n/key Block\n/key 1\n/key 1\n/key 1\nspawn Greydwarf_Elite\n/key Attack\n/show\n/wait 3\n/show\n/key 1\n");
            // Three aim-at-ground messages are expected but only one cast line. That cast has 19
            // roots centred on the looked-at point (0, 0, 3).
            Assert.Equal(3, Count(o, "Root Cage: mire no chao"));
            Assert.Single(Regex.Matches(o, "RENTENIX_CAGE_CAST roots=19 center=\\(0.00, 0.00, 3.00\\)"));
            Assert.Contains("stamina=80/100", o);
            // Only the last player snapshot is searched, which is the one taken after /wait 3, so
            // the health reflects hits from the raised roots.
            Assert.True(Health(o.Substring(o.LastIndexOf("SCREEN player")), "Greydwarf_Elite") < 150f);
            // The final /key 1 must be refused with the cooldown message, and that message ends
            // the trimmed output.
            Assert.EndsWith("Root Cage recarregando.", o.Trim());
        }

        [Fact]
        public void CrystalPillarGivesFrostToCreaturesNearIt()
        {
            string o = Play("rentenix_pillar\n/look 0 0 4\n/key 1\n/key Attack\n/show\nspawn Greydwarf_Elite\n/wait 1\n/show\n");
            Assert.Contains("CRYSTAL_PILLAR_SUMMON point=(0.00, 0.00, 4.00) active=1", o);
            Assert.Contains("stamina=75/100", o);
            Assert.Matches("creature Greydwarf_Elite\\(Clone\\) health=150/150 status .*\\$se_frost_name", o);
        }

        [Fact]
        public void MadnessSplitsCreaturesIntoFactionsThatFightEachOther()
        {
            string o = Play("rentenix_madness\n/look 0 0 2\n/key 1\nspawn Greydwarf 3\n/key Attack\n/wait 4\n/show\n");
            Assert.Contains("3 inimigo(s) enlouquecido(s).", o);
            var creatures = o.Split('\n').Where(l => l.StartsWith("SCREEN creature Greydwarf")).ToList();
            Assert.All(creatures, l => Assert.Contains("status Madness", l));
            // The Madness test passes if a Greydwarf died, leaving fewer than three lines, or if
            // any one of them is below full health.
            Assert.True(creatures.Count < 3 || creatures.Any(l => !l.Contains("health=40/40")));
        }

        [Fact]
        public void NatureAwakeningTurnsRockFireAndWaterIntoCreaturesThatRevert()
        {
            // Setting the cooldown to 0 lets one run cast the rune on rock, fire and water in
            // turn.
            string game = HostRun.NewGameFolderWithConfig("[NatureAwakening]\nCooldown = 0\n");
            var run = HostRun.StartWithSaves(game, "/play\nrentenix_awaken\n/key 1\nspawn Rock_4\n/look 0 0.5 2\n/key 1\n/show\n/wait 1\nspawn fire_pit\n/key 1\n/wait 1\nspawn Water\n/key 1\n/show\n/wait 60\n/show\n/look 200 1.6 0\n/key Forward 35\n/look 130 -2.3 0\n/key 1\n/show\n");
            string o = World(run);
            Assert.Contains("Toque uma pedra, arvore, arbusto, fogueira acesa ou poca de piche, ou mire em agua funda.", o);
            Assert.Contains("stamina=70/100", o);
            Assert.Contains("creature RenteNix_Awakened_StoneGolem(Clone) health=100/100", o);
            Assert.Contains("creature RenteNix_Awakened_Surtling(Clone) health=20/20", o);
            // A pond is too shallow for a serpent; the sea 18 m deep wakes one.
            string[] screens = run.Screens;
            // run.Screens holds one entry per /show. There are four in this script, so entries 0
            // to 3 match them in order.
            Assert.DoesNotContain("Serpent", screens[1]);
            Assert.Contains("creature RenteNix_Awakened_Serpent(Clone) health=200/200", screens[3]);
            // After /wait 60 every awakened creature is gone and the plain rock shows again.
            Assert.DoesNotContain("RenteNix_Awakened", screens[2]);
            Assert.Contains("SCREEN object Rock_4(Clone)", screens[2]);
        }

        [Fact]
        public void FatalBondsNeedsAnEnemyAndSharesDamageAcrossTheGroup()
        {
            string o = Play("rentenix_bonds\nrentenix_missile\n/look 0 1 2\n/key 1\nspawn Greydwarf 3\n/key 1\n/key 2\n/wait 2\n/show\n");
            Assert.Contains("Mire em uma criatura hostil com caminho livre.", o);
            Assert.Contains("Fatal Bonds: 3 criaturas presas ao mesmo destino por 10s.", o);
            var health = Regex.Matches(o, @"creature Greydwarf\(Clone\) health=([\d.]+)/40 status Fatal Bonds").Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).OrderBy(h => h).ToList();
            Assert.Equal(3, health.Count);
            // The lowest health belongs to the creature that was hit, and the other two lose a
            // tenth of its loss. For example, if the target drops to 30 (a loss of 10), the others
            // sit at 39: 40 - 39 - 10 × 0.1 = 0, which is inside the 0.11 tolerance.
            Assert.True(health[0] < health[1] && health[1] == health[2] && Math.Abs(40f - health[1] - (40f - health[0]) * .1f) < .11f);
        }

        [Fact]
        public void SoulLinkNeedsAnAllyAndMovesPartOfEachHitToIt()
        {
            string o = Play("rentenix_soul\n/key 1\nspawn Skeleton_Friendly\n/look 0 1 2\n/key 1\n/look 0 1 -2\n/wait 0.5\nspawn Greydwarf\n/wait 1\n/show\n");
            Assert.Contains("Mire em um aliado (jogador ou criatura domada) com caminho livre.", o);
            Assert.Contains("SOUL_LINK_CAST", o);
            Assert.Contains("tamed status Soul Link", o);
            float player = 100f - float.Parse(Regex.Match(o, @"SCREEN player health=([\d.]+)/100").Groups[1].Value, CultureInfo.InvariantCulture);
            float ally = 40f - Health(o, "Skeleton_Friendly");
            // The ally carries 30% of the total damage. For example, if the player lost 7 and the
            // ally lost 3, then 3 equals (7 + 3) × 0.3.
            Assert.True(ally > 0f && Math.Abs(ally - (player + ally) * .3f) < .11f);
        }

        [Fact]
        public void AstralProjectionMovesOnlyTheCameraUntilTheCancelKey()
        {
            string o = Play("rentenix_astral\n/show\n/key 1\n/key Forward 1\n/show\n/key Backspace\n/show\n/key 1\n/key Forward 1\n/show\n");
            Assert.Contains("ASTRAL_START duration=30", o);
            // Stamina drops to 75, yet the body stays at the origin while Forward is held.
            Assert.Matches("stamina=75[\\d.]*/100 at \\(0.00, 0.00, 0.00\\)", o);
            Assert.Contains("ASTRAL_STOP reason=cancel key", o);
            Assert.Contains("Astral Projection recarregando", o);
            // After the cancel the second /key 1 is refused by the cooldown, so Forward now moves
            // the body itself.
            Assert.DoesNotContain("at (0.00, 0.00, 0.00)", o.Substring(o.LastIndexOf("SCREEN player")));
            // The camera leaves the body (behind it, as the game camera stands) and comes back.
            var cameras = Regex.Matches(o, @"SCREEN camera at (.+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal("(0.00, 1.70, -3.90)", cameras[0]);
            // During the projection the camera moved 8 m forward, from z = -3.9 to z = 4.1. After
            // the cancel it returns to its first position.
            Assert.Equal("(0.00, 1.70, 4.10)", cameras[1]);
            Assert.Equal(cameras[0], cameras[2]);
        }

        [Fact]
        public void EnergyWaveBurnsCreaturesInTheBeamUntilBlock()
        {
            string o = Play("rentenix_wave\n/look 0 1 2\n/key 1\nspawn Greydwarf_Elite\n/wait 1\n/key Block\n/show\n");
            Assert.Contains("ENERGY_WAVE_BURN_START target=Greydwarf_Elite(Clone)", o);
            Assert.Contains("ENERGY_WAVE_STOP reason=block", o);
            Assert.Matches("creature Greydwarf_Elite\\(Clone\\) health=[\\d.]+/150 status .*Queimadura energetica", o);
            Assert.True(Health(o, "Greydwarf_Elite") < 150f);
        }

        [Fact]
        public void IceBreathFreezesCreaturesInTheCone()
        {
            string o = Play("rentenix_breath\n/look 0 1 2\n/key 1\nspawn Greydwarf_Elite\n/wait 2\n/show\n/key 1\n");
            Assert.Contains("ICE_BREATH_FROZEN target=Greydwarf_Elite(Clone) seconds=3", o);
            Assert.Matches("creature Greydwarf_Elite\\(Clone\\) health=[\\d.]+/150 status .*Congelado", o);
            // Either 59 or 60 is accepted for the stamina left after two seconds of breath.
            Assert.Matches("stamina=(59|60)[\\d.]*/100", o);
            Assert.Contains("ICE_BREATH_STOP reason=rune", o);
        }

        [Fact]
        public void ModerFlightRisesOnJumpAndLandsWithoutDamageOnReuse()
        {
            string o = Play("rentenix_flight\n/key 1\n/key Jump 1\n/show\n/key 1\n/wait 5\n/show\n");
            Assert.Contains("MODER_FLIGHT_START duration=10", o);
            // Reads the y coordinate from the first player snapshot, which is taken right after
            // Jump.
            float y = float.Parse(Regex.Match(o, @"SCREEN player .* at \([\d.-]+, ([\d.-]+),").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.True(y > 4f);
            Assert.Contains("MODER_FLIGHT_STOP reason=rune", o);
            // The last snapshot shows full health back at the origin, so landing on reuse did no
            // fall damage.
            Assert.Matches("SCREEN player health=100/100 stamina=[\\d.]+/100 at \\(0.00, 0.00, 0.00\\)", o.Substring(o.LastIndexOf("SCREEN player")));
        }

        [Fact]
        public void RunningRunesRefuseOtherItemsAndFlightOnlyControlRunes()
        {
            string o = Play("rentenix_flight\nrentenix_wave\nrentenix_rune\n/key 1\n/key 2\n/key 3\n/key 1\n/wait 3\n/key 2\n/key 3\n");
            Assert.Contains("Runa de Energy Wave não pode ser usada durante o voo.", o);
            Assert.Contains("RUNE_LOCK active=flight refused=RenteNix_EnergyWaveRune", o);
            Assert.Contains("RENTENIX_CAST count=1", o);
            Assert.Contains("Termine o laser antes de usar outros itens.", o);
            Assert.Contains("RUNE_LOCK active=wave refused=RenteNix_LightningRune", o);
            // Lightning casts during flight but is refused while the wave runs after flight ends,
            // so exactly one cast line appears.
            Assert.Single(Regex.Matches(o, "RENTENIX_CAST count="));
        }
    }
}

/*
 * Tests the self, area and status runes through scripted host sessions: a rune is given, cast from
 * a hotbar key, and the player's and creatures' lines are read from each /show. At and Number
 * parse numbers from a screen slice with the invariant culture, so positions, stamina and health
 * compare as floats on any locale. Several checks use ranges or lower bounds because movement and
 * ticks are not exact. BindUndying binds Undying Will on rune slot 1, and lab starts add hurt,
 * targets and setup commands for measured damage and healing.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Jobs 6, 12-15, 23, 26, 27 and 32: self, area and status runes used from the hotbar.</summary>
    public class SelfAreaRuneTests
    {

        /// <summary>
        /// Reads the first 'at (x, y, z)' triple. With no match the groups are empty and
        /// float.Parse throws, failing the test.
        /// </summary>
        static float[] At(string screen)
        {
            var m = Regex.Match(screen, @"at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Parses group 1 of the first match, so the pattern must capture exactly the number.
        /// </summary>
        static float Number(string screen, string pattern) => float.Parse(Regex.Match(screen, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The same binding steps as the bag tests' Bound prefix, with Undying Will, ending with
        /// Tab instead of Escape.
        /// </summary>
        const string BindUndying = "/play\nrentenix_bag\nrentenix_undying\n/key 1\n/click PlayerGrid 1 0\n/click ContainerGrid 0 0\n/click ContainerGrid 0 0\n/click RuneSlot1\n/key Tab\n";

        [Fact]
        public void SurgeSpeedsUpRunningWithoutDrainAndRefusesARecast()
        {
            // Looking toward -z, the player runs 2 s, shows, casts Surge twice (the second is
            // refused), runs 2 s more and shows.
            var run = HostRun.Start("/play\nrentenix_surge\n/look 0 1.6 -100\n/key AutoRun\n/key Run 2\n/show\n/key 1\n/key 1\n/key Run 2\n/show\n");
            var s = run.Screens;
            Assert.Contains("[Center] Eikthyr Surge: 10s", run.Output);
            Assert.Contains("RENTENIX_SURGE_CAST mode=ActivationOnly", run.Output);
            Assert.Contains("[Center] Surge ativo ou recarregando.", run.Output);
            // Distance grows toward -z: plain is the first run and surged only the second run's
            // extra distance, which must exceed 1.5 times plain. Stamina reads 80 after the plain
            // run and must still be at least 60 after the cast and 2 more seconds.
            float plain = -At(s[0])[2], surged = -At(s[1])[2] - plain;
            Assert.True(surged > plain * 1.5f, $"run {plain} m, with Surge {surged} m");
            Assert.Equal(80f, Number(s[0], @"stamina=([\d.]+)"));
            Assert.True(Number(s[1], @"stamina=([\d.]+)") >= 60f, s[1]);
        }

        [Fact]
        public void SurgeInAdditionalSprintDrainModeAddsItsDrainPerSecondToRunning()
        {
            // The config file sets Surge's stamina mode before the host starts; StartWithSaves
            // keeps the saves beside this folder.
            string game = HostRun.NewGameFolderWithConfig("[Surge]\nStaminaMode = AdditionalSprintDrain\n");
            var run = HostRun.StartWithSaves(game, "/play\nrentenix_surge\n/key 1\n/key AutoRun\n/key Run 1\n/show\n");
            Assert.Contains("RENTENIX_SURGE_CAST mode=AdditionalSprintDrain", run.Output);
            // 80 after the activation, then one second of running: 10 (the run's drain) + 6 (Surge's) per second.
            Assert.InRange(Number(run.Screens[0], @"stamina=([\d.]+)"), 62f, 66f);
        }

        [Fact]
        public void BlessingOfNatureHealsTheCasterAndTamedCreaturesOverTime()
        {
            // setup nature places three tamed 500/1000 targets and hurt 50 halves the player, so
            // the cast's four targets are the player and those three.
            var run = HostRun.StartInLab("/play\nrentenix_lab setup nature\nrentenix_lab hurt 50\n/key 1\n/show\n/wait 5\n/show\n/key 1\n");
            var s = run.Screens;
            Assert.Contains("RENTENIX_NATURE_CAST targets=4", run.Output);
            Assert.Contains("health=50/100 stamina=80/100", s[0]);
            Assert.Equal(3, Regex.Matches(s[0], "health=500/1000 tamed status Blessing of Nature").Count);
            // Five seconds later the player has gained 20 (50 to 70) and each creature 20 (500 to
            // 520) with the status gone, and the last key 1 is refused.
            Assert.Contains("health=70/100", s[1]);
            Assert.Equal(3, Regex.Matches(s[1], "health=520/1000 tamed status -").Count);
            Assert.Contains("[Center] Blessing of Nature recarregando ou estamina insuficiente.", run.Output);
        }

        [Fact]
        public void InnerCombustionMarksCreaturesAndAHitSetsThemBurning()
        {
            // Key 1 casts Inner Combustion near the spawned Greydwarf and a second key 1 is
            // refused. The player then looks at it and key 2 fires the missile; screens[0] shows
            // Ignite, screens[1] Inner Combustion, and screens[2] lower health than screens[1].
            var run = HostRun.Start("/play\nrentenix_combustion\nrentenix_missile\nspawn Greydwarf\n/key 1\n/wait 1\n/show\n/key 1\n/look 0 1 2\n/key 2\n/wait 1\n/show\n/wait 2\n/show\n");
            var s = run.Screens;
            Assert.Contains("stamina=80/100", s[0]);
            Assert.Matches("creature Greydwarf.* status Ignite", s[0]);
            Assert.Contains("[Center] Inner Combustion recarregando ou estamina insuficiente.", run.Output);
            Assert.Matches("creature Greydwarf.* status Inner Combustion", s[1]);
            Assert.True(Number(s[2], @"creature Greydwarf\S* health=([\d.]+)") < Number(s[1], @"creature Greydwarf\S* health=([\d.]+)"));
        }

        [Fact]
        public void CarcassArmorTakesTheCreaturesHitsFromItsReserve()
        {
            // The player keeps full health while the spawned Greydwarf fights for a second, and
            // the reserve shown in the status must fall below 200.
            var run = HostRun.Start("/play\nrentenix_carcass\n/key 1\nspawn Greydwarf\n/wait 1\n/show\n/key 1\n");
            var s = run.Screens;
            Assert.Contains("health=100/100", s[0]);
            Assert.True(Number(s[0], @"status Carcass Armor (\d+)") < 200f, s[0]);
            Assert.Contains("[Center] Carcass Armor ainda ativa.", run.Output);
        }

        [Fact]
        public void CarcassReserveAbsorbsAtMostFortyAHitUntilItIsSpent()
        {
            // hurt 60 puts 40 on the reserve and 20 on health, giving 80 health and reserve 160.
            // Four hurts of 40 spend exactly 160 with no health lost and the status ends, and the
            // final 30 all lands on health, leaving 50.
            var run = HostRun.StartInLab("/play\nrentenix_carcass\n/key 1\nrentenix_lab hurt 60\n/show\nrentenix_lab hurt 40\nrentenix_lab hurt 40\nrentenix_lab hurt 40\nrentenix_lab hurt 40\n/show\nrentenix_lab hurt 30\n/show\n");
            var s = run.Screens;
            Assert.Contains("health=80/100", s[0]);
            Assert.Contains("SCREEN status Carcass Armor 160\n", s[0]);
            Assert.Contains("health=80/100", s[1]);
            Assert.Contains("SCREEN status -\n", s[1]);
            Assert.Contains("health=50/100", s[2]);
        }

        [Fact]
        public void PoisonNovaPoisonsCreaturesThatEnterTheCloud()
        {
            // Three seconds after the cast, the spawned Greydwarf must carry the poison status
            // below 40 health while the caster has no status.
            var run = HostRun.Start("/play\nrentenix_poison\n/key 1\nspawn Greydwarf\n/wait 3\n/show\n/key 1\n");
            var s = run.Screens;
            Assert.Matches(@"creature Greydwarf\S* health=[\d.]+/40 status \$se_poison_name", s[0]);
            Assert.True(Number(s[0], @"creature Greydwarf\S* health=([\d.]+)") < 40f, s[0]);
            Assert.Contains("SCREEN status -\n", s[0]);
            Assert.Contains("[Center] Poison Nova recarregando.", run.Output);
        }

        [Fact]
        public void CorrosiveRainCorrodesEveryEnemyUnderIt()
        {
            // Two enemy targets and one ally stand under the rain. Stamina reads 70 after the
            // cast, and only the two enemies are corroded.
            var run = HostRun.StartInLab("/play\nrentenix_corrosive\nrentenix_targets 2 enemy\nrentenix_targets 1 ally\n/key 1\n/wait 1\n/show\n/key 1\n");
            var s = run.Screens;
            Assert.Contains("stamina=70/100", s[0]);
            // One second after the cast the status shows 29 s and a fraction, and the refused
            // recast prints a cooldown between 50 and 59 s.
            Assert.Matches(@"SCREEN status Chuva acida 29(\.\d)?s", s[0]);
            Assert.Equal(2, Regex.Matches(s[0], "health=1000/1000 status Corroido").Count);
            Assert.Contains("health=1000/1000 tamed status -", s[0]);
            Assert.Matches(@"\[Center\] Corrosive Rain recarregando: 5\ds", run.Output);
        }

        [Fact]
        public void CorrosiveRainMakesTheSameBluntHitDoMoreDamage()
        {
            // Hotbar 1 holds the missile and hotbar 2 the rain. The left target is hit, then the
            // rain is cast, then the right target is hit; in screen order the losses are 20 and
            // 25, a quarter more for the corroded hit.
            var run = HostRun.StartInLab("/play\nrentenix_missile\nrentenix_corrosive\nrentenix_targets 2 enemy\n/look -1 1 7\n/key 1\n/wait 2\n/key 2\n/look 1 1 7\n/key 1\n/wait 2\n/show\n");
            var health = Regex.Matches(run.Screens[0], @"creature Greydwarf\S* health=([\d.]+)/1000 status Corroido").Select(m => 1000f - float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { 20f, 25f }, health);
        }

        [Fact]
        public void WaterWalkingHoldsThePlayerOnTheSeaWhileStaminaLasts()
        {
            // The player walks toward +x for 30 s into the sea, casts Water Walking and walks 2 s,
            // stops it with key 1 and recasts too early. After the cooldown it casts again and
            // waits 20 s for stamina to run out.
            var run = HostRun.Start("/play\nrentenix_waterwalk\n/look 200 1.6 0\n/key Forward 30\n/show\n/key 1\n/key Forward 2\n/show\n/key 1\n/wait 1\n/show\n/key 1\n/wait 4\n/key 1\n/wait 20\n/show\n");
            var s = run.Screens;
            // Before the rune the player is past x 110 and below y -3, deeper than the -2 level
            // the start line reports.
            Assert.True(At(s[0])[0] > 110f && At(s[0])[1] < -3f, s[0]);
            Assert.Contains("WATER_WALKING_START stamina=10 perSecond=5 cooldown=5 level=-2.00", run.Output);
            // While walking, y is held at -1.95 to two decimals, 0.05 above that level, and the
            // player moves on at least 5 m.
            Assert.Equal(-1.95f, At(s[1])[1], 2);
            Assert.True(At(s[1])[0] > At(s[0])[0] + 5f, s[1]);
            Assert.Contains("SCREEN status Andar sobre a agua\n", s[1]);
            Assert.True(Number(s[1], @"stamina=([\d.]+)") < 85f, s[1]);
            Assert.Contains("WATER_WALKING_STOP reason=rune", run.Output);
            // After key 1 stops it the player sinks below -2.5 with no status; later the empty
            // stamina message is printed and the player sinks again.
            Assert.True(At(s[2])[1] < -2.5f && s[2].Contains("SCREEN status -\n"), s[2]);
            Assert.Matches(@"\[Center\] Water Walking recarregando: \ds", run.Output);
            Assert.Contains("[Center] Sua estamina acabou: voce afunda.", run.Output);
            Assert.True(At(s[3])[1] < -2.5f, s[3]);
        }

        [Fact]
        public void UndyingWillBoundOnTheRuneBarTurnsHitsIntoHealingFromThirtyPercent()
        {
            // Rune mode's key 1 on the bound passive prints its ready text. hurt 69 leaves 31,
            // above the trigger, and hurt 1 reaching 30 of 100 fires it.
            var run = HostRun.StartInLab(BindUndying + "/key CapsLock\n/key 1\nrentenix_lab hurt 69\n/show\nrentenix_lab hurt 1\n/wait 0.5\n/show\nrentenix_lab hurt 50\n/show\n");
            var s = run.Screens;
            Assert.Contains("[Center] Undying Will e passiva (pronta): dispara sozinha quando sua vida cai a 30% ou menos.", run.Output);
            Assert.Contains("health=31/100", s[0]);
            Assert.Contains("SCREEN runebar 1: Runa de Undying Will Pronta", s[0]);
            Assert.Contains("UNDYING_WILL_TRIGGER reason=damage health=30.0/100.0", run.Output);
            // Half a second after the trigger the status reads 5.5 s and the bar 6 s; then hurt 50
            // taken during the effect ends at 59, above the 30 it started from.
            Assert.Contains("SCREEN status Undying Will 5.5s", s[1]);
            Assert.Contains("SCREEN runebar 1: Runa de Undying Will ATIVA 6s", s[1]);
            Assert.Contains("health=59/100", s[2]);
        }

        [Fact]
        public void UndyingWillCarriedButNotBoundNeverTriggers()
        {
            // Unbound, key 1 only prints the binding hint, and hurt 80 leaving 20 health fires
            // nothing.
            var run = HostRun.StartInLab("/play\nrentenix_undying\n/key 1\nrentenix_lab hurt 80\n/show\n");
            Assert.Contains("[Center] Undying Will e passiva: vincule-a na barra de runas para que funcione.", run.Output);
            Assert.Contains("health=20/100", run.Screens[0]);
            Assert.DoesNotContain("UNDYING_WILL_TRIGGER", run.Output);
        }

        [Fact]
        public void EquinoxAsksTheServerAndTurnsTheClockTwelveHours()
        {
            // The clock starts at day 1 08:34. Key 1 asks for the turn, the second key 1 is
            // refused while the sky turns, after 13 s the turn has ended near 20:34, and the last
            // key 1 reports a cooldown from 280 to 289 s.
            var run = HostRun.Start("/play\nrentenix_equinox\n/show\n/key 1\n/key 1\n/wait 13\n/show\n/key 1\n");
            var s = run.Screens;
            Assert.Contains("SCREEN clock day 1 08:34", s[0]);
            Assert.Contains("EQUINOX_ACCEPTED from=8h34 to=20h34", run.Output);
            Assert.Contains("[Center] Equinox: 8h34 -> 20h34", run.Output);
            Assert.Contains("[Center] O ceu ja esta girando.", run.Output);
            Assert.Contains("EQUINOX_END reached", run.Output);
            Assert.Matches(@"SCREEN clock day 1 20:3\d", s[1]);
            Assert.Matches(@"\[Center\] Equinox recarregando: 28\ds", run.Output);
        }
    }
}

/*
 * Checks the lab: when lab.marker sits beside the game folder, the plug-in must keep its saves in
 * a saves folder next to the game and quit otherwise. Its lab commands (targets, reset, food, the
 * bench, the drawing table and the profiler) must print their results and write their files. Tests
 * start through StartInLab, or through StartIn with a lab game folder when the save arguments are
 * under test. Root gives the folder holding the game, saves and evidence, so file checks build
 * their paths from it. Most tests run one session and search the whole output or the slice after
 * the last SCREEN player line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Jobs 2 and 38-41: the lab (lab.marker beside the game folder) and its tools.</summary>
    public class LabTests
    {
        /// <summary>
        /// Parent of the game folder: the lab root that holds lab.marker, the saves folder and the
        /// evidence folder.
        /// </summary>
        static string Root(HostRun run) => Path.GetDirectoryName(run.GameFolder);

        [Fact]
        public void LabStartIsolatesSavesInTheSavesFolderBesideTheGame()
        {
            // A relative -savedir: only the plug-in's redirect names the full path.
            var run = HostRun.StartIn(HostRun.NewLabGameFolder(), "/play\n", "-savedir", "../saves");
            // The expected path is absolute although the argument was relative, so both lines must
            // carry the full redirected path, and the world file must exist under it after /play.
            string saves = Path.Combine(Root(run), "saves");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("RENTENIX_ISOLATION_OK cloud=false saves=" + saves + "\n", run.Output);
            Assert.Contains("RENTENIX_MENU_READY saves=" + saves + "\n", run.Output);
            Assert.True(File.Exists(Path.Combine(saves, "worlds_local", "Dev.fwl")));
        }

        [Fact]
        public void LabStartWithoutTheIsolatedSaveFolderQuitsWithExitCodeOneBeforeAnyInput()
        {
            // Both runs share one lab folder: one passes no -savedir and one points it at an
            // 'other' folder beside the game. Each must exit with code 1, print the isolation
            // failure and never load the test plug-in or enter the world.
            string game = HostRun.NewLabGameFolder();
            foreach (var run in new[] { HostRun.StartIn(game, "/play\n"), HostRun.StartIn(game, "/play\n", "-savedir", Path.Combine(game, "..", "other")) })
            {
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("RENTENIX_ISOLATION_FAILED", run.Output);
                Assert.DoesNotContain("RENTENIX_TEST_LOADED", run.Output);
                Assert.DoesNotContain("Entered world", run.Output);
            }
        }

        [Fact]
        public void TargetsAreMarkedWithAThousandHealthAlliesStayIdleAndResetRemovesOnlyMarkedOnesInTheRadius()
        {
            // Two ally targets are placed and a bare reset removes them. 'targets 11' is out of
            // range and prints the usage; then ten targets and a spawned Greydwarf are placed.
            // 'reset 5' is out of range, 'reset 10' removes the nearer targets, and a bare reset
            // removes the rest.
            var run = HostRun.StartInLab("/play\nrentenix_targets 2 ally\n/wait 3\n/show\nrentenix_reset\nrentenix_targets 11\nrentenix_targets 10\nspawn Greydwarf\nrentenix_reset 5\nrentenix_reset 10\nrentenix_reset\n/show\n");
            // Ally targets are tamed, have 1000 health and no status, and stand 2 apart at z 7.
            Assert.Contains("SCREEN creature Greydwarf(Clone) health=1000/1000 tamed status - at (-1.00, 0.00, 7.00)", run.Output);
            Assert.Contains("SCREEN creature Greydwarf(Clone) health=1000/1000 tamed status - at (1.00, 0.00, 7.00)", run.Output);
            Assert.Contains("Uso: rentenix_targets [1-10] [enemy|ally]", run.Output);
            Assert.Contains("Uso: rentenix_reset [raio de 10 a 300]", run.Output);
            var removed = Regex.Matches(run.Output, @"RENTENIX_AREA_RESET removed=(\d+) radius=(\d+)").Select(m => m.Groups[1].Value + "@" + m.Groups[2].Value);
            // Each reset line becomes removed@radius, and a bare reset reports radius 100. The
            // three resets read 2@100, 4@10 and 6@100, and the ten placed targets all go while the
            // spawned Greydwarf is never counted.
            Assert.Equal(new[] { "2@100", "4@10", "6@100" }, removed);
            // In the last /show, only the spawned Greydwarf with its /40 health remains.
            string last = run.Output.Substring(run.Output.LastIndexOf("SCREEN player"));
            Assert.Single(Regex.Matches(last, "SCREEN creature Greydwarf.*health=.*/40 "));
        }

        [Fact]
        public void FoodCommandAddsItsThreeFoods()
        {
            // The call with an argument prints the usage instead; each food must appear exactly
            // once as x1, so the bad call added nothing.
            var run = HostRun.StartInLab("/play\nrentenix_food\nrentenix_food x\n/show\n");
            Assert.Contains("Comidas de teste adicionadas: 3/3.", run.Output);
            Assert.Contains("Uso: rentenix_food", run.Output);
            foreach (string food in new[] { "LoxPie", "Bread", "BloodPudding" }) Assert.Single(Regex.Matches(run.Output, @"SCREEN item .* x1 \(" + food + @"\)"));
        }

        [Fact]
        public void BenchSetsUpTargetsHurtsRefillsFeedsWritesTheCatalogPlaysEffectsAndClears()
        {
            // Every bench subcommand runs once: an unknown rune, a repeated setup, hurt 30 and the
            // out-of-range hurt 0, refill, food, the catalog, four effect previews and clear, with
            // a /show after the setups and at the end.
            var run = HostRun.StartInLab("/play\nrentenix_lab setup nosuch\nrentenix_lab setup thunder\nrentenix_lab setup thunder\n/show\nrentenix_lab hurt 30\nrentenix_lab hurt 0\nrentenix_lab refill\nrentenix_lab food\nrentenix_lab catalog\n"
                + "rentenix_lab fx stomp\nrentenix_lab fx beacon\nrentenix_lab fx nature\nrentenix_lab fx smoke\nrentenix_lab clear\n/show\n");
            Assert.Contains("LAB_BENCH Nao concluido: Runa desconhecida: nosuch", run.Output);
            Assert.Contains("LAB_BENCH Cenario pronto: 3 alvos", run.Output);
            // A second setup replaces the first one's targets, which are gone before the next physics step.
            foreach (string x in new[] { "-1.80", "0.00", "1.80" }) Assert.Single(Regex.Matches(run.Output, @"SCREEN creature Greydwarf\(Clone\) health=500/1000 .* at \(" + x + @", [-\d.]+, 3.00\)"));
            Assert.Contains("(RenteNix_LightningRune)", run.Output);
            // 30 is inside the 1-200 range, so the requested, limited and lost amounts all read
            // 30.
            Assert.Contains("LAB_BENCH Dano de teste solicitado=30, limitado=30, perda de vida=30.", run.Output);
            Assert.Contains("LAB_BENCH Nao concluido: Uso: rentenix_lab hurt <1-200>", run.Output);
            Assert.Contains("LAB_BENCH Vida e estamina restauradas", run.Output);
            Assert.Contains("LAB_BENCH Comidas entregues: 3/3", run.Output);
            // Each of the four fx commands prints one preview line.
            Assert.Equal(4, Regex.Matches(run.Output, "LAB_BENCH Previa visual/sonora local").Count);
            Assert.Contains("LAB_BENCH Removidos 3 alvos marcados em 100 m.", run.Output);
            // The catalog is written under evidence in the lab root and must contain a Bonemass
            // section.
            string catalog = Path.Combine(Root(run), "evidence", "native-effects-runtime.md");
            Assert.Contains("LAB_BENCH Catalogo: " + catalog, run.Output);
            Assert.Contains("## Bonemass", File.ReadAllText(catalog));
            // The final /show follows refill and clear, so the player is back at full health and
            // all three targets are gone.
            string last = run.Output.Substring(run.Output.LastIndexOf("SCREEN player"));
            Assert.StartsWith("SCREEN player health=100/100", last);
            Assert.DoesNotContain("SCREEN creature", last);
        }

        [Fact]
        public void DrawingAnXAtTheTableCraftsAWindScarRune()
        {
            // The panel is 1.4x at 1920x1080: the board spans x 462-1050, y 264-852; "Gravar" is at 1360 345.
            string draw = "/drag 520 800 990 300\n/drag 520 300 990 800\n/drag 1360 345\n/show\n";
            // Each draw strokes two crossed diagonals and presses Gravar. The first draw comes
            // before the table is used and crafts nothing. After Use, a single diagonal is
            // rejected, the next X crafts the rune, and key 1 is then pressed with the table still
            // open.
            var run = HostRun.StartInLab("/play\nrentenix_table\n/look 0 0.5 2\n" + draw + "/key Use\n/drag 520 800 990 300\n/drag 1360 345\n/show\n" + draw + "/key 1\n/wait 1\n/show\n");
            Assert.Contains("RENTENIX_DRAWING_REGISTERED", run.Output);
            Assert.Contains("Mesa criada.", run.Output);
            // Unlike run.Screens, this split keeps the text before the first /show at index 0, so
            // screens[1] to screens[4] are the four /show slices in order.
            string[] screens = run.Output.Split("SCREEN player");
            Assert.DoesNotContain("RenteNix_WindScarRune", screens[1]);
            Assert.Contains("SCREEN text Desenho nao reconhecido. Tente duas diagonais cruzadas, formando X. / Esc: fechar mesa", screens[2]);
            Assert.DoesNotContain("RenteNix_WindScarRune", screens[2]);
            Assert.Contains("SCREEN item hotbar 1: Runa de Wind Scar x1 (RenteNix_WindScarRune)", screens[3]);
            Assert.Contains("SCREEN text Wind Scar criada! A runa esta no seu inventario. / Esc: fechar mesa", screens[3]);
            // The open table blocks the game's input: the hotbar key casts nothing.
            Assert.StartsWith(" health=100/100 stamina=100/100", screens[4]);
            Assert.Contains("SCREEN item hotbar 1: Runa de Wind Scar x1", screens[4]);
        }

        [Fact]
        public void ProfilerReplacesTheTicksAndWritesItsThreeFiles()
        {
            // 200 is outside 5-120 and prints the usage; the 5-second profile is stopped after one
            // second.
            var run = HostRun.StartInLab("/play\nrentenix_profile 200\nrentenix_profile 5\n/wait 1\nrentenix_profile stop\n");
            Assert.Contains("Use rentenix_profile [5-120] ou stop", run.Output);
            Assert.Contains("UPDATE_PROFILE_START manual seconds=5", run.Output);
            // The saved report's path is read from the output. Its folder must sit inside
            // evidence/performance under the lab root, next to frames.csv and hotbar.csv.
            string report = Regex.Match(run.Output, @"UPDATE_PROFILE_SAVED (\S+)").Groups[1].Value;
            string folder = Path.GetDirectoryName(report);
            Assert.Equal(Path.Combine(Root(run), "evidence", "performance"), Path.GetDirectoryName(folder));
            // The RuneHotbar row must show a value from 50 to 59 in the column after its name.
            Assert.Matches(@"\| RuneHotbar \| 5\d \|", File.ReadAllText(report));
            Assert.StartsWith("frame,frame_ms,total_instrumented_ms,RuneDrawing_ms", File.ReadAllText(Path.Combine(folder, "frames.csv")));
            Assert.StartsWith("frame,hotbar_ms,Layout_ms", File.ReadAllText(Path.Combine(folder, "hotbar.csv")));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RenteNix.Test.Tests
{
    /// <summary>
    /// Starts the host example as the README does (the built stubs/Host), in a fresh game folder,
    /// feeds it the input lines and returns what it printed and its exit code.
    /// </summary>
    internal sealed class HostRun
    {
        internal string Output;
        internal int ExitCode;
        internal string GameFolder;

        internal static HostRun Start(string input, params string[] args) => StartWithSaves(NewGameFolder(), input, args);

        // The saves stay beside the game folder, so no run reads or writes the user's own saves.
        internal static HostRun StartWithSaves(string game, string input, params string[] args) =>
            StartIn(game, input, new[] { "-savedir", Path.Combine(Path.GetDirectoryName(game), "saves") }.Concat(args).ToArray());

        internal static string NewGameFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "rentenix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "game"));
            return Path.Combine(root, "game");
        }

        // A game folder whose plug-in config file starts with these lines.
        internal static string NewGameFolderWithConfig(string config)
        {
            string game = NewGameFolder();
            WriteConfig(game, config);
            return game;
        }

        // Writes the plug-in's config file into the game folder and returns its path.
        internal static string WriteConfig(string game, string config)
        {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            string path = Path.Combine(game, "BepInEx", "config", "local.rentenix.test.cfg");
            File.WriteAllText(path, config);
            return path;
        }

        // A game folder whose parent holds lab.marker, so the plug-in starts in the lab.
        internal static string NewLabGameFolder()
        {
            string game = NewGameFolder();
            File.WriteAllText(Path.Combine(game, "..", "lab.marker"), "");
            return game;
        }

        // A lab start, with the saves isolated beside the game folder as the lab requires.
        internal static HostRun StartInLab(string input, params string[] args) => StartWithSaves(NewLabGameFolder(), input, args);

        // An in-game suite's start in a lab game folder, with its saves beside it, and no input.
        internal static HostRun Suite(string game, params string[] flags) =>
            StartWithSaves(game, "", new[] { "-rentenix-gameplay-test" }.Concat(flags).ToArray());

        // Each /show, from its player line on.
        internal string[] Screens => Output.Split("SCREEN player").Skip(1).ToArray();

        internal static HostRun StartIn(string gameFolder, string input, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = gameFolder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "Host", "debug", "Host.dll")));
            foreach (string a in args) info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("host did not finish"); }
            return new HostRun { Output = output.Result + error.Result, ExitCode = process.ExitCode, GameFolder = gameFolder };
        }
    }
}

// The host example: BepInEx's chainloader loads the plug-in, the game shows its main menu, and
// standard input drives the game a line at a time (see HostInput) until the input ends or the
// game quits.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        Chainloader.Start(AppContext.BaseDirectory);
        FejdStartup.ShowMenu();
        FrameLoop.Step();
        string line;
        while (!FrameLoop.Quitting && (line = System.Console.In.ReadLine()) != null) HostInput.Run(line);
        // A smoke or in-game test start ends itself with its own time-outs; a start that never
        // ends itself (an in-game test outside the lab) is given ten minutes by the wall clock.
        float end = Time.realtimeSinceStartup + 600f;
        if (args.Any(a => a == "-rentenix-smoke" || a == "-rentenix-gameplay-test"))
            while (!FrameLoop.Quitting && Time.realtimeSinceStartup < end) FrameLoop.Step();
        FrameLoop.Shutdown();
        return FrameLoop.ExitCode;
    }
}

/*
 * Boots the mod. In lab mode it confines saves to a "saves" folder next to the game folder and
 * turns cloud storage off. It then hooks the main-menu start and initializes each rune system on
 * one shared Harmony instance. Update drives every system's per-frame Tick. With the smoke-test
 * argument, it quits with exit code 0 once the menu has been up for five seconds and every system
 * reports Ready, or with code 2 after 120 seconds. Any startup exception logs a failure and quits
 * with code 1.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RenteNix.Test
{
    [BepInPlugin("local.rentenix.test", "Valheim - Ancient Runes", "0.13.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin instance;
        static string saveRoot;
        /// <summary>
        /// True only when a lab.marker file sits in the parent of the game folder; it enables save
        /// isolation, the test area and the menu gameplay test.
        /// </summary>
        internal static bool IsLab;
        bool smokeTest;
        bool menuReady;
        /// <summary>
        /// Both timers add unscaled time, so a paused or slowed game does not stall the smoke test.
        /// </summary>
        float elapsed, menuElapsed;

        void Awake()
        {
            instance = this;
            try
            {
                // GetFullPath resolves the "..", so the case-insensitive comparison below sees a
                // normalized path; a game folder at A/B gives saveRoot A/saves.
                string root = Path.GetFullPath(
                    Path.Combine(Paths.GameRootPath, ".."));
                saveRoot = Path.Combine(root, "saves");
                string[] args = Environment.GetCommandLineArgs();
                int saveDirIndex = Array.IndexOf(args, "-savedir");
                IsLab = File.Exists(Path.Combine(root, "lab.marker"));
                // In lab mode the launch must pass -savedir followed by a path equal to saveRoot.
                // A missing flag, a flag given as the last argument, or a different folder all
                // throw, and the catch turns that into exit code 1.
                if (IsLab && (saveDirIndex < 0 || saveDirIndex + 1 >= args.Length ||
                    !string.Equals(Path.GetFullPath(args[saveDirIndex + 1]), saveRoot,
                    StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(
                        "Use Start-Lab.ps1: isolated save directory is required.");
                smokeTest = Array.IndexOf(args, "-rentenix-smoke") >= 0;

                Harmony harmony = new Harmony("local.rentenix.test.isolation");
                if (IsLab)
                {
                    Patch(harmony,
                        AccessTools.PropertyGetter(typeof(FileHelpers), "CloudStorageSupported"),
                        nameof(NoCloud));
                    Patch(harmony,
                        AccessTools.PropertyGetter(typeof(FileHelpers), "CloudStorageSupportedAndEnabled"),
                        nameof(NoCloud));
                    // The getter prefix returns saveRoot whatever file source is asked for, and
                    // SetSaveDataPath also stores it directly.
                    Patch(harmony,
                        AccessTools.Method(typeof(Utils), "GetSaveDataPath"),
                        nameof(LocalSavePath));
                    Utils.SetSaveDataPath(saveRoot);
                }

                // The menu type is looked up by name. Outside lab mode a missing method only skips
                // the hook, so menuReady never becomes true and a smoke test ends by timeout.
                MethodInfo menu = AccessTools.Method(
                    AccessTools.TypeByName("FejdStartup"), "Start");
                if (menu != null)
                    harmony.Patch(menu, postfix: new HarmonyMethod(
                        typeof(Plugin), nameof(MenuStarted)));
                else if (IsLab)
                    throw new MissingMethodException("FejdStartup.Start");

                MagicSystem.Initialize(this, harmony);
                SurgeSystem.Initialize(this, harmony);
                BeaconSystem.Initialize(this, harmony);
                WindScar.Initialize(this, harmony);
                LightningChain.Initialize(this, harmony);
                RootCage.Initialize(this, harmony);
                VineSwarm.Initialize(this, harmony);
                NatureBlessing.Initialize(this, harmony);
                RuneBag.Initialize(this, harmony);
                if (IsLab) TestArea.Initialize(harmony);
                RuneHotbar.Initialize(this, harmony);
                NetworkMagic.Initialize(harmony);
                Logger.LogInfo("RENTENIX_TEST_LOADED version=0.13.0");
                Logger.LogInfo(IsLab
                    ? "RENTENIX_ISOLATION_OK cloud=false saves=" + saveRoot
                    : "ANCIENT_RUNES_MULTIPLAYER experimental; normal game save paths preserved");
                Logger.LogInfo("RENTENIX_PLUGIN_PATH " + Info.Location);
            }
            catch (Exception ex)
            {
                Logger.LogError("RENTENIX_ISOLATION_FAILED " + ex);
                Application.Quit(1);
                enabled = false;
            }
        }

        /// <summary>
        /// Throws, naming the prefix, when the target was not found; Awake's catch then quits
        /// instead of running with saves pointed elsewhere.
        /// </summary>
        static void Patch(Harmony harmony, MethodInfo target, string prefix)
        {
            if (target == null) throw new MissingMethodException(prefix);
            harmony.Patch(target, prefix: new HarmonyMethod(
                typeof(Plugin), prefix));
        }

        /// <summary>
        /// Writing __result and returning false skips the original getter, so cloud support always
        /// reads false.
        /// </summary>
        static bool NoCloud(ref bool __result)
        {
            __result = false;
            return false;
        }

        static bool LocalSavePath(ref string __result)
        {
            __result = saveRoot;
            return false;
        }

        /// <summary>
        /// Harmony postfix on the main menu's Start; it starts the smoke menu timer and, in lab
        /// mode, hands control to the gameplay test.
        /// </summary>
        static void MenuStarted()
        {
            instance.menuReady = true;
            if (IsLab) GameplayTest.OnMenu(instance);
            instance.Logger.LogInfo(
                "RENTENIX_MENU_READY saves=" +
                Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy));
        }

        internal void InfoLog(string message)
        {
            Logger.LogInfo(message);
        }

        internal void ErrorLog(string message)
        {
            Logger.LogError(message);
        }

        void Update()
        {
            NetworkMagic.Tick();
            SurgeSystem.Tick();
            LightningChain.Tick();
            RootCage.Tick();
            VineSwarm.Tick();
            RuneBag.Tick();
            RuneHotbar.Tick();
            if (!smokeTest) return;
            elapsed += Time.unscaledDeltaTime;
            if (menuReady) menuElapsed += Time.unscaledDeltaTime;
            // All Ready flags must be true at once. For example, if RootCage never registers its
            // item, this branch never fires and the run ends at 120 seconds with code 2, even
            // though the menu loaded.
            if (menuElapsed > 5f && MagicSystem.RuneReady && SurgeSystem.Ready &&
                RuneBag.Ready && BeaconSystem.Ready && WindScar.Ready &&
                LightningChain.Ready && RootCage.Ready && VineSwarm.Ready &&
                NatureBlessing.Ready)
            {
                Logger.LogInfo(
                    "RENTENIX_SMOKE_PASS: plugin and menu initialized; no world entered.");
                // Disabling the component stops further ticks and repeated logging in the frames
                // before the quit takes effect.
                enabled = false;
                Application.Quit(0);
            }
            else if (elapsed > 120f)
            {
                Logger.LogError(
                    "RENTENIX_SMOKE_TIMEOUT: main menu did not initialize.");
                enabled = false;
                Application.Quit(2);
            }
        }
    }

}

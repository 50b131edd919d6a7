/*
 * Wires every spell system into Harmony on Awake and drives their per-frame ticks from Update.
 * When a lab marker sits beside the game folder, it also forces saves into an isolated folder and
 * turns off cloud storage. With the smoke-test flag, Update quits the game with code 0 once the
 * menu has been up for five seconds and every system reports ready, or with code 2 after two
 * minutes. PlaybackTest is a coroutine that rewrites the poison cloud preset file to check three
 * playback modes and then restores it. It then casts a real cloud and samples its emitters and
 * fade until the cloud expires.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RenteNix.Test;

internal static class PlaybackTest {
    /// <summary>
    /// Throwing on failure ends the coroutine at the first failed assertion, and each passing check
    /// is logged with a PLAYBACK_PASS prefix.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); Plugin.instance.InfoLog("PLAYBACK_PASS " + message); }
    internal static IEnumerator Run(Player p) {
        // The preset file lives in the same folder as the combustion LabOverride path; its
        // original bytes are kept so the finally block can restore it even if a Check throws
        // midway.
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "PoisonNovaCloud.json");
        byte[] original = System.IO.File.ReadAllBytes(path); GameObject owner = null;
        try {
            foreach (string mode in new[] { "once", "repeat", "continuous" }) {
                // Each mode gets a composition with a 0.3 s lifetime, so the 1.3 s wait below is
                // long enough for a single play to finish and be cleaned up.
                var c = new PresetVfx.Composition { prefab = "fx_fireball_staff_explosion", compose = true, lifetime = .3f, amount = 50f, effectPlayback = mode };
                System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(c));
                owner = PresetVfx.CloudPresetVisual.Create(p.GetCenterPoint()); Check(owner, "create " + mode);
                // The first emitter's instance id is recorded so the continuous case can prove
                // that the same object survives the wait.
                ParticleSystem first = owner.GetComponentInChildren<ParticleSystem>(); int id = first.GetInstanceID();
                yield return new WaitForSeconds(1.3f);
                ParticleSystem second = owner.GetComponentInChildren<ParticleSystem>();
                // For "once", no particle system may remain; for "repeat", the first instance must
                // be gone; for "continuous", the same instance must still hold particles.
                if (mode == "once") Check(!second, "once does not restart");
                if (mode == "repeat") Check(!first, "repeat completes old instance");
                if (mode == "continuous") Check(second && second.GetInstanceID() == id && second.particleCount > 0, "continuous composition keeps same emitter alive");
                // Nulling owner keeps the finally block from destroying it a second time, and the
                // yield lets the Destroy take effect before the next mode.
                UnityEngine.Object.Destroy(owner); owner = null; yield return null;
            }
        } finally { if (owner) UnityEngine.Object.Destroy(owner); System.IO.File.WriteAllBytes(path, original); }
        // Waits at most 10 s for the player to leave attack, attachment, cutscene or teleport
        // before casting.
        float deadline = Time.time + 10f; while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;
        // NextCast is set to 0 before TryCast, and two frames pass so the cloud and its visual
        // exist before the search; Single() throws unless exactly one PoisonCloud is found.
        PoisonNova.NextCast = 0f; Check(PoisonNova.TryCast(p), "selected native cloud cast"); yield return null; yield return null;
        var cloud = UnityEngine.Object.FindObjectsByType<PoisonCloud>(FindObjectsSortMode.None).Single();
        var custom = cloud.GetComponentInChildren<PresetVfx.CloudPresetVisual>(); Check(custom, "selected cloud preset active");
        var systems = custom.GetComponentsInChildren<ParticleSystem>(); Check(systems.Length > 0, "native layers loaded");
        // End and the damage setting are captured here so that the fade can later be shown not to
        // alter them.
        long originalEnd = cloud.End; float damage = PoisonNova.PoisonDamage.Value; var fade = custom.GetComponentInChildren<PresetVfx.VisualFade>(); Check(fade, "selected cloud has fade controller");
        int[] ids = systems.Select(x => x.GetInstanceID()).ToArray();
        // Seven one-second samples each require the same emitter ids in the same order, and at
        // least one emitter with live particles.
        for (int f = 0; f < 7; f++) { yield return new WaitForSeconds(1f); Check(custom && systems.All(ps => ps) && ids.SequenceEqual(custom.GetComponentsInChildren<ParticleSystem>().Select(ps => ps.GetInstanceID())), "native continuous keeps instances sample " + f); Check(systems.Any(ps => ps.particleCount > 0), "native continuous emits sample " + f); }
        // About seven seconds in, the opacity factor must still be at full.
        Check(fade.Factor > .99f, "no fade before final two seconds");
        while ((cloud.End - PoisonNova.Now) / (double)TimeSpan.TicksPerSecond > 1.4) yield return null;
        // After the loop, at most 1.4 s of cloud life remains; 0.1 s later the factor must sit
        // strictly between 0 and 0.8.
        yield return new WaitForSeconds(.1f); float middle = fade.Factor; Check(middle > 0f && middle < .8f, "fade reduces opacity during final seconds");
        // 0.7 s later the factor must be lower than the middle sample.
        yield return new WaitForSeconds(.7f); Check(fade && fade.Factor < middle, "fade decreases progressively");
        Check(cloud.End == originalEnd && PoisonNova.PoisonDamage.Value == damage, "fade does not change end time or damage");
        // Two more seconds outlasts the remaining ~0.6 s, so the cloud, the visual and every
        // emitter must already be destroyed.
        yield return new WaitForSeconds(2f); Check(!cloud && !custom && systems.All(ps => !ps), "continuous visual removed at cloud expiry");
    }
}
/// <summary>
/// Jotunn's compatibility level requires every peer to have the mod, with versions matching down to
/// the patch number.
/// </summary>
[BepInPlugin("local.rentenix.test", "Valheim - Ancient Runes", "0.16.0"), BepInDependency(Jotunn.Main.ModGuid), Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Set in Awake so that the static Harmony patch methods can reach the logger and flags.
    /// </summary>
    internal static Plugin instance;
    static string saveRoot;
    /// <summary>
    /// True only when lab.marker exists in the directory above the game root.
    /// </summary>
    internal static bool IsLab;
    /// <summary>
    /// smokeTest comes from a command-line flag, and menuReady is set by the FejdStartup.Start
    /// postfix.
    /// </summary>
    bool smokeTest, menuReady;
    /// <summary>
    /// elapsed counts from startup for the timeout, and menuElapsed counts only after the menu is
    /// ready.
    /// </summary>
    float elapsed, menuElapsed;

    void Awake() {
        instance = this;
        try {
            string parent = Path.GetFullPath(Path.Combine(Paths.GameRootPath, ".."));
            saveRoot = Path.Combine(parent, "saves");
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-savedir");
            IsLab = File.Exists(Path.Combine(parent, "lab.marker"));
            // In lab mode, -savedir must be present and resolve to saveRoot, compared
            // case-insensitively; the throw lands in the catch below, which quits with code 1.
            if (IsLab && (index < 0 || index + 1 >= args.Length || !string.Equals(Path.GetFullPath(args[index + 1]), saveRoot, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Use Start-Lab.ps1: isolated save directory is required.");
            smokeTest = Array.IndexOf(args, "-rentenix-smoke") >= 0;
            var harmony = new HarmonyLib.Harmony("local.rentenix.test.isolation");
            if (IsLab) {
                // Both cloud-storage getters and the save path getter are replaced by prefixes,
                // and SetSaveDataPath also points the game at saveRoot.
                Patch(harmony, HarmonyLib.AccessTools.PropertyGetter(typeof(FileHelpers), "CloudStorageSupported"), nameof(NoCloud));
                Patch(harmony, HarmonyLib.AccessTools.PropertyGetter(typeof(FileHelpers), "CloudStorageSupportedAndEnabled"), nameof(NoCloud));
                Patch(harmony, HarmonyLib.AccessTools.Method(typeof(Utils), "GetSaveDataPath"), nameof(LocalSavePath));
                Utils.SetSaveDataPath(saveRoot);
            }

            // FejdStartup is resolved by name; a missing Start is fatal only in the lab, where
            // MenuStarted drives the gameplay test.
            var startup = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("FejdStartup"), "Start");
            if (startup != null) harmony.Patch(startup, postfix: new HarmonyLib.HarmonyMethod(typeof(Plugin), nameof(MenuStarted)));
            else if (IsLab) throw new MissingMethodException("FejdStartup.Start");

            RuneRegistry.Initialize(harmony);
            MagicSystem.Initialize(this, harmony);
            SurgeSystem.Initialize(this, harmony);
            BeaconSystem.Initialize(this, harmony);
            WindScar.Initialize(this, harmony);
            LightningChain.Initialize(this, harmony);
            RootCage.Initialize(this, harmony);
            VineSwarm.Initialize(this, harmony);
            NatureBlessing.Initialize(this, harmony);
            InnerCombustion.Initialize(this, harmony);
            CarcassArmor.Initialize(this, harmony);
            RuneBag.Initialize(this, harmony);
            PoisonNova.Initialize(this);
            MagicMissile.Initialize(this);
            BlobBomb.Initialize(this, harmony);
            CrystalPillar.Initialize(this, harmony);
            AstralProjection.Initialize(this, harmony);
            IceBreath.Initialize(this, harmony);
            ModerFlight.Initialize(this, harmony);
            YagluthMadness.Initialize(this, harmony);
            EnergyWave.Initialize(this, harmony);
            UndyingWill.Initialize(this, harmony);
            NatureAwakening.Initialize(this, harmony);
            FatalBonds.Initialize(this, harmony);
            SoulLink.Initialize(this, harmony);
            Equinox.Initialize(this, harmony);
            TectonicSpike.Initialize(this, harmony);
            SpiritBall.Initialize(this, harmony);
            WaterWalking.Initialize(this, harmony);
            CorrosiveRain.Initialize(this, harmony);
            // Lab-only tooling is set up between the spell systems and the hotbar and network
            // layers.
            if (IsLab) { TestArea.Initialize(harmony); RuneDrawing.Initialize(this); LabBench.Initialize(); UpdateProfiler.Initialize(); }
            RuneHotbar.Initialize(this, harmony);
            NetworkMagic.Initialize(harmony);
            Logger.LogInfo("RENTENIX_TEST_LOADED version=0.14.0");
            Logger.LogInfo(IsLab ? "RENTENIX_ISOLATION_OK cloud=false saves=" + saveRoot : "ANCIENT_RUNES_MULTIPLAYER experimental; normal game save paths preserved");
            Logger.LogInfo("RENTENIX_PLUGIN_PATH " + Info.Location);
        } catch (Exception e) { Logger.LogError("RENTENIX_ISOLATION_FAILED " + e); Application.Quit(1); enabled = false; }
    }
    /// <summary>
    /// A missing target throws MissingMethodException carrying the prefix name, which aborts Awake
    /// through its catch.
    /// </summary>
    static void Patch(HarmonyLib.Harmony harmony, System.Reflection.MethodInfo target, string prefix) {
        if (target == null) throw new MissingMethodException(prefix);
        harmony.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), prefix));
    }
    /// <summary>
    /// Returning false skips the original getter, so cloud storage always reads as unsupported.
    /// </summary>
    static bool NoCloud(ref bool __result) { __result = false; return false; }
    static bool LocalSavePath(ref string __result) { __result = saveRoot; return false; }
    /// <summary>
    /// The logged path comes from Utils.GetSaveDataPath, which the LocalSavePath prefix redirects
    /// in the lab, so the log line confirms the isolation.
    /// </summary>
    static void MenuStarted() { instance.menuReady = true; if (IsLab) GameplayTest.OnMenu(instance); instance.Logger.LogInfo("RENTENIX_MENU_READY saves=" + Utils.GetSaveDataPath(FileHelpers.FileSource.Local)); }
    internal void InfoLog(string message) => Logger.LogInfo(message);
    internal void ErrorLog(string message) => Logger.LogError(message);
    void OnGUI() => RuneDrawing.Draw();
    void OnDestroy() => RuneDrawing.Close();

    void Update() {
        // While the profiler is active, it replaces all the normal ticks for that frame.
        if (UpdateProfiler.Active) UpdateProfiler.Run();
        else {
            RuneDrawing.Tick(); NetworkMagic.Tick(); InnerCombustion.Tick(); CarcassArmor.Tick(); PoisonNova.Tick(); SurgeSystem.Tick(); LightningChain.Tick(); RootCage.Tick(); CrystalPillar.Tick(); AstralProjection.Tick(); IceBreath.Tick(); ModerFlight.Tick(); YagluthMadness.Tick(); EnergyWave.Tick(); UndyingWill.Tick(); FatalBonds.Tick(); SoulLink.Tick(); Equinox.Tick(); SpiritBall.Tick(); WaterWalking.Tick(); CorrosiveRain.Tick(); VineSwarm.Tick(); RuneBag.Tick(); RuneHotbar.Tick();
        }
        if (!smokeTest) return;
        // Unscaled time keeps the timers running even if the game's time scale changes.
        elapsed += Time.unscaledDeltaTime;
        if (menuReady) menuElapsed += Time.unscaledDeltaTime;
        // Every system's Ready flag must be set and the menu must have been up for more than 5 s.
        if (menuElapsed > 5f && MagicSystem.RuneReady && SurgeSystem.Ready && RuneBag.Ready && BeaconSystem.Ready && WindScar.Ready && LightningChain.Ready && RootCage.Ready && VineSwarm.Ready && NatureBlessing.Ready && InnerCombustion.Ready && MagicMissile.Ready && BlobBomb.Ready && CrystalPillar.Ready && AstralProjection.Ready && IceBreath.Ready && ModerFlight.Ready && YagluthMadness.Ready && EnergyWave.Ready && UndyingWill.Ready && NatureAwakening.Ready && FatalBonds.Ready && SoulLink.Ready && Equinox.Ready && TectonicSpike.Ready && SpiritBall.Ready && WaterWalking.Ready && CorrosiveRain.Ready) {
            // In the lab, RuneDrawing must also be ready before the pass is logged and the game
            // exits with code 0.
            if (!IsLab || RuneDrawing.Ready) { Logger.LogInfo("RENTENIX_SMOKE_PASS: plugin and menu initialized; no world entered."); enabled = false; Application.Quit(0); return; }
        }
        // Because elapsed starts at load, this 120 s timeout also fires when the menu never
        // appears at all.
        if (elapsed > 120f) { Logger.LogError("RENTENIX_SMOKE_TIMEOUT: main menu did not initialize."); enabled = false; Application.Quit(2); }
    }
}

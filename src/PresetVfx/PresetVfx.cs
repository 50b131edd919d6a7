/*
 * Loads a JSON effect preset for a named spell stage, either from a lab folder next to the game
 * root or from an embedded resource. It validates the preset and keeps the last good one in shared
 * static state. It then plays that preset at a world point: either as a generated composition
 * driven by CompositionPreview, or as a stripped, retuned copy of an existing particle prefab.
 * Play records the spawned object and the chosen playback mode in LastInstance and LastPlayback.
 * AttachedStatusPreset and CloudPresetVisual read those two fields right after calling Play, then
 * own that object and replay it while their condition lasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNix.Test.PresetVfx
{
    /// <summary>
    /// Static loader and player; every call to Load overwrites the shared preset, so Play and
    /// HasCustom must not interleave between loading and use.
    /// </summary>
    internal static class CombustionPreset
    {
        /// <summary>
        /// Preset from the most recent successful Load; null when the stage's JSON asks for the
        /// default effect.
        /// </summary>
        private static Composition preset;
        /// <summary>
        /// Raw JSON behind preset, compared on the next Load so identical text is not deserialized
        /// and validated again.
        /// </summary>
        private static string lastJson;
        /// <summary>
        /// Makes a failing Play log only once; reset whenever a different preset loads, so a new
        /// failure logs again.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Per-stage answers of HasCustom, used only when no lab folder is active, since packaged
        /// resources cannot change at runtime.
        /// </summary>
        private static readonly Dictionary<string, bool> packagedCustom = new Dictionary<string, bool>();
        /// <summary>
        /// Object spawned by the last successful Play; callers adopt it right after the call
        /// returns.
        /// </summary>
        internal static GameObject LastInstance;
        /// <summary>
        /// Mode Play resolved last ("once", "repeat" or "continuous"), read together with
        /// LastInstance.
        /// </summary>
        internal static string LastPlayback;
        /// <summary>
        /// Non-null only in lab mode when a lab.marker file sits in the parent of the game root;
        /// Load uses only the folder of this path and swaps in its own file name.
        /// </summary>
        internal static string LabOverride => !Plugin.IsLab ? null :
            Directory.GetParent(Paths.GameRootPath) is DirectoryInfo root &&
            File.Exists(Path.Combine(root.FullName, "lab.marker")) ?
            Path.Combine(root.FullName, "vfx", "InnerCombustion.json") : null;

        /// <summary>
        /// Resolves stage to a file name, reads the lab copy if present or else the embedded
        /// resource, and sets preset, or clears it when the JSON has useDefault true; throws on any
        /// failure.
        /// </summary>
        private static void Load(string stage)
        {
            var laboratory = LabOverride;
            // Whitelist of known stages; anything else, including null, throws before any file
            // path is built. The empty string is the default InnerCombustion stage.
            if (stage != "" && stage != "Ignite" && stage != "Fire" && stage != "PoisonBurst" &&
                stage != "PoisonCloud" && stage != "CarcassArmor" && stage != "CarcassArmorHit" &&
                stage != "Surge" && stage != "ThunderclapLaunch" && stage != "ThunderclapProjectile" &&
                stage != "ThunderclapImpact" && stage != "WindScarLaunch" &&
                stage != "WindScarProjectile" && stage != "WindScarImpact" && stage != "LightningChainLaunch" &&
                stage != "LightningChainLink" && stage != "LightningChainTarget" &&
                stage != "BeaconCast" && stage != "BeaconImpact" &&
                stage != "MagicMissileLaunch" && stage != "MagicMissileProjectile" &&
                stage != "MagicMissileImpact" &&
                stage != "BlobBombLaunch" && stage != "BlobBombProjectile" && stage != "BlobBombExplosion" &&
                stage != "BlobBombFragment" && stage != "BlobBombFragmentExplosion" && stage != "BlobBombSummon" &&
                stage != "CrystalPillarSummon" && stage != "CrystalPillarAura" && stage != "CrystalPillarFrost" && stage != "CrystalPillarBreak" &&
                stage != "AstralProjectionCast" && stage != "AstralProjectionBody" && stage != "AstralProjectionReturn" &&
                stage != "IceBreathStart" && stage != "IceBreathStream" && stage != "IceBreathFrost" && stage != "IceBreathFrozen" &&
                stage != "ModerFlightTakeoff" && stage != "ModerFlightFlying" && stage != "ModerFlightLanding" &&
                stage != "YagluthMadnessCast" && stage != "YagluthMadnessTarget" &&
                stage != "EnergyWaveStart" && stage != "EnergyWaveBeam" && stage != "EnergyWaveImpact" &&
                stage != "EnergyWaveShock" && stage != "EnergyWaveBurn" &&
                stage != "UndyingWillTrigger" && stage != "UndyingWillActive" && stage != "UndyingWillHeal" &&
                stage != "NatureAwakeningAwaken" && stage != "NatureAwakeningReturn" &&
                stage != "FatalBondsCast" && stage != "FatalBondsJump" &&
                stage != "FatalBondsMark" && stage != "FatalBondsEcho" &&
                stage != "SoulLinkCast" && stage != "SoulLinkBind" && stage != "SoulLinkMark" && stage != "SoulLinkTransfer" &&
                stage != "EquinoxCast" && stage != "EquinoxTurning" && stage != "EquinoxEnd" &&
                stage != "TectonicSpikeCast" && stage != "TectonicSpikeErupt" &&
                stage != "TectonicSpikeRetract" && stage != "TectonicSpikeImpact" &&
                stage != "WaterWalkingCast" && stage != "WaterWalkingSurface" &&
                stage != "WaterWalkingFootLeft" && stage != "WaterWalkingFootRight" &&
                stage != "WaterWalkingSink" &&
                stage != "CorrosiveRainCast" && stage != "CorrosiveRainArea" &&
                stage != "CorrosiveRainCloud" && stage != "CorrosiveRainTarget" && stage != "CorrosiveRainEnd" &&
                stage != "SpiritBallLaunch" && stage != "SpiritBallProjectile" &&
                stage != "SpiritBallHit" && stage != "SpiritBallRelease" && stage != "SpiritBallEnd")
                throw new ArgumentException("Unknown effect stage");
            // These families use the stage name itself as the file name; Poison stages map to
            // PoisonNova plus the suffix, so "PoisonCloud" becomes "PoisonNovaCloud", and the rest
            // get an "InnerCombustion" prefix, so "" becomes "InnerCombustion" and "Ignite"
            // becomes "InnerCombustionIgnite".
            var file = stage.StartsWith("FatalBonds") || stage.StartsWith("SoulLink") ||
                       stage.StartsWith("Equinox") ||
                       stage.StartsWith("TectonicSpike") ||
                       stage.StartsWith("SpiritBall") || stage.StartsWith("WaterWalking") ||
                       stage.StartsWith("CorrosiveRain") || stage.StartsWith("NatureAwakening") ||
                       stage.StartsWith("UndyingWill") || stage.StartsWith("EnergyWave") ||
                       stage.StartsWith("YagluthMadness") || stage.StartsWith("ModerFlight") ||
                       stage.StartsWith("IceBreath") || stage.StartsWith("AstralProjection") ||
                       stage.StartsWith("MagicMissile") || stage.StartsWith("BlobBomb") ||
                       stage.StartsWith("CrystalPillar") || stage.StartsWith("Beacon") ||
                       stage.StartsWith("Carcass") || stage.StartsWith("Thunderclap") ||
                       stage.StartsWith("WindScar") || stage.StartsWith("LightningChain") ||
                       stage == "Surge" ? stage :
                stage.StartsWith("Poison") ? "PoisonNova" + stage.Substring(6) : "InnerCombustion" + stage;
            // Keeps the lab folder but replaces the file name, so every stage has its own JSON
            // beside InnerCombustion.json.
            if (laboratory != null)
                laboratory = Path.Combine(Path.GetDirectoryName(laboratory), file + ".json");
            string json;
            // A missing lab file falls through to the embedded resource rather than failing.
            if (laboratory != null && File.Exists(laboratory))
            {
                // Lab files over 1 MB (1048576 bytes) are refused before any of the file is read.
                if (new FileInfo(laboratory).Length > 1048576)
                    throw new Exception("Preset exceeds 1 MB");
                json = File.ReadAllText(laboratory);
            }
            else
            {
                using Stream s = typeof(CombustionPreset).Assembly.GetManifestResourceStream("Selected" + file + ".json");
                using StreamReader r = new StreamReader(s);
                json = r.ReadToEnd();
            }
            // useDefault is read before the cache check, so a stage set to default always clears
            // both preset and lastJson.
            if (JObject.Parse(json).Value<bool>("useDefault"))
            {
                preset = null;
                lastJson = null;
                return;
            }
            // Same text as last time with a live preset: nothing to redo.
            if (json == lastJson && preset != null) return;
            // Deserializes into a candidate first, so a preset that fails validation leaves the
            // previous preset and lastJson unchanged.
            Composition candidate = JsonConvert.DeserializeObject<Composition>(json);
            if (candidate == null) throw new Exception("Empty preset");
            candidate.Validate();
            preset = candidate;
            lastJson = json;
            // A new preset gets its own chance to log one fallback warning.
            warned = false;
        }

        /// <summary>
        /// Reports whether a stage has a usable custom preset; a load error counts as no preset. It
        /// loads the preset as a side effect.
        /// </summary>
        internal static bool HasCustom(string stage)
        {
            // The cache is read only outside lab mode; null stages share the "" key.
            bool value = false, cached = LabOverride == null && packagedCustom.TryGetValue(stage ?? "", out value);
            if (cached) return value;
            bool found;
            try { Load(stage); found = preset != null; }
            catch { found = false; }
            // Stores the result only outside lab mode, so edits to lab files are seen on the next
            // call.
            if (LabOverride == null) packagedCustom[stage ?? ""] = found;
            return found;
        }
        /// <summary>
        /// Spawns the stage's preset at point. Returns true when it played or when graphics are
        /// off, and false when the stage uses the default effect or anything failed, so callers can
        /// fall back to their own visuals.
        /// </summary>
        internal static bool Play(Vector3 point, string stage = "")
        {
            // With graphics off nothing spawns and LastInstance keeps its old value, yet true is
            // returned so callers do not draw a fallback.
            if (!NetworkMagic.Graphics) return true;
            GameObject staging = null, instance = null;
            try
            {
                // Load exceptions land in the catch below and become a one-time log plus a false
                // return.
                Load(stage);
                if (preset == null) return false;
                // Stages whose effect lasts as long as an ongoing state; only these may repeat or
                // run continuously.
                bool transient = stage == "Ignite" || stage == "Fire" || stage == "PoisonCloud" ||
                                 stage == "CarcassArmor" ||
                                 stage == "Surge" || stage == "ThunderclapProjectile" ||
                                 stage == "WindScarProjectile" ||
                                 stage == "MagicMissileProjectile" || stage == "BlobBombProjectile" ||
                                 stage == "BlobBombFragment" || stage == "CrystalPillarAura" ||
                                 stage == "CrystalPillarFrost" || stage == "IceBreathStream" ||
                                 stage == "IceBreathFrost" || stage == "IceBreathFrozen" ||
                                 stage == "ModerFlightFlying" || stage == "WaterWalkingSurface" ||
                                 stage == "WaterWalkingFootLeft" || stage == "WaterWalkingFootRight" ||
                                 stage == "CorrosiveRainArea" ||
                                 stage == "CorrosiveRainCloud" || stage == "CorrosiveRainTarget" ||
                                 stage == "YagluthMadnessTarget" || stage == "EnergyWaveBeam" ||
                                 stage == "EnergyWaveImpact" || stage == "EnergyWaveShock" ||
                                 stage == "EnergyWaveBurn" || stage == "UndyingWillActive" ||
                                 stage == "FatalBondsMark" || stage == "SoulLinkMark" ||
                                 stage == "EquinoxTurning" || stage == "LightningChainLink" ||
                                 stage == "LightningChainTarget";
                // "auto" becomes "repeat" for transient stages and "once" otherwise; an explicit
                // mode is taken as given.
                string mode = preset.effectPlayback == "auto" ? transient ? "repeat" : "once" : preset.effectPlayback;
                // Non-transient stages always play once, whatever the preset says, so "continuous"
                // and "repeat" take effect only on transient stages.
                if (!transient) mode = "once";
                LastPlayback = mode;
                bool continuous = mode == "continuous";
                // The prefab is looked up by name through Jotunn's PrefabManager; an unknown name
                // aborts with an exception.
                GameObject prefab = PrefabManager.Instance.GetPrefab(preset.prefab);
                if (!prefab) throw new Exception("Missing prefab: " + preset.prefab);
                // Composition path: no prefab copy is made; one of the prefab's particle systems
                // serves only as the look for a generated emitter.
                if (preset.compose)
                {
                    // Inactive children are counted too, so particleLayer indexes the full child
                    // list in hierarchy order.
                    ParticleSystem[] appearances = prefab.GetComponentsInChildren<ParticleSystem>(true);
                    // particleLayer is validated only up to 1024, so it is checked here against
                    // the real count.
                    if (preset.particleLayer >= appearances.Length) throw new Exception("Missing composition layer");
                    instance = new GameObject("AncientRunes_CombustionComposition");
                    instance.transform.position = point;
                    // The lightning-chain stages make particles follow the object in local space.
                    instance.AddComponent<CompositionPreview>().Initialize(
                        preset,
                        appearances[preset.particleLayer],
                        continuous,
                        stage == "LightningChainLink" || stage == "LightningChainTarget"
                    );
                    // The fade is given the same lifetime after which CompositionPreview destroys
                    // itself: lifetime for a single burst (emission 0), duration plus lifetime for
                    // a stream.
                    if (preset.effectFadeOut)
                        VisualFade.Attach(instance, stage, preset.effectFadeSeconds,
                            preset.emission == 0 ? preset.lifetime : preset.duration + preset.lifetime);
                    LastInstance = instance;
                    return true;
                }
                // Staging parent starts inactive, so the copy instantiated under it stays inactive
                // and none of its components run before they are stripped.
                staging = new GameObject("AncientRunes_VfxStaging");
                staging.SetActive(false);
                instance = UnityEngine.Object.Instantiate(prefab, staging.transform);
                instance.SetActive(false);
                // Scripts, colliders, rigidbodies, audio and lights are removed immediately, not
                // at frame end, so the effect is purely visual by the time it is activated.
                foreach (MonoBehaviour script in instance.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(script);
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
                foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.DestroyImmediate(body);
                foreach (AudioSource audio in instance.GetComponentsInChildren<AudioSource>(true))
                    UnityEngine.Object.DestroyImmediate(audio);
                foreach (Light light in instance.GetComponentsInChildren<Light>(true))
                    UnityEngine.Object.DestroyImmediate(light);
                // Each system is keyed by its path under the instance, and every layer adjustment
                // must name an existing path or the whole preset fails.
                ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                HashSet<string> paths = new HashSet<string>(systems.Select(ps => NativeAdjustments.Key(ps, instance.transform)));
                // One unknown key aborts playback instead of silently skipping that adjustment.
                foreach (LayerAdjustment layer in preset.layerAdjustments)
                    if (!paths.Contains(layer.key)) throw new Exception("Missing layer: " + layer.key);

                var sub = new HashSet<ParticleSystem>();
                foreach (ParticleSystem system in systems)
                {
                    // Clears anything started while staging so the later Play calls begin from an
                    // empty state.
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    string key = NativeAdjustments.Key(system, instance.transform);
                    if (preset.nativeAdjust)
                        NativeAdjustments.Apply(system, preset.global, preset.layerAdjustments.FirstOrDefault(a => a.key == key) ?? new LayerAdjustment());
                    var main = system.main;
                    // No stop action, so systems are neither disabled nor destroyed on their own
                    // and lifetime stays with Destroy and the fade; always simulating keeps them
                    // running off screen.
                    main.stopAction = ParticleSystemStopAction.None;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    // A chain link inherits scale from the hierarchy so its owner can stretch it.
                    if (stage == "LightningChainLink")
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // Local simulation keeps particles with a moving owner: always for chain
                    // stages, and for projectile stages only when the preset asks for a local
                    // projectile look.
                    if (stage == "LightningChainLink" || stage == "LightningChainTarget" ||
                        ((stage == "ThunderclapProjectile" || stage == "WindScarProjectile" ||
                          stage == "MagicMissileProjectile" || stage == "BlobBombProjectile" || stage == "BlobBombFragment") &&
                         preset.projectileAppearance && preset.projectileLocal))
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    // Collects systems used as sub-emitters; their parents spawn them, so they are
                    // never played directly or converted below.
                    var subEmitters = system.subEmitters;
                    for (int i = 0; i < subEmitters.subEmittersCount; i++)
                        sub.Add(subEmitters.GetSubEmitterSystem(i));
                }
                // Second pass, after the sub-emitter set is complete, so the checks below see
                // every sub-emitter.
                foreach (ParticleSystem system in systems)
                {
                    var main = system.main;
                    if (mode == "once") main.loop = false;
                    // Continuous mode turns bursts into a steady stream on each root system that
                    // emits.
                    if (continuous && !sub.Contains(system))
                    {
                        var em = system.emission;
                        if (em.enabled)
                        {
                            float rate = em.rateOverTime.constantMax;
                            var bursts = new ParticleSystem.Burst[em.burstCount];
                            em.GetBursts(bursts);
                            float burstRate = 0f;
                            foreach (var burst in bursts) burstRate += burst.count.constantMax;
                            // The stream rate keeps the bursts' density: rate 10 with one
                            // 30-particle burst and a 2 s lifetime gives max(10, 30/2) = 15 per
                            // second. The 0.1 s floor keeps very short lifetimes from blowing up
                            // the rate.
                            rate = Mathf.Max(rate, burstRate / Mathf.Max(0.1f, main.startLifetime.constantMax));
                            // Bursts are cleared once their count is folded into the rate, so they
                            // do not fire on top of the stream.
                            em.SetBursts(Array.Empty<ParticleSystem.Burst>());
                            em.rateOverTime = rate;
                            main.loop = true;
                            main.startDelay = 0f;
                        }
                    }
                }
                instance.name = "AncientRunes_CombustionV3";
                // Detaches from the staging parent before it is destroyed in finally, then places
                // the instance in world space.
                instance.transform.SetParent(null, false);
                instance.transform.position = point;
                // Preset scale multiplies the prefab's own scale, not a fixed 1.
                instance.transform.localScale = prefab.transform.localScale * preset.scale;
                instance.SetActive(true);
                // Only active, root, play-on-awake systems are started; Play(false) leaves
                // children to be started by this loop or by their parents.
                foreach (ParticleSystem system in systems)
                    if (system.gameObject.activeInHierarchy && system.main.playOnAwake && !sub.Contains(system)) system.Play(false);
                // The fade start comes from the longest-living emitting system, adjusted for its
                // simulation speed.
                if (preset.effectFadeOut)
                {
                    float liveDuration = 0f;
                    foreach (ParticleSystem system in systems)
                        if (system.gameObject.activeInHierarchy && system.emission.enabled)
                        {
                            var main = system.main;
                            // For example, delay 0.5, duration 2, lifetime 1.5 at speed 2 gives
                            // (0.5+2+1.5)/2 = 2 s; the 0.01 floor avoids dividing by zero.
                            liveDuration = Mathf.Max(liveDuration, (main.startDelay.constantMax + main.duration + main.startLifetime.constantMax) / Mathf.Max(0.01f, main.simulationSpeed));
                        }
                    // Clamped to 0.1–10 s, matching the 10 s destroy timer below.
                    VisualFade.Attach(instance, stage, preset.effectFadeSeconds, Mathf.Min(10f, Mathf.Max(0.1f, liveDuration)));
                }
                LastInstance = instance;
                // One-shot and repeat copies die after 10 s; continuous ones live until their
                // owner destroys them.
                if (!continuous) UnityEngine.Object.Destroy(instance, 10f);
                return true;
            }
            catch (Exception e)
            {
                // On failure the half-built instance is removed, releasing every PreviewMaterials
                // component first.
                if (instance)
                {
                    foreach (PreviewMaterials owner in instance.GetComponentsInChildren<PreviewMaterials>(true)) owner.Release();
                    UnityEngine.Object.Destroy(instance);
                }
                // Logs only the first failure per loaded preset, so a broken preset does not flood
                // the log each frame it replays.
                if (!warned) { warned = true; Plugin.instance.InfoLog("COMBUSTION_PRESET_FALLBACK " + e.Message); }
                return false;
            }
            finally
            {
                // Runs on every exit path, including the composition path where it is null; on
                // failure it also removes a copy still under it.
                if (staging) UnityEngine.Object.Destroy(staging);
            }
        }
    }

    /// <summary>
    /// Keeps a stage effect on a character while its status lasts, replaying repeat-mode effects
    /// when they die out.
    /// </summary>
    internal sealed class AttachedStatusPreset : MonoBehaviour
    {
        private Character target;
        private string stage;
        private GameObject visual;
        private ParticleSystem[] particles;
        private float nextCheck;
        private string mode;
        internal string Stage => stage;

        /// <summary>
        /// Returns null when graphics are off or the stage has no usable preset, so the caller can
        /// fall back to its own effect.
        /// </summary>
        internal static AttachedStatusPreset Create(Character target, string stage)
        {
            // Play must run right before Adopt, because Adopt reads LastInstance and LastPlayback
            // from this very call.
            if (!NetworkMagic.Graphics || !CombustionPreset.Play(target.GetCenterPoint(), stage)) return null;
            var host = new GameObject("AncientRunes_" + stage + "Visual")
                .AddComponent<AttachedStatusPreset>();
            host.target = target;
            host.stage = stage;
            // Parented to the character without keeping world position, so the host sits at the
            // character's origin.
            host.transform.SetParent(target.transform, false);
            host.Adopt();
            return host;
        }
        /// <summary>
        /// Takes ownership of the object Play just spawned and caches its particle systems for the
        /// alive checks.
        /// </summary>
        private void Adopt()
        {
            mode = CombustionPreset.LastPlayback;
            visual = CombustionPreset.LastInstance;
            // Keeps the visual's world position while moving it under the host, so destroying the
            // host also destroys it.
            visual.transform.SetParent(transform, true);
            particles = visual.GetComponentsInChildren<ParticleSystem>(true);
        }
        /// <summary>
        /// Each frame removes the effect once the status ends, keeps it centred on the character,
        /// and in repeat mode checks for a replay every 0.25 s.
        /// </summary>
        private void Update()
        {
            // The end condition depends on the stage: Surge needs a SurgeAura on some parent,
            // CarcassArmor an active armor, Ignite a mark, and every other stage a burn on the
            // target.
            if (!target || target.IsDead() ||
                (stage == "Surge" ? !GetComponentInParent<SurgeAura>() :
                 stage == "CarcassArmor" ? !CarcassArmor.Active(target) :
                 stage == "Ignite" ? !InnerCombustion.Marked(target) :
                 !InnerCombustion.Burning(target)))
            {
                Destroy(gameObject);
                return;
            }
            // Moves the visual every frame because its position inside the host is not kept in
            // step with the character's center point.
            if (visual) visual.transform.position = target.GetCenterPoint();
            // Only repeat mode replays; once and continuous effects run out or persist on their
            // own.
            if (mode != "repeat" || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            bool alive = false;
            // A destroyed visual leaves alive false, so a replay is tried on the next check.
            if (visual) foreach (ParticleSystem system in particles)
                if (system && system.IsAlive(false)) { alive = true; break; }
            if (alive) return;
            if (visual) Destroy(visual);
            // If Play fails, the next check 0.25 s later tries again.
            if (CombustionPreset.Play(target.GetCenterPoint(), stage)) Adopt();
        }
        /// <summary>
        /// Hides the visual whenever this component is disabled, not only when it is destroyed.
        /// </summary>
        private void OnDisable()
        {
            if (visual) visual.SetActive(false);
        }
    }

    /// <summary>
    /// Holds the PoisonCloud preset at a fixed point; unlike the attached version it never ends by
    /// itself, so its owner must destroy the returned object.
    /// </summary>
    internal sealed class CloudPresetVisual : MonoBehaviour
    {
        private GameObject visual;
        private ParticleSystem[] particles;
        private float nextCheck;
        private string mode;

        /// <summary>
        /// Returns the host object, or null when graphics are off or the preset did not play.
        /// </summary>
        internal static GameObject Create(Vector3 position)
        {
            if (!NetworkMagic.Graphics || !CombustionPreset.Play(position, "PoisonCloud")) return null;
            // The host is placed where the effect spawned, so Adopt's world-position-keeping
            // reparent leaves the effect at the host's origin.
            var host = new GameObject("AncientRunes_PoisonCloudPreset"){transform = {position = position}};
            host.AddComponent<CloudPresetVisual>().Adopt();
            return host;
        }
        /// <summary>
        /// Same handoff as AttachedStatusPreset: must follow a successful Play at once.
        /// </summary>
        private void Adopt()
        {
            mode = CombustionPreset.LastPlayback;
            visual = CombustionPreset.LastInstance;
            visual.transform.SetParent(transform, true);
            particles = visual.GetComponentsInChildren<ParticleSystem>(true);
        }
        /// <summary>
        /// Repeat mode only: every 0.25 s, if no system is alive, replaces the dead visual with a
        /// fresh play at the host's position.
        /// </summary>
        private void Update()
        {
            // The first check happens on the first Update, since nextCheck starts at zero.
            if (mode != "repeat" || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            if (visual) foreach (ParticleSystem system in particles)
                if (system && system.IsAlive(false)) return;
            // When the visual is already gone, this step is skipped and the replay is still tried.
            if (visual) Destroy(visual);
            if (CombustionPreset.Play(transform.position, "PoisonCloud")) Adopt();
        }
    }

    /// <summary>
    /// Preset as stored in JSON; fields left out of the JSON keep these defaults.
    /// </summary>
    [Serializable]
    public sealed class Composition
    {
        public bool effectFadeOut;
        public float effectFadeSeconds = 2f;
        public string effectPlayback = "auto";
        public int schema = 2; public string prefab = ""; public string displayName = ""; public bool compose = true;
        public int particleLayer; public int shape; public int emission; public int movement; public int anchor;
        public bool projectileAppearance; public bool projectileLocal = true; public bool nativeAdjust;
        public LayerAdjustment global = new LayerAdjustment();
        public LayerAdjustment[] layerAdjustments = new LayerAdjustment[0];
        public float red = 1, green = 1, blue = 1, scale = 1, radius = .2f, speed = 10, size = 2, opacity = .38f;
        public float lifetime = .8f, duration = 2f, amount = 64, growth = 1.4f; public int seed = 12345; public bool customColor;
        /// <summary>
        /// Throws ArgumentException on the first bad field; Load and Initialize rely on this to
        /// reject a preset as a whole.
        /// </summary>
        public void Validate()
        {
            Check(effectFadeSeconds, 0, 30);
            if (effectPlayback != "auto" && effectPlayback != "once" && effectPlayback != "repeat" && effectPlayback != "continuous") throw new ArgumentException("Modo de reproducao invalido.");
            // Missing global or layer lists are replaced with empty ones rather than rejected, so
            // older or minimal JSON still loads.
            if (global == null) global = new LayerAdjustment(); if (layerAdjustments == null) layerAdjustments = new LayerAdjustment[0]; global.Validate();
            if (layerAdjustments.Length > 1024) throw new ArgumentException("Camadas demais.");
            foreach (LayerAdjustment layer in layerAdjustments) { if (layer == null) throw new ArgumentException("Camada inválida."); layer.Validate(); }
            if (schema != 2) throw new ArgumentException("Formato de composição não suportado.");
            if (string.IsNullOrEmpty(prefab)) throw new ArgumentException("Selecione um efeito.");
            // Mode fields are small enumerations: Emit reads shape 0 ring, 1 sphere, 2 cone;
            // emission 0 single burst, 1 stream; movement 0 outward, 1 upward, 2 still.
            if (particleLayer < 0 || particleLayer > 1024 || shape < 0 || shape > 2 || emission < 0 || emission > 1 || movement < 0 || movement > 2 || anchor < 0 || anchor > 1) throw new ArgumentException("Opção inválida no preset.");
            Check(scale, .1f, 3); Check(radius, 0, 5); Check(speed, 0, 30); Check(size, .1f, 6); Check(opacity, 0, 1); Check(lifetime, .1f, 8); Check(duration, .2f, 10); Check(amount, 1, 160); Check(growth, .1f, 3); Check(red, 0, 1); Check(green, 0, 1); Check(blue, 0, 1);
        }
        /// <summary>
        /// NaN and infinity are rejected explicitly, because every comparison with NaN is false and
        /// would otherwise pass the range test.
        /// </summary>
        private static void Check(float n, float min, float max) { if (float.IsNaN(n) || float.IsInfinity(n) || n < min || n > max) throw new ArgumentException("Parâmetro fora dos limites."); }
    }

    /// <summary>
    /// Generated emitter that sprays particles in a ring, sphere or cone using the look of another
    /// particle system, emitting manually and destroying itself once a non-continuous run has
    /// finished.
    /// </summary>
    public sealed class CompositionPreview : MonoBehaviour
    {
        private ParticleSystem particles;
        private Composition config;
        private System.Random random;
        private float elapsed, credit;
        private int emitted;
        private bool continuous, follow;
        /// <summary>
        /// Scales the emission rate in Update; at 1 the rate is full.
        /// </summary>
        internal float FadeMultiplier = 1;
        public int Emitted => emitted;
        /// <summary>
        /// Must be called once before Update does anything; appearance supplies the material, mesh,
        /// colour and sprite-sheet setup.
        /// </summary>
        public void Initialize(Composition value, ParticleSystem appearance, bool sustained = false,
            bool followTransform = false)
        {
            follow = followTransform;
            continuous = sustained;
            value.Validate();
            // A JSON round trip makes a private copy, so later changes to the shared preset do not
            // reach this emitter.
            config = JsonConvert.DeserializeObject<Composition>(JsonConvert.SerializeObject(value));
            // A fixed seed repeats the same random pattern on every play of the same preset.
            random = new System.Random(config.seed);
            particles = gameObject.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Start speed is zero and there is no loop because Emit sets each particle's velocity
            // and size itself.
            var main = particles.main; main.playOnAwake = false; main.loop = false; main.startSpeed = 0;
            main.startLifetime = config.lifetime; main.startSize = config.size;
            main.startColor = config.customColor ?
                new Color(config.red, config.green, config.blue, 1) :
                appearance.main.startColor;
            main.maxParticles = 1600;
            // Following objects simulate in local space so particles move with the object;
            // otherwise they stay where they were emitted.
            main.simulationSpace = follow ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.stopAction = ParticleSystemStopAction.None;
            // Emission and shape modules are off; all particles come from Emit.
            var emission = particles.emission; emission.enabled = false;
            var shape = particles.shape; shape.enabled = false;
            var colors = particles.colorOverLifetime; colors.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha ramps from 0 to opacity by 3% of the lifetime, holds until 35%, then fades to
            // 0 at the end.
            gradient.SetKeys(new []{new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1)},
                new []{new GradientAlphaKey(0, 0), new GradientAlphaKey(config.opacity, .03f),
                       new GradientAlphaKey(config.opacity, .35f), new GradientAlphaKey(0, 1)});
            colors.color = gradient;
            var growth = particles.sizeOverLifetime; growth.enabled = true;
            // Size grows linearly from 1× to the growth factor over each particle's life.
            growth.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, config.growth));
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            var source = appearance.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = source.sharedMaterial;
            // Mesh rendering is kept only when the source uses meshes; any other mode becomes
            // billboards.
            renderer.renderMode = source.renderMode == ParticleSystemRenderMode.Mesh ?
                ParticleSystemRenderMode.Mesh : ParticleSystemRenderMode.Billboard;
            if (renderer.renderMode == ParticleSystemRenderMode.Mesh) renderer.mesh = source.mesh;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            var frames = appearance.textureSheetAnimation; var framesCopy = particles.textureSheetAnimation;
            // Only grid-mode sprite sheets are copied; other sheet modes are left off.
            if (frames.enabled && frames.mode == ParticleSystemAnimationMode.Grid)
            {
                framesCopy.enabled = true; framesCopy.mode = frames.mode;
                framesCopy.numTilesX = frames.numTilesX; framesCopy.numTilesY = frames.numTilesY;
                framesCopy.animation = frames.animation; framesCopy.frameOverTime = frames.frameOverTime;
                framesCopy.startFrame = frames.startFrame; framesCopy.cycleCount = frames.cycleCount;
            }
            particles.Play();
            // Single-burst, non-continuous presets emit everything at once here; rounding turns
            // amount 63.6 into 64 particles.
            if (config.emission == 0 && !continuous) Emit(Mathf.RoundToInt(config.amount), true);
        }
        /// <summary>
        /// Emits count particles; burst mode spaces angles evenly (i/count of a turn), stream mode
        /// picks them at random.
        /// </summary>
        private void Emit(int count, bool burst)
        {
            for (int i = 0; i < count; i++)
            {
                // With count 4 in burst mode the angles are 0, 90, 180 and 270 degrees.
                float angle = (burst ? i / (float)count : (float)random.NextDouble()) * Mathf.PI * 2;
                Vector3 outward;
                if (config.shape == 0) outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                else if (config.shape == 1)
                {
                    // A uniform height y with radius sqrt(1−y²) gives a unit direction on the
                    // sphere.
                    float y = (float)random.NextDouble() * 2 - 1, w = Mathf.Sqrt(1 - y * y);
                    outward = new Vector3(w * Mathf.Cos(angle), y, w * Mathf.Sin(angle));
                }
                else
                {
                    // Picks a point within radius 0.57735 of the +Z axis on the plane z = 1, with
                    // the square root spreading points evenly over that disc; the widest direction
                    // is atan(0.57735), about 30 degrees off +Z.
                    float ray = Mathf.Sqrt((float)random.NextDouble()) * .57735f;
                    outward = new Vector3(ray * Mathf.Cos(angle), ray * Mathf.Sin(angle), 1).normalized;
                }
                // Outward movement follows the spawn direction, upward ignores it, and still emits
                // with no velocity.
                Vector3 velocity = config.movement == 0 ? outward * config.speed :
                                    config.movement == 1 ? Vector3.up * config.speed : Vector3.zero;
                // Spawn offset is radius×scale along the direction, in local space when following
                // and in world space via the transform otherwise.
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = follow ? outward * config.radius * config.scale :
                        transform.TransformPoint(outward * config.radius * config.scale),
                    velocity = follow ? velocity * config.scale :
                        transform.TransformDirection(velocity) * config.scale,
                    startSize = config.size * config.scale
                }, 1);
                emitted++;
            }
        }
        /// <summary>
        /// Streams particles with a fractional credit and ends non-continuous runs once their time
        /// is up.
        /// </summary>
        private void Update()
        {
            if (config == null) return;
            // Clips a non-continuous stream at duration: with duration 2, elapsed 1.98 and a 0.05
            // s frame, dt is 0.02, and afterwards 0.
            float dt = continuous ? Time.deltaTime : Mathf.Min(Time.deltaTime, Mathf.Max(0, config.duration - elapsed));
            elapsed += Time.deltaTime;
            if ((continuous || config.emission == 1) && dt > 0)
            {
                // Continuous bursts become amount/lifetime per second (64/0.8 = 80/s, about 64
                // alive at once); streams emit amount per second.
                credit += dt * FadeMultiplier * (continuous && config.emission == 0 ?
                    config.amount / Mathf.Max(.1f, config.lifetime) : config.amount);
                int count = Mathf.FloorToInt(credit);
                credit -= count;
                Emit(count, false);
            }
            // Expected lifetime: a burst lasts one particle lifetime, a stream its duration plus
            // one lifetime; 0.2 s of slack lets the last particles fade out.
            float limit = config.emission == 0 ? config.lifetime : config.duration + config.lifetime;
            if (!continuous && elapsed > limit + .2f) Destroy(gameObject);
        }
    }
}

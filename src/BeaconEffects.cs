/*
 * Builds a stripped copy of the game's lightning visual and plays beacon impact effects at a
 * point, with a coroutine that checks the effect presets. BeaconEffects.Play only creates a stage
 * object. On its first frame, BeaconImpactStage plays the preset visuals and sound, and calls
 * PlayDefault for any part the preset did not supply. PlayDefault clones the template that Prepare
 * builds once. The static counters Plays, Safe and LastEffect are shared with BeaconEffectsTest,
 * which rewrites the preset JSON files and reads those counters to tell which path ran.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

internal static class BeaconEffects
{
    /// <summary>
    /// holder is an inactive parent kept across scene loads, so the template under it never runs or
    /// renders; template is the cleaned copy cloned for every default impact.
    /// </summary>
    private static GameObject holder, template;
    /// <summary>
    /// Plays counts only PlayDefault instances, so it rises only when the fallback path runs.
    /// </summary>
    internal static int ParticleCount, AudioCount, Plays;
    /// <summary>
    /// True only when no Aoe, ZNetView or Collider is left on the template after stripping.
    /// </summary>
    internal static bool Safe;
    internal static GameObject LastEffect;

    internal static void Prepare()
    {
        // The template is built once; later calls return here, and a destroyed template counts as
        // missing through Unity's bool conversion.
        if (template) return;
        Incinerator incinerator = PrefabManager.Instance.GetPrefab("incinerator")
            .GetComponent<Incinerator>();
        // Reads m_lightingAOEs by field name through reflection; a null result throws below rather
        // than leaving template unset.
        GameObject vanilla = (GameObject)HarmonyLib.AccessTools
            .Field(typeof(Incinerator), "m_lightingAOEs").GetValue(incinerator);
        if (!vanilla) throw new InvalidOperationException("Obliterator lightning visual missing");
        holder = new GameObject("RenteNix_BeaconTemplates");
        holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        // Instantiating under the inactive holder keeps the copy's components from waking while
        // they are stripped.
        template = UnityEngine.Object.Instantiate(vanilla, holder.transform, false);
        template.name = "RenteNix_BeaconVisual";
        // Only ZSFX and LightFlicker scripts survive; every other behaviour is destroyed, and the
        // colliders and rigidbodies after it, so a clone cannot hit or be pushed. DestroyImmediate
        // lets the counts below see the removals at once.
        foreach (MonoBehaviour mono in template.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(mono is ZSFX) && !(mono is LightFlicker))
                UnityEngine.Object.DestroyImmediate(mono);
        foreach (Collider collider in template.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);
        foreach (Rigidbody body in template.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);
        foreach (ParticleSystem particle in template.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            // One-shot particles with no delay and no stop action, so the object lives until the
            // timed Destroy in PlayDefault.
            main.loop = false; main.startDelay = 0f; main.stopAction = ParticleSystemStopAction.None;
            Plugin.instance.InfoLog("RENTENIX_BEACON_PARTICLE name=" + particle.name + " local=" +
                particle.transform.localPosition + " size=" + main.startSize.constantMax);
        }
        foreach (ZSFX sound in template.GetComponentsInChildren<ZSFX>(true))
        {
            // Volumes drop to 65%, for example 1.0 becomes 0.65.
            sound.m_minVol *= 0.65f; sound.m_maxVol *= 0.65f;
            sound.m_maxDelay = sound.m_minDelay = 0f; sound.m_useVibration = false;
        }
        template.SetActive(false);
        ParticleCount = template.GetComponentsInChildren<ParticleSystem>(true).Length;
        AudioCount = template.GetComponentsInChildren<ZSFX>(true).Sum(s =>
            s.m_audioClips.Count(c => c));
        Safe = template.GetComponentsInChildren<Aoe>(true).Length == 0 &&
            template.GetComponentsInChildren<ZNetView>(true).Length == 0 &&
            template.GetComponentsInChildren<Collider>(true).Length == 0;
        Plugin.instance.InfoLog("RENTENIX_BEACON_EFFECT source=" + vanilla.name +
            " particles=" + ParticleCount + " audio=" + AudioCount + " safe=" + Safe);
    }

    internal static void Play(Vector3 point)
    {
        // With no graphics nothing is created, so Plays stays unchanged; the headless branch of
        // the test relies on this.
        if (!NetworkMagic.Graphics) return;
        GameObject stage = new("AncientRunes_BeaconImpact") { transform = { position = point } };
        stage.AddComponent<BeaconImpactStage>();
    }

    /// <summary>
    /// visuals and audio say which parts of the default effect to keep; the rest is removed from
    /// this clone only.
    /// </summary>
    internal static void PlayDefault(Vector3 point, bool visuals, bool audio)
    {
        Prepare();
        // The clone starts inactive like its template, so the removals below take effect before
        // SetActive starts anything.
        LastEffect = UnityEngine.Object.Instantiate(template, point, Quaternion.identity);
        if (!audio)
            foreach (ZSFX sound in LastEffect.GetComponentsInChildren<ZSFX>(true))
                UnityEngine.Object.DestroyImmediate(sound);
        if (!audio)
            foreach (AudioSource source in LastEffect.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(source);
        if (!visuals)
        {
            foreach (ParticleSystem particle in LastEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // playOnAwake is cleared so activation cannot restart the particles that are
                // stopped and cleared here.
                var main = particle.main; main.playOnAwake = false;
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (Renderer renderer in LastEffect.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (Light light in LastEffect.GetComponentsInChildren<Light>(true)) light.enabled = false;
        }
        LastEffect.SetActive(true); Plays++;
        // Every default instance is destroyed after 8 seconds.
        UnityEngine.Object.Destroy(LastEffect, 8f);
    }
}

/// <summary>
/// Stage object that exists for one frame: its Start chooses between preset and default effects and
/// then destroys itself.
/// </summary>
internal sealed class BeaconImpactStage : UnityEngine.MonoBehaviour
{
    private void Start()
    {
        bool visuals = PresetVfx.CombustionPreset.Play(transform.position, "BeaconImpact");
        bool sound = RuneAudio.HasOverride("BeaconImpact");
        RuneAudio.Play("BeaconImpact", transform.position, null);
        // The flags are inverted, so the default fills only the missing parts. For example, preset
        // visuals with no sound override call PlayDefault(pos, false, true) and play only the
        // default sound.
        if (!visuals || !sound) BeaconEffects.PlayDefault(transform.position, !visuals, !sound);
        Destroy(gameObject);
    }
}

/// <summary>
/// Check throws to abort the coroutine; the finally block still restores both preset files.
/// </summary>
internal static class BeaconEffectsTest
{
    private static void Check(bool ok, string text)
    {
        if (!ok) throw new Exception(text);
        Plugin.instance.InfoLog("BEACON_EFFECT_PASS " + text);
    }

    internal static System.Collections.IEnumerator Run(Player player)
    {
        // Both files are read before the try, so a missing file throws before anything is
        // overwritten.
        string dir = System.IO.Path.GetDirectoryName(
            PresetVfx.CombustionPreset.LabOverride);
        string path = System.IO.Path.Combine(dir, "BeaconImpact.json");
        string cast = System.IO.Path.Combine(dir, "BeaconCast.json");
        byte[] original = System.IO.File.ReadAllBytes(path);
        byte[] originalCast = System.IO.File.ReadAllBytes(cast);
        try
        {
            // useDefault makes both presets fall back, so the default path and the Plays counter
            // run.
            System.IO.File.WriteAllText(path, "{\"useDefault\":true}");
            System.IO.File.WriteAllText(cast, "{\"useDefault\":true}");
            int before = BeaconEffects.Plays;
            BeaconEffects.Play(player.transform.position);
            // Two frames let the stage's Start run before the counters are read.
            yield return null; yield return null;
            if (!NetworkMagic.Graphics)
            {
                Check(BeaconEffects.Plays == before, "headless skips impact");
                yield break;
            }
            Check(BeaconEffects.Plays == before + 1 && BeaconEffects.Safe, "default harmless lightning preserved");
            float health = player.GetHealth();
            // The preset asks for continuous playback, yet the check below expects LastPlayback to
            // be "once".
            System.IO.File.WriteAllText(path,
                "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
            BeaconEffects.Play(player.transform.position);
            yield return null; yield return null;
            Check(PresetVfx.CombustionPreset.LastInstance &&
                PresetVfx.CombustionPreset.LastPlayback == "once",
                "hot reload impact is one shot");
            Check(PresetVfx.CombustionPreset.LastInstance.GetComponentsInChildren<Aoe>(true).Length == 0,
                "custom impact has no damage components");
            // Copies the custom impact preset into the cast file so the cast stage loads its own
            // instance.
            System.IO.File.WriteAllText(cast, System.IO.File.ReadAllText(path));
            RuneStageBurst.Play("BeaconCast", player.GetCenterPoint());
            yield return null; yield return null;
            Check(PresetVfx.CombustionPreset.LastInstance, "independent cast preset loaded");
            Check(player.GetHealth() == health, "visual stages do not damage caster");
            System.IO.File.WriteAllText(path, "{\"useDefault\":true}");
            before = BeaconEffects.Plays;
            BeaconEffects.Play(player.transform.position); yield return null; yield return null;
            Check(BeaconEffects.Plays == before + 1, "restore default without restart");
        }
        finally
        {
            // The original bytes are written back on success, on a failed Check and on the early
            // yield break.
            System.IO.File.WriteAllBytes(path, original);
            System.IO.File.WriteAllBytes(cast, originalCast);
        }
    }
}

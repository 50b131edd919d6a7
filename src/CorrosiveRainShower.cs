/*
 * Builds a spell's visuals from copies of existing prefabs. The shower creates the cloud component
 * as a child in Start. After FormSeconds it attaches its stage, copies the rain template and
 * records each particle system's base rate, then refits those systems whenever Radius or
 * CloudHeight changes. The cloud fits its puffs to the radius, follows CloudHeight, and eases its
 * glow renderers toward a day or night level through a property block. The mark copies the wet
 * status effect's first particle-bearing start prefab, tints it and follows its target. Each End
 * runs once, detaches the copy so live particles can finish, and destroys its own object.
 */
using System.Collections.Generic;
using System.Linq;
using RenteNix.Test.PresetVfx;
using UnityEngine;

namespace RenteNix.Test;

// The visuals are taken from the game's own prefabs and edited before they play.
// The rain column above the caster and the cloud it falls from are refit live to the
// rune's Radius and CloudHeight. Emission scales by ground area, and lifetimes cover the
// fall from the cloud at each preset's measured speed. A struck target gets a brief drip
// mark made from the wet status effect's prefab.

/// <summary>The CorrosiveRain AoE's rain column above the caster.</summary>
internal sealed class CorrosiveRainShower : MonoBehaviour
{
    /// <summary>
    /// Read every LateUpdate and passed on to the cloud, so a change is picked up on the next frame
    /// and triggers a refit.
    /// </summary>
    internal float Radius = 8f;

    // Each child system's emission rate scales from its preset value by area. Lifetimes
    // are set from the fit height over the measured fall speed.
    private float fittedRadius = -1f;
    private float fittedHeight = -1f;
    /// <summary>
    /// Parallel lists filled together in StartRain: index i names the same system in both and also
    /// picks NativeFall[i] and NativeAreas[i], so the order from GetComponentsInChildren matters.
    /// </summary>
    private readonly List<ParticleSystem> systems = [];
    private readonly List<float> baseRates = [];

    internal Player Caster;
    private GameObject native;
    private RuneStageVisual stage;
    private AudioSource loop;
    private bool raining;
    // The cloud gathers first and the rain starts this long after it.
    internal const float FormSeconds = 1f;
    /// <summary>
    /// Set in Start; LateUpdate starts the rain on the first frame at or after this time.
    /// </summary>
    private float rainAt;
    private CorrosiveRainCloudVisual cloud;
    internal bool Raining => raining;
    internal CorrosiveRainCloudVisual Cloud => cloud;
    /// <summary>
    /// -1 when there is no rain copy, for example under a custom preset or before the rain starts.
    /// </summary>
    internal float RainHeight => native ? native.transform.localPosition.y : -1f;
    internal bool HasNative => native;
    internal bool Custom => stage && stage.Custom;
    /// <summary>
    /// Destroyed systems are skipped in both counts rather than throwing.
    /// </summary>
    internal int Emitting => systems.Count(ps => ps && ps.isEmitting);
    internal int Alive => systems.Sum(ps => ps ? ps.particleCount : 0);
    private bool ended;

    /// <summary>
    /// Unity runs Start before this object's first LateUpdate, so the cloud and rainAt exist by the
    /// time LateUpdate reads them.
    /// </summary>
    private void Start()
    {
        // The cloud over the rain, a child of its own so it ends on its own beat.
        var cloudGo = new GameObject("AncientRunes_CorrosiveRainCloud");
        cloudGo.transform.SetParent(transform, false);
        cloud = cloudGo.AddComponent<CorrosiveRainCloudVisual>();
        cloud.Radius = Radius;
        // For example, created at time 10, the rain starts on the first LateUpdate at or after 11.
        rainAt = Time.time + FormSeconds;
    }

    /// <summary>
    /// Runs once, because raining is set first and LateUpdate only calls it while raining is false.
    /// </summary>
    private void StartRain()
    {
        raining = true;
        // The stage is attached before the custom check, so a custom preset still gets its stage.
        stage = RuneStageVisual.Attach(transform, "CorrosiveRainArea");
        // The stage sits halfway up to the cloud.
        stage.transform.localPosition = Vector3.up * (CorrosiveRain.CloudHeight.Value * 0.5f);
        // This return also skips the looping sound below. native stays null, so LateUpdate never
        // refits and End has no copy to detach.
        if (CombustionPreset.HasCustom("CorrosiveRainArea")) return;
        var template = CorrosiveRainNative.Template;
        // With no template there are no rain particles, but the sound can still play.
        if (template)
        {
            native = Instantiate(template, transform, false);
            native.name = "AncientRunes_NativeBonemassRain";
            foreach (var ps in native.GetComponentsInChildren<ParticleSystem>(true))
            {
                systems.Add(ps);
                baseRates.Add(Rate(ps));
            }

            // Fitting before SetActive and Play means no particle is emitted with the template's
            // own settings.
            Fit();
            native.SetActive(true);
            // Play(false) starts only that one system, so every collected system is played on its
            // own.
            foreach (var ps in systems) ps.Play(false);
        }

        // The native looping rain sound, sized to this rain's radius - an audio override
        // for this rune skips it.
        if (!RuneAudio.HasOverride("CorrosiveRainArea") && CorrosiveRainNative.Loop)
        {
            loop = gameObject.AddComponent<AudioSource>();
            loop.clip = CorrosiveRainNative.Loop;
            loop.loop = true;
            loop.spatialBlend = 1f;
            loop.rolloffMode = AudioRolloffMode.Linear;
            // With Radius 8 the sound is at full volume within 8 units and falls off linearly to
            // silence at 34.
            loop.minDistance = Radius;
            loop.maxDistance = Radius * 3f + 10f;
            loop.volume = Mathf.Clamp01(CorrosiveRainNative.LoopVolume);
            // The ambient mixer group is only assigned when the audio manager exists; otherwise
            // the source keeps its default output.
            var mix = AudioMan.instance ? AudioMan.instance.m_ambientMixer : null;
            if (mix) loop.outputAudioMixerGroup = mix;
            loop.Play();
        }
    }

    private void LateUpdate()
    {
        // A lost caster ends the whole effect. Nothing is fitted or moved after that.
        if (ended) return;
        // Kept upright over the caster; the cloud follows the radius and the rain is
        // refit when the radius or the cloud height changes.
        if (!Caster) { End(); return; }
        // Cancels the parent's rotation every frame, so the column stays vertical.
        transform.rotation = Quaternion.identity;
        if (cloud) cloud.Radius = Radius;
        if (!raining && Time.time >= rainAt) StartRain();
        // The 0.01 tolerance keeps tiny float changes from rebuilding every module each frame.
        if (native)
            if (Mathf.Abs(fittedRadius - Radius) > 0.01f
                || Mathf.Abs(fittedHeight - CorrosiveRain.CloudHeight.Value) > 0.01f)
                Fit();
    }

    internal void End()
    {
        // The guard makes repeated calls, and the lost-caster path, run the teardown only once.
        if (ended) return;
        ended = true;
        // The cloud detaches its own copy before this object, and the cloud as its child, are
        // destroyed.
        if (cloud) cloud.End(); // its own children: ends on its own beat
        if (stage) Destroy(stage.gameObject);
        if (loop) Destroy(loop);
        // Detached and stopped emitting, so the falling streaks finish before the copy goes.
        if (native)
        {
            // Keeping the world position and leaving the hierarchy lets Destroy(gameObject) below
            // skip the copy. For example, at height 20 and speed 10 a streak lives 2.6 s, which
            // fits inside the 4 s delay.
            native.transform.SetParent(null, true);
            foreach (var ps in systems)
                if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(native, 4f);
        }

        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Covers destruction that bypasses End. After End the copy has no parent, so it is left to
        // its timed destroy.
        if (native && native.transform.parent == transform) Destroy(native);
    }

    private static float Rate(ParticleSystem ps)
    {
        var m = ps.emission.rateOverTime;
        // A rate that is random between two constants returns its upper bound, so a 20 to 40 range
        // gives 40.
        return m.mode != ParticleSystemCurveMode.Constant ? m.constantMax : m.constant;
    }

    private void Fit()
    {
        fittedRadius = Radius;
        fittedHeight = CorrosiveRain.CloudHeight.Value;
        // The rain copy sits 0.5 below the cloud height, so streaks appear just under the cloud.
        native.transform.localPosition = Vector3.up * (fittedHeight - 0.5f);
        // Sub-emitters are skipped: their timing is relative to their parent's spawn.
        var subs = new HashSet<ParticleSystem>();
        foreach (var ps in systems)
        {
            var sem = ps.subEmitters;
            // Systems used as sub-emitters are collected fresh on every call. The continue below
            // skips their whole iteration, emission included, so they keep the preset's values.
            if (!sem.enabled) continue;
            for (int i = 0; i < sem.subEmittersCount; i++)
            {
                var s = sem.GetSubEmitterSystem(i);
                if (s) subs.Add(s);
            }
        }
        for (int i = 0; i < systems.Count; i++)
        {
                var ps = systems[i];
                if (subs.Contains(ps)) continue;

                var main = ps.main;
                // Each preset's measured fall speed; the lifetime covers the fall from the
                // cloud height plus a margin.
                float speed = i < CorrosiveRainNative.NativeFall.Count ? CorrosiveRainNative.NativeFall[i] : 10f;
                // World simulation means streaks already falling stay in place when the caster
                // moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                main.prewarm = false;
                main.scalingMode = ParticleSystemScalingMode.Local;
                // With start speed and gravity at zero, velocityOverLifetime alone moves the
                // particles: straight down at the measured speed.
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
                main.startLifetime = new ParticleSystem.MinMaxCurve((fittedHeight + 6f) / speed);
                // Smaller particles for the small runes.
                if (main.startSize.constantMax > Radius * 0.5f)
                    main.startSize = new ParticleSystem.MinMaxCurve(Radius * 0.5f);
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(0f);
                vel.y = new ParticleSystem.MinMaxCurve(-speed);
                vel.z = new ParticleSystem.MinMaxCurve(0f);
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = Radius;
                shape.radiusThickness = 1f;
                shape.arc = 360f;
                shape.position = Vector3.zero;
                // Turning the circle 90 degrees about X lays the emitter flat, so the rain falls
                // from a horizontal disk of the full radius.
                shape.rotation = new Vector3(90f, 0f, 0f);
                shape.scale = Vector3.one;
                // Child systems are recentred on their parent.
                if (ps.transform != native.transform)
                {
                    ps.transform.localPosition = Vector3.zero;
                    ps.transform.localRotation = Quaternion.identity;
                }
            var emission = ps.emission;
            emission.enabled = true;
            // The preset's authored rate scaled from its native area to this area.
            float area = Mathf.PI * Radius * Radius;
            float nativeArea = i < CorrosiveRainNative.NativeAreas.Count ? CorrosiveRainNative.NativeAreas[i] : 100f;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(baseRates[i] * area / nativeArea, 0, 3000));
            // Never lowered. For the example above: ceil(100.5 × 2.6 × 1.5) + 10 = 402.
            main.maxParticles = Mathf.Max(main.maxParticles, Mathf.CeilToInt(baseRates[i] * area / nativeArea * main.startLifetime.constantMax * 1.5f) + 10);
        }
    }
}

/// <summary>The cloud the rain falls from: the native cloud puffs, darkened, with
/// glowing puffs that dim through the day; its area follows the radius.</summary>
internal sealed class CorrosiveRainCloudVisual : MonoBehaviour
{
    /// <summary>
    /// Overwritten by the shower every frame, and checked against the fitted value in LateUpdate.
    /// </summary>
    internal float Radius = 8f;
    private GameObject native;
    private RuneStageVisual stage;
    private bool ended;
    /// <summary>
    /// -1 means not fitted yet. Start sets fittedHeight to the current height.
    /// </summary>
    private float fittedRadius = -1f;
    private float fittedHeight = -1f;
    /// <summary>
    /// An empty array keeps the count properties and the Fit loop valid before Start or when no
    /// copy is made.
    /// </summary>
    private ParticleSystem[] systems = System.Array.Empty<ParticleSystem>();
    // The glowing puffs are dimmed by day and reach full glow otherwise, easing toward
    // the target and updated only on change.
    internal const float Darken = 0.4f; // multiplier on the native cloud's colors
    /// <summary>
    /// Also a factor in Count, so it sets the puff density as well as the daytime glow.
    /// </summary>
    internal const float DayGlow = 0.3f;
    /// <summary>
    /// Alpha for the glow renderers, from 0 to 1. Start sets it straight to the target, so the
    /// first frame has no fade.
    /// </summary>
    internal float GlowLevel = 1f;
    private ParticleSystemRenderer[] glowRenderers = System.Array.Empty<ParticleSystemRenderer>();
    internal static readonly Color Glow = new(0.2f, 0.4f, 0.12f, 0.3f);
    private MaterialPropertyBlock block;
    internal bool HasNative => native;
    internal bool Custom => stage && stage.Custom;
    internal int Puffs => systems.Where(ps => ps && !IsGlow(ps)).Sum(ps => ps.particleCount);
    internal int GlowPuffs => systems.Where(ps => ps && IsGlow(ps)).Sum(ps => ps.particleCount);
    internal bool Emitting => systems.Any(ps => ps && ps.isEmitting);
    /// <summary>
    /// Glow systems are picked out purely by object name within the copied template.
    /// </summary>
    private static bool IsGlow(ParticleSystem ps) => ps.gameObject.name == "AncientRunes_CloudGlow";
    private static float GlowTarget()
        => EnvMan.instance && EnvMan.IsDaylight() ? DayGlow : 1f;
    // The glow's level goes to the renderers as a per-renderer color alpha.
    private void ApplyGlow()
    {
        block ??= new MaterialPropertyBlock();
        foreach (var r in glowRenderers)
        {
            if (!r) continue;
            // The block is read back first, so other per-renderer properties survive; only _Color
            // changes, to white with the glow level as alpha.
            r.GetPropertyBlock(block);
            block.SetColor("_Color", new Color(1f, 1f, 1f, GlowLevel));
            r.SetPropertyBlock(block);
        }
    }

    private void Start()
    {
        // The height is applied before the custom check, so a custom cloud still sits at
        // CloudHeight.
        transform.localPosition = Vector3.up * CorrosiveRain.CloudHeight.Value;
        transform.rotation = Quaternion.identity; // the caster's orientation never tilts it
        fittedHeight = CorrosiveRain.CloudHeight.Value;
        stage = RuneStageVisual.Attach(transform, "CorrosiveRainCloud");
        // With no copy, glowRenderers stays empty, so LateUpdate only follows the height.
        if (CombustionPreset.HasCustom("CorrosiveRainCloud")) return;
        var template = CorrosiveRainNative.CloudTemplate;
        if (!template) return;
        native = Instantiate(template, transform, false);
        native.name = "AncientRunes_NativeBonemassCloud";
        systems = native.GetComponentsInChildren<ParticleSystem>(true);
        glowRenderers = [.. systems
            .Where(IsGlow)
            .Select(ps => ps.GetComponent<ParticleSystemRenderer>())
            .Where(r => r)];
        // ApplyGlow runs before Fit, which is why the glow alpha is already set when the first
        // puffs appear.
        GlowLevel = GlowTarget();
        ApplyGlow();
        Fit();
        native.SetActive(true);
        // Play, then emit an initial fill so the cloud starts formed.
        foreach (var ps in systems)
        {
            ps.Play(false);
            // Each system is filled separately. At Radius 8, Count is 17, so ceil(11.9) = 12 puffs
            // per system.
            ps.Emit(Mathf.CeilToInt(Count() * 0.7f));
        }
    }

    // Count: one density over the disk's area, clamped.
    private int Count()
        => Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * Radius * Radius / 3.5f * DayGlow), 8, 80);

    private void Fit()
    {
        // Height is not refit here. Local simulation makes existing puffs move with the transform
        // when the height changes.
        bool first = fittedRadius < 0f;
        fittedRadius = Radius;
        foreach (var ps in systems)
        {
            var main = ps.main;
            main.loop = true;
            main.prewarm = false;
            main.stopAction = ParticleSystemStopAction.None;
            main.startDelay = 0f;
            main.duration = 5f;
            // Local space keeps the puffs attached to the cloud transform as it follows the
            // caster.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.25f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
            // At Radius 8 the puffs are 4.4 to 6.4 wide.
            main.startSize = new ParticleSystem.MinMaxCurve(Radius * 0.55f, Radius * 0.8f);
            // Never lowered, and at least twice Count. At Radius 8 that is at least 34.
            main.maxParticles = Mathf.Max(main.maxParticles, Count() * 2);
            // The glow puffs take the glow color, the rest their own colors darkened on the first
            // fit only.
            main.startColor = IsGlow(ps)
                ? new ParticleSystem.MinMaxGradient(Glow)
                : first ? Darker(main.startColor) : main.startColor;
            var cloudShape = ps.shape;
            cloudShape.enabled = true;
            cloudShape.shapeType = ParticleSystemShapeType.Circle;
            // At Radius 8 the puffs spawn within 6.8 units of the centre, so their size carries
            // the cloud to about the rain's radius.
            cloudShape.radius = Radius * 0.85f;
            cloudShape.radiusThickness = 1f;
            cloudShape.arc = 360f;
            cloudShape.rotation = new Vector3(90f, 0f, 0f);
            cloudShape.position = Vector3.zero;
            cloudShape.scale = Vector3.one;
            var vel = ps.velocityOverLifetime;
            // Turned off so any drift authored in the template cannot carry the puffs away.
            vel.enabled = false;
            var emission = ps.emission;
            emission.enabled = true;
            // Count / 6 per second against lifetimes of 5 to 7 s keeps about Count puffs alive. At
            // Radius 8 that is about 2.8 per second.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Count() / 6f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
        }
    }

    // Every native color multiplied by Darken, alpha untouched; gradients are flattened
    // to one tone.
    private static ParticleSystem.MinMaxGradient Darker(ParticleSystem.MinMaxGradient c)
    {
        switch (c.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Dim(c.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Dim(c.colorMin), Dim(c.colorMax));
            // Gradient and other modes become one fixed tone, dimmed to about (0.18, 0.22, 0.14).
            default:
                return new ParticleSystem.MinMaxGradient(Dim(new Color(0.45f, 0.55f, 0.35f, 1f)));
        }
    }

    private static Color Dim(Color c)
        => new(c.r * Darken, c.g * Darken, c.b * Darken, c.a);

    private void LateUpdate()
    {
        if (ended) return;
        transform.rotation = Quaternion.identity; // the caster's orientation never tilts it
        // The cloud's height follows CloudHeight, its area the radius.
        float h = CorrosiveRain.CloudHeight.Value;
        // Same 0.01 tolerance as the radius check below, so only real height changes move the
        // cloud.
        if (Mathf.Abs(h - fittedHeight) > 0.01f)
        {
            fittedHeight = h;
            transform.localPosition = Vector3.up * h;
        }
        if (native && Mathf.Abs(fittedRadius - Radius) > 0.01f) Fit();
        // The glow eases toward its day/night target, applied only on change.
        if (glowRenderers.Length == 0) return;
        float target = GlowTarget();
        // Moves at 0.5 per second, so a change from 1 down to the 0.3 day level takes 1.4 s.
        float next = Mathf.MoveTowards(GlowLevel, target, Time.deltaTime * 0.5f);
        if (Mathf.Abs(next - GlowLevel) > 0.0001f) { GlowLevel = next; ApplyGlow(); }
    }

    internal void End()
    {
        if (ended) return;
        ended = true;
        if (stage) Destroy(stage.gameObject);
        if (native)
        {
            // Detached in place and stopped emitting, so the puffs fade out before it goes.
            var kept = native.transform.position;
            native.transform.SetParent(null, true);
            native.transform.position = kept;
            foreach (var ps in systems)
                if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The 8 s delay is longer than the longest puff lifetime Fit sets, 7 s.
            Destroy(native, 8f);
        }
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Removes a copy that is still parented when destruction bypassed End. A detached copy is
        // left to its timed destroy.
        if (native && native.transform.parent == transform) Destroy(native);
    }
}

/// <summary>A brief mark on a struck target - the drip prefab the wet status effect
/// uses, tinted acid green and following the target.</summary>
internal sealed class CorrosiveRainMark : MonoBehaviour
{
    /// <summary>
    /// Must be set before Start. A missing target ends the mark at once.
    /// </summary>
    internal Character Target;
    private GameObject native;
    private RuneStageVisual stage;
    private bool ended;

    internal bool HasNative => native;
    internal bool Custom => stage && stage.Custom;
    internal static readonly Color Acid = new(0.55f, 1f, 0.2f, 1f);

    private static GameObject drips;
    /// <summary>
    /// The lookup runs once per process. Its result, including null, is kept for every later mark.
    /// </summary>
    private static bool tried;
    internal static GameObject Drips
    {
        get
        {
            if (!tried)
            {
                tried = true;
                var se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect("Wet".GetStableHashCode()) : null;
                // The status effect is found by the stable hash of its name. The first
                // start-effect prefab with a particle system anywhere beneath it is taken.
                drips = se && se.m_startEffects != null && se.m_startEffects.m_effectPrefabs != null
                    ? se.m_startEffects.m_effectPrefabs.Where(e => e != null && e.m_prefab && e.m_prefab.GetComponentInChildren<ParticleSystem>(true)).Select(e => e.m_prefab).FirstOrDefault() : null;
            }
            return drips;
        }
    }

    private void Start()
    {
        if (!Target) { End(); return; }
        transform.position = Target.GetCenterPoint();
        stage = RuneStageVisual.Attach(transform, "CorrosiveRainTarget");
        // The stage is attached first, so a custom preset or a missing drip prefab still leaves
        // the stage showing.
        if (CombustionPreset.HasCustom("CorrosiveRainTarget") || !Drips) return;
        native = IceBreath.NativeCopy(Drips, transform);
        // When the copy is null the mark keeps only its stage, and End has nothing to detach.
        if (!native) return;
        native.name = "AncientRunes_NativeAcidDrips";
        // Sized to the target, clamped.
        float s = Mathf.Clamp(Target.GetRadius() * 2f, 0.6f, 4f);
        native.transform.localScale = Vector3.one * s;
        foreach (var ps in native.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.loop = true;
            main.stopAction = ParticleSystemStopAction.None;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy; // the scale above applies to every child system
            main.startColor = Tint(main.startColor);
        }
        native.SetActive(true);
        foreach (var ps in native.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
    }

    // Recolor the prefab's colors to the acid color, keeping their alpha.
    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient c)
    {
        switch (c.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Mix(c.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Mix(c.colorMin), Mix(c.colorMax));
            default:
                // Gradient and other modes become plain acid green with alpha 1.
                return new ParticleSystem.MinMaxGradient(Mix(Color.white));
        }
    }

    private static Color Mix(Color c)
        => new(Acid.r, Acid.g, Acid.b, c.a);

    private void LateUpdate()
    {
        // The mark follows the target's centre until End. A lost target leaves it at its last
        // position.
        if (!ended && Target) transform.position = Target.GetCenterPoint();
    }

    internal void End()
    {
        if (ended) return;
        ended = true;
        if (stage) Destroy(stage.gameObject);
        if (native)
        {
            native.transform.SetParent(null, true);
            foreach (var ps in native.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The copy is detached first so Destroy(gameObject) leaves it alone, and drips already
            // falling get 3 s to finish.
            Destroy(native, 3f);
        }
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Only a copy still parented here is removed; after End the timed destroy handles it.
        if (native && native.transform.parent == transform) Destroy(native);
    }
}

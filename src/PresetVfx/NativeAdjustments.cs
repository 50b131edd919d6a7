/*
 * Parts of the preset player that CombustionPreset.Play calls: the per-layer multipliers a preset
 * applies to a copied native particle prefab, the fade that lowers an effect in its last seconds,
 * and the owner of materials made for a preview.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenteNix.Test.PresetVfx
{
    /// <summary>
    /// Multipliers for one particle system of a native prefab, named by its path under the copy
    /// (key); the preset's global adjustment has no key and applies to every system.
    /// </summary>
    [Serializable]
    public sealed class LayerAdjustment
    {
        public string key = "";
        public float speed = 1, size = 1, lifetime = 1, rate = 1;

        public void Validate()
        {
            foreach (float n in new[] { speed, size, lifetime, rate })
                if (float.IsNaN(n) || n < 0 || n > 10) throw new ArgumentException("Ajuste de camada fora dos limites.");
        }
    }

    internal static class NativeAdjustments
    {
        internal static ParticleSystem.MinMaxCurve Multiply(ParticleSystem.MinMaxCurve curve, float factor)
        {
            curve.constantMin *= factor;
            curve.constantMax *= factor;
            curve.curveMultiplier *= factor;
            return curve;
        }

        /// <summary>
        /// Path of the system's object below root, e.g. "Flames/Sparks"; the root itself gives "".
        /// </summary>
        internal static string Key(ParticleSystem system, Transform root)
        {
            string path = "";
            for (Transform t = system.transform; t && t != root; t = t.parent)
                path = path.Length == 0 ? t.name : t.name + "/" + path;
            return path;
        }

        internal static void Apply(ParticleSystem system, LayerAdjustment global, LayerAdjustment layer)
        {
            var main = system.main;
            main.startSpeed = Multiply(main.startSpeed, global.speed * layer.speed);
            main.startSize = Multiply(main.startSize, global.size * layer.size);
            main.startLifetime = Multiply(main.startLifetime, global.lifetime * layer.lifetime);
            var emission = system.emission;
            emission.rateOverTime = Multiply(emission.rateOverTime, global.rate * layer.rate);
        }
    }

    /// <summary>
    /// Lowers an effect over its last fadeSeconds: Factor runs from 1 to 0 and scales the emission
    /// of every system below it. A poison cloud's effect fades towards the cloud's end; any other
    /// effect towards the end of its live time.
    /// </summary>
    internal sealed class VisualFade : MonoBehaviour
    {
        internal float Factor = 1;
        private string stage;
        private float fadeSeconds, end;
        private readonly Dictionary<ParticleSystem, float> rates = new Dictionary<ParticleSystem, float>();

        internal static VisualFade Attach(GameObject instance, string stage, float fadeSeconds, float live)
        {
            var fade = instance.AddComponent<VisualFade>();
            fade.stage = stage;
            fade.fadeSeconds = fadeSeconds;
            fade.end = Time.time + live;
            return fade;
        }

        private void Update()
        {
            PoisonCloud cloud = stage == "PoisonCloud" ? GetComponentInParent<PoisonCloud>() : null;
            float remaining = cloud ? (cloud.End - PoisonNova.Now) / (float)TimeSpan.TicksPerSecond : end - Time.time;
            Factor = fadeSeconds <= 0 ? (remaining > 0 ? 1 : 0) : Mathf.Clamp01(remaining / fadeSeconds);
            var preview = GetComponent<CompositionPreview>();
            if (preview) preview.FadeMultiplier = Factor;
            // The effect's systems are fixed once it plays, so their own rates are read on the first frame.
            if (rates.Count == 0)
                foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
                    rates[system] = system.emission.rateOverTimeMultiplier;
            foreach (var pair in rates)
            {
                if (!pair.Key) continue;
                var emission = pair.Key.emission;
                emission.rateOverTimeMultiplier = pair.Value * Factor;
            }
        }
    }

    /// <summary>
    /// Owns materials made for a preview copy, so a failed play can destroy them with the copy.
    /// </summary>
    internal sealed class PreviewMaterials : MonoBehaviour
    {
        internal readonly List<Material> Owned = new List<Material>();

        internal void Release()
        {
            foreach (Material material in Owned) if (material) Destroy(material);
            Owned.Clear();
        }
    }
}

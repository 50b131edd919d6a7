/*
 * Lazily builds two inactive templates from the game's own assets, each only once. The rain
 * template copies the particle prefabs of the "Bonemass" environment. The cloud template copies
 * the smoke particle of the Bonemass boss's aoe attack projectile, plus, when an unlit
 * "Yaggesmoke" material exists, a glow twin using a recoloured copy of it. Reading Template or
 * CloudTemplate triggers preparation; the tried flags are set first, so a failed attempt is never
 * repeated. The Report, CloudReport and GlowReport strings record what was found or why a step
 * failed. Preparing the rain also records per-system area and fall estimates, and the
 * environment's ambient loop clip and volume.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNix.Test;

internal static class CorrosiveRainNative
{
    /// <summary>
    /// Stays "not prepared" until Template is first read.
    /// </summary>
    internal static string Report = "not prepared";
    /// <summary>
    /// Also the value kept when the environment's ambient volume is zero or less.
    /// </summary>
    internal static float LoopVolume = 0.5f;

    private static GameObject template;
    private static bool tried;

    internal static AudioClip Loop;

    /// <summary>
    /// Looked up by reflection with a single string parameter; when it is not found, Env is always
    /// null.
    /// </summary>
    private static readonly System.Reflection.MethodInfo getEnv =
        AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) });

    internal static EnvSetup Env =>
        EnvMan.instance && getEnv != null ? getEnv.Invoke(EnvMan.instance, new object[] { "Bonemass" }) as EnvSetup : null;

    internal static GameObject Template
    {
        // Returns null when preparation failed or found nothing.
        get { Prepare(); return template; }
    }

    /// <summary>
    /// One entry per particle system in each source prefab, in the same order in both lists,
    /// appended only by Prepare.
    /// </summary>
    internal static readonly List<float> NativeAreas = new List<float>();
    internal static readonly List<float> NativeFall = new List<float>();

    /// <summary>
    /// Estimates an emitter's footprint in world units, using 100 when the shape is disabled or
    /// mesh-based.
    /// </summary>
    private static float Area(ParticleSystem ps)
    {
        ParticleSystem.ShapeModule sh = ps.shape;
        if (!sh.enabled)
            return 100f;

        Vector3 sc = ps.transform.lossyScale;
        switch (sh.shapeType)
        {
            case ParticleSystemShapeType.Box:
            case ParticleSystemShapeType.BoxShell:
            case ParticleSystemShapeType.BoxEdge:
            case ParticleSystemShapeType.Rectangle:
            {
                // Box-like shapes multiply their two largest scaled extents: shape scale (20,1,10)
                // at lossy scale 1 gives 20×10 = 200, never below 1.
                Vector3 v = Vector3.Scale(sh.scale, sc);
                float[] d = new[] { Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z) }
                    .OrderByDescending(x => x).ToArray();
                return Mathf.Max(1f, d[0] * d[1]);
            }
            case ParticleSystemShapeType.Mesh:
            case ParticleSystemShapeType.SingleSidedEdge:
            case ParticleSystemShapeType.MeshRenderer:
            case ParticleSystemShapeType.SkinnedMeshRenderer:
                return 100f;
            default:
            {
                // Other shapes count as a circle whose radius is scaled by the larger of x and z;
                // radius 5 at scale 2 gives π×10² ≈ 314.
                float m = sh.radius * Mathf.Max(Mathf.Abs(sc.x), Mathf.Abs(sc.z));
                return Mathf.Max(1f, Mathf.PI * m * m);
            }
        }
    }

    /// <summary>
    /// Takes the largest of start speed, vertical velocity over lifetime and a gravity-based speed,
    /// clamped to 4–40. With gravityModifier 1, √(19.62×1×12) ≈ 15.3, and ×0.7 gives ≈ 10.7; a
    /// start speed of 5 then yields 10.7.
    /// </summary>
    private static float Fall(ParticleSystem ps)
    {
        ParticleSystem.MainModule main = ps.main;
        float speed = Mathf.Abs(main.startSpeed.constantMax);
        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        if (vel.enabled)
            speed = Mathf.Max(speed, Mathf.Abs(vel.y.constantMax), Mathf.Abs(vel.y.constantMin));
        if (main.gravityModifier.constantMax > 0f)
            speed = Mathf.Max(speed, Mathf.Sqrt(19.62f * main.gravityModifier.constantMax * 12f) * 0.7f);
        return Mathf.Clamp(speed, 4f, 40f);
    }

    internal static GameObject CloudTemplate
    {
        get { PrepareCloud(); return cloudTemplate; }
    }

    internal static string CloudReport = "not prepared";
    internal static string GlowReport = "not prepared";
    private static GameObject cloudTemplate;
    private static bool cloudTried;

    private static void PrepareCloud()
    {
        if (cloudTried)
            return;
        // Set before any work, so an exception or missing asset leaves CloudTemplate null for
        // good.
        cloudTried = true;

        try
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Bonemass");
            Humanoid h = prefab ? prefab.GetComponent<Humanoid>() : null;
            if (!h)
            {
                CloudReport = "Bonemass missing";
                return;
            }

            // m_defaultItems is read by reflection; a null array makes staff null, which leads to
            // the "bonemass_aoe missing" report.
            GameObject[] items = (GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(h);
            GameObject staff = items?.FirstOrDefault(i => i && i.name == "bonemass_attack_aoe");
            GameObject projectile = staff ? staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile : null;
            if (!projectile)
            {
                CloudReport = "bonemass_aoe missing";
                return;
            }

            // The first particle system, inactive ones included, whose renderer's material name
            // contains "smoke" in any case.
            ParticleSystem ps = projectile.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(s =>
            {
                ParticleSystemRenderer r = s.GetComponent<ParticleSystemRenderer>();
                return r && r.sharedMaterial && r.sharedMaterial.name.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0;
            });
            if (!ps)
            {
                CloudReport = "no smoke particle in " + projectile.name;
                return;
            }

            // Kept inactive so the copies beneath it never play, and kept across scene loads.
            cloudTemplate = new GameObject("AncientRunes_CorrosiveCloudTemplate");
            cloudTemplate.SetActive(false);
            Object.DontDestroyOnLoad(cloudTemplate);

            GameObject copy = Object.Instantiate(ps.gameObject, cloudTemplate.transform, false);
            copy.name = ps.name;
            copy.SetActive(true);

            // Everything except Transform, ParticleSystem and ParticleSystemRenderer is destroyed
            // at once on the copy and its children.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                if (c && c is Transform == false && c is ParticleSystem == false && c is ParticleSystemRenderer == false)
                    Object.DestroyImmediate(c);
            }
            // Child particle objects are removed, so only the single smoke system remains.
            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p.gameObject != copy)
                    Object.DestroyImmediate(p.gameObject);
            }
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;

            ParticleSystem.MainModule main = ps.main;
            ParticleSystemRenderer src = ps.GetComponent<ParticleSystemRenderer>();
            // The report describes the source system and its renderer, not the stripped copy.
            CloudReport = "source=" + projectile.name + "/" + ps.name
                          + " material=" + src.sharedMaterial.name + " shader=" + src.sharedMaterial.shader.name
                          + " color=" + main.startColor.color.ToString("F2") + " (" + main.startColor.mode + ")"
                          + " size=" + main.startSize.constantMax.ToString("0.0")
                          + " life=" + main.startLifetime.constantMax.ToString("0.0")
                          + " render=" + src.renderMode;

            Material glow = GlowMaterial();
            if (glow)
            {
                // The glow is a clone of the stripped copy that differs only in material, and has
                // no trail material.
                GameObject go = Object.Instantiate(copy, cloudTemplate.transform, false);
                go.name = GlowName;
                ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = glow;
                rend.trailMaterial = null;
            }
        }
        catch (System.Exception e)
        {
            // Any failure discards the partial template, so CloudTemplate then returns null.
            CloudReport = "failed: " + e.Message;
            if (cloudTemplate) Object.Destroy(cloudTemplate);
            cloudTemplate = null;
        }
    }

    /// <summary>
    /// Name given to the glow child inside the cloud template.
    /// </summary>
    internal const string GlowName = "AncientRunes_CloudGlow";

    private static Material GlowMaterial()
    {
        // Searches every loaded material for the name "Yaggesmoke" with a shader whose name
        // contains "Unlit".
        Material m = Resources.FindObjectsOfTypeAll<Material>()
            .FirstOrDefault(x => x && x.name == "Yaggesmoke" && x.shader && x.shader.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (!m)
        {
            GlowReport = "no unlit smoke material";
            return null;
        }

        // A copy, so the stock material stays untouched.
        Material g = new Material(m) { name = "AncientRunes_CorrosiveCloudGlow" };

        // White tint with emission turned off, so the glow shows only the texture's own colour.
        if (g.HasProperty("_Color"))
            g.SetColor("_Color", Color.white);
        g.DisableKeyword("_EMISSION");
        if (g.HasProperty("_EmissionColor"))
            g.SetColor("_EmissionColor", Color.black);
        GlowReport = "material=" + m.name + " shader=" + m.shader.name
                     + " texture=" + (g.mainTexture ? g.mainTexture.name : "none")
                     + " keywords=" + string.Join(",", g.shaderKeywords);
        return g;
    }

    private static void Prepare()
    {
        // Set before any work, so a failed preparation is never retried.
        if (tried)
            return;
        tried = true;

        try
        {
            EnvSetup env = Env;
            if (env == null)
            {
                Report = "environment Bonemass not found";
                return;
            }

            Loop = env.m_ambientLoop;
            // Loop is taken even when its value is null, and reported as "none".
            LoopVolume = env.m_ambientVol > 0f ? env.m_ambientVol : 0.5f;

            // Keeps the environment prefabs that hold a particle system and carry no behaviour
            // whose type is named MistEmitter.
            GameObject[] systems = (env.m_psystems ?? System.Array.Empty<GameObject>())
                .Where(g => g && g.GetComponentInChildren<ParticleSystem>(true) &&
                            !g.GetComponentsInChildren<MonoBehaviour>(true)
                                .Any(c => c && c.GetType().Name == "MistEmitter"))
                .ToArray();
            if (systems.Length == 0)
            {
                Report = "environment has no particle systems";
                return;
            }

            template = new GameObject("AncientRunes_CorrosiveRainTemplate");
            template.SetActive(false);
            Object.DontDestroyOnLoad(template);

            List<string> report = new List<string>();

            foreach (GameObject prefab in systems)
            {
                GameObject copy = Object.Instantiate(prefab, template.transform, false);
                copy.name = prefab.name;
                copy.SetActive(true);
                // The copy loses all scripts, colliders, audio sources and lights, so it only
                // renders particles.
                foreach (MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    Object.DestroyImmediate(m);
                foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                    Object.DestroyImmediate(collider);
                foreach (AudioSource source in copy.GetComponentsInChildren<AudioSource>(true))
                    Object.DestroyImmediate(source);
                foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                    Object.DestroyImmediate(light);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;

                // Measured on the source prefab rather than the copy; Area and Fall are computed
                // again for the report text.
                foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    NativeAreas.Add(Area(ps));
                    NativeFall.Add(Fall(ps));
                    report.Add(prefab.name + "/" + ps.name + " area=" + Area(ps).ToString("0")
                               + " fall=" + Fall(ps).ToString("0.0")
                               + " rate=" + ps.emission.rateOverTime.constantMax.ToString("0.#")
                               + (ps.emission.enabled ? "" : "(off)"));
                }
                // A mismatch in particle system count throws, which sends control to the catch and
                // discards the whole template.
                if (copy.GetComponentsInChildren<ParticleSystem>(true).Length !=
                    prefab.GetComponentsInChildren<ParticleSystem>(true).Length)
                {
                    throw new System.Exception("copy changed the particle systems");
                }
            }

            Report = "env=" + env.m_name
                     + " sources=" + string.Join("|", systems.Select(g => g.name))
                     + " systems=" + string.Join("|", report)
                     + " ambient=" + (Loop ? Loop.name : "none");
        }
        catch (System.Exception e)
        {
            // Loop, LoopVolume and any NativeAreas and NativeFall entries added before the failure
            // keep their values.
            Report = "failed: " + e.Message;
            if (template) Object.Destroy(template);
            template = null;
        }
    }
}

/*
 * Builds two hidden, effect-only copies of game prefabs on first use and spawns scaled instances
 * of them at impact points. Prepare reaches the boss stomp effect through the Eikthyr prefab's
 * default stomp weapon and finds an iron sledge hit effect. It logs what they contain, then strips
 * each copy down to particles, ZSFX sound and LightFlicker under one inactive holder. Play runs
 * Prepare, then Spawn clones both templates at a position, optionally drops particles or sound,
 * scales them and lets them expire. InspectAssets and DumpEffects only write effect references to
 * the log, and the static counters record what Prepare found and how often Play ran.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>Visual-only Eikthyr stomp and sledge templates. No colliders, Aoe, damage hits, or projectile ownership.</summary>
    internal static class ImpactEffects
    {
        private static GameObject holder;
        private static GameObject stomp;
        private static GameObject sledge;
        /// <summary>
        /// Fallback divisor for stomp scaling. Prepare replaces it with the stomp Aoe radius when
        /// one exists, and since Play divides by it, it is kept at 1 or more.
        /// </summary>
        private static float nativeRadius = 5f;
        /// <summary>
        /// Incremented once per Play call, after both spawns.
        /// </summary>
        internal static int Plays;
        internal static int SparkSystems;
        internal static int ThunderClips;
        internal static int SledgeSystems;
        /// <summary>
        /// Set by Prepare. It is true only when neither template copy has any Aoe or Collider left
        /// after stripping.
        /// </summary>
        internal static bool EffectsSafe;

        internal static void Prepare()
        {
            // holder is assigned only after every lookup below succeeds. Each First call throws
            // when nothing matches, which leaves holder null so the next Prepare starts over.
            if (holder) return;
            var eikPrefab = PrefabManager.Instance.GetPrefab("Eikthyr");
            var humanoid = eikPrefab.GetComponent<Humanoid>();
            // m_defaultItems is read by reflection, and the stomp effect is reached through the
            // boss's weapon item rather than looked up by prefab name.
            var defaults = AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(humanoid) as GameObject[];
            var eikthyrWeapon = defaults.First(w => w.name == "Eikthyr_stomp");
            // Both effect prefabs come from the m_triggerEffect list of an item's shared data,
            // matched by exact prefab name. The m_prefab check skips empty list slots.
            var stompPrefab = eikthyrWeapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_triggerEffect.m_effectPrefabs
                .First(e => e.m_prefab && e.m_prefab.name == "fx_eikthyr_stomp").m_prefab;
            var sledgePrefab = PrefabManager.Instance.GetPrefab("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_triggerEffect.m_effectPrefabs
                .First(e => e.m_prefab && e.m_prefab.name == "vfx_sledge_iron_hit").m_prefab;

            // These log lines inspect the untouched source prefab, before any copy is stripped.
            Plugin.instance.InfoLog("RENTENIX_STOMP_COMPONENTS " + string.Join(",",
                stompPrefab.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct()));
            foreach (var child in stompPrefab.GetComponentsInChildren<ZSFX>(true))
                Plugin.instance.InfoLog("RENTENIX_STOMP_AUDIO " + child.name + " clips="
                    + string.Join(",", child.m_audioClips.Where(c => c).Select(c => c.name)));
            var nativeAoe = stompPrefab.GetComponentInChildren<Aoe>(true);
            if (nativeAoe)
            {
                var radiusField = AccessTools.Field(typeof(Aoe), "m_radius");
                // Mathf.Max keeps the divisor at least 1, so an Aoe radius of 0.5 is stored as 1
                // and cannot inflate the stomp scale in Play.
                if (radiusField != null) nativeRadius = Mathf.Max(1f, (float)radiusField.GetValue(nativeAoe));
                DumpEffects("fx_eikthyr_stomp.aoe", nativeAoe);
            }

            // The holder is made inactive before the copies are parented under it, so their
            // behaviours do not wake while being stripped. DontDestroyOnLoad keeps the templates
            // across scene loads.
            holder = new GameObject("RenteNix_VisualTemplates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            stomp = VisualOnly(stompPrefab, "RenteNix_StompVisual");
            sledge = VisualOnly(sledgePrefab, "RenteNix_SledgeVisual");
            // Counts are taken from the stripped copies. ThunderClips counts only non-null clips
            // across every ZSFX.
            SparkSystems = stomp.GetComponentsInChildren<ParticleSystem>(true).Length;
            ThunderClips = stomp.GetComponentsInChildren<ZSFX>(true).Sum(s => s.m_audioClips.Count(c => c));
            SledgeSystems = sledge.GetComponentsInChildren<ParticleSystem>(true).Length;
            EffectsSafe = stomp.GetComponentsInChildren<Aoe>(true).Length == 0
                && sledge.GetComponentsInChildren<Aoe>(true).Length == 0
                && stomp.GetComponentsInChildren<Collider>(true).Length == 0
                && sledge.GetComponentsInChildren<Collider>(true).Length == 0;
            Plugin.instance.InfoLog("RENTENIX_IMPACT_ASSETS sparks=" + SparkSystems + " thunderClips=" + ThunderClips
                + " sledge=" + SledgeSystems + " visualOnly=" + EffectsSafe + " nativeRadius=" + nativeRadius);
        }

        private static GameObject VisualOnly(GameObject source, string name)
        {
            // With worldPositionStays false, the copy keeps its local transform under the inactive
            // holder.
            var copy = UnityEngine.Object.Instantiate(source, holder.transform, false);
            copy.name = name;
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behaviour is ZSFX) && !(behaviour is LightFlicker)) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            // Colliders and rigidbodies are not MonoBehaviours, so they need their own passes.
            foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (var sound in copy.GetComponentsInChildren<ZSFX>(true))
            {
                // The volume range is scaled to 65 percent, so a 0.8 to 1.0 range becomes 0.52 to
                // 0.65.
                sound.m_minVol *= 0.65f;
                sound.m_maxVol *= 0.65f;
                sound.m_useVibration = false;
            }
            // Because the template stays inactive, each Instantiate in Spawn also starts inactive.
            copy.SetActive(false);
            return copy;
        }

        /// <summary>
        /// visual and sound say which parts of the copies play, so a caller that has its own
        /// preset visual or audio override keeps only the missing part.
        /// </summary>
        internal static void Play(Vector3 position, float radius, bool visual = true, bool sound = true)
        {
            Prepare();
            // Stomp scale is radius over nativeRadius, clamped to 0.15..1, and sledge scale is
            // radius over 4, clamped to 0.15..1.5. With nativeRadius 5, a radius of 2.5 gives 0.5
            // and 0.625, and a radius of 10 gives 1 and 1.5.
            Spawn(stomp, position, Mathf.Clamp(radius / nativeRadius, 0.15f, 1f), visual, sound);
            Spawn(sledge, position, Mathf.Clamp(radius / 4f, 0.15f, 1.5f), visual, sound);
            Plays++;
        }

        private static void Spawn(GameObject template, Vector3 position, float scale, bool visual, bool sound)
        {
            // The clone is inactive because the template is, so the stripping below happens before
            // anything plays.
            var instance = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
            if (!visual) foreach (var fx in instance.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(fx);
            // ZSFX components are removed before the AudioSource components they play through.
            if (!sound) foreach (var sfx in instance.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.DestroyImmediate(sfx);
            if (!sound) foreach (var source in instance.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(source);
            // localScale is multiplied, so the template's own scale stays the base.
            instance.transform.localScale *= scale;
            foreach (var fx in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = fx.main;
                // Hierarchy scaling mode makes every particle system, including nested ones, pick
                // up the scaled root transform.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            instance.SetActive(true);
            // The instance removes itself after 8 seconds, however long its particles last.
            UnityEngine.Object.Destroy(instance, 8f);
        }

        internal static void InspectAssets()
        {
            // Read-only diagnostics. Each named prefab is looked up, and missing ones are logged
            // and skipped.
            foreach (var assetName in new[] { "Eikthyr", "eikthyr_stomp", "SledgeIron", "SledgeStagbreaker" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(assetName);
                if (!prefab) { Plugin.instance.InfoLog("RENTENIX_ASSET_MISSING " + assetName); continue; }
                var item = prefab.GetComponent<ItemDrop>();
                if (item)
                {
                    // Runtime prefabs stay read-only. Only dump values known to contain effect lists.
                    DumpEffects(assetName + ".shared", item.m_itemData.m_shared);
                    DumpEffects(assetName + ".attack", item.m_itemData.m_shared.m_attack);
                }
                var creature = prefab.GetComponent<Humanoid>();
                if (creature)
                {
                    // The null-conditional access lets a missing m_defaultItems field skip the
                    // weapon dump instead of throwing.
                    var defaults = AccessTools.Field(typeof(Humanoid), "m_defaultItems")?.GetValue(creature) as GameObject[];
                    if (defaults != null)
                        foreach (var weapon in defaults)
                        {
                            Plugin.instance.InfoLog("RENTENIX_BOSS_WEAPON " + weapon.name);
                            var weaponItem = weapon.GetComponent<ItemDrop>();
                            if (!weaponItem) continue;
                            DumpEffects(weapon.name + ".shared", weaponItem.m_itemData.m_shared);
                            DumpEffects(weapon.name + ".attack", weaponItem.m_itemData.m_shared.m_attack);
                        }
                }
            }
            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets that
            // are in no scene, so effect prefabs show up even when nothing uses them. Names match
            // by case-insensitive prefix.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name.StartsWith("sfx_eikthyr", StringComparison.OrdinalIgnoreCase)
                || o.name.StartsWith("vfx_eikthyr", StringComparison.OrdinalIgnoreCase)
                || o.name.StartsWith("vfx_sledge", StringComparison.OrdinalIgnoreCase)))
                Plugin.instance.InfoLog("RENTENIX_EFFECT_ASSET " + go.name + " components="
                    + string.Join(",", go.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct()));
        }

        private static void DumpEffects(string label, object data)
        {
            // Reflects over all instance fields of the runtime type, public and private, keeping
            // only fields declared exactly as EffectList. For SledgeIron.shared this logs
            // SledgeIron.shared.m_triggerEffect=vfx_sledge_iron_hit.
            foreach (var field in data.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(EffectList)) continue;
                var effects = field.GetValue(data) as EffectList;
                // Null lists are skipped, and so are empty prefab slots in the loop below.
                if (effects?.m_effectPrefabs == null) continue;
                foreach (var effect in effects.m_effectPrefabs)
                    if (effect.m_prefab) Plugin.instance.InfoLog("RENTENIX_EFFECT_REFERENCE " + label + "." + field.Name + "=" + effect.m_prefab.name);
            }
        }
    }
}

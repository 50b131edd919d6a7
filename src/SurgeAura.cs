/*
 * Gives a character a looping electric glow made from the game's own Lightning status visuals. The
 * status hash is read from a private static field on SEMan by reflection, and the status is looked
 * up in ObjectDB. Each enabled "fx_Lightning" start effect is cloned and stripped of behaviours,
 * physics and audio. It is then moved under this aura, centred on the parent Character, and its
 * particles are set to loop until the aura object is destroyed.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class SurgeAura : MonoBehaviour
    {
        internal static string SourceName;

        private void Awake()
        {
            int hash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectLightning").GetValue(null);
            StatusEffect source = ObjectDB.instance.GetStatusEffect(hash);
            if (!source) throw new InvalidOperationException("Native Lightning status not found");
            // The staging parent is inactive, so instantiated copies stay inactive in the
            // hierarchy and their components do not wake before they are stripped below.
            GameObject disabled = new GameObject("SurgeInactiveStaging");
            disabled.SetActive(false);
            try
            {
                // Copy only Lightning's native particle visuals. No hit parts, damage or tick components are included.
                foreach (EffectList.EffectData effect in source.m_startEffects.m_effectPrefabs)
                {
                    // Only an enabled entry whose prefab is named exactly "fx_Lightning" is
                    // copied; every other start effect is ignored.
                    if (!effect.m_enabled || !effect.m_prefab || effect.m_prefab.name != "fx_Lightning") continue;
                    SourceName = effect.m_prefab.name;
                    Plugin.instance.InfoLog("RENTENIX_SURGE_NATIVE source=" + SourceName + " components=" + string.Join(",", Array.ConvertAll(effect.m_prefab.GetComponentsInChildren<Component>(true), c => c ? c.GetType().Name : "null")));
                    GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, disabled.transform, false);
                    // DestroyImmediate is used rather than Destroy so the components are gone
                    // before the copy is activated on the next lines.
                    foreach (MonoBehaviour component in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(component);
                    foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                    foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
                    foreach (AudioSource audio in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
                    copy.SetActive(false); copy.transform.SetParent(transform, false);
                    // The Character's world centre point is converted into this aura's local
                    // space, so the copy sits on the body centre rather than at the feet.
                    copy.transform.localPosition = transform.InverseTransformPoint(gameObject.GetComponentInParent<Character>().GetCenterPoint());
                    // Effects flagged for scaling get a uniform scale of the character diameter; a
                    // radius of 0.5 gives a scale of 1.
                    if (effect.m_scale) copy.transform.localScale = Vector3.one * gameObject.GetComponentInParent<Character>().GetRadius() * 2f;
                    foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Looping with no stop action keeps the particles running for the whole
                        // surge instead of finishing after one burst.
                        var main = particle.main; main.loop = true; main.stopAction = ParticleSystemStopAction.None;
                        Plugin.instance.InfoLog("RENTENIX_SURGE_PARTICLE " + particle.name + " shape=" + particle.shape.shapeType);
                    }
                    copy.SetActive(true);
                    // Without the include-inactive flag, only particle systems that are active
                    // after SetActive(true) get Play called.
                    foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>()) particle.Play();
                }
                // No child means no matching visual was attached, and the exception leaves Awake.
                if (transform.childCount == 0) throw new InvalidOperationException("Native Lightning visual missing");
            }
            finally { UnityEngine.Object.Destroy(disabled); }
        }
    }
}

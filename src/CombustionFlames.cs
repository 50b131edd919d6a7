/*
 * Shows looping fire and sound on a character for as long as the combustion burn lasts, and drives
 * the burn damage from a status effect. CombustionFlames uses a preset attached-status visual when
 * one can be created; otherwise it clones the native burning prefab, strips its scripts, colliders
 * and rigidbodies so only particles remain, and forces them to loop. Each frame it checks that the
 * target is alive and still burning, and it removes its visual when it is destroyed.
 * CombustionFire runs the burn once per status tick.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class CombustionFlames : MonoBehaviour
    {
        /// <summary>
        /// Only one of custom and visual is ever built, because Start returns as soon as the preset
        /// exists.
        /// </summary>
        private PresetVfx.AttachedStatusPreset custom;
        private Character target;
        private GameObject visual;

        private void Start()
        {
            target = GetComponent<Character>();
            // Destroy(this) removes only this component. With graphics off, no sound or visual is
            // made.
            if (!target || target.IsDead() || !InnerCombustion.Burning(target) || !NetworkMagic.Graphics)
            {
                Destroy(this);
                return;
            }
            RuneAudio.Play("InnerCombustionFire", target.GetCenterPoint(), target.transform);
            custom = PresetVfx.AttachedStatusPreset.Create(target, "Fire");
            if (custom)
            {
                return;
            }
            // Runs before NativeFire is read below.
            InnerCombustion.Prepare();
            visual = new GameObject("AncientRunes_CombustionFlames");
            // The container stays inactive while clones are added, so no cloned particle system
            // starts with its original settings. It is switched on only after configuration.
            visual.SetActive(false);
            visual.transform.SetParent(transform, false);
            foreach (EffectList.EffectData data in InnerCombustion.NativeFire.m_startEffects.m_effectPrefabs)
            {
                // Only enabled vfx_Burning entries are cloned. If there are none, the container
                // stays empty and only the sound remains.
                if (!data.m_enabled || !data.m_prefab || data.m_prefab.name != "vfx_Burning")
                {
                    continue;
                }
                Plugin.instance.InfoLog("COMBUSTION_FIRE_SOURCE " + data.m_prefab.name + " components=" + string.Join(",", data.m_prefab.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct().ToArray()));
                GameObject fire = UnityEngine.Object.Instantiate(data.m_prefab, visual.transform, false);
                // DestroyImmediate removes the components at once. Deferred Destroy would leave
                // them present when the clone is activated below.
                foreach (MonoBehaviour behaviour in fire.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
                foreach (Collider collider in fire.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                foreach (Rigidbody body in fire.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(body);
                }
                // This places the clone at the character's centre point. The centre is expressed
                // in this object's local space, and the container uses that same space.
                fire.transform.localPosition = target.transform.InverseTransformPoint(target.GetCenterPoint());
                foreach (ParticleSystem particle in fire.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = particle.main;
                    main.loop = true;
                    main.playOnAwake = true;
                    main.startDelay = 0f;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    ParticleSystem.ShapeModule shape = particle.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    // The spawn sphere is half the character radius, clamped. For example, a
                    // radius of 2 gives 0.6, and 0.2 gives 0.15.
                    shape.radius = Mathf.Clamp(target.GetRadius() * 0.5f, 0.15f, 0.6f);
                    ParticleSystem.EmissionModule emission = particle.emission;
                    emission.enabled = true;
                    // A prefab with no emission rate gets 15 particles per second, so it keeps
                    // burning visibly.
                    if (emission.rateOverTime.constantMax <= 0f)
                    {
                        emission.rateOverTime = 15f;
                    }
                    ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (renderer)
                    {
                        renderer.enabled = true;
                    }
                }
                fire.SetActive(true);
            }
            visual.SetActive(true);
            foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Play(true);
            }
        }

        private void Update()
        {
            // Ending the burn or the death of the target destroys this component, and OnDestroy
            // then removes the visual.
            if (!target || target.IsDead() || !InnerCombustion.Burning(target))
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// The visual is hidden while this component is disabled, but is kept so it can be
        /// destroyed later.
        /// </summary>
        private void OnDisable()
        {
            if (custom)
            {
                custom.gameObject.SetActive(false);
            }
            if (visual)
            {
                visual.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (custom)
            {
                UnityEngine.Object.Destroy(custom.gameObject);
            }
            if (visual)
            {
                UnityEngine.Object.Destroy(visual);
            }
        }
    }

    public sealed class CombustionFire : StatusEffect
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The burn is applied after the base update on each status tick.
            InnerCombustion.ProcessBurn(m_character);
        }
    }
}

/*
 * Shows a held energy beam for every player whose synced beam expiry is still ahead of network
 * time. WaveBeams polls at most every 0.2 seconds, gives each firing player a beam object parented
 * under them, ends beams whose caster stopped or vanished, and then drives the shock overlay. Each
 * EnergyWaveBeam re-traces from its caster every LateUpdate and keeps its emitter and a separate
 * impact holder on the trace. It spawns bolts and surface impacts on their own timers.
 * EnergyWaveBolt moves each bolt along the measured segment and retires it at the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    // The held beam. Bolts are fired every BoltInterval, started at the
    // emitter, stopped at the end.
    internal static class WaveBeams
    {
        private static readonly Dictionary<Player, EnergyWaveBeam> active =
            new Dictionary<Player, EnergyWaveBeam>();

        private static float next;
        internal static int Count { get { return active.Count; } }

        internal static bool Firing(Player p)
        {
            // A player counts as firing while alive and while the synced until value, in ticks, is
            // ahead of network time.
            ZDO z = NetworkMagic.Data(p);
            return z != null && ZNet.instance && !p.IsDead()
                && z.GetLong("AncientRunes.wave.until", 0L) > ZNet.instance.GetTime().Ticks;
        }

        internal static Vector3 Dir(Player p)
        {
            // The local caster uses the live aim. Other players use the synced direction, falling
            // back to the player's forward when it is missing or shorter than 0.1.
            if (p == EnergyWave.Owner)
            {
                return EnergyWave.Aim;
            }
            ZDO z = NetworkMagic.Data(p);
            Vector3 d = z != null ? z.GetVec3("AncientRunes.wave.dir", p.transform.forward)
                                  : p.transform.forward;
            return d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
        }

        // Held, shared casters for the shock overlay.
        internal static IEnumerable<Player> Casters
        {
            get { return active.Keys.Where(p => p); }
        }

        internal static bool Any { get { return active.Count > 0; } }

        internal static void Tick()
        {
            if (!NetworkMagic.Graphics || Time.time < next)
            {
                return;
            }
            // Polling is throttled to five passes a second. Refresh clears next to force an
            // immediate pass.
            next = Time.time + 0.2f;
            if (ZNet.instance)
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (!p || !Firing(p))
                    {
                        continue;
                    }
                    EnergyWaveBeam beam;
                    // A stale entry whose beam object was destroyed is replaced here too.
                    if (!active.TryGetValue(p, out beam) || !beam)
                    {
                        GameObject root = new GameObject("AncientRunes_EnergyWaveBeam");
                        root.transform.SetParent(p.transform, false);
                        EnergyWaveBeam b = root.AddComponent<EnergyWaveBeam>();
                        b.Caster = p;
                        active[p] = b;
                    }
                }
            }
            // Keys are copied to an array because entries are removed while iterating.
            foreach (Player p in active.Keys.ToArray())
            {
                EnergyWaveBeam b = active[p];
                if (!p || !b || !Firing(p))
                {
                    if (b)
                    {
                        b.End();
                    }
                    active.Remove(p);
                }
            }
            EnergyWaveShockVisuals.Tick();
        }

        internal static void Refresh()
        {
            next = 0f;
            Tick();
        }

        internal static void Clear()
        {
            // Ends every beam regardless of firing state and clears the shock overlay too.
            foreach (EnergyWaveBeam b in active.Values)
            {
                if (b)
                {
                    b.End();
                }
            }
            active.Clear();
            EnergyWaveShockVisuals.Clear();
        }
    }

    internal sealed class EnergyWaveBeam : MonoBehaviour
    {
        internal Player Caster;
        internal const float BoltInterval = 0.1f;
        internal const float BoltSpeed = 40f;
        internal const float ImpactInterval = 0.3f;
        internal static float ImpactScale = 0.6f;
        private GameObject sound;
        private RuneStageVisual stage;
        private RuneStageVisual impactStage;
        private Transform impact;
        private bool ended;
        private float nextBolt;
        private float nextImpact;
        internal int Bolts;
        internal int Impacts;
        internal EnergyWave.Trace Current;
        /// <summary>
        /// True only when no custom beam preset is configured and the bolt prefab exists.
        /// </summary>
        internal bool HasNative
        {
            get { return !PresetVfx.CombustionPreset.HasCustom("EnergyWaveBeam") && EnergyWave.BoltPrefab; }
        }

        private void Start()
        {
            // Place runs first so that Current holds a trace before the impact holder is put at
            // its end.
            Place();
            stage = RuneStageVisual.Attach(transform, "EnergyWaveBeam");
            // The impact holder is a scene-root object, not a child of the beam, so End destroys
            // it separately.
            impact = new GameObject("AncientRunes_EnergyWaveImpactHolder").transform;
            impact.position = Current.End;
            impactStage = RuneStageVisual.Attach(impact, "EnergyWaveImpact");
            if (!RuneAudio.HasOverride("EnergyWaveBeam"))
            {
                sound = IceBreath.PlayNativeSfx(EnergyWave.LoopSfxPrefab, transform.position, transform, true);
            }
        }

        private void Place()
        {
            // Without a caster, Current keeps its last trace.
            if (!Caster)
            {
                return;
            }
            Vector3 dir = WaveBeams.Dir(Caster);
            Current = EnergyWave.Cast(Caster, EnergyWave.Origin(Caster), dir);
            transform.position = EnergyWave.Emitter(Caster);
            // Rotation is set only for a non-degenerate vector, since LookRotation of a near-zero
            // vector gives no direction.
            Vector3 to = Current.End - transform.position;
            if (to.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(to);
            }
            if (impact)
            {
                impact.position = Current.End;
                if (Current.Normal.sqrMagnitude > 0.01f)
                {
                    impact.rotation = Quaternion.LookRotation(Current.Normal);
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after all Update calls of the frame, so the beam is placed from the
        /// caster's latest position.
        /// </summary>
        private void LateUpdate()
        {
            if (ended)
            {
                return;
            }
            Place();
            if (HasNative && Time.time >= nextBolt)
            {
                nextBolt = Time.time + BoltInterval;
                Bolt();
            }
            // Impact effects appear only where the trace struck a surface, and at most every 0.3
            // seconds. Each is oriented to the surface normal set in Place and destroyed after
            // four seconds.
            if (!PresetVfx.CombustionPreset.HasCustom("EnergyWaveImpact") && Current.HitSurface && Time.time >= nextImpact
                && EnergyWave.HitPrefab)
            {
                nextImpact = Time.time + EnergyWaveBeam.ImpactInterval;
                GameObject fx = EnergyWave.Copy(EnergyWave.HitPrefab, null, Current.End,
                    impact.rotation, EnergyWaveBeam.ImpactScale, false);
                if (fx)
                {
                    fx.SetActive(true);
                    ZNetScene.Destroy(fx, 4f);
                    ++Impacts;
                }
            }
        }

        private void Bolt()
        {
            Vector3 start = transform.position;
            Vector3 to = Current.End - start;
            float dist = to.magnitude;
            if (dist < 0.3f)
            {
                return;
            }
            GameObject bolt = EnergyWave.Copy(EnergyWave.BoltPrefab, null, start,
                Quaternion.LookRotation(to), 1f, true);
            if (!bolt)
            {
                return;
            }
            Light[] lights = bolt.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; ++i)
            {
                lights[i].range = Mathf.Min(lights[i].range, 4f);
            }
            EnergyWaveBolt b = bolt.AddComponent<EnergyWaveBolt>();
            // Velocity is the unit direction times 40, and Remaining holds the full distance, so a
            // 20-unit trace is crossed in 0.5 seconds.
            b.Velocity = to / dist * EnergyWaveBeam.BoltSpeed;
            b.Remaining = dist;
            bolt.SetActive(true);
            ++Bolts;
        }

        internal void End()
        {
            // The ended flag makes repeated calls do nothing and halts all spawning in LateUpdate.
            if (ended)
            {
                return;
            }
            ended = true;
            if (sound)
            {
                UnityEngine.Object.Destroy(sound);
            }
            if (stage)
            {
                ZNetScene.Destroy(stage.gameObject);
            }
            if (impact)
            {
                ZNetScene.Destroy(impact.gameObject);
            }
            ZNetScene.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The impact holder is a scene-root object, so it is removed here as well when the
            // beam goes away with its caster.
            if (impact)
            {
                UnityEngine.Object.Destroy(impact.gameObject);
            }
        }
    }

    internal sealed class EnergyWaveBolt : MonoBehaviour
    {
        internal Vector3 Velocity;
        internal float Remaining;
        private bool done;

        private void Update()
        {
            if (done)
            {
                return;
            }
            float step = Velocity.magnitude * Time.deltaTime;
            // The last step is cut to Remaining so a bolt never passes the end. At speed 40 and dt
            // 0.02 the step is 0.8, so with 0.5 left the bolt moves 0.5 and finishes.
            if (step >= Remaining)
            {
                transform.position += Velocity.normalized * Remaining;
                Finish();
                return;
            }
            transform.position += Velocity * Time.deltaTime;
            Remaining -= step;
        }

        private void Finish()
        {
            done = true;
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; ++i)
            {
                // Emission stops, but live particles play out during the 1.5-second delay before
                // the object is destroyed. Lights switch off at once.
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            Light[] lights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; ++i)
            {
                lights[i].enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject, 1.5f);
        }
    }
}

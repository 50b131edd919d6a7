/*
 * Moves a spell projectile in fixed physics steps, sweeping a small sphere along each step's path.
 * On the first contact with world geometry or a valid enemy, it calls MagicSystem.Impact once and
 * destroys itself. Initialize must run right after AddComponent: it copies the config values,
 * applies gravity only for the Arrow trajectory, and builds the default arc, trail and light
 * unless a preset visual takes over. FixedUpdate owns motion and hit testing, while Update only
 * redraws the flickering arc. The object removes itself after 12 s, after 60 m, on impact, or when
 * its owner is gone or dead.
 */
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class LightningMissile : MonoBehaviour
    {
        /// <summary>
        /// When true, the missile flies and is destroyed on contact like any other but never calls
        /// Impact, so only non-replica instances deal damage.
        /// </summary>
        internal bool Replica;

        private Player owner;
        private Vector3 direction, velocity;
        private float speed, damage, radius, push, distance, gravity;
        private bool impacted;
        /// <summary>
        /// Simulated seconds of flight, summed once per physics step until impact.
        /// </summary>
        internal float FlightTime;
        private LineRenderer arc;
        private Light lightSource;

        internal void Initialize(Player caster, Vector3 aim, MagicSystem.TrajectoryMode? trajectory = null)
        {
            owner = caster;
            direction = aim.normalized;
            // Values are copied at launch, so config changes made mid-flight do not affect a
            // missile already in the air.
            speed = MagicSystem.Speed.Value;
            damage = MagicSystem.Damage.Value;
            radius = MagicSystem.Radius.Value;
            push = MagicSystem.Push.Value;
            velocity = direction * speed;
            // An explicit trajectory argument overrides the config. Straight gives zero gravity,
            // so every sweep is a straight segment along the aim.
            gravity = (trajectory ?? MagicSystem.Trajectory.Value) == MagicSystem.TrajectoryMode.Arrow ? MagicSystem.Gravity.Value : 0f;
            ThunderclapEffects.Launch(transform.position);
            // A Thunderclap projectile preset replaces the default arc, trail and light.
            if (!ThunderclapProjectileVisual.Create(transform))
            {
                arc = LightningVisual.Line(gameObject, 9, 0.11f);
                var trail = gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = MagicSystem.GetGlow(); trail.time = 0.18f; trail.startWidth = 0.14f; trail.endWidth = 0f; trail.minVertexDistance = 0.08f; trail.startColor = Color.white; trail.endColor = new Color(0.1f, 0.5f, 1f, 0f);
                lightSource = gameObject.AddComponent<Light>(); lightSource.color = new Color(0.2f, 0.65f, 1f); lightSource.range = 4f; lightSource.intensity = 2f;
            }
            // The 12 s lifetime cap applies independently of the 60 m distance cap in FixedUpdate.
            Destroy(gameObject, 12f);
        }

        private void FixedUpdate()
        {
            // This check comes before the impacted test, so an orphaned missile is still removed.
            if (!owner || owner.IsDead()) { Destroy(gameObject); return; }
            if (impacted) return;
            var s = Time.fixedDeltaTime;
            FlightTime += s;
            // The step's displacement is v·dt plus ½·g·dt² downward. For example, with speed 30,
            // gravity 4 and dt 0.02, the missile moves 0.6 m forward and drops 0.0008 m. Velocity
            // is updated afterwards, so the sweep uses the velocity from the start of the step.
            var sweep = velocity * s + Vector3.down * (0.5f * gravity * s * s);
            velocity += Vector3.down * (gravity * s);
            var length = sweep.magnitude;
            direction = sweep.normalized;
            // Hits are sorted nearest first, so the closest qualifying collider wins. Characters
            // that fail IsTarget (the owner, players, tamed or non-enemy characters) are passed
            // through.
            foreach (var hit in Physics.SphereCastAll(transform.position, 0.12f, direction, length, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var target = hit.collider.GetComponentInParent<Character>();
                if (!target || MagicSystem.IsTarget(target, owner))
                {
                    // A sphere that starts inside a collider reports the zero point, so the missile's
                    // own position is the contact.
                    impacted = true;
                    // A near-zero normal falls back to straight up, so the impact offsets still
                    // point away from a surface.
                    if (!Replica) MagicSystem.Impact(owner, hit.distance <= 0f ? transform.position : hit.point, hit.normal.sqrMagnitude > 0.1f ? hit.normal : Vector3.up, damage, radius, push);
                    Destroy(gameObject); return;
                }
            }
            transform.position += direction * length;
            distance += length;
            // The 60 m limit matches the aim raycast range in TryCast.
            if (distance >= 60f) Destroy(gameObject);
        }

        private void Update()
        {
            if (!arc) return;
            // When flying straight up or down, the cross product collapses to zero, so the side
            // axis falls back to world right.
            var side = Vector3.Cross(direction, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.1f) side = Vector3.right;
            var up = Vector3.Cross(side, direction).normalized;
            for (var i = 0; i < 9; i++)
            {
                // Each of the 9 points sits 0.15 m further back, forming a 1.2 m tail. Sine and
                // cosine waves with per-point phase offsets shake the points sideways and
                // vertically.
                var taper = Mathf.Sin(Time.time * 80f + i * 2.3f) * 0.13f;
                arc.SetPosition(i, transform.position - direction * (i * 0.15f) + side * taper + up * Mathf.Cos(Time.time * 65f + i * 1.7f) * 0.08f);
            }
        }
    }
}

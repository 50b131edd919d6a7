/*
 * Drives a summoned root: each frame it samples an idle or attack clip onto a hidden animator and
 * bakes the skinned meshes into static ones for display. Unless it is a replica, it also finds the
 * nearest hittable target and deals blunt damage partway through the attack clip. SetupAnimation
 * must run before the first Update, because the update samples clips on the animator it stores.
 * Damage taken by a replica is forwarded through NetworkMagic.RootHit; the owning copy subtracts
 * health and destroys the root at zero.
 */
using BepInEx.Configuration;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class CageRoot : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Hit points; at or below zero the root can no longer hit anything, and further damage is
        /// ignored.
        /// </summary>
        internal float Health;
        /// <summary>
        /// True on copies that only display the root: they never deal damage or lose health
        /// themselves, and hits on them are forwarded through NetworkMagic.RootHit.
        /// </summary>
        internal bool Replica;
        internal int NetworkIndex;
        internal Transform Visual;
        internal Vector3 BaseOffset;
        internal Vector3 VisualScale;
        /// <summary>
        /// Player whose targeting rules decide valid enemies; with no owner, or a dead one, the
        /// root does nothing.
        /// </summary>
        internal Player Owner;
        internal Character Target;
        internal int Hits;
        /// <summary>
        /// Starting at -100 puts Time.time - attackStart past the attack clip's length at spawn, so
        /// no swing plays before a target is first chosen.
        /// </summary>
        float attackStart = -100f;
        private Animator animator;
        private SkinnedMeshRenderer[] skins;
        private Mesh[] animatedMeshes;
        private AnimationClip idle;
        private AnimationClip attack;
        /// <summary>
        /// age counts seconds since the root began updating; nextAttack and nextSearch are
        /// Time.time thresholds that gate new swings and target searches.
        /// </summary>
        private float age, nextAttack, nextSearch;
        /// <summary>
        /// Set once the current swing reaches its damage point, so each swing strikes at most once.
        /// </summary>
        private bool struck;

        /// <summary>
        /// Replaces each skinned renderer with a MeshFilter and MeshRenderer that show a baked
        /// copy, and disables the skinned one so only the baked mesh draws. Both clips must exist
        /// by name, ignoring case, or First throws.
        /// </summary>
        internal void SetupAnimation(Animator source)
        {
            animator = source;
            skins = source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            animatedMeshes = new Mesh[skins.Length];
            for (int index = 0; index < skins.Length; index++)
            {
                var skin = skins[index];
                animatedMeshes[index] = new Mesh();
                skin.BakeMesh(animatedMeshes[index]);
                skin.gameObject.AddComponent<MeshFilter>().sharedMesh = animatedMeshes[index];
                skin.gameObject.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
                skin.enabled = false;
            }
            var clips = source.runtimeAnimatorController.animationClips;
            idle = clips.First(c => c.name.Equals("Idle", System.StringComparison.OrdinalIgnoreCase));
            attack = clips.First(c => c.name.Equals("Attack", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Bakes with the visual at an identity transform, then restores VisualScale and the same
        /// rise offset that UpdateRoot sets.
        /// </summary>
        private void BakePose()
        {
            if (Visual) { Visual.localScale = Vector3.one; Visual.localPosition = Vector3.zero; Visual.localRotation = Quaternion.identity; }
            if (skins == null) return;
            for (int index = 0; index < skins.Length; index++) if (skins[index]) skins[index].BakeMesh(animatedMeshes[index]);
            // Rise offset: the visual starts 2 units below BaseOffset and reaches it after 0.25 s;
            // at age 0.125 it sits 1 unit below.
            if (Visual) { Visual.localScale = VisualScale; Visual.localPosition = BaseOffset + Vector3.down * (1f - Mathf.Clamp01(age / .25f)) * 2f; }
        }

        /// <summary>
        /// The baked meshes were created in SetupAnimation and belong to this component, so they
        /// are freed with it.
        /// </summary>
        private void OnDestroy()
        {
            if (animatedMeshes != null)
                foreach (var mesh in animatedMeshes)
                    if (mesh) Destroy(mesh);
        }

        /// <summary>
        /// True only when the owner exists, the root has health, MagicSystem.IsTarget accepts the
        /// target for that owner, the target is within RootCage.AttackRange, and the path from 1.3
        /// units above the root to the target's center is clear.
        /// </summary>
        internal bool CanHit(Character target)
        {
            if (!Owner || Health <= 0 || !MagicSystem.IsTarget(target, Owner)
                || Vector3.Distance(transform.position, target.transform.position) > RootCage.AttackRange.Value) return false;
            var origin = transform.position + Vector3.up * 1.3f;
            var point = target.GetCenterPoint();
            var direction = (point - origin).normalized;
            // Every collider on the world mask along the ray must belong to this root; any other
            // one blocks the strike.
            foreach (var hit in Physics.RaycastAll(origin, direction, Vector3.Distance(origin, point), MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<CageRoot>() != this) return false;
            return true;
        }

        private void Update()
        {
            // The finally block re-bakes the pose even when UpdateRoot returns early or throws.
            try { UpdateRoot(); }
            finally { BakePose(); }
        }

        private void UpdateRoot()
        {
            if (!Owner || Owner.IsDead() || !ZNet.instance || Replica && !Visual) return;
            age += Time.deltaTime;
            if (Visual) Visual.localPosition = BaseOffset + Vector3.down * (1f - Mathf.Clamp01(age / .25f)) * 2f;
            if (Visual) Visual.localScale = Vector3.one;
            float elapsed = Time.time - attackStart;
            // During a swing only the attack clip is sampled, and no new search runs.
            if (elapsed < attack.length)
            {
                attack.SampleAnimation(animator.gameObject, elapsed);
                // Damage lands once, at 40% of the clip: with a 1.5 s clip, at 0.6 s. CanHit is
                // checked again, so a target that has left range or sight is not hit.
                if (!struck && elapsed >= attack.length * .4f)
                {
                    struck = true;
                    if (!Replica && CanHit(Target))
                    {
                        HitData hit = new HitData { m_point = Target.GetCenterPoint(),
                            m_dir = (Target.transform.position - transform.position).normalized, m_blockable = true, m_dodgeable = true, m_staggerMultiplier = 1 };
                        hit.m_damage.m_blunt = RootCage.AttackDamage.Value;
                        hit.SetAttacker(Owner);
                        Target.Damage(hit);
                        Hits++;
                    }
                }
                return;
            }
            // Idle loops by age modulo its length, floored at 0.1 s so the divisor is never zero.
            idle.SampleAnimation(animator.gameObject, age % Mathf.Max(.1f, idle.length));
            // No attack in the first 0.4 s after spawning, and searches run at most every 0.2 s.
            if (age < .4f || Time.time < nextAttack || Time.time < nextSearch) return;
            nextSearch = Time.time + .2f;
            // Nearest by squared distance among characters that pass CanHit; null when none
            // qualifies.
            Target = Character.GetAllCharacters().Where(CanHit).OrderBy(c => (c.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            if (!Target) return;
            Vector3 direction = Target.transform.position - transform.position;
            // Flattened so the root turns only about the vertical axis; the turn is skipped when
            // the target is almost straight above or below, where the direction would be near
            // zero.
            direction.y = 0;
            if (direction.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(direction);
            attackStart = Time.time;
            // The interval is never shorter than the attack clip, so each swing finishes before
            // the next: with an interval of 1 and a 1.5 s clip, the next attack comes 1.5 s later.
            nextAttack = Time.time + Mathf.Max(RootCage.AttackInterval.Value, attack.length);
            struck = false;
        }

        public DestructibleType GetDestructibleType() => DestructibleType.Default;

        public void Damage(HitData hit)
        {
            if (Health <= 0) return;
            if (Replica) { NetworkMagic.RootHit(this, hit); return; }
            // Negative totals are clamped to zero, so a hit never restores health.
            Health -= Mathf.Max(0, hit.GetTotalDamage());
            if (Health <= 0)
            {
                // The collider and Update are switched off at once, because Destroy only takes
                // effect at the end of the frame.
                var collider = GetComponent<Collider>(); if (collider) collider.enabled = false;
                enabled = false;
                Target = null;
                Destroy(gameObject);
            }
        }
    }
}

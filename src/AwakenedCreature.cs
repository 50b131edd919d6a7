/*
 * Gives an awakened creature a timed life kept in its network object's data: on its first owner
 * update the end time is stamped, and once network time passes it the creature is replaced by the
 * stored object on the ground beneath it. Movement speeds are the base values captured in Awake
 * times a stored factor. A water serpent is lifted back toward the surface each physics step. A
 * static set tracks every live instance; Awake adds to it and OnDestroy removes from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    ///     A creature awakened for a bounded time. Its ZDO holds the end time, the ally flag, the speed and damage factors and
    ///     the object it turns back into once the time runs out.
    /// </summary>
    public sealed class AwakenedCreature : MonoBehaviour
    {
        /// <summary>
        /// next is the Time.time at which Update checks again; appliedSpeed starts at -1 so the
        /// first ApplySpeed always writes, even for the default factor of 1.
        /// </summary>
        private ZNetView view; private Character character; private float next; float appliedSpeed = -1f;
        internal static readonly HashSet<AwakenedCreature> All = new HashSet<AwakenedCreature>();
        internal bool Returned;
        /// <summary>
        /// Unscaled speeds, kept so every factor multiplies the originals instead of compounding on
        /// an already scaled value.
        /// </summary>
        float baseWalk, baseRun, baseSpeed, baseSwim; bool serpent;
        private Rigidbody body;
        internal bool Valid => view && view.IsValid();
        internal long Until => Valid ? view.GetZDO().GetLong("AncientRunes.awaken.until", 0L) : 0;
        internal bool Ally => Valid && view.GetZDO().GetBool("AncientRunes.awaken.ally", false);
        internal int ObjectHash => Valid ? view.GetZDO().GetInt("AncientRunes.awaken.object", 0) : 0;
        internal Character Body => character;
        internal float DamageFactor => Valid ? view.GetZDO().GetFloat("AncientRunes.awaken.damage", 1f) : 1f;

        private void Awake()
        {
            view = GetComponent<ZNetView>(); character = GetComponent<Character>(); All.Add(this);
            // Read in Awake, before ApplySpeed in Start first changes these fields.
            if (character) { baseWalk = character.m_walkSpeed; baseRun = character.m_runSpeed; baseSpeed = character.m_speed; baseSwim = character.m_swimSpeed; }
        }
        private void Start()
        {
            ApplySpeed();
            serpent = character && character.m_name == "Water Serpent";
            body = GetComponent<Rigidbody>();
            if (serpent) NatureAwakening.Watery(gameObject, NatureAwakening.WaterLook);
        }

        internal float SurfaceLine
        {
            get
            {
                WaterVolume volume = null;
                float water = Floating.GetWaterLevel(transform.position, ref volume);
                // A level below -1000 means no water was found, and NaN makes FixedUpdate skip;
                // otherwise the line sits m_swimDepth under the surface, e.g. water at 30 and
                // depth 2 give 28.
                return water < -1000f ? float.NaN : water - character.m_swimDepth;
            }
        }
        private void FixedUpdate()
        {
            // Only the owner moves the body, so clients do not fight over its position.
            if (!serpent || !body || !Valid || !view.IsOwner()) return;
            float line = SurfaceLine;
            if (float.IsNaN(line)) return;
            Vector3 p = body.position;
            // Only lift the body if it has slipped MEANINGFULLY under the surface.  It never caps upward: the serpent still
            // swims/leaps freely, and a leap always brings it back.
            if (p.y < line - 0.15f)
            {
                // Rises at most 6 units per second; at a 0.02 step that is 0.12 per step, so a
                // serpent 1 unit under the line needs about nine steps.
                body.position = new Vector3(p.x, Mathf.MoveTowards(p.y, line, 6f * Time.fixedDeltaTime), p.z);
                // Downward speed is cleared so physics does not drag it back under, while upward
                // speed is kept.
                Vector3 v = body.linearVelocity; if (v.y < 0f) body.linearVelocity = new Vector3(v.x, 0f, v.z);
            }
        }

        internal void ApplySpeed()
        {
            if (!character || !Valid) return;
            float factor = view.GetZDO().GetFloat("AncientRunes.awaken.speed", 1f);
            // Skips the rewrite while the stored factor is unchanged.
            if (Mathf.Approximately(factor, appliedSpeed)) return;
            appliedSpeed = factor;
            character.m_walkSpeed = baseWalk * factor;
            character.m_runSpeed = baseRun * factor;
            character.m_speed = baseSpeed * factor;
            character.m_swimSpeed = baseSwim * factor;
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }
        
        private void Update()
        {
            // Checks at most twice a second, and only on the owner, which writes the time and
            // performs the return.
            if (Time.time < next || !Valid || !view.IsOwner() || !ZNet.instance || Returned) return;
            next = Time.time + 0.5f;
            if (!character || character.IsDead()) return;
            // Ticks are 100-nanosecond units, so seconds times 1e7 converts; 60 seconds gives
            // 600,000,000 ticks.
            long now = ZNet.instance.GetTime().Ticks;
            // Zero means no end time is stored yet, so the timer starts at the first owner check.
            if (Until == 0)
                view.GetZDO().Set("AncientRunes.awaken.until", now + (long)(NatureAwakening.Duration.Value * System.TimeSpan.TicksPerSecond));
            else if (now >= Until) Return();
        }

        // Turns the creature back into the object it was awakened from, placed on the ground beneath it.
        internal void Return()
        {
            if (!Valid || Returned || !ZNetScene.instance) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            // Set before any spawning so a second call returns early and cannot restore the object
            // twice.
            Returned = true;
            ZDO zdo = view.GetZDO();
            int objectHash = zdo.GetInt("AncientRunes.awaken.object", 0);
            Vector3 at = transform.position;
            if (objectHash != 0)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(objectHash);
                if (prefab)
                {
                    Vector3 ground = at;
                    // Starts 2 units above and reaches 8 down, finding ground up to 6 below the
                    // creature; if nothing is hit, the creature's own position is used.
                    if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
                        ground = hit.point;
                    Quaternion rotation = zdo.GetQuaternion("AncientRunes.awaken.objrot", Quaternion.identity);
                    Vector3 scale = zdo.GetVec3("AncientRunes.awaken.objscale", Vector3.one);
                    GameObject restored = Instantiate(prefab, ground, rotation);
                    ZNetView restoredView = restored.GetComponent<ZNetView>();
                    if (restoredView && restoredView.m_syncInitialScale) restoredView.SetLocalScale(scale);
                    else restored.transform.localScale = scale;
                    at = ground;
                }
            }
            // Without a stored object, the creature's own prefab hash drives the return effect.
            int visualHash = objectHash != 0 ? objectHash : zdo.GetPrefab();
            NatureAwakening.PlayReturn(at, visualHash, true);
            if (Player.m_localPlayer) NetworkMagic.ReturnVisual(Player.m_localPlayer, at, visualHash);
            NatureAwakening.Returns++;
            Plugin.instance.InfoLog("NATURE_AWAKENING_RETURN object=" + objectHash + " at=" + at);
            // Destroyed through ZNetScene so the networked object is removed as well.
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

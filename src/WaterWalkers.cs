/*
 * Tracks which players are walking on water and gives each one a WaterWalkAura child that draws a
 * ripple disc and foot rune stages. Tick runs at most every 0.2 s. It rebuilds the remote set from
 * each player's networked end-time flag, makes sure the local owner and each remote walker has an
 * aura, and ends auras whose player is gone or no longer walking. Each aura checks the water level
 * every 0.1 s and switches the surface visuals and the foot anchors on or off separately. End is
 * the one teardown path, and it leaves the ripple to fade out detached.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// A walking player's footprint on the water: a rippling disc the WaterWalkAura keeps riding their surface, plus rune
    /// stages anchored to the feet. Remote players are picked up off their ZDO walking flag.
    /// </summary>
    internal static class WaterWalkers
    {
        /// <summary>
        /// Time.time before which Tick does nothing; Refresh sets it to zero to force an immediate
        /// pass.
        /// </summary>
        private static float next;
        /// <summary>
        /// One aura per player. An entry can hold a destroyed aura, which Ensure replaces and Tick
        /// removes.
        /// </summary>
        private static readonly Dictionary<Player, WaterWalkAura> auras = new Dictionary<Player, WaterWalkAura>();
        /// <summary>
        /// Remote players whose flag was live at the last Tick; the local player is never added.
        /// </summary>
        private static readonly HashSet<Player> remote = new HashSet<Player>();

        internal static int Count => auras.Count;
        internal static bool AnyRemote => remote.Count > 0;

        /// <summary>The flag holds the end time in ticks, so it lapses on its own once the clock passes it.</summary>
        internal static bool Flagged(Player p)
        {
            var data = NetworkMagic.Data(p);
            // The flag is compared with network time ticks, so a value one second ahead of now
            // stays true for that second and then fails with no reset. A missing key reads 0,
            // which is false.
            return data != null && ZNet.instance && !p.IsDead() &&
                   data.GetLong("AncientRunes.waterwalk.until", 0L) > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>Walking for VFX now — the local request-state (WaterWalking.Owner) or a remote Player behind the flag.</summary>
        internal static bool Walking(Player p) => p && (p == WaterWalking.Owner || remote.Contains(p));

        /// <summary>Maintenance — walking-flagged remote Players (and the local request-state) always carry an aura.</summary>
        internal static void Tick()
        {
            if (Time.time < next) return;
            next = Time.time + 0.2f;
            // The set is rebuilt each pass, so a player whose flag has lapsed drops out here.
            remote.Clear();
            if (!ZNet.instance) { Clear(); return; }   // the world went away out from under us
            var local = Player.m_localPlayer;
            foreach (var p in Player.GetAllPlayers())
                if (p && p != local && Flagged(p)) remote.Add(p);
            // Without graphics the remote set is still kept current, so AnyRemote and Walking stay
            // accurate.
            if (!NetworkMagic.Graphics) return;        // no VFX
            if (WaterWalking.Owner) Ensure(WaterWalking.Owner);   // local, before its flag echoes back
            foreach (var p in remote) Ensure(p);
            // The snapshot is needed because entries are removed inside the loop. An entry goes
            // when its player or aura is destroyed or Walking is now false.
            foreach (var kv in auras.ToArray())
            {
                if (kv.Key && kv.Value && Walking(kv.Key)) continue;
                if (kv.Value) kv.Value.End();
                auras.Remove(kv.Key);
            }
        }

        private static void Ensure(Player p)
        {
            // A destroyed aura still in the map is replaced rather than skipped.
            if (auras.TryGetValue(p, out var existing) && existing) return;
            var go = new GameObject("AncientRunes_WaterWalkingSurface");
            // Parented to the player so it moves with them; while on the surface the aura sets its
            // own world position at the water level.
            go.transform.SetParent(p.transform, false);
            var aura = go.AddComponent<WaterWalkAura>();
            aura.Walker = p;
            auras[p] = aura;
        }

        internal static void Refresh() { next = 0f; Tick(); }

        internal static void Clear()
        {
            foreach (var a in auras.Values)
                if (a) a.End();
            auras.Clear();
            remote.Clear();
        }
    }

    internal sealed class WaterWalkAura : MonoBehaviour
    {
        internal Player Walker;
        private GameObject ripple;
        private RuneStageVisual stage;
        private bool ended;
        /// <summary>
        /// Both flags start false, so the first check that finds water calls Show or ShowFeet;
        /// later changes toggle them.
        /// </summary>
        private bool surface;
        private bool overWater;
        private float nextCheck;
        private readonly GameObject[] feetAnchors = new GameObject[2];
        private static readonly string[] footStages = { "WaterWalkingFootLeft", "WaterWalkingFootRight" };
        private Transform[] footBones;
        /// <summary>
        /// Starts below -1000, the value read as no water, until the first check sets it.
        /// </summary>
        private float level = -10000f;

        /// <summary>Riding the water surface.</summary>
        internal bool OnSurface => surface;

        /// <summary>Both foot anchors up.</summary>
        internal bool FeetActive => feetAnchors[0] && feetAnchors[1];

        /// <summary>Foot i (0 left, 1 right) once resolved, null otherwise.</summary>
        internal Transform FootBone(int i) => footBones == null ? null : footBones[i];

        /// <summary>Foot i's rune stage anchor while the anchors run, null otherwise.</summary>
        internal Transform FootAnchor(int i) => feetAnchors[i] ? feetAnchors[i].transform : null;

        /// <summary>Whether the native ripple VFX is currently emitting.</summary>
        internal bool HasNativeRipple =>
            ripple && ripple.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.isEmitting);

        private void Update()
        {
            if (ended) return;
            if (!Walker) { End(); return; }   // the Player went away (disconnect, world change)
            var pos = Walker.transform.position;
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.1f;
                level = WaterWalking.Level(pos);
                var ocean = level > -1000f && WaterWalking.OverWater(pos, level);
                // Surface and foot ranges overlap. For a level of 10, the surface holds for y
                // between 9.4 and 10.6, and the feet show for y between 9.4 and 13.5.
                var onSurface = ocean && Mathf.Abs(pos.y - level) < 0.6f;   // feet on the surface
                if (onSurface != surface)
                {
                    surface = onSurface;
                    if (onSurface) Show();
                    else Hide();
                }
                var feetOver = ocean && pos.y - level > -0.6f && pos.y - level < 3.5f;   // near enough to wade in / over
                if (feetOver != overWater)
                {
                    overWater = feetOver;
                    if (feetOver) ShowFeet();
                    else HideFeet();
                }
            }
            // Runs every frame, so x and z follow the walker closely while the height uses the
            // level from the last 0.1 s check, 0.02 above it.
            if (surface) base.transform.position = new Vector3(pos.x, level + 0.02f, pos.z);
        }

        private void LateUpdate()
        {
            // LateUpdate runs after animation, so the anchors take the feet's posed positions; a
            // foot bone that was not found falls back to the walker's root.
            if (ended || !Walker || footBones == null) return;
            for (var i = 0; i < 2; i++)
                if (feetAnchors[i])
                {
                    var bone = footBones[i];
                    feetAnchors[i].transform.SetPositionAndRotation(bone ? bone.position : Walker.transform.position, Walker.transform.rotation);
                }
        }

        private void ShowFeet()
        {
            // Bones are looked up once. The humanoid lookup goes first, then a search by child
            // name, each slot separately, so one missing foot leaves only that slot null.
            if (footBones == null)   // the feet have to exist before a stage can hang there
            {
                var anim = Walker.GetComponentInChildren<Animator>();
                footBones = new[] { (Transform)null, null };
                if (anim && anim.isHuman)
                {
                    footBones[0] = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                    footBones[1] = anim.GetBoneTransform(HumanBodyBones.RightFoot);
                }
                if (!footBones[0]) footBones[0] = Utils.FindChild(Walker.transform, "LeftFoot");
                if (!footBones[1]) footBones[1] = Utils.FindChild(Walker.transform, "RightFoot");
            }
            for (var i = 0; i < 2; i++)
            {
                // Existing anchors are kept, so repeated calls do not duplicate stages.
                if (feetAnchors[i]) continue;
                var go = new GameObject("AncientRunes_" + footStages[i] + "_Anchor");   // destroyed with this (End/OnDestroy)
                // Anchors hang off the walker, not the aura, so the aura's own destruction would
                // not remove them; HideFeet does that.
                go.transform.SetParent(Walker.transform, false);
                var bone = footBones[i];
                go.transform.SetPositionAndRotation(bone ? bone.position : Walker.transform.position, Walker.transform.rotation);
                RuneStageVisual.Attach(go.transform, footStages[i]);
                feetAnchors[i] = go;
            }
        }

        private void HideFeet()
        {
            for (var i = 0; i < 2; i++)
            {
                if (feetAnchors[i]) Destroy(feetAnchors[i]);
                feetAnchors[i] = null;
            }
        }

        private void Show()
        {
            // A fresh stage is attached each time the walker reaches the surface; Hide destroys
            // it.
            stage = RuneStageVisual.Attach(transform, "WaterWalkingSurface");
            // With a custom surface preset, or no native ripple asset, only the rune stage is
            // shown.
            if (PresetVfx.CombustionPreset.HasCustom("WaterWalkingSurface") || !WaterWalking.RippleVfx) return;
            if (!ripple)
            {
                ripple = IceBreath.NativeCopy(WaterWalking.RippleVfx, transform);   // the native ripple disc, parented to the aura
                if (!ripple) return;
                ripple.name = "AncientRunes_NativeWaterRipples";
                foreach (var ps in ripple.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = true;
                    // With StopAction None, stopping in Hide leaves the copy in place, so the next
                    // Show can play it again.
                    main.stopAction = ParticleSystemStopAction.None;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                ripple.SetActive(true);
            }
            foreach (var ps in ripple.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
        }

        private void Hide()
        {
            if (stage) Destroy(stage.gameObject);
            stage = null;
            // StopEmitting lets live particles finish instead of vanishing.
            if (ripple) foreach (var ps in ripple.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        internal void End()
        {
            // End can be reached from Tick, Clear and Update; the flag makes any later call do
            // nothing.
            if (ended) return;
            ended = true;
            if (stage) Destroy(stage.gameObject);
            HideFeet();
            if (ripple)
            {
                // Detached so that destroying the aura leaves the ripple to fade for 3 s.
                ripple.transform.SetParent(null, true);
                foreach (var ps in ripple.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(ripple, 3f);
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // After End the ripple is detached and left to its timer, so this acts only when the
            // aura is destroyed without End. HideFeet is needed because the anchors are not
            // children of the aura.
            if (ripple && ripple.transform.parent == transform) Destroy(ripple);   // it's parented to us directly
            HideFeet();
        }
    }
}

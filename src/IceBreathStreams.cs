/*
 * Implements the freezing-breath visuals and the freeze that follows. A breath is live while a
 * caster's network data holds an expiry tick later than the network time. BreathStreams polls for
 * live breaths and keeps one IceBreathStream spray per breather, and each poll also drives
 * IceBreathFrostVisuals for creatures inside a cone. When the freeze status starts on a target's
 * owner, it writes an expiry onto the target and registers it with IceBreathFreeze, which adds and
 * removes IceBreathFrozenVisual and keeps the animator at speed 0. Every tracker is a static
 * dictionary that removes dead or destroyed entries each tick and destroys everything it created
 * on Clear.
 */
using RenteNix.Test.PresetVfx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Ice Breath (ancient rune magic): a cone of freezing breath. Every breathing player shows
/// the native breath spray aimed along the breath direction. Frozen creatures get an ice
/// look, cold mist and a held animation until the freeze runs out.
/// </summary>
namespace RenteNix.Test
{
    /// <summary>
    /// The freeze status. On the target's owner it records the freeze expiry on the target's
    /// ZDO and registers the target for the held pose. A target that cannot be frozen gets
    /// an immediate expiry instead.
    /// </summary>
    public sealed class IceBreathFrozenStatus : StatusEffect
    {
        public override void Setup(Character character)
        {
            // The duration is re-read from config each time the status starts, so a config change
            // applies to the next freeze.
            m_ttl = IceBreath.FreezeDuration.Value;
            base.Setup(character);
            var netView = character ? character.GetComponent<ZNetView>() : null;
            // Only the owning peer with a live network view writes the frozen expiry; other peers
            // keep the status but record nothing.
            if (!netView || !netView.IsValid() || !netView.IsOwner() || !ZNet.instance)
            {
                return;
            }
            // re-check at the tick: a resist may have come up since the rune cast.
            if (!IceBreath.CanFreeze(character))
            {
                // A duration of 0.01 seconds makes the status run out almost at once, so an immune
                // target sees no freeze.
                m_ttl = 0.01f;
                return;
            }
            // Converts seconds to 100-nanosecond ticks at 10,000,000 per second; for example, 4
            // seconds adds 40,000,000 ticks to the current time.
            netView.GetZDO().Set(IceBreath.FrozenZdoHash, IceBreath.Now + (long)(m_ttl * TimeSpan.TicksPerSecond));
            IceBreathFreeze.Register(character);
            Plugin.instance.InfoLog("ICE_BREATH_FROZEN target=" + character.name + " seconds=" + m_ttl);
        }
    }

    /// <summary>
    /// One-shot at the cast point: the native start sound (or the IceBreathStart audio
    /// override) and the IceBreathStart preset.
    /// </summary>
    internal sealed class IceBreathBurst : MonoBehaviour
    {
        /// <summary>
        /// Creates a throwaway object at the point; the sound and preset play in its Start, and the
        /// object then destroys itself.
        /// </summary>
        internal static void Play(Vector3 point)
        {
            var go = new GameObject("AncientRunes_IceBreathStart");
            go.transform.position = point;
            go.AddComponent<IceBreathBurst>();
        }

        private void Start()
        {
            Vector3 pos = transform.position;
            // A configured audio override fully replaces the native start sound; the two never
            // play together.
            if (!RuneAudio.HasOverride("IceBreathStart"))
            {
                IceBreath.PlayNativeSfx(IceBreath.StartSfxPrefab, pos, null, false);
            }
            else
            {
                RuneAudio.Play("IceBreathStart", pos);
            }
            CombustionPreset.Play(pos, "IceBreathStart");
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Breath tracking through the ZDO: each caster's NetworkMagic data object carries the
    /// breath expiry tick and direction (the local caster uses its own aim for the
    /// direction). Maintains one IceBreathStream visual per live breather.
    /// </summary>
    internal static class BreathStreams
    {
        /// <summary>
        /// One spray per player; keys can become destroyed Unity objects, which the pruning loop in
        /// Tick removes.
        /// </summary>
        private static readonly Dictionary<Player, IceBreathStream> active = new Dictionary<Player, IceBreathStream>();
        /// <summary>
        /// Time.time before which Tick does nothing; Refresh resets it to 0 to force an immediate
        /// pass.
        /// </summary>
        private static float next;
        internal static int Count { get { return active.Count; } }

        internal static bool Breathing(Player p)
        {
            ZDO data = NetworkMagic.Data(p);
            // The breath is live only while its stored expiry tick is later than the network
            // clock, so remote breaths end on their own without a separate stop message.
            return data != null && ZNet.instance && !p.IsDead() && data.GetLong("AncientRunes.breath.until", 0L) > ZNet.instance.GetTime().Ticks;
        }

        internal static Vector3 Dir(Player p)
        {
            // The local caster uses its live aim, so its spray follows the view with no network
            // delay.
            if (p == IceBreath.Owner)
            {
                return IceBreath.Aim;
            }
            ZDO data = NetworkMagic.Data(p);
            Vector3 d = data != null ? data.GetVec3("AncientRunes.breath.dir", p.transform.forward) : p.transform.forward;
            // A stored direction that is near zero would break LookRotation, so it falls back to
            // the player's forward.
            return d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
        }

        /// <summary>
        /// Skips keys whose Player has been destroyed but not yet pruned.
        /// </summary>
        internal static IEnumerable<Player> Breathers { get { return active.Keys.Where(delegate (Player p) { return p; }); } }
        internal static bool Any { get { return active.Count > 0; } }

        internal static void Tick()
        {
            // Runs at most every 0.2 seconds, and only with graphics enabled.
            if (!NetworkMagic.Graphics || Time.time < next)
            {
                return;
            }
            next = Time.time + 0.2f;
            if (ZNet.instance)
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (!p || !Breathing(p))
                    {
                        continue;
                    }
                    IceBreathStream s;
                    // Rebuilds the stream if the entry is missing or its object was destroyed
                    // elsewhere.
                    if (!active.TryGetValue(p, out s) || !s)
                    {
                        var go = new GameObject("AncientRunes_IceBreathStream");
                        // Parented to the player so the spray is removed with the player, while
                        // Place still sets the world pose every frame.
                        go.transform.SetParent(p.transform, false);
                        s = go.AddComponent<IceBreathStream>();
                        s.Caster = p;
                        active[p] = s;
                    }
                }
            }
            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (Player p in active.Keys.ToArray())
            {
                IceBreathStream s = active[p];
                if (!p || !s || !Breathing(p))
                {
                    if (s)
                    {
                        s.End();
                    }
                    active.Remove(p);
                }
            }
            // Frost markers ride on the same 0.2-second cadence as the streams.
            IceBreathFrostVisuals.Tick();
        }

        internal static void Refresh()
        {
            next = 0f;
            Tick();
        }

        internal static void Clear()
        {
            foreach (IceBreathStream s in active.Values)
            {
                if (s)
                {
                    s.End();
                }
            }
            active.Clear();
            IceBreathFrostVisuals.Clear();
        }
    }

    /// <summary>
    /// The spray itself: a copy of the native breath prefab under an anchor whose forward is
    /// the breath direction, fitted to the configured range and cone, plus the native
    /// looping trail sound. A custom IceBreathStream preset replaces the native copy and an
    /// IceBreathStream audio override replaces the sound; the anchor still aims the cone.
    /// </summary>
    internal sealed class IceBreathStream : MonoBehaviour
    {
        internal Player Caster;
        internal const float NativeSprayReach = 36f;
        private GameObject native;
        private GameObject sound;
        private RuneStageVisual stage;
        private bool ended;

        internal bool HasNative { get { return native != null; } }

        /// <summary>
        /// Peak value of a curve for the travel estimate. Constant modes give the real maximum;
        /// curve modes fall back to the multiplier.
        /// </summary>
        private static float Max(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return c.constant;
                case ParticleSystemCurveMode.TwoConstants: return c.constantMax;
                default: return c.curveMultiplier;
            }
        }

        /// <summary>
        /// Native spray onto the real cone: scale the start speed down to the configured
        /// range so the particles' travel is the reach, widen the cone angle to the
        /// configured cone, and disable the splat systems.
        /// </summary>
        internal static void Fit(GameObject fx)
        {
            float range = IceBreath.Range.Value;
            // Ratio of the configured range to the native reach, clamped to 0.1..1. Range 18 gives
            // 0.5, range 2 gives 0.1, and range 50 gives 1, so the spray never gets faster or
            // longer than native.
            float s = Mathf.Clamp(range / NativeSprayReach, 0.1f, 1f);
            float halfAngle = IceBreath.ConeAngle.Value * 0.5f;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                string n = ps.name.ToLowerInvariant();
                // Splat children are switched off entirely, not refitted.
                if (n.Contains("splat"))
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }
                var main = ps.main;
                // Loop and no stop action keep the copy emitting for as long as the breath lasts;
                // AlwaysSimulate keeps it running when off screen.
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // Speed after scaling and native lifetime, read before they are overwritten, give
                // the expected travel distance.
                float speed = Max(main.startSpeed) * s;
                float life = Max(main.startLifetime);
                main.startSpeed = NativeAdjustments.Multiply(main.startSpeed, s);
                // shrink size only a little so the stream still blooms into cover.
                float sizeScale = Mathf.Max(s, 0.3f);
                if (main.startSize3D)
                {
                    main.startSizeX = NativeAdjustments.Multiply(main.startSizeX, sizeScale);
                    main.startSizeY = NativeAdjustments.Multiply(main.startSizeY, sizeScale);
                    main.startSizeZ = NativeAdjustments.Multiply(main.startSizeZ, sizeScale);
                }
                else
                {
                    main.startSize = NativeAdjustments.Multiply(main.startSize, sizeScale);
                }
                // Lifetime is cut only when travel overshoots the range. With speed 10 after
                // scaling, life 3 and range 18, travel is 30, so lifetime is multiplied by 0.6 and
                // becomes 1.8.
                if (speed * life > range && life > 0f)
                {
                    main.startLifetime = NativeAdjustments.Multiply(main.startLifetime, range / (speed * life));
                }
                var shape = ps.shape;
                if (shape.enabled && shape.shapeType == ParticleSystemShapeType.Cone)
                {
                    // Shape angle is the cone's half-angle, so a configured cone of 60 gives 30.
                    // The wider of the native angle and the configured angle is kept.
                    shape.angle = Mathf.Max(shape.angle, halfAngle);
                }
                var collision = ps.collision;
                if (collision.enabled)
                {
                    collision.type = ParticleSystemCollisionType.World;
                    // Collisions are limited to the world mask, so particles stop on terrain and
                    // buildings.
                    collision.collidesWith = MagicSystem.WorldMask;
                }
                // Every system except the spray emits at half rate.
                if (!n.Contains("spray"))
                {
                    var emission = ps.emission;
                    emission.rateOverTime = NativeAdjustments.Multiply(emission.rateOverTime, 0.5f);
                }
            }
            foreach (Light light in fx.GetComponentsInChildren<Light>(true))
            {
                // The light's reach shrinks by the same ratio as the particle travel.
                light.range *= s;
            }
        }

        private void Start()
        {
            // Place runs before any child is created, so the spray and sound start at the mouth
            // and not at the player's root.
            Place();
            stage = RuneStageVisual.Attach(transform, "IceBreathStream");
            // A custom preset replaces the native copy; the stage visual attached above still
            // plays either way.
            if (!CombustionPreset.HasCustom("IceBreathStream"))
            {
                if (IceBreath.BreathPrefab)
                {
                    native = IceBreath.NativeCopy(IceBreath.BreathPrefab, transform);
                    if (native)
                    {
                        native.name = "AncientRunes_NativeColdBreath";
                        Fit(native);
                        // Activated and started explicitly after fitting, so the native settings
                        // never emit before Fit changes them.
                        native.SetActive(true);
                        foreach (ParticleSystem ps in native.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ps.Play();
                        }
                    }
                }
            }
            if (!RuneAudio.HasOverride("IceBreathStream"))
            {
                // The trail sound is parented to this object, so it follows the mouth; End
                // destroys it.
                sound = IceBreath.PlayNativeSfx(IceBreath.TrailSfxPrefab, transform.position, transform, true);
            }
        }

        private void Place()
        {
            if (!Caster)
            {
                return;
            }
            transform.position = IceBreath.Mouth(Caster);
            Vector3 dir = BreathStreams.Dir(Caster);
            if (dir.sqrMagnitude > 0.01f)
            {
                // The anchor's forward becomes the breath direction, and the fitted cone emits
                // along it.
                transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        private void LateUpdate()
        {
            // Re-aims every frame until End, after which the spray's last pose is kept.
            if (!ended)
            {
                Place();
            }
        }

        internal void End()
        {
            // A guard that makes End safe to call more than once from the pruning loop and from
            // Clear.
            if (ended)
            {
                return;
            }
            ended = true;
            if (sound)
            {
                Destroy(sound);
            }
            if (stage)
            {
                Destroy(stage.gameObject);
            }
            if (native)
            {
                // Detaches the native spray and stops only its emission, so particles already in
                // flight finish for three seconds after the stream object is gone.
                native.transform.SetParent(null, true);
                foreach (ParticleSystem ps in native.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                UnityEngine.Object.Destroy(native, 3f);
            }
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// IceBreathFrost stage on each creature inside a live breath's cone, only while an
    /// IceBreathFrost preset or audio override is configured. Each one lingers for one
    /// second after the creature was last inside the cone.
    /// </summary>
    internal static class IceBreathFrostVisuals
    {
        /// <summary>
        /// Per creature: the marker stage and the Time.time when it was last seen in a cone.
        /// </summary>
        private static readonly Dictionary<Character, KeyValuePair<RuneStageVisual, float>> active = new Dictionary<Character, KeyValuePair<RuneStageVisual, float>>();

        internal static int Count { get { return active.Count; } }

        internal static void Tick()
        {
            // Cheap exit when there is nothing to update and no breath is live.
            if (active.Count == 0 && !BreathStreams.Any)
            {
                return;
            }
            bool frostConfigured = CombustionPreset.HasCustom("IceBreathFrost") || RuneAudio.HasOverride("IceBreathFrost");
            if (frostConfigured)
            {
                foreach (Player caster in BreathStreams.Breathers)
                {
                    Vector3 origin = IceBreath.Origin(caster);
                    Vector3 dir = BreathStreams.Dir(caster);
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (!IceBreath.Affects(caster, origin, dir, c))
                        {
                            continue;
                        }
                        KeyValuePair<RuneStageVisual, float> entry;
                        // A creature already marked only has its timestamp refreshed, so at most
                        // one marker exists per creature even if several breaths hit it.
                        if (active.TryGetValue(c, out entry) && entry.Key)
                        {
                            active[c] = new KeyValuePair<RuneStageVisual, float>(entry.Key, Time.time);
                        }
                        else
                        {
                            var go = new GameObject("AncientRunes_IceBreathFrostTarget");
                            go.transform.SetParent(c.transform, false);
                            // The marker sits at the body centre but is parented to the creature,
                            // so it moves with it.
                            go.transform.position = c.GetCenterPoint();
                            active[c] = new KeyValuePair<RuneStageVisual, float>(RuneStageVisual.Attach(go.transform, "IceBreathFrost"), Time.time);
                        }
                    }
                }
            }
            foreach (Character c in active.Keys.ToArray())
            {
                KeyValuePair<RuneStageVisual, float> entry = active[c];
                // Drops the marker when the creature is gone or dead, when frost is no longer
                // configured, or one second after the creature was last inside a cone.
                if (!c || c.IsDead() || !entry.Key || !frostConfigured || Time.time - entry.Value > 1f)
                {
                    if (entry.Key)
                    {
                        // Destroys the holder created above, which is the stage's parent, and not
                        // just the stage.
                        UnityEngine.Object.Destroy(entry.Key.transform.parent.gameObject);
                    }
                    active.Remove(c);
                }
            }
        }

        internal static void Clear()
        {
            foreach (KeyValuePair<RuneStageVisual, float> entry in active.Values)
            {
                if (entry.Key)
                {
                    UnityEngine.Object.Destroy(entry.Key.transform.parent.gameObject);
                }
            }
            active.Clear();
        }
    }

    /// <summary>
    /// Tracking of breath-frozen characters: each tracked target gets an
    /// IceBreathFrozenVisual while graphics are on, and its animator is held at speed 0
    /// while the freeze lasts.
    /// </summary>
    internal static class IceBreathFreeze
    {
        /// <summary>
        /// Tracked targets; the value stays null until a visual is created, and always stays null
        /// while graphics are off.
        /// </summary>
        private static readonly Dictionary<Character, IceBreathFrozenVisual> frozen = new Dictionary<Character, IceBreathFrozenVisual>();
        private static float next;
        /// <summary>
        /// Field references read the event's private character and animator fields without
        /// reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> eventCharacter = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> eventAnimator = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        /// <summary>
        /// While the event's character is tracked and breath-frozen, its animator is driven
        /// back to speed 0.
        /// </summary>
        internal static void HoldAnimation(CharacterAnimEvent __instance)
        {
            // Fast path for the common case where nothing is frozen.
            if (frozen.Count == 0)
            {
                return;
            }
            Character c = eventCharacter(__instance);
            // A tracked target is still left alone once its stored freeze has run out, even before
            // Tick removes it.
            if (!c || !frozen.ContainsKey(c) || !IceBreath.IsFrozen(c))
            {
                return;
            }
            Animator a = eventAnimator(__instance);
            if (a)
            {
                // Speed is forced back to 0 on each call, so anything that restores the animator
                // speed is overridden while the freeze lasts.
                a.speed = 0f;
            }
        }

        internal static int Count { get { return frozen.Count; } }

        internal static bool Tracked(Character c)
        {
            return c && frozen.ContainsKey(c);
        }

        internal static void Register(Character c)
        {
            if (c && !frozen.ContainsKey(c))
            {
                // Registered with no visual yet; the next Tick creates one if graphics are on.
                frozen[c] = null;
            }
        }

        /// <summary>
        /// Reconcile against the frozen state: every quarter second frozen non-player
        /// characters are adopted, and each frame targets that are gone, dead or no longer
        /// frozen are released while the rest get their visual.
        /// </summary>
        internal static void Tick()
        {
            // With no network instance, tracking is cleared, because the frozen state cannot be
            // read.
            if (!ZNet.instance)
            {
                if (frozen.Count > 0)
                {
                    Clear();
                }
                return;
            }
            if (Time.time >= next)
            {
                next = Time.time + 0.25f;
                // adopt targets gripped before this process tracked them (bootstrap).
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Players are never adopted here; only the owner's Setup registers them
                    // through Register.
                    if (!(c is Player) && !frozen.ContainsKey(c) && IceBreath.IsFrozen(c))
                    {
                        frozen[c] = null;
                    }
                }
            }
            foreach (Character c in frozen.Keys.ToArray())
            {
                IceBreathFrozenVisual v = frozen[c];
                // Released when the target is destroyed, dead or past its stored expiry; removing
                // the entry ends the animator hold.
                if (!c || c.IsDead() || !IceBreath.IsFrozen(c))
                {
                    Release(c, v);
                    frozen.Remove(c);
                    continue;
                }
                // Also rebuilds a visual that was destroyed elsewhere, since a destroyed component
                // tests false.
                if (NetworkMagic.Graphics && !v)
                {
                    var holder = new GameObject("AncientRunes_IceBreathFrozenHolder");
                    holder.transform.SetParent(c.transform, false);
                    holder.transform.position = c.GetCenterPoint();
                    IceBreathFrozenVisual visual = holder.AddComponent<IceBreathFrozenVisual>();
                    visual.Target = c;
                    frozen[c] = visual;
                }
            }
        }

        private static void Release(Character c, IceBreathFrozenVisual v)
        {
            if (v)
            {
                // Destroying the holder runs the visual's OnDestroy, which restores the swapped
                // materials.
                UnityEngine.Object.Destroy(v.gameObject);
            }
        }

        internal static void Clear()
        {
            foreach (KeyValuePair<Character, IceBreathFrozenVisual> e in frozen.ToArray())
            {
                Release(e.Key, e.Value);
            }
            frozen.Clear();
        }

        internal static bool AnimatorPaused(Character c)
        {
            // Checks only the first Animator found under the character; a speed below 0.01 counts
            // as paused.
            Animator a = c ? c.GetComponentInChildren<Animator>() : null;
            return a && a.speed < 0.01f;
        }
    }

    /// <summary>
    /// The frozen look: the target's mesh renderers wear the native ice material, the native
    /// cold mist is scaled to the target, and the IceBreathFrozen preset stage plays; a
    /// custom IceBreathFrozen preset replaces the native parts. Restores every swapped
    /// material on destroy. At most one of these exists per target.
    /// </summary>
    internal sealed class IceBreathFrozenVisual : MonoBehaviour
    {
        internal Character Target;
        /// <summary>
        /// Original shared materials per renderer, so OnDestroy can put them back.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> swapped = new Dictionary<Renderer, Material[]>();
        private RuneStageVisual stage;
        private GameObject mist;

        internal int Swapped { get { return swapped.Count; } }

        private void Start()
        {
            stage = RuneStageVisual.Attach(transform, "IceBreathFrozen");
            // With a custom preset, or with no target, only the stage plays and no material or
            // mist is changed.
            if (CombustionPreset.HasCustom("IceBreathFrozen") || !Target)
            {
                return;
            }
            if (IceBreath.IceMaterial)
            {
                foreach (Renderer r in Target.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
                    {
                        continue;
                    }
                    // Skips this module's own effects, such as the mist, stages and holders, so
                    // ice is not applied to them and their materials are not recorded.
                    if (r.GetComponentInParent<RuneStageVisual>() || r.name.StartsWith("AncientRunes_") || IsOurs(r.transform))
                    {
                        continue;
                    }
                    Material[] originals = r.sharedMaterials;
                    swapped[r] = originals;
                    // Every slot gets the ice material, and a renderer with no materials gets one
                    // slot.
                    r.sharedMaterials = Enumerable.Repeat(IceBreath.IceMaterial, Mathf.Max(1, originals.Length)).ToArray();
                }
            }
            mist = IceBreath.NativeCopy(IceBreath.MistPrefab, transform);
            if (mist)
            {
                foreach (ParticleSystem ps in mist.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = true;
                    main.stopAction = ParticleSystemStopAction.None;
                    // Hierarchy scaling lets the localScale set below also scale the particles.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // The mist scales with the target's size: radius 0.2 gives 0.5, which is clamped
                // up to 1; radius 1 gives 2.5; radius 4 gives 10, which is clamped down to 6.
                mist.transform.localScale = Vector3.one * Mathf.Clamp(Target.GetRadius() * 2.5f, 1f, 6f);
                mist.SetActive(true);
            }
        }

        private bool IsOurs(Transform t)
        {
            // Walks up to the target's root, reporting whether any transform on the way carries
            // this module's name prefix.
            while (t && t != Target.transform)
            {
                if (t.name.StartsWith("AncientRunes_"))
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        private void OnDestroy()
        {
            foreach (KeyValuePair<Renderer, Material[]> pair in swapped)
            {
                // Renderers destroyed in the meantime are skipped; the others get back their exact
                // original arrays.
                if (pair.Key)
                {
                    pair.Key.sharedMaterials = pair.Value;
                }
            }
            swapped.Clear();
            if (mist)
            {
                UnityEngine.Object.Destroy(mist);
            }
        }
    }
}

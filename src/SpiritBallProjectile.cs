/*
 * Runs a steerable spirit ball on the caster's machine and mirrors other players' balls from their
 * shared ZDO data. The caster's SpiritBallProjectile advances in FixedUpdate. It sphere-casts each
 * step, so target characters drain charges and any other collider ends the ball, while Steer bends
 * its direction toward a guide point on the caster's aim. On peers, SpiritBalls.Tick reads each
 * player's ZDO, spawns a replica when a ball with a new id is flying, feeds it position and
 * direction samples, and removes replicas whose flight has ended. SpiritBallBurst plays one-shot
 * stage effects at a point, and MagicMaterials lazily builds the shared materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNix.Test;

// A ball of spirit fire that flies on its own and follows a guide point on the caster's aim,
// which the caster can push farther out or pull closer. Each hit on a target drains one
// charge; the ball ends when the charges run out, when it hits something solid, when its
// lifetime is over or when the caster is lost. The caster's copy is the authority; other
// players extrapolate a replica from the position and direction the caster shares.
public sealed class SpiritBallProjectile : MonoBehaviour
{
    /// <summary>
    /// Replica marks a peer copy that only extrapolates; Controlled stays true while the caster
    /// steers and, once cleared by Release, is never set again.
    /// </summary>
    internal bool Replica, Controlled;
    internal Player Caster;
    internal int Id;
    internal Vector3 Direction;
    /// <summary>
    /// Starts at the Charges setting; each accepted hit lowers it by one and the ball finishes at
    /// zero or below, so a setting of 0 or 1 ends the ball on its first hit.
    /// </summary>
    internal int ChargesLeft;
    /// <summary>
    /// Distance beyond the eye point along the aim ray; Steer changes it with push and pull and
    /// clamps it to the min and max settings.
    /// </summary>
    internal float GuideDistance;
    internal float Age;
    internal Vector3 Guide;
    /// <summary>
    /// Time of the last strike per character, which enforces HitCooldown so a target inside the
    /// ball is not struck on every physics step.
    /// </summary>
    internal readonly Dictionary<Character, float> LastHit = new Dictionary<Character, float>();
    /// <summary>
    /// Copied from the settings in Initialize, so changing a setting does not affect a ball already
    /// flying; replicas also use speed to extrapolate.
    /// </summary>
    float speed, lifetime;
    bool ended;

    // Replica extrapolation inputs.
    internal Vector3 SamplePos, SampleDir;
    /// <summary>
    /// Time.time of the last changed sample; replica extrapolation measures elapsed time from here.
    /// </summary>
    float sampleAt;

    // The visual: content -> custom -> built-in.
    RuneStageVisual custom;
    /// <summary>
    /// Latches once the custom visual appears and is never reset, so the built-in parts stay hidden
    /// from then on.
    /// </summary>
    bool customReplaced;
    GameObject wisp;
    Transform core, halo;
    Light glow;
    TrailRenderer trail;

    /// <summary>
    /// For example, a lifetime of 8 and an Age of 8.5 give 0 rather than a negative value.
    /// </summary>
    internal float Remaining => Mathf.Max(0f, lifetime - Age);

    // Takes speed, lifetime, charges and the starting guide distance from the settings and
    // faces the ball along the cast direction.
    internal void Initialize(Player caster, Vector3 dir, int id)
    {
        Caster = caster; Id = id; Direction = dir.normalized;
        speed = SpiritBall.Speed.Value;
        lifetime = SpiritBall.Lifetime.Value;
        ChargesLeft = SpiritBall.Charges.Value;
        GuideDistance = SpiritBall.StartDistance.Value;
        // Replica must already be set when this runs, because it decides whether the ball starts
        // under control.
        Controlled = !Replica;
        // Seeding the sample with the spawn pose makes a replica's first Update extrapolate from
        // where it appeared.
        SamplePos = transform.position;
        SampleDir = Direction;
        sampleAt = Time.time;
        transform.rotation = Quaternion.LookRotation(Direction);

        if (Replica) Controlled = false;
    }

    void Start()
    {
        // With graphics off no visuals are built, so core stays null and Update returns before
        // touching any visual.
        if (!NetworkMagic.Graphics) return;
        if (!Replica) SpiritBall.PlayLaunch(transform.position);

        // The custom visual is attached first; Update hides the built-in parts below once it
        // reports Custom.
        custom = RuneStageVisual.Attach(transform, "SpiritBallProjectile");

        float scale = SpiritBall.VisualScale.Value;
        wisp = SpiritBall.WispCopy(transform, SpiritBall.WispScale * scale);
        if (wisp) wisp.SetActive(true);
        core = Orb("SpiritBallCore", 0.46f * scale, MagicMaterials.Get(0));
        halo = Orb("SpiritBallHalo", 0.95f * scale, MagicMaterials.Get(1));

        trail = gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = MagicMaterials.Get(2);
        trail.time = 0.35f;
        trail.startWidth = 0.4f * scale;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.08f;
        trail.startColor = new Color(1f, 0.8f, 0.3f, 0.45f);
        trail.endColor = new Color(1f, 0.7f, 0.2f, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        glow = gameObject.AddComponent<Light>();
        glow.color = SpiritBall.Gold;
        glow.range = 6f;
        glow.intensity = 2f;
    }

    /// <summary>
    /// Builds an unshadowed child sphere of the given size and material; core and halo come from
    /// here, and Update rescales them every frame.
    /// </summary>
    Transform Orb(string name, float size, Material m)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    // The caster lets go: the ball stops steering and flies straight on.
    internal void Release()
    {
        // Only the caster's own ball can release, and only once, so the counter, effect, network
        // message and log fire at most one time.
        if (!Controlled || Replica) return;
        Controlled = false;
        SpiritBall.Releases++;
        SpiritBall.PlayRelease(transform.position);
        NetworkMagic.SpiritRelease(Caster, transform.position);
        Plugin.instance.InfoLog("SPIRIT_BALL_RELEASE id=" + Id + " dir=" + Direction.ToString("F2"));
    }

    internal void Finish(Vector3 point, string reason)
    {
        // The ended flag makes repeated calls harmless, so the ball is reported and destroyed only
        // once.
        if (ended) return;
        ended = true;
        // Only the caster's copy records the reason, plays the end effect and notifies peers; a
        // replica is simply destroyed.
        if (!Replica)
        {
            SpiritBall.LastEndReason = reason;
            SpiritBall.PlayEnd(point);
            NetworkMagic.SpiritEnd(Caster, point);
            // Current and the sync are cleared only while they still refer to this ball, so a
            // newer ball keeps its state.
            if (SpiritBall.Current == this)
            {
                SpiritBall.Current = null;
                SpiritBall.Unsync(Caster);
            }
            Plugin.instance.InfoLog("SPIRIT_BALL_END id=" + Id + " reason=" + reason
                + " charges=" + ChargesLeft + " age=" + Age.ToString("0.0"));
        }
        Destroy(gameObject);
    }

    bool CasterLost => !Caster || Caster.IsDead() || Caster.IsTeleporting() || Caster.InCutscene();

    // Authority: advance, drain on hits, end on solids/charges/lifetime/caster loss.
    void FixedUpdate()
    {
        if (Replica || ended) return;
        // Death ends the ball at once, whereas teleports and cutscenes only release control
        // through CasterLost below.
        if (!Caster || Caster.IsDead()) { Finish(transform.position, "caster lost"); return; }

        float dt = Time.fixedDeltaTime;
        Age += dt;
        // The lifetime is checked before moving, so the ball ends on the first step where Age
        // reaches the lifetime.
        if (Age >= lifetime) { Finish(transform.position, "lifetime"); return; }

        if (Controlled)
        {
            // Control also ends when the caster is not the local player, so only the local
            // player's input ever steers.
            if (CasterLost || Caster != Player.m_localPlayer) Release();
        }
        // Checked again after the release above, so a ball released in this step is not steered.
        if (Controlled) Steer(dt);

        float step = speed * dt;
        // The sweep covers exactly this step's travel. Sorting by distance handles nearer hits
        // first, so an obstacle stops anything behind it.
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, SpiritBall.HitRadius.Value,
                Direction, step, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance).ToArray();
        foreach (RaycastHit hit in hits)
        {
            // A distance of zero means the sphere already overlapped the collider at the start, so
            // the ball's own position is used as the contact point.
            Vector3 at = hit.distance <= 0f ? transform.position : hit.point;
            Character ch = hit.collider.GetComponentInParent<Character>();
            if (ch)
            {
                // Characters that are not valid targets, such as the caster, are passed through
                // without ending the ball.
                if (!MagicSystem.IsTarget(ch, Caster)) continue;
                // With a HitCooldown of 0.5 and a hit at 10.0, a contact at 10.3 is skipped and
                // one at 10.5 strikes again.
                if (LastHit.TryGetValue(ch, out float t) && Time.time - t < SpiritBall.HitCooldown.Value) continue;
                LastHit[ch] = Time.time;
                ChargesLeft--;
                SpiritBall.Strike(Caster, ch, at, Direction);
                SpiritBall.PlayHit(at);
                NetworkMagic.SpiritHit(Caster, at);
                Plugin.instance.InfoLog("SPIRIT_BALL_HIT id=" + Id + " target=" + ch.name
                    + " chargesLeft=" + ChargesLeft);
                if (ChargesLeft <= 0) { Finish(at, "charges"); return; }
                continue;
            }
            // Any collider without a Character, such as terrain or a building, ends the ball at
            // the contact point.
            Finish(at, "obstacle " + hit.collider.name);
            return;
        }
        // The full step is taken only when nothing in the sweep stopped the ball.
        transform.position += Direction * step;
    }

    // The guide point lies on the caster's aim at the guide distance, which the push and pull
    // keys change, and is kept in front of walls. The ball turns toward it at no less than the
    // configured turn rate, and faster when it is close to the point.
    void Steer(float dt)
    {
        // DistanceRate is per second; holding both keys cancels out.
        float step = SpiritBall.DistanceRate.Value * dt;
        if (SpiritBall.PushHeld) GuideDistance += step;
        if (SpiritBall.PullHeld) GuideDistance -= step;
        // The upper bound is at least MinDistance, so if MaxDistance is set lower the guide is
        // pinned at MinDistance instead of getting an inverted range.
        GuideDistance = Mathf.Clamp(GuideDistance, SpiritBall.MinDistance.Value,
            Mathf.Max(SpiritBall.MinDistance.Value, SpiritBall.MaxDistance.Value));

        Ray aim = SpiritBall.AimRay(Caster);
        // Projects the eye point onto the aim ray so the guide distance counts from the eye; an
        // aim origin 3 units behind the eye with a guide distance of 10 gives along = 13.
        float start = Mathf.Max(0f, Vector3.Dot(Caster.GetEyePoint() - aim.origin, aim.direction));
        float along = start + GuideDistance;
        // A wall on the aim pulls the guide 0.6 in front of it but never nearer than 0.5 past
        // start: with start 3 and a wall at 5, along = max(3.5, 4.4) = 4.4.
        if (Physics.Raycast(aim, out RaycastHit wall, along, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
            along = Mathf.Max(start + 0.5f, wall.distance - 0.6f);
        Guide = aim.GetPoint(along);

        Vector3 toGuide = Guide - transform.position;
        // Turning at speed/r rad/s traces a circle of radius r, so the 1.5 factor turns more
        // tightly. With speed 12 and OrbitRadius 2, a guide 1 away gives 9 rad/s and one 12 away
        // gives 1.5 rad/s, unless TurnRate is higher.
        float rate = Mathf.Max(SpiritBall.TurnRate.Value * Mathf.Deg2Rad,
            speed / Mathf.Max(SpiritBall.OrbitRadius.Value, toGuide.magnitude) * 1.5f);
        // Within 0.2 units of the guide the direction is kept, which avoids normalizing a
        // near-zero vector and jittering around the point.
        if (toGuide.sqrMagnitude > 0.04f)
            Direction = Vector3.RotateTowards(Direction, toGuide.normalized, rate * dt, 0f).normalized;
    }

    // Replica intake.
    internal void Sample(Vector3 pos, Vector3 dir)
    {
        // Only a changed value restarts the clock, so the identical samples Tick sends every frame
        // do not reset extrapolation; a near-zero direction keeps the previous one.
        if (pos != SamplePos || dir != SampleDir)
        {
            SamplePos = pos;
            SampleDir = dir.sqrMagnitude > 0.01f ? dir.normalized : SampleDir;
            sampleAt = Time.time;
        }
    }

    // Replicas extrapolate from the last sample each frame: snap when far off, smooth otherwise.
    void Update()
    {
        if (Replica)
        {
            // The extrapolation time is capped at 0.5 s, so with speed 12 a sample that is 2 s old
            // projects at most 6 units ahead.
            Vector3 projected = SamplePos + SampleDir * speed * Mathf.Min(Time.time - sampleAt, 0.5f);
            // An error over 6 units snaps; otherwise the smoothing does not depend on frame rate,
            // moving about 18% of the gap per frame at 60 fps.
            transform.position = Vector3.Distance(transform.position, projected) > 6f
                ? projected
                : Vector3.Lerp(transform.position, projected, 1f - Mathf.Exp(-12f * Time.deltaTime));
            Direction = Vector3.Slerp(Direction, SampleDir, 1f - Mathf.Exp(-10f * Time.deltaTime));
        }
        if (Direction.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(Direction);
        if (!core) return;

        if (custom && custom.Custom) customReplaced = true;
        // The core pulses by ±8%, phase-shifted by Id; the halo uses 2 - pulse, so it shrinks
        // while the core grows.
        float pulse = 1f + Mathf.Sin(Time.time * 9f + Id) * 0.08f;
        float scale = SpiritBall.VisualScale.Value;
        core.gameObject.SetActive(!customReplaced);
        halo.gameObject.SetActive(!customReplaced);
        if (wisp) wisp.SetActive(!customReplaced);
        core.localScale = Vector3.one * 0.46f * scale * pulse;
        halo.localScale = Vector3.one * 0.95f * scale * (2f - pulse);
        if (glow) glow.enabled = !customReplaced;
        if (trail) trail.emitting = !customReplaced;
    }

    void OnDestroy()
    {
        // Runs however the ball is destroyed, so Current and the peer registry never keep a
        // destroyed ball.
        if (SpiritBall.Current == this) SpiritBall.Current = null;
        SpiritBalls.Forget(this);
    }
}

// The shared built-in materials of the ball.
internal static class MagicMaterials
{
    static Material[] mats;

    internal static Material Get(int i)
    {
        if (mats == null)
        {
            // Falls back to Unlit/Color when Sprites/Default is not found.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            mats = new[]
            {
                new Color(1f, 0.93f, 0.7f, 0.85f), new Color(1f, 0.75f, 0.25f, 0.16f),
                new Color(1f, 0.8f, 0.35f, 0.4f),
            }.Select((c, k) => new Material(sh) { name = "AncientRunes_SpiritBall" + k, color = c }).ToArray();
        }
        // The index is clamped, so Get(5) returns the third material and Get(-1) the first.
        return mats[Mathf.Clamp(i, 0, mats.Length - 1)];
    }
}

// The registry of other players' balls, so the peer-side runner can find (or lose) each one.
internal static class SpiritBalls
{
    /// <summary>
    /// One replica per remote player; a new cast replaces the old entry.
    /// </summary>
    static readonly Dictionary<Player, SpiritBallProjectile> active = new Dictionary<Player, SpiritBallProjectile>();
    static float next;

    /// <summary>
    /// Destroyed Unity objects compare as false, so only live replicas are counted.
    /// </summary>
    internal static int Count => active.Values.Count(b => b);

    internal static SpiritBallProjectile For(Player p)
    {
        return p && active.TryGetValue(p, out SpiritBallProjectile b) && b ? b : null;
    }

    /// <summary>
    /// A ball counts as flying while the stored end time, in ticks, is later than the network time;
    /// a missing key reads 0 and means not flying.
    /// </summary>
    static bool Flying(ZDO zdo) =>
        zdo != null && ZNet.instance && zdo.GetLong("AncientRunes.spirit.until", 0L) > ZNet.instance.GetTime().Ticks;

    // On peers: refresh the extrapolation inputs each tick; launch and retire replicas throttled.
    internal static void Tick()
    {
        if (!NetworkMagic.Graphics || !ZNet.instance) return;
        // Sampling runs on every call and is not throttled, so replicas get fresh inputs each
        // frame.
        foreach (KeyValuePair<Player, SpiritBallProjectile> kv in active.ToArray())
        {
            if (!kv.Key || !kv.Value) continue;
            ZDO data = NetworkMagic.Data(kv.Key);
            if (data != null)
                kv.Value.Sample(data.GetVec3("AncientRunes.spirit.pos", kv.Value.SamplePos),
                    data.GetVec3("AncientRunes.spirit.dir", kv.Value.SampleDir));
        }
        // Spawning and retiring replicas happens at most every 0.2 s.
        if (Time.time < next) return;
        next = Time.time + 0.2f;

        foreach (Player p in Player.GetAllPlayers())
        {
            if (!p || p == Player.m_localPlayer || p.IsDead()) continue;
            ZDO zdo = NetworkMagic.Data(p);
            bool flying = Flying(zdo);
            int id = zdo != null ? zdo.GetInt("AncientRunes.spirit.id", 0) : 0;

            // A replica is created when a ball is flying and there is no live replica or its id
            // differs, which marks a new cast.
            if (flying && (!active.TryGetValue(p, out SpiritBallProjectile b) || !b || b.Id != id))
            {
                if (b) UnityEngine.Object.Destroy(b.gameObject);
                Vector3 at = zdo.GetVec3("AncientRunes.spirit.pos", p.GetEyePoint());
                Vector3 dir = zdo.GetVec3("AncientRunes.spirit.dir", p.transform.forward);
                // Rejects a start more than 130 units from the player, or a direction whose
                // squared length is outside 0.5 to 1.5, meaning not roughly unit length.
                if (Vector3.Distance(at, p.transform.position) > 130f || dir.sqrMagnitude < 0.5f
                    || dir.sqrMagnitude > 1.5f) continue;
                active[p] = SpiritBall.Launch(p, at, dir, id, true);
                SpiritBall.RemoteBalls++;
            }
        }
        // Retire pass: drops entries whose player or ball is gone or whose flight time has ended.
        foreach (Player p in active.Keys.ToArray())
        {
            SpiritBallProjectile b = active[p];
            if (!p || !b || !Flying(NetworkMagic.Data(p)))
            {
                if (b) UnityEngine.Object.Destroy(b.gameObject);
                active.Remove(p);
            }
        }
    }

    internal static void End(Player caster)
    {
        if (caster && active.TryGetValue(caster, out SpiritBallProjectile b))
        {
            if (b) UnityEngine.Object.Destroy(b.gameObject);
            active.Remove(caster);
        }
    }

    internal static void Forget(SpiritBallProjectile b)
    {
        // Only removes the entry if it still points to this replica, so destroying an old replica
        // does not unregister its successor.
        if (!b.Replica || !b.Caster) return;
        if (active.TryGetValue(b.Caster, out SpiritBallProjectile mine) && mine == b)
            active.Remove(b.Caster);
    }

    internal static void Clear()
    {
        foreach (SpiritBallProjectile b in active.Values) if (b) UnityEngine.Object.Destroy(b.gameObject);
        active.Clear();
        // Resetting the throttle lets the next Tick spawn replicas at once.
        next = 0f;
    }
}

// A one-shot burst for a ball stage: plays the stage's preset effect and sound, or else a
// short fading flash and light. Destroys itself.
internal sealed class SpiritBallBurst : MonoBehaviour
{
    string stage;
    float size;
    float age;
    Transform flash;
    Light flare;
    Material mat;
    bool fallback;

    /// <summary>
    /// The stage and size are set here, before Start runs on a later frame.
    /// </summary>
    internal static void Play(Vector3 point, string stage, float size)
    {
        if (!NetworkMagic.Graphics) return;
        GameObject go = new GameObject("AncientRunes_" + stage);
        go.transform.position = point;
        SpiritBallBurst b = go.AddComponent<SpiritBallBurst>();
        b.stage = stage;
        b.size = size;
    }

    void Start()
    {
        bool played = RenteNix.Test.PresetVfx.CombustionPreset.Play(transform.position, stage);
        RuneAudio.Play(stage, transform.position);
        if (played)
        {
            Destroy(gameObject);
            return;
        }

        fallback = true;
        // Each fallback burst copies the material because it fades the alpha, which would
        // otherwise fade every user of the shared material.
        mat = new Material(MagicMaterials.Get(1));
        GameObject puff = new GameObject("SpiritBallFlash");
        puff.transform.SetParent(transform, false);
        puff.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
        MeshRenderer mr = puff.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        flash = puff.transform;

        flare = gameObject.AddComponent<Light>();
        flare.color = SpiritBall.Gold;
        flare.range = 6f * size;
        flare.intensity = 4f;
        // The lifetime matches the 0.4 s fade in Update.
        Destroy(gameObject, 0.4f);
    }

    void Update()
    {
        if (!fallback) return;
        age += Time.deltaTime;
        // t runs from 0 to 1 over 0.4 s; at 0.2 s the flash is 0.95 × size, its alpha is 0.375 and
        // the light intensity is 2.
        float t = Mathf.Clamp01(age / 0.4f);
        if (flash)
        {
            flash.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.6f, t) * size;
            Color glow = mat.color;
            glow.a = 0.75f * (1f - t);
            mat.color = glow;
        }
        if (flare) flare.intensity = 4f * (1f - t);
    }

    /// <summary>
    /// Frees the per-burst material copy, which destroying the object would not release.
    /// </summary>
    void OnDestroy() { if (mat) Destroy(mat); }
}

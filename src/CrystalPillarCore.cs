/*
 * Runs a summoned pillar creature. Each half second, the client that owns its network object
 * stamps lifetime timestamps into the object's shared data, checks for expiry and for the caster's
 * absence, and applies a frost status to every character the shared Affects test selects. Breaking
 * deals lethal damage, so the death callback plays the break effect and writes the log. All live
 * pillars sit in a static set. A ticker reads that set to attach per-target frost visuals and
 * drops any target that has gone two seconds without a refresh. A default aura, a
 * terrain-following ring plus a looping cold effect, is removed once a custom aura reports itself
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

public sealed class CrystalPillarFrost : SE_Frost {
    public override void Setup(Character character) {
        // Two seconds spans four of the pillar's half-second pulses.
        m_ttl = 2f;
        // When a custom frost visual is configured, the start effects are emptied before base
        // setup, leaving the visual attached by CrystalPillarFrostVisuals in their place.
        if (PresetVfx.CombustionPreset.HasCustom("CrystalPillarFrost")) m_startEffects = new EffectList();
        base.Setup(character);
    }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) {
        // Recomputed on every call, so a changed SlowStrength takes effect at once; for example, a
        // strength of 0.3 gives a minimum speed factor of 0.7.
        m_minSpeedFactor = 1f - CrystalPillar.SlowStrength.Value;
        base.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}

public sealed class CrystalPillarCore : MonoBehaviour {
    /// <summary>
    /// Holds every live pillar on this client. Awake adds to it, OnDestroy removes from it, and
    /// CrystalPillarFrostVisuals iterates it.
    /// </summary>
    internal static readonly HashSet<CrystalPillarCore> All = new HashSet<CrystalPillarCore>();
    /// <summary>
    /// An absentSince of -1 means no absence is being timed.
    /// </summary>
    private ZNetView view; private Character character; private float nextTick, absentSince = -1f;
    internal bool Dying; internal int Pulses;
    private RuneStageVisual custom; private GameObject fallback; private bool fallbackRemoved;
    private Transform visual; private CapsuleCollider capsule; private Vector3 baseScale, basePosition;
    private float nextSize = 0f, appliedHeight = -1f, appliedWidth = -1f;
    internal bool Valid => view && view.IsValid(); internal Character Body => character;
    /// <summary>
    /// Shared values are read from the object's ZDO and read 0 while the view is invalid. Until
    /// stays 0 until the owner's first pulse writes it.
    /// </summary>
    internal long Caster => Valid ? view.GetZDO().GetLong("AncientRunes.pillar.caster") : 0L;
    internal long Born => Valid ? view.GetZDO().GetLong("AncientRunes.pillar.born") : 0L;
    internal long Until => Valid ? view.GetZDO().GetLong("AncientRunes.pillar.until") : 0L;

    private void Awake() {
        view = GetComponent<ZNetView>(); character = GetComponent<Character>(); All.Add(this);
        if (character) character.m_onDeath += OnDeath;
        visual = transform.Find("CrystalPillarVisual"); capsule = GetComponent<CapsuleCollider>();
        if (visual) { baseScale = visual.localScale; basePosition = visual.localPosition; }
        ApplySize();
    }
    internal void ApplySize() {
        float h = CrystalPillar.Height, w = CrystalPillar.VisualWidth.Value;
        // The -1 initial values force the first call through; later calls skip when neither size
        // has changed.
        if (Mathf.Approximately(h, appliedHeight) && Mathf.Approximately(w, appliedWidth)) return;
        appliedHeight = h; appliedWidth = w;
        // The originally authored silhouette is 3.2 metres tall.
        float hs = h / 3.2f;
        if (visual) {
            visual.localScale = new Vector3(baseScale.x * w, baseScale.y * hs, baseScale.z * w);
            visual.localPosition = new Vector3(basePosition.x * w, basePosition.y * hs, basePosition.z * w);
        }
        // Capsule height never drops below its diameter, and the centre sits at half height so the
        // capsule rises from the pivot; radius 0.5 and height 0.8 give height 1 and a centre 0.5
        // up.
        if (capsule) { capsule.radius = CrystalPillar.BodyRadius; capsule.height = Mathf.Max(h, capsule.radius * 2f); capsule.center = Vector3.up * capsule.height * .5f; }
    }
    private void OnDestroy() { All.Remove(this); if (fallback) Destroy(fallback); }
    private void Start() {
        // Without graphics, fallback and custom stay null, so the aura swap in Update never fires.
        if (!NetworkMagic.Graphics) return;
        fallback = CrystalPillarAuraDefault.Create(transform); custom = RuneStageVisual.Attach(transform, "CrystalPillarAura");
    }
    private void Update() {
        // Size is polled every half second, so config changes reach pillars that are already
        // standing.
        if (Time.time >= nextSize) { nextSize = Time.time + .5f; ApplySize(); }
        if (!fallbackRemoved && custom && custom.Custom) { fallbackRemoved = true; if (fallback) Destroy(fallback); }
        // Only the owner pulses, so timers, frost and shattering run on one client; a dying or
        // dead pillar stops pulsing.
        if (Time.time < nextTick || !Valid || !view.IsOwner() || !ZNet.instance || !character || character.IsDead() || Dying) return;
        nextTick = Time.time + .5f; long now = ZNet.instance.GetTime().Ticks;
        if (Until == 0L) {
            // Ticks are 100-nanosecond units, so seconds are multiplied by 10,000,000; 20 seconds
            // becomes 200,000,000 ticks.
            long duration = (long)(CrystalPillar.Duration.Value * 10000000f);
            view.GetZDO().Set("AncientRunes.pillar.until", now + duration);
            view.GetZDO().Set("AncientRunes.pillar.born", now);
        }
        if (now >= Until) { Shatter(); return; }
        long caster = Caster;
        // A caster id of 0 counts as present, so such pillars end only by time.
        bool present = caster == 0L || Player.GetAllPlayers().Any(p => p && p.GetPlayerID() == caster);
        // The caster must stay missing for more than five seconds across pulses; seeing the caster
        // again resets the timer.
        if (!present) {
            if (absentSince < 0f) absentSince = Time.time;
            else if (Time.time - absentSince > 5f) { Shatter(); return; }
        } else absentSince = -1f;
        Vector3 center = transform.position; Pulses++;
        if (CrystalPillar.Noise.Value > 0f) character.AddNoise(CrystalPillar.Noise.Value);
        // The character list is copied first, so the loop runs over a fixed snapshot.
        foreach (Character c in Character.GetAllCharacters().ToArray()) if (CrystalPillar.Affects(character, center, c)) CrystalPillar.ApplyFrost(c);
    }
    internal void Shatter() {
        if (!Valid || !character || character.IsDead() || Dying) return;
        // Dying is set before the damage, so later Update and Shatter calls return early.
        if (!view.IsOwner()) view.ClaimOwnership(); Dying = true;
        // Lethal damage sends the break through the normal death path, which fires OnDeath.
        HitData h = new HitData { m_point = transform.position }; h.m_damage.m_damage = 999999f; character.ApplyDamage(h, false, true, HitData.DamageModifier.Normal);
    }
    /// <summary>
    /// The break effect plays locally. The break is sent through NetworkMagic.PillarBreak only when
    /// a local player exists.
    /// </summary>
    private void OnDeath() { Dying = true; Vector3 p = transform.position; CrystalPillar.PlayBreak(p); if (Player.m_localPlayer) NetworkMagic.PillarBreak(Player.m_localPlayer, p); Plugin.instance.InfoLog($"CRYSTAL_PILLAR_BREAK point={p} pulses={Pulses}"); }
}

internal static class CrystalPillarAuraDefault {
    internal static GameObject Create(Transform parent) {
        GameObject root = new GameObject("AncientRunes_CrystalPillarAuraDefault"); root.transform.SetParent(parent, false);
        root.AddComponent<CrystalPillarRing>().Build();
        GameObject cold = PrefabManager.Instance.GetPrefab("vfx_Cold");
        // Instantiating under an inactive staging parent keeps the copy inactive while its scripts
        // and audio sources are stripped.
        if (cold) { GameObject staging = new GameObject("AncientRunes_ColdStaging"); staging.SetActive(false); GameObject c = UnityEngine.Object.Instantiate(cold, staging.transform, false);
            foreach (var m in c.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
            foreach (var a in c.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
            c.transform.SetParent(root.transform, false); c.transform.localPosition = Vector3.up * .4f; c.transform.localScale = Vector3.one * 2.5f;
            // Looping with hierarchy scaling keeps the effect running and lets it grow with the
            // 2.5 scale.
            foreach (var p in c.GetComponentsInChildren<ParticleSystem>(true)) { var main = p.main; main.loop = true; main.stopAction = ParticleSystemStopAction.None; main.scalingMode = ParticleSystemScalingMode.Hierarchy; }
            // Staging is destroyed only after the copy has moved under root, and then the copy is
            // activated.
            UnityEngine.Object.Destroy(staging); c.SetActive(true); }
        return root;
    }
}

internal sealed class CrystalPillarRing : MonoBehaviour {
    private LineRenderer line; private float next;
    internal void Build() {
        line = gameObject.AddComponent<LineRenderer>(); line.sharedMaterial = CrystalPillar.LineMaterial;
        // Loop is off but there are 65 points: i=64 gives angle 2π, repeating the first point and
        // closing the circle.
        line.useWorldSpace = true; line.positionCount = 65; line.widthMultiplier = .07f; line.loop = false; line.startColor = line.endColor = new Color(.6f,.92f,1f,.55f);
    }
    private void Update() {
        // The ring is redrawn once a second, so it follows changes to Radius.
        if (Time.time < next || !line) return; next = Time.time + 1f;
        Vector3 c = transform.position; float r = CrystalPillar.Radius.Value;
        for (int i=0;i<65;i++) {
            float a = i*Mathf.PI*2f/64f; Vector3 p = c + new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a))*r;
            // A point snaps to ground found from 3 m above it to 3 m below it; otherwise it keeps
            // the pillar's height.
            if (Physics.Raycast(p+Vector3.up*3f,Vector3.down,out RaycastHit h,6f,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore)) p.y=h.point.y;
            line.SetPosition(i,p+Vector3.up*.1f);
        }
    }
}

internal static class CrystalPillarFrostVisuals {
    /// <summary>
    /// Maps each target to its frost visual and the time it was last inside a pillar's area.
    /// </summary>
    private static readonly Dictionary<Character, KeyValuePair<RuneStageVisual,float>> active = new Dictionary<Character,KeyValuePair<RuneStageVisual,float>>();
    private static float next; private static bool custom;
    internal static int Count => active.Count;
    internal static void Tick() {
        if (!NetworkMagic.Graphics || Time.time < next) return; next = Time.time + .25f;
        if (CrystalPillarCore.All.Count == 0 && active.Count == 0) return;
        custom = PresetVfx.CombustionPreset.HasCustom("CrystalPillarFrost");
        // Visuals are created only with a custom frost visual; when custom is false, the sweep
        // below removes every entry.
        if (custom) foreach (CrystalPillarCore pillar in CrystalPillarCore.All) {
            if (!pillar || !pillar.Valid || !pillar.Body || pillar.Body.IsDead()) continue;
            Vector3 center = pillar.transform.position;
            foreach (Character target in Character.GetAllCharacters()) if (CrystalPillar.Affects(pillar.Body, center, target)) {
                // A tracked target with a live visual only has its time refreshed. Otherwise a new
                // holder is placed at the target's centre point, parented to the target.
                if (active.TryGetValue(target, out var e) && e.Key) active[target] = new KeyValuePair<RuneStageVisual,float>(e.Key, Time.time);
                else { GameObject holder=new GameObject("AncientRunes_CrystalFrostTarget"); holder.transform.SetParent(target.transform,false); holder.transform.position=target.GetCenterPoint(); active[target]=new KeyValuePair<RuneStageVisual,float>(RuneStageVisual.Attach(holder.transform,"CrystalPillarFrost"),Time.time); }
            }
        }
        // Keys are copied because entries are removed inside the loop. Destroying the holder,
        // which is the visual's parent, removes both.
        foreach (Character target in active.Keys.ToArray()) {
            var e = active[target];
            if (!target || target.IsDead() || !e.Key || !custom || Time.time-e.Value > 2f) { if (e.Key) UnityEngine.Object.Destroy(e.Key.transform.parent.gameObject); active.Remove(target); }
        }
    }
}

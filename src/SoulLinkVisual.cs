/*
 * Keeps soul bond visuals in step with the bond state and plays the one-off effects around it.
 * SoulTracker.Tick, when called repeatedly, adopts each player that SoulLink.IsSource accepts and
 * rechecks every tracked pair at most four times a second. Once a bond is confirmed it creates a
 * SoulThread object and a ring mark on each side, and it destroys all three when the pair breaks.
 * SoulThread redraws its line every frame from both characters' centres. SoulBurst and SoulArc are
 * fire-and-forget: a static call builds a GameObject, and the component plays its effect and then
 * destroys itself on a timer.
 */
using RenteNix.Test.PresetVfx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    // Tracks soul bonds. Each confirmed bond gets a thread between the two characters and a
    // ring mark on each of them.
    internal static class SoulTracker
    {
        /// <summary>
        /// Keyed by the source player, so each player holds at most one bond; a new partner is
        /// adopted only after the old pair has been dropped.
        /// </summary>
        private static readonly Dictionary<Player, Pair> pairs = new Dictionary<Player, Pair>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float next;

        internal static int Count => pairs.Count;
        internal static bool Tracked(Player p) => p && pairs.ContainsKey(p);
        internal static Character AllyOf(Player p) =>
            (bool)p && pairs.TryGetValue(p, out Pair x) ? x.Ally : null;

        internal static void Clear()
        {
            // Destroys each pair's thread and marks before the entries are forgotten, so no visual
            // outlives its pair.
            foreach (Pair x in pairs.Values) Drop(x);
            pairs.Clear();
        }

        private sealed class Pair
        {
            public Character Ally;
            public GameObject Thread, CasterMark, AllyMark;
        }

        private static void Drop(Pair x)
        {
            if (x.Thread) UnityEngine.Object.Destroy(x.Thread);
            if (x.CasterMark) UnityEngine.Object.Destroy(x.CasterMark);
            if (x.AllyMark) UnityEngine.Object.Destroy(x.AllyMark);
        }

        // A ring mark pinned at a character's centre.
        private static GameObject Mark(Character c)
        {
            // Parented to the character so it stays centred while they move.
            GameObject go = new GameObject("AncientRunes_SoulLinkMarkHolder");
            // The mark is parented without keeping its world position and then moved to the centre
            // point, so its local offset is the centre's height above the character's origin.
            go.transform.SetParent(c.transform, worldPositionStays: false);
            go.transform.position = c.GetCenterPoint();
            RuneStageVisual.Attach(go.transform, "SoulLinkMark");
            return go;
        }

        internal static void Tick()
        {
            // With no network instance every bond is treated as gone and all visuals are removed.
            if (!ZNet.instance)
            {
                if (pairs.Count > 0) Clear();
                return;
            }
            if (Time.time < next) return;
            // Example: a call at 10.0 s runs and sets next to 10.25 s, so calls at 10.1 s and 10.2
            // s return at once.
            next = Time.time + 0.25f;

            // Adopt players that already act as a bond source, e.g. after a reload.
            foreach (Player p in Player.GetAllPlayers())
                if (p && !pairs.ContainsKey(p) && SoulLink.IsSource(p))
                {
                    Character ally = SoulLink.Partner(p);
                    if (ally) pairs[p] = new Pair { Ally = ally };
                }

            if (pairs.Count == 0) return;
            // Iterates over a copy of the keys because pairs can be removed inside the loop.
            foreach (Player p in pairs.Keys.ToArray())
            {
                Pair x = pairs[p];
                // Drop when either side is gone or dead, the source stopped being one or has
                // another partner, or the bond is unconfirmed while the follower holds a token.
                if (!p || p.IsDead() || !SoulLink.IsSource(p) || !x.Ally ||
                    !ReferenceEquals(SoulLink.Partner(p), x.Ally) || x.Ally.IsDead() ||
                    (!SoulLink.Confirmed(p, x.Ally) && SoulLink.Token(x.Ally) != 0))
                {
                    Drop(x);
                    pairs.Remove(p);
                }
                else if (NetworkMagic.Graphics && SoulLink.Confirmed(p, x.Ally))
                {
                    // Thread and both ring marks begin together once confirmed.
                    if (!x.Thread)
                    {
                        x.Thread = new GameObject("AncientRunes_SoulLinkThread");
                        x.Thread.AddComponent<SoulThread>().Set(p, x.Ally);
                    }
                    // Unity's destroyed-object check makes this recreate a mark that vanished
                    // along with its parent character while the pair stays valid.
                    if (!x.CasterMark) x.CasterMark = Mark(p);
                    if (!x.AllyMark) x.AllyMark = Mark(x.Ally);
                }
            }
        }
    }

    // The living line between the two, redrawn every frame.
    internal sealed class SoulThread : MonoBehaviour
    {
        private Character a, b;
        private LineRenderer line;

        // Count of enabled threads.
        internal static int Live;
        internal void Set(Character from, Character to) { a = from; b = to; }
        /// <summary>
        /// Live rises and falls with enable state, so a destroyed thread stops counting when it is
        /// disabled on destruction.
        /// </summary>
        private void OnEnable() => Live++;
        private void OnDisable() => Live--;

        private void Start()
        {
            // A pale green-white thread.
            line = LightningVisual.Line(gameObject, 20, 0.035f);
            line.startColor = new Color(0.85f, 1.00f, 0.95f, 0.55f);
            line.endColor = new Color(0.35f, 0.85f, 0.72f, 0.40f);
            LateUpdate();   // fresh points on the frame it appears
        }

        private void LateUpdate()
        {
            if (!a || !b || !line) return;
            Vector3 from = a.GetCenterPoint();
            Vector3 to = b.GetCenterPoint();
            // Ends closer than 0.1 m have no usable direction, so forward is used instead of a
            // near-zero normal.
            Vector3 along = (to - from).sqrMagnitude > 0.01f ? (to - from).normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(along, Vector3.up);
            // When the bond is vertical, the cross product with up vanishes, so world right serves
            // as the sideways axis.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // Sag grows with distance so a long bond reads as a thread rather than a rod.
            float sag = Mathf.Clamp((to - from).magnitude * 0.03f, 0.05f, 0.35f);
            for (int i = 0; i < 20; i++)
            {
                float u = i / 19f;
                // dip is zero at u = 0 and u = 1, so the end points stay fixed on the characters'
                // centres while the middle moves most.
                float dip = Mathf.Sin(u * Mathf.PI);
                // Time in the sine phases makes the waves travel along the thread, and the upward
                // sway is 0.6 of the sideways one.
                Vector3 wobble = side * Mathf.Sin(u * 9f - Time.time * 3.1f)
                              + Vector3.up * Mathf.Sin(u * 6f + Time.time * 2.3f) * 0.6f;
                line.SetPosition(i, Vector3.Lerp(from, to, u) + wobble * sag * dip);
            }
            // Pulses the width between 0.6 and 1.0 times its base.
            line.widthMultiplier = 0.8f + Mathf.Sin(Time.time * 2.7f) * 0.2f;
        }
    }

    // A one-shot burst with sound at a point, optionally following a character.
    internal sealed class SoulBurst : MonoBehaviour
    {
        private string stage;
        private Transform follow;
        private float stopAt;
        private GameObject fx;

        /// <summary>
        /// Start runs on a later frame, so stage and follow are set here before it reads them.
        /// </summary>
        internal static void Play(string stage, Vector3 point, Transform follow)
        {
            if (!NetworkMagic.Graphics) return;
            GameObject go = new GameObject("AncientRunes_" + stage);
            go.transform.position = point;
            SoulBurst burst = go.AddComponent<SoulBurst>();
            burst.stage = stage;
            burst.follow = follow;
        }

        private void Start()
        {
            Vector3 at = transform.position;
            // The sound plays whichever visual path follows.
            RuneAudio.Play(stage, at, null);
            // When the preset handles the stage, the holder object is not needed.
            if (CombustionPreset.Play(at, stage))
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Only the bind stage has a fallback effect, and only when JumpFx is available.
            if (stage != "SoulLinkBind" || !FatalBonds.JumpFx)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Scaled to the followed character's size.
            Character c = follow ? follow.GetComponent<Character>() : null;
            // Examples: radius 0.5 gives 1.0; radius 0.2 gives 0.4, raised to 0.6; radius 3 gives
            // 6, capped at 4.
            float scale = c ? Mathf.Clamp(c.GetRadius() * 2f, 0.6f, 4f) : 1f;
            // The copy is parented to this object, so Update's repositioning carries the effect
            // along.
            fx = EnergyWave.Copy(FatalBonds.JumpFx, transform, Vector3.zero, Quaternion.identity, scale, false);
            if (fx)
            {
                fx.SetActive(true);
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>())
                    ps.Play(false);
            }
            // Emission runs for 0.6 s, and the object lives 2.5 s so the existing particles can
            // fade.
            stopAt = Time.time + 0.6f;
            UnityEngine.Object.Destroy(gameObject, 2.5f);
        }

        private void Update()
        {
            if (follow)
            {
                Character c = follow.GetComponent<Character>();
                // Follows the character's centre, or the bare transform when it has no Character.
                transform.position = c ? c.GetCenterPoint() : follow.position;
            }
            // Stop emitting after a short while and let the particles fade out.
            if (fx && Time.time >= stopAt)
            {
                // Pushing stopAt out of reach makes the stop happen only once.
                stopAt = float.MaxValue;
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    // A short-lived crackling arc between two characters that narrows as it ages.
    internal sealed class SoulArc : MonoBehaviour
    {
        private Character a, b;
        private Vector3 pa, pb;
        private LineRenderer line;
        private float life, age, nextShape;

        internal static int Live;

        /// <summary>
        /// A bind arc lasts 0.6 s and is wider and brighter than a transfer arc, which lasts 0.3 s.
        /// </summary>
        internal static void Bind(Character from, Character to) =>
            Create(from, to, 0.6f, 0.09f, new Color(1f, 1f, 1f, 1f), new Color(0.4f, 0.9f, 0.75f, 0.8f));

        internal static void Transfer(Character from, Character to) =>
            Create(from, to, 0.3f, 0.06f, new Color(0.9f, 1f, 0.97f, 0.95f), new Color(0.3f, 0.8f, 0.7f, 0.65f));

        private static void Create(Character from, Character to, float life, float width, Color start, Color end)
        {
            if (!NetworkMagic.Graphics || !from || !to) return;
            GameObject go = new GameObject("AncientRunes_SoulLinkArc");
            SoulArc arc = go.AddComponent<SoulArc>();
            arc.a = from;
            arc.b = to;
            arc.life = life;
            // Initial ends are stored so Shape can keep them if a character is destroyed.
            arc.pa = from.GetCenterPoint();
            arc.pb = to.GetCenterPoint();
            arc.line = LightningVisual.Line(go, 14, width);
            arc.line.startColor = start;
            arc.line.endColor = end;
            // Shaped at once so the first frame does not draw default positions.
            arc.Shape();
            // Destruction coincides with the width reaching zero in Update.
            UnityEngine.Object.Destroy(go, life);
        }

        private void OnEnable() => Live++;
        private void OnDisable() => Live--;

        private void Shape()
        {
            // Keep the last known ends if a character disappears.
            if (a) pa = a.GetCenterPoint();
            if (b) pb = b.GetCenterPoint();
            Vector3 span = pb - pa;
            Vector3 side = Vector3.Cross(span.sqrMagnitude > 0.01f ? span.normalized : Vector3.forward, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // lift is perpendicular to both the span and side; for coincident ends the span
            // normalises to zero, so only side jitter remains.
            Vector3 lift = Vector3.Cross(side, span.normalized);
            // Examples: 5 m gives 0.3; 1 m gives 0.06, raised to 0.08; 10 m gives 0.6, capped at
            // 0.45.
            float jitter = Mathf.Clamp(span.magnitude * 0.06f, 0.08f, 0.45f);
            for (int i = 0; i < 14; i++)
            {
                float u = i / 13f;
                float dip = Mathf.Sin(u * Mathf.PI);
                // Fresh random offsets on every reshape make the arc crackle, and dip keeps its
                // ends attached.
                Vector3 offset = side * UnityEngine.Random.Range(-1f, 1f) + lift * UnityEngine.Random.Range(-1f, 1f);
                line.SetPosition(i, Vector3.Lerp(pa, pb, u) + offset * jitter * dip);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (Time.time >= nextShape)
            {
                // Reshaping about every 45 ms, rather than every frame, gives a steady flicker
                // rate at any frame rate.
                nextShape = Time.time + 0.045f;
                Shape();
            }
            // Narrows linearly; for a bind arc, an age of 0.3 s gives half width.
            line.widthMultiplier = Mathf.Clamp01(1f - age / life);
        }
    }
}

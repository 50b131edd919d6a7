/*
 * Every 0.2 seconds, Tick rebuilds the list of active rains. That list holds the local player when
 * it is CorrosiveRain.Owner, plus every other player whose network data carries a future end time.
 * It then gathers the affectable characters covered by any rain, and gives the weak status to
 * those this client owns. It strips the status again from characters that left, were destroyed or
 * changed owner. With graphics on, it keeps one shower per raining player and one mark per covered
 * character, ending the stale ones. Clear undoes everything, and Refresh forces a tick at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

// Keeps up one rain per showering player: the local owner's own rain, plus one
// for every other player whose data flags an active shower.
internal static class CorrosiveRains
{
    /// <summary>
    /// Snapshot of one caster's rain, rebuilt on every tick; Center is where the caster stood at
    /// that tick.
    /// </summary>
    internal struct Rain
    {
        internal Player Caster;
        internal Vector3 Center;
        internal float Radius;
    }

    private const float Interval = 0.2f;
    /// <summary>
    /// Time.time before which Tick returns at once; zero lets the next call run.
    /// </summary>
    private static float next;

    private static readonly List<Rain> rains = new List<Rain>();

    /// <summary>
    /// Every character covered by a rain on the last tick, including ones this client does not own.
    /// </summary>
    private static readonly HashSet<Character> inside = new HashSet<Character>();
    /// <summary>
    /// Characters this client gave the weak status to, kept so exactly these can have it removed
    /// later.
    /// </summary>
    private static readonly HashSet<Character> statused = new HashSet<Character>();

    private static readonly Dictionary<Player, CorrosiveRainShower> clouds =
        new Dictionary<Player, CorrosiveRainShower>();

    private static readonly Dictionary<Character, CorrosiveRainMark> marks =
        new Dictionary<Character, CorrosiveRainMark>();

    /// <summary>
    /// Reused buffer, so that statused is not changed while it is being enumerated.
    /// </summary>
    private static readonly List<Character> scratch = new List<Character>();
    internal static int Statused => statused.Count;

    internal static int Count => rains.Count;
    internal static int CloudCount => clouds.Count;
    internal static int MarkCount => marks.Count;

    internal static bool Inside(Character c) => c && inside.Contains(c);

    internal static CorrosiveRainShower CloudOf(Player p) =>
        p && clouds.TryGetValue(p, out CorrosiveRainShower c) ? c : null;

    internal static CorrosiveRainMark MarkOf(Character c) =>
        c && marks.TryGetValue(c, out CorrosiveRainMark m) ? m : null;

    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;

    internal static bool Flagged(Player p, out float radius)
    {
        radius = 0f;
        ZDO z = NetworkMagic.Data(p);
        // A missing end time reads as 0, which is never later than Now, so only a future end time
        // counts.
        if (z == null || !ZNet.instance || p.IsDead() || z.GetLong("AncientRunes.corrosiverain.until", 0L) <= Now)
            return false;
        // Clamped to 2–30: a stored 45 becomes 30, and a missing value falls back to the
        // configured radius before clamping.
        radius = Mathf.Clamp(z.GetFloat("AncientRunes.corrosiverain.radius", CorrosiveRain.Radius.Value), 2f, 30f);
        return true;
    }

    internal static bool Raining(Player p)
    {
        return p && rains.Any(r => r.Caster == p);
    }

    internal static void Tick()
    {
        if (Time.time < next)
            return;
        next = Time.time + Interval;

        if (!ZNet.instance)
        {
            Clear();
            return;
        }

        rains.Clear();

        Player me = Player.m_localPlayer;
        // The local owner's rain uses the live configured radius rather than network data.
        if (CorrosiveRain.Owner && CorrosiveRain.Owner == me)
        {
            rains.Add(new Rain
            {
                Caster = me,
                Center = me.transform.position,
                Radius = CorrosiveRain.Radius.Value
            });
        }

        foreach (Player p in Player.GetAllPlayers())
        {
            // The owner is skipped here, so a flagged owner never yields a second rain.
            if (!p || p == CorrosiveRain.Owner || !Flagged(p, out float r))
                continue;
            rains.Add(new Rain { Caster = p, Center = p.transform.position, Radius = r });
        }

        // Nothing showering and nothing left to tidy up.
        if (rains.Count == 0 && inside.Count == 0 && statused.Count == 0 && clouds.Count == 0 && marks.Count == 0)
            return;

        inside.Clear();
        if (rains.Count > 0)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!CorrosiveRain.CanAffect(c))
                    continue;
                foreach (Rain rain in rains)
                {
                    if (CorrosiveRain.Covers(rain.Center, rain.Radius, c))
                    {
                        inside.Add(c);
                        // One covering rain is enough; overlapping rains do not add the character
                        // twice.
                        break;
                    }
                }
            }
        }

        foreach (Character c in inside)
        {
            if (!NetworkMagic.Owned(c))
                continue;
            // Re-applied every tick with resetTime, so the status keeps running while the
            // character stays covered.
            c.GetSEMan().AddStatusEffect(CorrosiveRain.WeakHash, resetTime: true);
            statused.Add(c);
        }

        scratch.Clear();
        foreach (Character c in statused)
        {
            // Status comes off when the character is destroyed, leaves every rain, or is no longer
            // owned here.
            if (!c || !inside.Contains(c) || !NetworkMagic.Owned(c))
                scratch.Add(c);
        }
        foreach (Character c in scratch)
        {
            statused.Remove(c);
            if (!c)
                continue;
            SEMan sem = c.GetSEMan();
            if (sem != null && sem.HaveStatusEffect(CorrosiveRain.WeakHash))
                sem.RemoveStatusEffect(CorrosiveRain.WeakHash, quiet: true);
        }

        if (!NetworkMagic.Graphics)
            return;

        // A shower is created as a child of the caster so it follows them, or recreated if
        // destroyed; its radius is updated every tick.
        foreach (Rain rain in rains)
        {
            if (!clouds.TryGetValue(rain.Caster, out CorrosiveRainShower s) || !s)
            {
                GameObject go = new GameObject("AncientRunes_CorrosiveRainArea");
                go.transform.SetParent(rain.Caster.transform, worldPositionStays: false);
                s = go.AddComponent<CorrosiveRainShower>();
                s.Caster = rain.Caster;
                clouds[rain.Caster] = s;
            }
            s.Radius = rain.Radius;
        }

        // Keys are copied with ToArray because entries are removed during the loop.
        foreach (Player p in clouds.Keys.ToArray())
        {
            CorrosiveRainShower s = clouds[p];
            // Raining checks the list built on this tick, so a player who stopped showering loses
            // their shower here.
            if (!p || !s || !Raining(p))
            {
                if (s)
                    s.End();
                clouds.Remove(p);
            }
        }

        foreach (Character c in inside)
        {
            if (!marks.TryGetValue(c, out CorrosiveRainMark m) || !m)
            {
                GameObject go = new GameObject("AncientRunes_CorrosiveRainTarget");
                go.transform.SetParent(c.transform, worldPositionStays: false);
                m = go.AddComponent<CorrosiveRainMark>();
                m.Target = c;
                marks[c] = m;
            }
        }

        // Marks are ended once their character is gone or no longer covered.
        foreach (Character c in marks.Keys.ToArray())
        {
            CorrosiveRainMark m = marks[c];
            if (!c || !m || !inside.Contains(c))
            {
                if (m)
                    m.End();
                marks.Remove(c);
            }
        }
    }

    internal static void Refresh()
    {
        // Clearing the throttle makes the following Tick run regardless of timing.
        next = 0f;
        Tick();
    }

    internal static void Clear()
    {
        // Removes the status from every character in statused, without checking ownership, before
        // forgetting all state.
        foreach (Character c in statused)
        {
            if (!c)
                continue;
            SEMan sem = c.GetSEMan();
            if (sem != null && sem.HaveStatusEffect(CorrosiveRain.WeakHash))
                sem.RemoveStatusEffect(CorrosiveRain.WeakHash, quiet: true);
        }
        statused.Clear();
        inside.Clear();
        rains.Clear();

        foreach (CorrosiveRainShower s in clouds.Values)
        {
            if (s)
                s.End();
        }
        clouds.Clear();

        foreach (CorrosiveRainMark m in marks.Values)
        {
            if (m)
                m.End();
        }
        marks.Clear();
    }
}

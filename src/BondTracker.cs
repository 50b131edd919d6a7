/*
 * Keeps the set of bonded non-player characters, each mapped to a marker holder object that starts
 * as null and is filled in later. Tick polls at most every 0.25 seconds. It adds characters that
 * have just become bonded, and for each fresh one whose group is not drawn locally it looks up the
 * group member whose node index equals the newcomer's parent index, then plays the jump between
 * them. It then drops dead, destroyed or unbonded entries along with their markers, and gives each
 * survivor a BondMark holder. With no ZNet instance, everything is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

internal static class BondTracker
{
    /// <summary>
    /// A null value means the character still needs a marker; Register and the first loop of Tick
    /// always store null.
    /// </summary>
    private static readonly Dictionary<Character, UnityEngine.GameObject> bonded = new Dictionary<Character, UnityEngine.GameObject>();
    internal static int Count => bonded.Count;

    internal static bool Tracked(Character c) => c && bonded.ContainsKey(c);

    internal static void Register(Character c)
    {
        if (c && !bonded.ContainsKey(c))
        {
            bonded[c] = null;
        }
    }

    internal static IEnumerable<Character> Members(int group)
    {
        // The filter runs lazily, so members are judged when the result is enumerated, not when
        // Members is called.
        return Enumerable.Where(bonded.Keys, (Character c) => c && !c.IsDead() && FatalBonds.Group(c) == group);
    }

    internal static void Clear()
    {
        foreach (GameObject marker in bonded.Values)
        {
            if (marker)
            {
                UnityEngine.Object.Destroy(marker);
            }
        }
        bonded.Clear();
    }

    private static float next;

    internal static void Tick()
    {
        if (!ZNet.instance)
        {
            if (bonded.Count > 0)
            {
                Clear();
            }
            return;
        }
        if (Time.time < next)
        {
            return;
        }
        // Throttles the scan, so a newly bonded character can be picked up up to 0.25 seconds
        // late.
        next = Time.time + 0.25f;
        List<Character> fresh = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c is Player || bonded.ContainsKey(c) || !FatalBonds.Bonded(c))
            {
                continue;
            }
            bonded[c] = null;
            (fresh ?? (fresh = new List<Character>())).Add(c);
        }
        if (fresh != null && NetworkMagic.Graphics)
        {
            foreach (Character newcomer in fresh)
            {
                int group = FatalBonds.Group(newcomer);
                // Skips groups already drawn locally and bonds with less than Duration minus 1.5
                // seconds left; seconds are scaled by 10,000,000 to match Until and Now, so
                // Duration 6 needs over 45,000,000 remaining.
                if (FatalBonds.DrawnLocally(group) || FatalBonds.Until(newcomer) - FatalBonds.Now < (long)((FatalBonds.Duration.Value - 1.5f) * TimeSpan.TicksPerSecond))
                {
                    continue;
                }
                FatalBonds.Unpack(FatalBonds.Node(newcomer), out var _, out var parentIndex);
                Character parent = null;
                // A negative parent index means no parent, so PlayJumpSeen receives a null
                // source.
                if (parentIndex >= 0)
                {
                    foreach (Character member in Members(group))
                    {
                        FatalBonds.Unpack(FatalBonds.Node(member), out var i, out var _);
                        if (i == parentIndex)
                        {
                            parent = member;
                            break;
                        }
                    }
                }
                FatalBonds.PlayJumpSeen(parent, newcomer);
            }
        }
        if (bonded.Count == 0)
        {
            return;
        }
        // Snapshots the keys because entries are removed while iterating.
        foreach (Character c in Enumerable.ToArray(bonded.Keys))
        {
            GameObject marker = bonded[c];
            if (!(c && !c.IsDead() && FatalBonds.Bonded(c)))
            {
                if (marker)
                {
                    UnityEngine.Object.Destroy(marker);
                }
                bonded.Remove(c);
            }
            else if (NetworkMagic.Graphics && !marker)
            {
                GameObject holder = new GameObject("AncientRunes_FatalBondsMarkHolder");
                // The holder is parented without keeping world position, then moved to the top
                // point; BondMark repositions it every frame afterwards.
                holder.transform.SetParent(c.transform, false);
                holder.transform.position = c.GetTopPoint();
                holder.AddComponent<BondMark>().Target = c;
                bonded[c] = holder;
            }
        }
    }
}

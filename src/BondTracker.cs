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
        foreach (GameObject value in bonded.Values)
        {
            if (value)
            {
                UnityEngine.Object.Destroy(value);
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
        List<Character> list = null;
        foreach (Character allCharacter in Character.GetAllCharacters())
        {
            if (allCharacter is Player || bonded.ContainsKey(allCharacter) || !FatalBonds.Bonded(allCharacter))
            {
                continue;
            }
            bonded[allCharacter] = null;
            (list ?? (list = new List<Character>())).Add(allCharacter);
        }
        if (list != null && NetworkMagic.Graphics)
        {
            foreach (Character item in list)
            {
                int group = FatalBonds.Group(item);
                // Skips groups already drawn locally and bonds with less than Duration minus 1.5
                // seconds left; seconds are scaled by 10,000,000 to match Until and Now, so
                // Duration 6 needs over 45,000,000 remaining.
                if (FatalBonds.DrawnLocally(group) || FatalBonds.Until(item) - FatalBonds.Now < (long)((FatalBonds.Duration.Value - 1.5f) * TimeSpan.TicksPerSecond))
                {
                    continue;
                }
                FatalBonds.Unpack(FatalBonds.Node(item), out var _, out var parentIndex);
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
                FatalBonds.PlayJumpSeen(parent, item);
            }
        }
        if (bonded.Count == 0)
        {
            return;
        }
        // Snapshots the keys because entries are removed while iterating.
        Character[] array = Enumerable.ToArray(bonded.Keys);
        foreach (Character c in array)
        {
            GameObject value = bonded[c];
            if (!(c && !c.IsDead() && FatalBonds.Bonded(c)))
            {
                if (value)
                {
                    UnityEngine.Object.Destroy(value);
                }
                bonded.Remove(c);
            }
            else if (NetworkMagic.Graphics && !value)
            {
                GameObject gameObject = new GameObject("AncientRunes_FatalBondsMarkHolder");
                // The holder is parented without keeping world position, then moved to the top
                // point; BondMark repositions it every frame afterwards.
                gameObject.transform.SetParent(c.transform, false);
                gameObject.transform.position = c.GetTopPoint();
                gameObject.AddComponent<BondMark>().Target = c;
                bonded[c] = gameObject;
            }
        }
    }
}

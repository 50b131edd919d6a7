/*
 * Attaches a shock visual to each character struck by an active beam and removes it once the
 * character stops being hit. It runs from WaveBeams.Tick, so at that method's 0.2-second cadence.
 * It only adds visuals when a custom shock preset or an audio override exists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class EnergyWaveShockVisuals
    {
        private static readonly Dictionary<Character, KeyValuePair<RuneStageVisual, float>> active =
            new Dictionary<Character, KeyValuePair<RuneStageVisual, float>>();
        internal static int Count { get { return active.Count; } }

        internal static void Tick()
        {
            if (active.Count == 0 && !WaveBeams.Any)
            {
                return;
            }
            bool ready = PresetVfx.CombustionPreset.HasCustom("EnergyWaveShock") || RuneAudio.HasOverride("EnergyWaveShock");
            if (ready)
            {
                foreach (Player p in WaveBeams.Casters)
                {
                    EnergyWave.Trace trace = EnergyWave.Cast(p, EnergyWave.Origin(p), WaveBeams.Dir(p));
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (!EnergyWave.Affects(p, trace, c))
                        {
                            continue;
                        }
                        KeyValuePair<RuneStageVisual, float> prior;
                        // A character already shocked only has its timestamp refreshed, so it
                        // keeps one visual even when several beams hit it.
                        if (active.TryGetValue(c, out prior) && prior.Key)
                        {
                            active[c] = new KeyValuePair<RuneStageVisual, float>(prior.Key, Time.time);
                            continue;
                        }
                        GameObject rootObject = new GameObject("AncientRunes_EnergyWaveShockTarget");
                        rootObject.transform.SetParent(c.transform, false);
                        rootObject.transform.position = c.GetCenterPoint();
                        active[c] = new KeyValuePair<RuneStageVisual, float>(RuneStageVisual.Attach(rootObject.transform, "EnergyWaveShock"), Time.time);
                    }
                }
            }
            foreach (Character c in active.Keys.ToArray())
            {
                KeyValuePair<RuneStageVisual, float> pair = active[c];
                // An entry is removed when the character is gone or dead, the visual was
                // destroyed, the shock assets are no longer present, or no beam has touched the
                // target for over a second, which is about five missed passes.
                if (!c || c.IsDead() || !pair.Key || !ready || Time.time - pair.Value > 1f)
                {
                    if (pair.Key)
                    {
                        // The visual's parent object is destroyed, taking the visual with it.
                        ZNetScene.Destroy(pair.Key.transform.parent.gameObject);
                    }
                    active.Remove(c);
                }
            }
        }

        internal static void Clear()
        {
            foreach (KeyValuePair<RuneStageVisual, float> pair in active.Values)
            {
                if (pair.Key)
                {
                    ZNetScene.Destroy(pair.Key.transform.parent.gameObject);
                }
            }
            active.Clear();
        }
    }
}

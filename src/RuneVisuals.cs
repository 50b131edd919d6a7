/*
 * Spawns one-shot takeoff and landing bursts, and keeps a flight aura on each player whose
 * networked flight deadline is still ahead of server time. Play creates a helper object whose
 * Start picks custom or native sound and particles, then removes itself. FlightVisuals.Tick polls
 * at most every 0.2 seconds, attaches an aura child to each flying player and ends auras whose
 * player stopped flying or is gone. Each aura owns its mist and wing sound, and End lets the mist
 * fade out after the aura is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

internal sealed class ModerFlightBurst : MonoBehaviour
{
    private string stage;

    /// <summary>
    /// Only sets the stage here, because the component's Start runs after this method returns and
    /// reads that stage then.
    /// </summary>
    internal static void Play(Vector3 point, string stage)
    {
        GameObject go = new("AncientRunes_" + stage)
        {
            transform = { position = point },
        };
        go.AddComponent<ModerFlightBurst>().stage = stage;
    }

    private void Start()
    {
        Vector3 point = transform.position;
        // Only the exact takeoff stage selects takeoff assets; any other stage falls back to the
        // landing sound and burst.
        bool takeoff = stage == "ModerFlightTakeoff";
        if (!RuneAudio.HasOverride(stage))
        {
            IceBreath.PlayNativeSfx(takeoff ? ModerFlight.TakeoffSfx : ModerFlight.LandSfx, point, null, false);
        }
        else
        {
            RuneAudio.Play(stage, point, null);
        }

        // A native burst is copied only when the preset reports that it did not play.
        if (!PresetVfx.CombustionPreset.Play(point, stage))
        {
            GameObject burst = IceBreath.NativeCopy(takeoff ? ModerFlight.TakeoffVfx : ModerFlight.LandVfx, null);
            if (burst)
            {
                burst.name = "AncientRunes_Native" + stage;
                burst.transform.position = point;
                burst.transform.localScale = Vector3.one * 0.5f;
                foreach (ParticleSystem system in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    // Looping is turned off so the burst finishes by itself, and Hierarchy scaling
                    // makes the 0.5 scale apply to the particles.
                    main.loop = false;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                burst.SetActive(true);
                foreach (ParticleSystem system in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    system.Play();
                }

                Destroy(burst, 6f);
            }
        }

        // The helper object goes at once; the burst keeps its own 6-second timer.
        Destroy(gameObject);
    }
}

/// <summary>Flight aura shown while the flight is active.</summary>
internal static class FlightVisuals
{
    /// <summary>
    /// One aura per player; entries whose player or aura was destroyed are pruned in Tick.
    /// </summary>
    private static readonly Dictionary<Player, ModerFlightAura> active = new();
    private static float next;

    internal static int Count => active.Count;

    internal static bool Flying(Player p)
    {
        ZDO data = NetworkMagic.Data(p);
        // A dead player never counts as flying, even before the stored deadline passes.
        return data is not null && ZNet.instance && !p.IsDead() && data.GetLong("AncientRunes.flight.until") > ZNet.instance.GetTime().Ticks;
    }

    internal static void Tick()
    {
        // Throttle: after a run at Time.time 10.05, calls are skipped until 10.25.
        if (!NetworkMagic.Graphics || Time.time < next)
        {
            return;
        }

        next = Time.time + 0.2f;
        if (ZNet.instance)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player || !Flying(player))
                {
                    continue;
                }

                // An entry whose aura was destroyed is treated as missing and replaced.
                if (!active.TryGetValue(player, out ModerFlightAura aura) || !aura)
                {
                    GameObject go = new("AncientRunes_ModerFlightFlying");
                    go.transform.SetParent(player.transform, false);
                    go.transform.localPosition = Vector3.up * 1.1f;
                    aura = go.AddComponent<ModerFlightAura>();
                    aura.Flyer = player;
                    active[player] = aura;
                }
            }
        }

        // Keys are copied first, because removing entries while enumerating the dictionary would
        // throw.
        foreach (Player player in active.Keys.ToArray())
        {
            ModerFlightAura aura = active[player];
            // This pass also runs when ZNet.instance is missing; Flying then returns false, so
            // every aura is ended.
            if (!player || !aura || !Flying(player))
            {
                if (aura)
                {
                    aura.End();
                }

                active.Remove(player);
            }
        }
    }

    internal static void Refresh()
    {
        // Resetting the timestamp makes this Tick run immediately, skipping the throttle.
        next = 0;
        Tick();
    }

    internal static void Clear()
    {
        foreach (ModerFlightAura aura in active.Values)
        {
            if (aura)
            {
                aura.End();
            }
        }

        // Safe to empty afterwards because End destroys each aura object.
        active.Clear();
    }
}

internal sealed class ModerFlightAura : MonoBehaviour
{
    internal Player Flyer;
    private GameObject mist;
    private GameObject sound;
    private RuneStageVisual stage;
    private bool ended;

    internal bool HasNativeMist => mist;
    internal GameObject Sound => sound;

    private void Start()
    {
        stage = RuneStageVisual.Attach(transform, "ModerFlightFlying");
        // Native mist is used only when no custom preset exists for the flying stage and a mist
        // prefab is available.
        if (!PresetVfx.CombustionPreset.HasCustom("ModerFlightFlying") && ModerFlight.MistPrefab)
        {
            mist = IceBreath.NativeCopy(ModerFlight.MistPrefab, transform);
            if (mist)
            {
                mist.name = "AncientRunes_NativeFlightMist";
                foreach (ParticleSystem p in mist.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = p.main;
                    main.loop = true;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // World simulation leaves particles behind the moving flyer instead of
                    // dragging them along.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                }

                mist.transform.localScale = Vector3.one * 0.8f;
                mist.SetActive(true);
                foreach (ParticleSystem p in mist.GetComponentsInChildren<ParticleSystem>(true))
                {
                    p.Play();
                }
            }
        }

        if (!RuneAudio.HasOverride("ModerFlightFlying"))
        {
            // The handle is kept so End can destroy the wing sound.
            sound = IceBreath.PlayNativeSfx(ModerFlight.WingSfx, transform.position, transform, true);
        }
    }

    internal void End()
    {
        // Both Tick and Clear may end the same aura, so a second call does nothing.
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

        if (mist)
        {
            // The mist is detached before emission stops so it outlives the aura and its remaining
            // particles fade over 3 seconds.
            mist.transform.SetParent(null, true);
            foreach (ParticleSystem p in mist.GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            Destroy(mist, 3f);
        }

        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Only a mist still parented here is destroyed; one detached by End is left to its own
        // timer.
        if (mist && mist.transform.parent == transform)
        {
            Destroy(mist);
        }
    }
}

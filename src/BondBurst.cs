/*
 * Plays a one-shot burst at a point. Play creates a holder that carries the stage name and an
 * optional transform to follow. Start plays the sound, then prefers the preset combustion effect;
 * otherwise, only for the FatalBondsJump stage, it copies JumpFx sized to the followed character.
 * Update keeps the burst on the target's center and stops emission after 0.6 seconds, letting
 * particles fade until the object is destroyed at 2.5 seconds.
 */
using System;
using UnityEngine;

namespace RenteNix.Test;

internal sealed class BondBurst : MonoBehaviour
{
    private string stage;

    private UnityEngine.Transform follow;

    private float stopAt;

    private GameObject fx;

    internal static void Play(string stage, UnityEngine.Vector3 point, UnityEngine.Transform follow)
    {
        if (NetworkMagic.Graphics)
        {
            BondBurst bondBurst = new GameObject("AncientRunes_" + stage)
            {
                transform = 
                {
                    position = point
                }
            }.AddComponent<BondBurst>();
            // These fields are set right after AddComponent, and Start runs later, so it sees
            // them.
            bondBurst.stage = stage;
            bondBurst.follow = follow;
        }
    }

    private void Start()
    {
        UnityEngine.Vector3 position = base.transform.position;
        RuneAudio.Play(stage, position);
        // When the preset plays the effect, the holder is no longer needed.
        if (PresetVfx.CombustionPreset.Play(position, stage))
        {
            UnityEngine.Object.Destroy(base.gameObject);
            return;
        }
        if (stage != "FatalBondsJump" || !FatalBonds.JumpFx)
        {
            UnityEngine.Object.Destroy(base.gameObject);
            return;
        }
        Character character = follow ? follow.GetComponent<Character>() : null;
        // Scale is twice the radius clamped to 0.6 to 4: radius 0.5 gives 1, radius 3 gives 4, and
        // no character gives 1.
        float scale = (character ? Mathf.Clamp(character.GetRadius() * 2f, 0.6f, 4f) : 1f);
        fx = EnergyWave.Copy(FatalBonds.JumpFx, base.transform, UnityEngine.Vector3.zero, Quaternion.identity, scale, false);
        if (fx)
        {
            fx.SetActive(true);
            foreach (ParticleSystem particleSystem in fx.GetComponentsInChildren<ParticleSystem>())
            {
                particleSystem.Play(false);
            }
        }
        stopAt = Time.time + 0.6f;
        UnityEngine.Object.Destroy(base.gameObject, 2.5f);
    }

    private void Update()
    {
        if (follow)
        {
            Character character = follow.GetComponent<Character>();
            base.transform.position = character ? character.GetCenterPoint() : follow.position;
        }
        if (fx && Time.time >= stopAt)
        {
            // Pushing the deadline to the maximum makes the stop run only once.
            stopAt = float.MaxValue;
            foreach (ParticleSystem particleSystem in fx.GetComponentsInChildren<ParticleSystem>())
            {
                particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}

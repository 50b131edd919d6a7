/*
 * Plays a one-shot water effect at a world point by spawning a throwaway object whose Start
 * chooses sound and visuals, then destroys itself. Sound prefers the stage's override; otherwise a
 * native splash plays only when the point is on water. Visuals prefer the stage's preset, falling
 * back to a scaled, non-looping copy of the native splash on water.
 */
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class WaterWalkingStatus : StatusEffect
    {
    }

    /// <summary>A one-shot water effect at a point: the stage's sound, then its preset or a native splash copy on water.</summary>
    internal sealed class WaterWalkBurst : MonoBehaviour
    {
        private string stage;

        /// <summary>
        /// Only the stage is set here, but Start runs later, before the object's first Update, so
        /// the stage is already assigned when Start reads it.
        /// </summary>
        internal static void Play(Vector3 point, string stage)
        {
            new GameObject("AncientRunes_" + stage)
            {
                transform = { position = point }
            }.AddComponent<WaterWalkBurst>().stage = stage;
        }

        private void Start()
        {
            var point = transform.position;
            var deep = stage == "WaterWalkingSink";
            var level = WaterWalking.Level(point);
            // A level of -1000 or below means no water. For a level of 10, a point at y 10.3
            // counts as on water and one at y 11.2 does not.
            var onWater = level > -1000f && Mathf.Abs(point.y - level) < 1f;
            if (RuneAudio.HasOverride(stage)) RuneAudio.Play(stage, point);
            else if (onWater) IceBreath.PlayNativeSfx(WaterWalking.SplashSfx, point, null, false);
            if (!PresetVfx.CombustionPreset.Play(point, stage) && onWater)
            {
                var fx = IceBreath.NativeCopy(WaterWalking.SplashVfx, null);
                if (fx)
                {
                    fx.name = "AncientRunes_Native" + stage;
                    fx.transform.position = point;
                    // A sink stage gets the larger splash, at 0.7 scale instead of 0.45.
                    fx.transform.localScale = Vector3.one * (deep ? 0.7f : 0.45f);
                    foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        main.loop = false;
                        // Hierarchy scaling lets the localScale set above shrink the particles as
                        // well.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }
                    fx.SetActive(true);
                    foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
                    Destroy(fx, 6f);
                }
            }
            Destroy(gameObject);
        }
    }
}

/*
 * Plays a one-off cast burst at a point. Play spawns a holder whose Start plays the sound, then
 * the custom combustion preset, or failing that a 0.35-scaled copy of the hit prefab that is
 * destroyed after four seconds. Start then destroys the holder itself.
 */
using UnityEngine;

namespace RenteNix.Test
{
    internal sealed class EnergyWaveBurst : MonoBehaviour
    {
        internal static float Scale = 0.35f;

        internal static void Play(Vector3 point)
        {
            GameObject root = new GameObject("AncientRunes_EnergyWaveStart");
            root.transform.position = point;
            root.AddComponent<EnergyWaveBurst>();
        }

        private void Start()
        {
            Vector3 point = transform.position;
            RuneAudio.Play("EnergyWaveStart", point);
            if (!PresetVfx.CombustionPreset.Play(point, "EnergyWaveStart"))
            {
                GameObject fx = EnergyWave.Copy(EnergyWave.HitPrefab, null, point,
                    Quaternion.identity, EnergyWaveBurst.Scale, false);
                if (fx)
                {
                    fx.SetActive(true);
                    ZNetScene.Destroy(fx, 4f);
                }
            }
            ZNetScene.Destroy(gameObject);
        }
    }
}

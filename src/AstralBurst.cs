/*
 * Spawns a short-lived host at a point whose Start plays the stage sound and a burst effect, then
 * destroys the host. The preset effect is tried first. Only when it reports that nothing played
 * and a fallback prefab exists is that prefab copied, stripped of scripts, colliders, rigidbodies
 * and audio, and played once.
 */
using UnityEngine;

namespace RenteNix.Test
{
	/// Per-stage hit flash for an astral cast. Plays the stage sound, then the preset effect; when no
	/// preset plays, a stripped, non-looping copy of the native fallback prefab stands in.
	/// The cast already fired, so this is flourish only.
	internal sealed class AstralBurst : MonoBehaviour
	{
		private string stage;

		/// <summary>
		/// The stage is assigned straight after AddComponent, and Start runs later, so Start always
		/// sees it.
		/// </summary>
		internal static void Play(Vector3 point, string stage)
		{
			var host = new GameObject("AncientRunes_" + stage);
			host.transform.position = point;
			host.AddComponent<AstralBurst>().stage = stage;
		}

		private void Start()
		{
			Vector3 at = transform.position;
			RuneAudio.Play(stage, at);
			if (!PresetVfx.CombustionPreset.Play(at, stage) && AstralProjection.NativeFallback)
			{
				var holder = new GameObject("AncientRunes_AstralStaging");
				// The copy is instantiated under an inactive parent, so its own components never
				// wake before they are stripped.
				holder.SetActive(false);
				try
				{
					GameObject burst = Object.Instantiate(AstralProjection.NativeFallback, holder.transform, false);
					foreach (var mb in burst.GetComponentsInChildren<MonoBehaviour>(true))
						Object.DestroyImmediate(mb);
					foreach (var c in burst.GetComponentsInChildren<Collider>(true))
						Object.DestroyImmediate(c);
					foreach (var r in burst.GetComponentsInChildren<Rigidbody>(true))
						Object.DestroyImmediate(r);
					foreach (var src in burst.GetComponentsInChildren<AudioSource>(true))
						Object.DestroyImmediate(src);
					// Unparenting before the holder is destroyed in the finally block keeps the
					// burst alive. It is then removed after six seconds.
					burst.transform.SetParent(null, false);
					burst.transform.position = at;
					burst.SetActive(true);
					foreach (var ps in burst.GetComponentsInChildren<ParticleSystem>(true))
					{
						var main = ps.main;
						main.loop = false;
						ps.Play();
					}
					Destroy(burst, 6f);
				}
				finally { Object.Destroy(holder); }
			}
			Destroy(gameObject);
		}
	}
}

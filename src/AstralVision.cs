/*
 * Sits on the camera while the local player projects. Start swaps the camera's post-processing
 * profile for a renamed copy and builds flat, blend and glow materials plus command buffers. Each
 * LateUpdate re-applies the config to the copy and rescans for hostile characters every quarter
 * second. It then records draws that paint those meshes in one flat color, either straight into
 * the frame or into a silhouette texture that is haloed and blended over the finished image.
 * Restore runs once, either when the owner is gone or on destroy. It detaches the buffers, frees
 * what Start made and puts the game's profile back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.PostProcessing;

namespace RenteNix.Test
{
	/// Astral vision: global tint through a clone of the game's own post-processing profile,
	/// plus a see-through glow for hostile enemies in range.
	internal sealed class AstralVision : MonoBehaviour
	{
		private const string CloneSuffix = "_AstralProjection";
		internal static bool ForceMarker;                 // diagnostic -- skip the composite
		/// <summary>
		/// Exists only in composite mode. It runs after image effects, so the glow and silhouettes
		/// land on the final graded image.
		/// </summary>
		internal CommandBuffer After;
		/// <summary>
		/// Holds the silhouette target, sized to the camera's pixels and recreated whenever that
		/// size changes.
		/// </summary>
		internal RenderTexture Sil;
		internal Material Blend;
		internal Material Glow;
		/// <summary>
		/// Fixed once in Start: true when a blend material was found and ForceMarker was off.
		/// </summary>
		private bool composite;
		internal static int GlowLayers;
		/// <summary>
		/// Read once in Start and copied into added, so later changes never move or orphan the
		/// attached buffer.
		/// </summary>
		internal static CameraEvent Event = CameraEvent.BeforeImageEffects;
		internal static string Mode = "";
		internal static string GlowShader = "";
		private static readonly int[] GlowIds = { Shader.PropertyToID("_AstralGlow2"), Shader.PropertyToID("_AstralGlow4"),
			Shader.PropertyToID("_AstralGlow8"), Shader.PropertyToID("_AstralGlow16"), Shader.PropertyToID("_AstralGlow32") };
		private static readonly int GlowSmooth = Shader.PropertyToID("_AstralGlowSmooth");
		internal static string ShaderName = "";
		internal static Color AppliedEnemy;
		internal static float MarkerScale;
		private bool restored;
		internal static int LastDrawn, LastHostiles;
		internal Camera Cam;
		internal CommandBuffer Buffer;
		internal Material Flat;
		internal PostProcessingBehaviour Post;
		internal PostProcessingProfile Original;              // the game's own, untouched
		internal PostProcessingProfile Clone;
		private CameraEvent added;
		private Color appliedTint;
		private Color appliedEnemy;
		/// <summary>
		/// -1 makes the first Apply rebuild the grading and set ZTest whatever the config holds.
		/// </summary>
		private float appliedIntensity = -1f;
		private bool appliedXray;
		private float nextScan;
		private readonly List<Renderer> renderers = new List<Renderer>();

		/// <summary>
		/// Returns the first shader that exists in this order and records its name for the log. It
		/// returns null when none exists, and then no flat material is made and nothing is drawn.
		/// </summary>
		internal static Shader FindShader()
		{
			foreach (string name in new[] { "Hidden/Internal-Colored", "Unlit/Color", "Sprites/Default" })
			{
				Shader s = Shader.Find(name);
				if (s) { ShaderName = name; return s; }
			}
			return null;
		}

		private void Start()
		{
			// After Restore, a late Start must not clone or attach anything again.
			if (restored) return;
			Cam = GetComponent<Camera>();
			Post = GetComponent<PostProcessingBehaviour>();
			if (Post && Post.profile)
			{
				Original = Post.profile;
				// If Restore() never ran, the camera still holds a temporary profile; cloning THAT
				// would layer the astral vision on itself.
				if (Original.name.EndsWith(CloneSuffix))
				{
					Plugin.instance.ErrorLog("ASTRAL_VISION_SKIPPED temporary profile still assigned");
					Post = null; Original = null;
				}
				else
				{
					Clone = Instantiate(Original);                    // ever only a copy
					Clone.name = Original.name + CloneSuffix;
					Post.profile = Clone;
				}
			}
			Shader ghost = FindShader();
			if (ghost)
			{
				// Writes no depth, culls back faces and replaces the destination color outright,
				// so every hostile mesh becomes one solid color.
				Flat = new Material(ghost)
				{
					name = "AncientRunes_AstralFlat",
					hideFlags = HideFlags.DontSave
				};
				Flat.SetInt("_ZWrite", 0);
				Flat.SetInt("_Cull", (int)CullMode.Back);
				Flat.SetInt("_SrcBlend", (int)BlendMode.One);
				Flat.SetInt("_DstBlend", (int)BlendMode.Zero);
			}
			// The first transparent shader found becomes the blend material. Whether one exists
			// decides composite mode.
			foreach (string sp in new[] { "Unlit/Transparent", "Sprites/Default", "UI/Default" })
			{
				var s = Shader.Find(sp);
				if (s) { Blend = new Material(s) { name = "AncientRunes_AstralBlend:" + sp, hideFlags = HideFlags.DontSave }; break; }
			}
			foreach (string sp in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive" })
			{
				var s = Shader.Find(sp);
				if (s) { Glow = new Material(s) { name = "AncientRunes_AstralGlow:" + sp, hideFlags = HideFlags.DontSave }; break; }
			}
			// Without any additive particle shader, the glow reuses the blend shader.
			if (!Glow && Blend)
				Glow = new Material(Blend.shader) { name = "AncientRunes_AstralGlow:" + Blend.shader.name, hideFlags = HideFlags.DontSave };
			GlowShader = Glow ? Glow.shader.name : "none";
			composite = Blend && !ForceMarker;
			Mode = composite ? "composite(" + Blend.shader.name + ")" : "marker";
			Buffer = new CommandBuffer { name = "AncientRunes_AstralHostiles" };
			added = Event;
			if (Cam) Cam.AddCommandBuffer(added, Buffer);
			if (composite)
			{
				After = new CommandBuffer { name = "AncientRunes_AstralOverlay" };
				if (Cam) Cam.AddCommandBuffer(CameraEvent.AfterImageEffects, After);
			}
			// Applied once here so the first rendered frame already carries the tint.
			Apply();
			Plugin.instance.InfoLog("ASTRAL_VISION post=" + (Post != null)
				+ " profile=" + (Original ? Original.name : "none")
				+ " grading=" + (Original != null && Original.colorGrading.enabled)
				+ " shader=" + ShaderName + " mode=" + Mode + " glow=" + GlowShader + " event=" + added
				+ " path=" + (Cam ? Cam.actualRenderingPath.ToString() : "none")
				+ " hdr=" + (Cam && Cam.allowHDR)
				+ " target=" + (Cam && Cam.targetTexture ? Cam.targetTexture.name : "screen"));
		}

		private void Apply()
		{
			Color tint = AstralProjection.WorldTint.Value;
			Color enemy = AstralProjection.EnemyColor.Value;
			float intensity = AstralProjection.FilterIntensity.Value;
			bool xray = AstralProjection.EnemiesThroughWalls.Value;
			MarkerScale = 1f;
			bool markerLegacy = !composite;
			if (Clone != null)
			{
				// The grading is rebuilt only when tint, enemy color or intensity change. ZTest
				// below is tracked separately.
				if (tint != appliedTint || enemy != appliedEnemy || !Mathf.Approximately(intensity, appliedIntensity))
				{
					// Starts from the game's own grading every time, so repeated rebuilds never
					// compound.
					var grading = Original.colorGrading.settings;
					var mix = grading.channelMixer;
					Vector3 lum = new Vector3(0.2126f, 0.7152f, 0.0722f);
					float tintLum = Mathf.Max(0.05f, Vector3.Dot(new Vector3(tint.r, tint.g, tint.b), lum));
					// Scales the tint so its luminance is 0.9. For example, tint (0,0,1) has
					// luminance 0.0722 and gives source (0,0,12.47). The 0.05 floor keeps dark
					// tints from dividing by nearly zero.
					Vector3 source = new Vector3(tint.r, tint.g, tint.b) * (0.9f / tintLum);
					Color enemyColor = enemy.linear;
					Vector3 chromaticity = new Vector3(1f, -0.5f, -0.5f);
					// Row turns an image's luminance into one output channel plus dc times
					// red-minus-others. Compose chains that row after the game's mixer (row.x·red
					// + row.y·green + row.z·blue), so the tint acts on the image the game would
					// have produced.
					Vector3 Row(float tc, float dc) { return tc * lum + dc * chromaticity; }
					Vector3 Compose(Vector3 row) { return mix.red * row.x + mix.green * row.y + mix.blue * row.z; }
					// Post-processing mutates the linear lighting buffer. Convert display color
					// back to a linear request; marker intensity is only applied to its shader dye.
					Vector3 enemyRequest = markerLegacy
						? new Vector3(enemyColor.r, enemyColor.g, enemyColor.b) / MarkerScale - source * lum.x
						: Vector3.zero;
					// In composite mode enemyRequest is zero, so the rows only tint the world.
					Vector3 redRow = Compose(Row(source.x, enemyRequest.x));
					Vector3 greenRow = Compose(Row(source.y, enemyRequest.y));
					Vector3 blueRow = Compose(Row(source.z, enemyRequest.z));
					var own = mix;
					// Vector3.Lerp clamps intensity to 0..1. At 0 the game's mixer is unchanged,
					// and at 1 the full tint applies.
					mix.red = Vector3.Lerp(own.red, redRow, intensity);
					mix.green = Vector3.Lerp(own.green, greenRow, intensity);
					mix.blue = Vector3.Lerp(own.blue, blueRow, intensity);
					grading.channelMixer = mix;
					// The copy's grading is always enabled below. When the game had grading off,
					// the tonemapper is set to None so only the mixer change is added.
					if (!Original.colorGrading.enabled)
					{
						var tonemapping = grading.tonemapping;
						tonemapping.tonemapper = ColorGradingModel.Tonemapper.None;
						grading.tonemapping = tonemapping;
					}
					Clone.colorGrading.settings = grading;
					Clone.colorGrading.enabled = true;
				}
			}

			if (Flat)
			{
				// In marker mode with a profile copy, the dye is pulled toward pure red by
				// intensity. Otherwise it is the configured enemy color.
				Flat.color = (markerLegacy && Clone != null && intensity > 0f)
					? Color.Lerp(enemy, new Color(MarkerScale, 0f, 0f, 1f), intensity) : enemy;
				// Always draws hostiles through walls, while LessEqual shows only their visible
				// parts. It is set only on a change or the first call.
				if (xray != appliedXray || appliedIntensity < 0f)
					Flat.SetInt("_ZTest", xray ? (int)CompareFunction.Always : (int)CompareFunction.LessEqual);
			}
			AppliedEnemy = enemy;
			appliedTint = tint;
			appliedEnemy = enemy;
			appliedIntensity = intensity;
			appliedXray = xray;
		}

		// Enemies for the see-through pass: living, untamed monsters hostile to the owner and within range.
		internal static bool Hostile(Player owner, Character c, Vector3 from)
		{
			// Excludes players, the dead, tamed creatures and anything without a MonsterAI. The
			// range is measured from the given point to the character's center.
			return c && !(c is Player) && !c.IsDead() && !c.IsTamed()
				&& c.GetComponent<MonsterAI>()
				&& BaseAI.IsEnemy(owner, c) && Vector3.Distance(from, c.GetCenterPoint()) <= AstralProjection.HostileRadius.Value;
		}

		private void LateUpdate()
		{
			if (restored) return;
			// With no owner left, the vision undoes itself and removes the component.
			if (!AstralProjection.Owner) { Restore(); Destroy(this); return; }
			Apply();
			if (Time.time >= nextScan)
			{
				nextScan = Time.time + 0.25f;
				// The renderer list is rebuilt only on a scan, but drawing uses it every frame.
				// Entries can therefore be destroyed or hidden in between, which the draw loop
				// checks again.
				renderers.Clear();
				LastHostiles = 0;
				Vector3 from = AstralProjection.CameraPosition;
				foreach (Character c in Character.GetAllCharacters())
				{
					if (!Hostile(AstralProjection.Owner, c, from)) continue;
					LastHostiles++;
					foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
						if ((r is SkinnedMeshRenderer || r is MeshRenderer) && r.enabled && r.gameObject.activeInHierarchy) renderers.Add(r);
				}
			}
			if (Buffer == null) return;
			// Both buffers are cleared every frame and re-recorded from scratch, so an early
			// return leaves them empty and nothing is drawn.
			Buffer.Clear();
			if (After != null) After.Clear();
			LastDrawn = 0;
			if (!Flat || !Cam) return;
			if (composite)
			{
				// Silhouette target sized to the camera, depth-tested against the camera target.
				int width = Mathf.Max(1, Cam.pixelWidth), height = Mathf.Max(1, Cam.pixelHeight);
				if (!Sil || Sil.width != width || Sil.height != height)
				{
					if (Sil) { Sil.Release(); Destroy(Sil); }
					Sil = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
					{
						name = "AncientRunes_AstralSilhouettes",
						hideFlags = HideFlags.DontSave
					};
					Sil.Create();
				}
				// Color goes to the silhouette texture while depth comes from the camera target,
				// so ZTest works against the real scene. The clear that follows wipes color only
				// and keeps that depth.
				Buffer.SetRenderTarget(Sil, BuiltinRenderTextureType.CameraTarget);
				Buffer.ClearRenderTarget(false, true, Color.clear);
			}
			foreach (Renderer r in renderers)
			{
				if (!r || !r.enabled || !r.isVisible) continue;
				// One draw per submesh, so multi-material meshes are fully covered. It falls back
				// to a single draw when no mesh is found.
				int count = r is SkinnedMeshRenderer s && s.sharedMesh ? s.sharedMesh.subMeshCount
					: r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh ? r.GetComponent<MeshFilter>().sharedMesh.subMeshCount : 1;
				for (int i = 0; i < count; i++)
				{
					Buffer.DrawRenderer(r, Flat, i, 0);
				}
				// Counts renderers, not draw calls. Zero skips all compositing below.
				LastDrawn++;
			}
			GlowLayers = 0;
			if (composite)
			{
				// Rendering goes back to the camera target so later effects in the frame are
				// unaffected.
				Buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
				if (LastDrawn > 0)
				{
					float level = AstralProjection.EnemyGlow.Value;
					if (level > 0f && Glow)
					{
						// Halves the size five times. For example, 1920×1080 becomes 960×540,
						// 480×270, 240×135, 120×67 and 60×33, and GlowSmooth is 120×67 upscaled
						// from the smallest.
						int gw = Sil.width, gh = Sil.height;
						RenderTargetIdentifier current = Sil;
						for (int i = 0; i < GlowIds.Length; i++)
						{
							gw = Mathf.Max(1, gw / 2); gh = Mathf.Max(1, gh / 2);
							After.GetTemporaryRT(GlowIds[i], gw, gh, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
							After.Blit(current, GlowIds[i]);
							current = GlowIds[i];
						}
						After.GetTemporaryRT(GlowSmooth, Mathf.Max(1, Sil.width / 16), Mathf.Max(1, Sil.height / 16), 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
						After.Blit(GlowIds[GlowIds.Length - 1], GlowSmooth);
						bool legacy = Glow.HasProperty("_TintColor");
						// The glow strength is clamped to 0..1 for alpha. Larger levels instead
						// add extra layers below.
						float amount = Mathf.Clamp01(level);
						if (legacy) Glow.SetColor("_TintColor", new Color(.5f, .5f, .5f, amount));
						else Glow.color = new Color(1f, 1f, 1f, amount);
						// Four base layers, then two more for each whole level above one.
						After.Blit(GlowIds[2], BuiltinRenderTextureType.CameraTarget, Glow);
						After.Blit(GlowIds[3], BuiltinRenderTextureType.CameraTarget, Glow);
						After.Blit(GlowSmooth, BuiltinRenderTextureType.CameraTarget, Glow);
						After.Blit(GlowSmooth, BuiltinRenderTextureType.CameraTarget, Glow);
						GlowLayers = 4;
						// For example, level 2.5 loops at 1.5 and 0.5, adding two pairs for 8
						// layers. A level of 1 or less adds none.
						for (float pass = level - 1; pass > 0; pass--)
						{
							After.Blit(GlowSmooth, BuiltinRenderTextureType.CameraTarget, Glow);
							After.Blit(GlowIds[3], BuiltinRenderTextureType.CameraTarget, Glow);
							GlowLayers += 2;
						}
						// The temporaries are released in the same buffer after their last use, so
						// each frame allocates them afresh.
						foreach (int id in GlowIds) After.ReleaseTemporaryRT(id);
						After.ReleaseTemporaryRT(GlowSmooth);
					}
					// The sharp silhouettes are blended last, on top of their own halo.
					After.Blit(Sil, BuiltinRenderTextureType.CameraTarget, Blend);
				}
			}
		}

		private void OnGUI()
		{
			if (!AstralProjection.Owner) return;
			// The countdown is based on EndsAt compared with the current game time and never goes
			// below zero.
			float left = Mathf.Max(0f, AstralProjection.EndsAt - Time.time);
			var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 18 };
			style.normal.textColor = new Color(.8f, .9f, 1f, .9f);
			GUI.Label(new Rect(0, 24, Screen.width, 30), "Projecao astral  " + left.ToString("0")
				+ "s  ·  runa, bloquear ou " + AstralProjection.CancelKey.Value + " para voltar", style);
		}

		internal void Restore()
		{
			// Idempotent, because both LateUpdate and OnDestroy call it.
			if (restored) return;
			restored = true;
			// Removal is wrapped so one failing detach still lets the rest of the cleanup run.
			try { if (Cam && Buffer != null) Cam.RemoveCommandBuffer(added, Buffer); } catch { }
			Buffer?.Release(); Buffer = null;
			try { if (Cam && After != null) Cam.RemoveCommandBuffer(CameraEvent.AfterImageEffects, After); } catch { }
			After?.Release(); After = null;
			if (Sil) { Sil.Release(); Destroy(Sil); }
			if (Blend) Destroy(Blend);
			if (Glow) Destroy(Glow);
			if (Post && Original && Post.profile == Clone) Post.profile = Original;   // only OUR clone
			if (Clone) Destroy(Clone);
			if (Flat) Destroy(Flat);
			Clone = null;
			Plugin.instance.InfoLog("ASTRAL_VISION_RESTORED");
		}
		/// <summary>
		/// Destroying the component or camera by any route still restores the game's profile.
		/// </summary>
		private void OnDestroy() { Restore(); }
	}
}

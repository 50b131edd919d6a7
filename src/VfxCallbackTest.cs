/*
 * Checks that spell visuals started inside a physics trigger callback are deferred rather than
 * built there, while the spells' gameplay state still applies at once. It also checks that the
 * created copies carry no colliders, that cancelling the statuses removes the visuals, and that a
 * destroyed owner cancels its pending visual. The coroutine points several preset JSON files at a
 * fixture prefab and spawns two targets. It places a kinematic trigger sphere on a box so
 * VisualCallbackProbe.OnTriggerEnter performs the casts, then waits and asserts through Check. A
 * log listener flags forbidden-destruction or deferred-failure messages, and the finally block
 * undoes every change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNix.Test
{
	/// <summary>
	/// Performs the spell calls once from a trigger callback and records the outcomes for the
	/// coroutine to assert.
	/// </summary>
	sealed class VisualCallbackProbe : MonoBehaviour
	{
		internal Player Player;
		internal Character Marked, Burned;
		internal bool Fired, Deferred, Armor, Poison;
		void OnTriggerEnter(Collider other)
		{
			// Guards against repeated trigger events, so the casts run once.
			if (Fired)
				return;
			Fired = true;
			// Deferred ends up true only if CombustionPreset.LastInstance is unchanged after all
			// the calls below.
			var previous = CombustionPreset.LastInstance;
			Armor = CarcassArmor.TryCast(Player);
			CarcassArmor.Absorb(100, Player);
			InnerCombustion.ApplyMark(Marked);
			InnerCombustion.ApplyMark(Burned);
			var hit = new HitData();
			hit.m_damage.m_blunt = 1;
			hit.SetAttacker(Player);
			Burned.ApplyDamage(hit, false, false);
			// Added only if absent, so the target never carries two flames components.
			if (!Burned.GetComponent<CombustionFlames>())
				Burned.gameObject.AddComponent<CombustionFlames>();
			PoisonNova.NextCast = 0;
			Poison = PoisonNova.TryCast(Player);
			InnerCombustion.Smoke(Player.GetCenterPoint(), 4);
			Deferred = CombustionPreset.LastInstance == previous;
		}
	}
	static class VfxCallbackTest
	{
		/// <summary>
		/// A failure throws, which ends the coroutine and runs its finally cleanup; each pass is
		/// logged with its message.
		/// </summary>
		static void Check(bool ok, string msg)
		{
			if (!ok)
				throw new Exception(msg);
			Plugin.instance.InfoLog("VFX_CALLBACK_PASS " + msg);
		}
		internal static IEnumerator Run(Player p)
		{
			var error = false;
			// error stays false unless one of the two messages is logged while the listener is
			// attached; it is asserted after the visual checks.
			Application.LogCallback callback = (message, stack, type) =>
			{
				if (message.Contains("Destroying components immediately is not permitted") || message.Contains("DEFERRED_VISUAL_FAILED"))
					error = true;
			};
			string[] names = { "CarcassArmor", "CarcassArmorHit", "InnerCombustion", "InnerCombustionIgnite", "InnerCombustionFire", "PoisonNovaBurst", "PoisonNovaCloud" };
			// Each file's bytes are stored before it is overwritten, so a failure partway through
			// restores only the files already changed.
			var backups = new Dictionary<string, byte[]>();
			var dir = Path.GetDirectoryName(CombustionPreset.LabOverride);
			GameObject prefab = null, trigger = null, contact = null;
			Character markedTarget = null, ignitedTarget = null;
			VisualCallbackProbe probe = null;
			Application.logMessageReceived += callback;
			try
			{
				foreach (var name in names)
				{
					var file = Path.Combine(dir, name + ".json");
					backups[file] = File.ReadAllBytes(file);
					File.WriteAllText(file, "{\"schema\":2,\"compose\":false,\"prefab\":\"AncientRunes_CallbackFixture\"}");
				}
				// Starts inactive and carries a collider and a CarcassHitRemovalProbe, so the
				// later check can tell whether copies were stripped of both.
				prefab = new GameObject("AncientRunes_CallbackFixture");
				prefab.SetActive(false);
				prefab.AddComponent<ParticleSystem>();
				prefab.AddComponent<BoxCollider>();
				prefab.AddComponent<CarcassHitRemovalProbe>();
				PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
				float giveUp = Time.time + 10;
				// Waits up to 10 seconds for the player to leave attacks, attachments, teleports
				// and cutscenes, then continues regardless.
				while ((p.InAttack() || p.IsAttached() || p.IsTeleporting() || p.InCutscene()) && Time.time < giveUp)
					yield return null;
				markedTarget = TestArea.Spawn(p.transform.position + Vector3.forward * 3f, false, true);
				ignitedTarget = TestArea.Spawn(p.transform.position + Vector3.right * 3f, false, true);
				trigger = new GameObject("VisualCallbackTrigger");
				// The contact box is placed at the same point, 30 units above the player, so the
				// two colliders overlap.
				trigger.transform.position = p.transform.position + Vector3.up * 30f;
				probe = trigger.AddComponent<VisualCallbackProbe>();
				probe.Player = p;
				probe.Marked = markedTarget;
				probe.Burned = ignitedTarget;
				trigger.AddComponent<SphereCollider>().isTrigger = true;
				// Unity sends trigger events only when a rigidbody is involved; a kinematic body
				// without gravity stays in place.
				var body = trigger.AddComponent<Rigidbody>();
				body.isKinematic = true;
				body.useGravity = false;
				contact = new GameObject("VisualCallbackContact");
				contact.transform.position = trigger.transform.position;
				contact.AddComponent<BoxCollider>();
				// Pushes the new transforms into physics now, so the next simulation step sees the
				// overlap.
				Physics.SyncTransforms();
				yield return new WaitForSeconds(0.5f);
				Check(probe.Fired && probe.Deferred, "all visual creation deferred from physics callback");
				Check(probe.Armor && probe.Poison && InnerCombustion.Marked(markedTarget) && InnerCombustion.Burning(ignitedTarget), "spell states applied without delaying gameplay");
				// Visual assertions run only when graphics are on; the state checks above run
				// either way.
				if (NetworkMagic.Graphics)
				{
					Check(p.GetComponentsInChildren<AttachedStatusPreset>().Any(v => v.Stage == "CarcassArmor"), "armor custom visual created");
					Check(markedTarget.GetComponentsInChildren<AttachedStatusPreset>().Any(v => v.Stage == "Ignite"), "ignite custom visual created");
					Check(ignitedTarget.GetComponentsInChildren<AttachedStatusPreset>().Any(v => v.Stage == "Fire"), "fire custom visual created");
					Check(UnityEngine.Object.FindObjectsByType<CloudPresetVisual>(FindObjectsSortMode.None).Length > 0, "cloud custom visual created");
					var copies = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "AncientRunes_CombustionV3").ToArray();
					Check(copies.Length >= 6, "native preset copies actually exercised");
					foreach (var copy in copies)
						Check(copy.GetComponentsInChildren<Collider>(true).Length == 0 && copy.GetComponentsInChildren<CarcassHitRemovalProbe>(true).Length == 0, "visual copy sanitized before activation");
				}
				Check(!error, "no forbidden destruction or deferred visual errors");
				// Remove only spell effects.
				NetworkMagic.Data(markedTarget).Set("AncientRunes.ignite.until", 0L);
				NetworkMagic.Data(ignitedTarget).Set("AncientRunes.fire.until", 0L);
				p.GetSEMan().RemoveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode(), false);
				PoisonNova.Clear();
				// Gives the cancellations 0.4 seconds before asserting that no attached visuals
				// remain.
				yield return new WaitForSeconds(0.4f);
				Check(!p.GetComponentInChildren<AttachedStatusPreset>() && !markedTarget.GetComponent<IgniteSmoke>() && !ignitedTarget.GetComponent<CombustionFlames>(), "status cancellation cleans attached visuals");
				// A destroyed owner must cancel its queued visual.
				var cancelledRan = false;
				var transient = new GameObject("CancelledVisualOwner");
				DeferredVisual.Run(transient.transform, () => cancelledRan = true);
				UnityEngine.Object.Destroy(transient);
				// Destroy takes effect at the end of the current frame, so a second frame gives an
				// uncancelled visual the chance to run.
				yield return null;
				yield return null;
				Check(!cancelledRan, "destroyed owner cancels pending visual");
			}
			finally
			{
				// Every step checks for existence, so a failure at any earlier point still
				// detaches the listener, removes the test objects and prefab, and restores the
				// preset files.
				Application.logMessageReceived -= callback;
				PoisonNova.Clear();
				p.GetSEMan().RemoveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode(), false);
				if (trigger) UnityEngine.Object.Destroy(trigger);
				if (contact) UnityEngine.Object.Destroy(contact);
				if (markedTarget) ZNetScene.instance.Destroy(markedTarget.gameObject);
				if (ignitedTarget) ZNetScene.instance.Destroy(ignitedTarget.gameObject);
				if (prefab)
				{
					PrefabManager.Instance.RemovePrefab(prefab.name);
					UnityEngine.Object.Destroy(prefab);
				}
				foreach (var original in backups)
					File.WriteAllBytes(original.Key, original.Value);
			}
		}
	}
}

/*
 * Runs the spirit ball self-test as a coroutine on the given player. Each step fires a ball
 * through Fire, waits real game time, then compares SpiritBall's static counters and fields (Hits,
 * EndVisuals, Releases, CastCount, LastEndReason) with copies taken before the step. Check throws
 * on the first false condition, so the exception leaves the iterator and stops every later step,
 * while the enclosing finally blocks still run. The test steers balls through the static hooks
 * TestAim, TestPush and TestPull and changes some config values. It resets the hooks in finally
 * blocks. Capture runs only when a command-line flag is present, and Run drives its enumerator by
 * hand.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

internal static class SpiritBallTest
{
	/// <summary>
	/// A failure throws with the step name, so the message and the log of earlier passes show how
	/// far the run got.
	/// </summary>
	private static void Check(bool ok, string what)
	{
		if (!ok) throw new System.Exception("SPIRIT_BALL_FAIL " + what);
		Plugin.instance.InfoLog("SPIRIT_BALL_PASS " + what);
	}

	/// <summary>
	/// Ids fall between 7000 and 7999, because Random.Range with integer arguments excludes the
	/// upper bound. The method only clears Controlled; when controlled is true, the ball keeps
	/// whatever Launch gave it.
	/// </summary>
	private static SpiritBallProjectile Fire(Player p, Vector3 start, Vector3 dir, bool controlled, bool replica = false)
	{
		var ball = SpiritBall.Launch(p, start, dir, 7000 + Random.Range(0, 1000), replica);
		if (!controlled) ball.Controlled = false;
		return ball;
	}

	/// <summary>Logs the components, particles, meshes and lights of the native prefabs the ball's look draws on.</summary>
	private static void Inspect()
	{
		// Walks the NativeWisp names plus three fixed prefab names and writes one log line per
		// prefab. It checks nothing.
		foreach (var prefab in SpiritBall.NativeWisp.Concat(new[] { "demister_ball", "fx_DvergerMage_Mistile_attack", "DvergerStaffFire" }))
		{
			var original = PrefabManager.Instance.GetPrefab(prefab);
			// A missing prefab is logged and skipped rather than failing the run.
			if (!original) { Plugin.instance.InfoLog("SPIRIT_BALL_NATIVE " + prefab + " missing"); continue; }
			// Groups components by type name, so three Transforms appear as "Transformx3" and a
			// single one has no count.
			string comps = string.Join("|", original.GetComponentsInChildren<Component>(true)
				.Select(c => c.GetType().Name).GroupBy(x => x)
				.Select(x => x.Key + (x.Count() > 1 ? "x" + x.Count() : "")));
			// Each particle system is written as name:startColor:size<max start size>:material,
			// with "-" when there is no renderer or material.
			string particles = string.Join(";", original.GetComponentsInChildren<ParticleSystem>(true)
				.Select(x => x.name + ":" + x.main.startColor.color.ToString("F2") + ":size"
					+ x.main.startSize.constantMax.ToString("0.00") + ":"
					+ (x.GetComponent<ParticleSystemRenderer>() && x.GetComponent<ParticleSystemRenderer>().sharedMaterial
						? x.GetComponent<ParticleSystemRenderer>().sharedMaterial.name : "-")));
			string meshes = string.Join(";", original.GetComponentsInChildren<MeshRenderer>(true)
				.Select(r => r.name + "(" + (r.sharedMaterial ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-")
					+ ") scale=" + r.transform.lossyScale.ToString("F2") + " mesh="
					+ (r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh
						? r.GetComponent<MeshFilter>().sharedMesh.bounds.size.ToString("F2") : "-")));
			string lights = string.Join(";", original.GetComponentsInChildren<Light>(true)
				.Select(l => l.name + ":" + l.color.ToString("F2") + ":r" + l.range.ToString("0.0")));
			Plugin.instance.InfoLog("SPIRIT_BALL_NATIVE " + prefab + " comps=" + comps
				+ " particles=" + particles + " meshes=" + meshes + " lights=" + lights);
		}
	}

	internal static IEnumerator Run(Player p)
	{
		// Waits at most 10 s for the player to be free of attacks, seats, cutscenes and teleports.
		// After the deadline the test carries on anyway.
		float deadline = Time.time + 10f;
		while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
			yield return null;
		Check(SpiritBall.Ready, "registered");
		var rune = PrefabManager.Instance.GetPrefab("RenteNix_SpiritBallRune");
		// If the rune prefab is missing, the && stops before GetComponent is reached, and the
		// failed Check throws before the next line dereferences it.
		Check(rune && RuneHotbar.Supported(rune.GetComponent<ItemDrop>().m_itemData), "hotbar support");
		// Default registration: the bag must accept it, or it is only reachable from the backpack.
		Check(RuneBag.Accepts(rune.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
		Inspect();
		Check(SpiritBall.WispPrefab, "native wisp found (" + (SpiritBall.WispPrefab ? SpiritBall.WispPrefab.name : "none") + ")");
		// For each effect stage, Play must return true exactly when a custom preset exists.
		// Without graphics the first operand passes the check whatever Play returned.
		foreach (string stage in new[] { "SpiritBallLaunch", "SpiritBallProjectile", "SpiritBallHit", "SpiritBallRelease", "SpiritBallEnd" })
		{
			bool custom = CombustionPreset.HasCustom(stage);
			bool played = CombustionPreset.Play(p.transform.position, stage);
			Check(!NetworkMagic.Graphics || played == custom, "effect stage accepted with "
				+ (custom ? "the user's custom preset " : "default ") + stage);
		}

		Vector3 start = p.transform.position;
		TestArea.Reset(start, 100f);
		// Flattens the look direction onto the ground plane. When looking straight up or down the
		// projection is near zero, so the world forward axis is used instead.
		Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
		if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
		// Cross(up, forward) gives the horizontal right-hand axis; with forward (0,0,1) it is
		// (1,0,0).
		Vector3 right = Vector3.Cross(Vector3.up, forward);
		// Flight tests run in the open air, away from walls: a stop against solid geometry would
		// hide whatever is being measured.
		Vector3 sky = start + Vector3.up * 45f;

		// 1. Released with no camera repointing: the ball flies straight along its direction.
		var ball = Fire(p, sky, forward, false);
		yield return new WaitForSeconds(0.5f);
		// The 0.35 factor over 0.5 s leaves slack for frame timing: at a speed of 10 the ball must
		// be more than 3.5 m out, against an ideal 5 m.
		Check(ball && Vector3.Angle(ball.Direction, forward) < 0.5f, "released ball flies straight");
		Check(Vector3.Distance(ball.transform.position, sky) > SpiritBall.Speed.Value * 0.35f,
			"ball advances at configured speed");
		if (NetworkMagic.Graphics)
		{
			Plugin.instance.InfoLog("SPIRIT_BALL_WISP_TINT " + SpiritBall.WispReport);
			var wisp = ball.transform.Find("AncientRunes_SpiritWisp");
			Check(wisp && wisp.gameObject.activeInHierarchy, "native wisp copy follows the ball");
			Check(wisp.GetComponentsInChildren<Component>(true).All(c =>
				!(c is ZNetView) && !(c is Collider) && !(c is Rigidbody) && !(c is ItemDrop)),
				"wisp copy has no network, physics or item components");
			Check(wisp.GetComponentsInChildren<ParticleSystem>(true).All(x =>
			{
				var c = x.main.startColor.color;
				// Red may equal blue here, so grey particles pass, while the light check below
				// needs red strictly above blue.
				return c.r >= c.b;
			}), "wisp particles recoloured gold (red >= blue)");
			Check(wisp.GetComponentsInChildren<Light>(true).All(l => l.color.r > l.color.b),
				"wisp light recoloured gold");
			var core = ball.transform.Find("SpiritBallCore");
			Check(core && core.lossyScale.x > 0.4f, "gold core bigger than the Magic Missile head");
		}
		Object.Destroy(ball.gameObject);
		// A frame passes so the destroyed ball is gone before the next one is launched.
		yield return null;

		// 2. Aim: the crosshair ray decides where the ball wants to go, and it turns toward it.
		Vector3 aimDir = (forward + right).normalized;
		Vector3 aimOrigin = sky;
		// TestAim replaces the crosshair ray. The lambda captures the locals aimOrigin and aimDir.
		SpiritBall.TestAim = _ => new Ray(aimOrigin, aimDir);
		ball = Fire(p, sky, forward, true);
		float d0 = ball.GuideDistance;
		yield return new WaitForSeconds(0.6f);
		Check(Vector3.Angle(ball.Direction, forward) > 20f,
			"controlled ball turns toward the crosshair (" + Vector3.Angle(ball.Direction, forward).ToString("0") + " deg)");
		// The button is a smooth axis: the guide point moves at DistanceRate metres per second
		// while it is held.
		SpiritBall.TestPush = true;
		yield return new WaitForSeconds(0.5f);
		SpiritBall.TestPush = null;
		// Allows 0.3 s worth of movement out of the 0.5 s held: with a DistanceRate of 10 the
		// guide must move at least 3 m further out.
		Check(ball.GuideDistance > d0 + SpiritBall.DistanceRate.Value * 0.3f,
			"attack pushes the guide point away (" + d0.ToString("0.0") + " -> " + ball.GuideDistance.ToString("0.0") + ")");
		float d1 = ball.GuideDistance;
		SpiritBall.TestPull = true;
		yield return new WaitForSeconds(0.5f);
		SpiritBall.TestPull = null;
		Check(ball.GuideDistance < d1 - SpiritBall.DistanceRate.Value * 0.3f, "block pulls the guide point closer");
		SpiritBall.TestPull = true;
		yield return new WaitForSeconds(5f);         // far past MinDistance even on slow frames
		SpiritBall.TestPull = null;
		// Mathf.Approximately requires the distance to be clamped to MinDistance, not merely close
		// to it.
		Check(Mathf.Approximately(ball.GuideDistance, SpiritBall.MinDistance.Value), "guide distance clamps at MinDistance");
		// The ball never halts: even at MinDistance, i.e. practically on top of the guide
		// point, it keeps advancing instead of parking.
		Vector3 before = ball.transform.position;
		// Sums the distance moved each frame, so a ball circling in place still counts its path,
		// where net displacement could be near zero.
		float travel = 0f;
		float until1 = Time.time + 0.3f;
		while (Time.time < until1)
		{
			yield return null;
			travel += Vector3.Distance(before, ball.transform.position);
			before = ball.transform.position;
		}
		// Over 0.3 s the path must exceed 0.2 of the speed, which is two thirds of the distance
		// the ball would cover at full speed.
		Check(travel > SpiritBall.Speed.Value * 0.2f, "ball never stops while steering (path " + travel.ToString("0.0")
			+ " m in 0.3 s)");
		// Circling instead of hovering: the ball revolves around the guide point and stays
		// within a few orbit radii of it the whole time.
		float far = 0f;
		float until2 = Time.time + 1.5f;
		while (Time.time < until2)
		{
			// Keeps the largest distance from the guide point seen over the 1.5 s window.
			far = Mathf.Max(far, Vector3.Distance(ball.transform.position, ball.Guide));
			yield return null;
		}
		// The logged comparison is the turning circle radius, speed divided by turn rate in
		// radians. At 12 m/s and 180 degrees per second it is 12/3.14, about 3.8 m.
		Check(far < SpiritBall.OrbitRadius.Value * 3f, "ball orbits close to the guide point (max "
			+ far.ToString("0.0") + " m, wide circle would be "
			+ (SpiritBall.Speed.Value / (SpiritBall.TurnRate.Value * Mathf.Deg2Rad)).ToString("0.0") + " m)");
		Object.Destroy(ball.gameObject);
		yield return null;
		SpiritBall.TestAim = null;

		// 3. Inputs are intercepted but not eaten: PushHeld/PullHeld see the press exactly like
		//    InAttack/IsBlocking would, while the combat reads come back false.
		ball = Fire(p, sky, forward, true);
		// Making this ball Current is what lets the input interception treat the player as
		// steering.
		SpiritBall.Current = ball;
		yield return null;
		// Player-side presses through a synthetic SetControls call, so the test exercises the real
		// input interception without involving the OS mouse.
		var setControls = AccessTools.Method(typeof(Player), "SetControls");
		System.Func<bool, bool, object[]> args = (attack, block) =>
		{
			// Every parameter starts as Vector3.zero or false by type. The lambda then writes
			// attack into indices 1 and 2 and block into indices 5 and 6.
			var values = setControls.GetParameters().Select(pi => pi.ParameterType == typeof(Vector3)
				? (object)Vector3.zero : (object)false).ToArray();
			values[1] = attack;
			values[2] = attack;
			values[5] = block;
			values[6] = block;
			return values;
		};
		setControls.Invoke(p, args(true, false));
		Check(SpiritBall.PushHeld && !SpiritBall.PullHeld, "attack held reads as push while steering");
		Check(!p.InAttack(), "weapon attack suppressed while steering");
		setControls.Invoke(p, args(false, true));
		Check(SpiritBall.PullHeld && !SpiritBall.PushHeld && !p.IsBlocking(),
			"block held reads as pull, shield not raised");
		// Both buttons are released before the ball is destroyed, so no press carries over into
		// the no-ball check.
		setControls.Invoke(p, args(false, false));
		Object.Destroy(ball.gameObject);
		yield return null;
		// This call comes a frame after the destroy, when there is no Current ball, so nothing
		// should be intercepted.
		setControls.Invoke(p, args(false, false));
		Check(!SpiritBall.PushHeld && !SpiritBall.PullHeld, "no ball: inputs untouched");

		// 4. Hits: on a platform high above the ground the ball passes through a row of enemies,
		//    spending a charge on each, and leaves a tamed ally unharmed.
		var deckGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
		deckGo.name = "SpiritBall_TestPlatform";
		deckGo.layer = LayerMask.NameToLayer("static_solid");
		Vector3 deck = start + Vector3.up * 80f;
		deckGo.transform.position = deck - Vector3.up * 0.5f;
		deckGo.transform.localScale = new Vector3(60f, 1f, 60f);
		deckGo.transform.rotation = Quaternion.LookRotation(forward);
		// Every object created here is added to fixtures and destroyed in the finally below, even
		// when a check fails.
		var fixtures = new List<GameObject> { deckGo };
		var enemies = new List<Character>();
		// lane and ends are declared outside the try because step 10 reuses both variables.
		Vector3 lane;
		int ends;
		try
		{
			// A row of consecutive targets ahead of the player.
			var line = new List<Character>();
			// Enemies stand 6, 9, 12 and 15 m ahead. The ally at 4.5 m is the first creature the
			// ball reaches, since the lane starts 2 m behind the deck centre.
			for (int i = 0; i < 4; i++) line.Add(TestArea.Spawn(deck + forward * (6 + i * 3) + Vector3.up * 0.2f, false, true));
			enemies.AddRange(line);
			var ally = TestArea.Spawn(deck + forward * 4.5f + Vector3.up * 0.2f, true, true);
			enemies.Add(ally);
			yield return new WaitForSeconds(0.5f);
			Check(line.All(e => Mathf.Abs(e.transform.position.y - deck.y) < 1f), "fixture enemies rest on the platform");
			// The lane runs at the first enemy's centre height, so a straight flight passes
			// through every body in the row.
			float height = line[0].GetCenterPoint().y - deck.y;
			lane = deck - forward * 2f + Vector3.up * height;
			var hp = line.Select(e => e.GetHealth()).ToArray();
			float allyHp = ally.GetHealth();
			// Counter snapshots; each later check compares against them.
			int hits = SpiritBall.Hits;
			ends = SpiritBall.EndVisuals;
			ball = Fire(p, lane, forward, false);
			// The 4 s limit ends the wait even if the ball never dissipates, and the check below
			// then fails.
			float until = Time.time + 4f;
			while (ball && Time.time < until) yield return null;
			Check(!ball && SpiritBall.LastEndReason == "charges", "ball dissipates after spending its charges");
			Check(SpiritBall.Hits == hits + 3, "three creatures damaged (" + (SpiritBall.Hits - hits) + ")");
			Check(line.Take(3).Select((e, i) => e.GetHealth() < hp[i]).All(x => x)
				&& line[3].GetHealth() == hp[3], "first three enemies hit through, the fourth untouched");
			Check(ally.GetHealth() == allyHp, "tamed ally passed through without damage");
			if (NetworkMagic.Graphics)
			{
				yield return null;
				// One more frame passes before counting end visuals, which must rise by exactly
				// one.
				Check(SpiritBall.EndVisuals == ends + 1, "dissipation visual once");
			}

			// 5. Cooldown per target and charges left: the same entity is not re-hit for as long as
			//    the cooldown runs, passes inside it do nothing at all.
			foreach (var e in line.Skip(1)) ZNetScene.instance.Destroy(e.gameObject);
			yield return null;                 // ensure the cleared lane is really empty
			var target = line.First();
			float h0 = target.GetHealth();
			hits = SpiritBall.Hits;
			ball = Fire(p, lane, forward, false);
			yield return new WaitForSeconds(0.9f);        // one pass over the target
			Check(SpiritBall.Hits == hits + 1 && ball.ChargesLeft == SpiritBall.Charges.Value - 1,
				"first pass damages and spends one charge");
			// Moving the ball back to the lane start repeats the pass while the target's cooldown
			// is still running.
			ball.transform.position = lane;               // another pass right behind the cooldown
			yield return new WaitForSeconds(0.9f);
			Check(SpiritBall.Hits == hits + 1 && ball.ChargesLeft == SpiritBall.Charges.Value - 1,
				"second pass inside the cooldown neither damages nor spends");
			// Backdates the target's last hit by the cooldown plus 0.1 s, so the next pass counts
			// as past the cooldown without waiting. With a cooldown of 2 at Time.time 50 the
			// stored value is 47.9.
			ball.LastHit[target] = Time.time - SpiritBall.HitCooldown.Value - 0.1f;   // cooldown elapsed
			ball.transform.position = lane;
			yield return new WaitForSeconds(0.9f);
			Check(SpiritBall.Hits == hits + 2 && ball.ChargesLeft == SpiritBall.Charges.Value - 2
				&& target.GetHealth() < h0, "after the cooldown the same target is hit again");
			Object.Destroy(ball.gameObject);
			yield return null;

			// 6. Obstacle first: a wall the ball meets ends it - a projectile must not slide through it.
			var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
			wall.name = "SpiritBall_TestWall";
			wall.layer = LayerMask.NameToLayer("static_solid");
			wall.transform.position = deck + right * 12f + Vector3.up * 2f;
			wall.transform.localScale = new Vector3(1f, 4f, 6f);
			wall.transform.rotation = Quaternion.LookRotation(right);
			fixtures.Add(wall);
			ball = Fire(p, deck + Vector3.up * height, right, false);
			until = Time.time + 3f;
			while (ball && Time.time < until) yield return null;
			// StartsWith is used because the end reason may carry text after "obstacle".
			Check(!ball && SpiritBall.LastEndReason.StartsWith("obstacle"),
				"a wall ends the ball (" + SpiritBall.LastEndReason + ")");

			// 7. Replica follows the same flight and hits but damages nothing.
			ZNetScene.instance.Destroy(target.gameObject);
			target = TestArea.Spawn(deck + forward * 6f + Vector3.up * 0.2f, false, true);
			enemies.Add(target);
			yield return new WaitForSeconds(0.4f);
			h0 = target.GetHealth();
			hits = SpiritBall.Hits;
			ball = Fire(p, lane, forward, false, replica: true);
			yield return new WaitForSeconds(1f);
			Check(target.GetHealth() == h0 && SpiritBall.Hits == hits, "replica deals no damage");
			Object.Destroy(ball.gameObject);

			// 8. Lifetime (shortened for the test): the ball ends with the "lifetime" reason.
			SpiritBall.Lifetime.Value = 2f;
			ball = Fire(p, sky, forward, false);
			yield return new WaitForSeconds(2.3f);
			Check(!ball && SpiritBall.LastEndReason == "lifetime", "ball ends at its lifetime");
			// Resets the value to the config default, not to whatever it held before the test.
			SpiritBall.Lifetime.Value = (float)SpiritBall.Lifetime.DefaultValue;

			// 9. Presets on the ball's own effect stages (both involving a native prefab, so
			//    they do not depend on a particle path loading in a headless run).
			if (NetworkMagic.Graphics)
			{
				// The per-stage preset files sit beside LabOverride. Their bytes are kept so they
				// can be written back unchanged.
				string dir = Path.GetDirectoryName(CombustionPreset.LabOverride);
				var saved = new Dictionary<string, byte[]>();
				foreach (var stage in new[] { "SpiritBallProjectile", "SpiritBallHit" })
				{
					string file = Path.Combine(dir, stage + ".json");
					// A missing preset file makes ReadAllBytes throw, which ends the test like a
					// failed check.
					saved[file] = File.ReadAllBytes(file);
				}
				try
				{
					// continuous + native prefab on the projectile stage: the default ball is
					// replaced by the effect and it follows the ball as it flies.
					foreach (string file in saved.Keys)
						File.WriteAllText(file, "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
					ball = Fire(p, sky, forward, false, replica: true);   // visual only anyway
					// Three frames let the preset load and swap out the default visuals before
					// they are inspected.
					yield return null; yield return null; yield return null;
					Check(!ball.transform.Find("SpiritBallCore").gameObject.activeSelf
						&& !ball.transform.Find("AncientRunes_SpiritWisp").gameObject.activeSelf,
						"projectile preset replaces the default ball");
					Check(ball.GetComponentInChildren<RuneStageVisual>().Custom, "projectile preset follows the ball");
					Object.Destroy(ball.gameObject);
					yield return null;

					// hit on a living target: one-shot, damage untouched.
					h0 = target.GetHealth();
					// PlayHit is called directly at the target, so only the hit stage runs and
					// health shows whether any damage was added.
					SpiritBall.PlayHit(target.GetCenterPoint());
					yield return null; yield return null;
					Check(CombustionPreset.LastPlayback == "once" && target.GetHealth() == h0,
						"hit preset is one-shot and visual only");
				}
				finally
				{
					// The original files are restored byte for byte whether or not the checks
					// above passed.
					foreach (var kv in saved) File.WriteAllBytes(kv.Key, kv.Value);
				}
			}
		}
		finally
		{
			// Clears the steering hooks, then removes fixtures with Object.Destroy and creatures
			// through ZNetScene.
			SpiritBall.TestAim = null;
			SpiritBall.TestPush = SpiritBall.TestPull = null;
			foreach (var f in fixtures) if (f) Object.Destroy(f);
			foreach (var e in enemies) if (e) ZNetScene.instance.Destroy(e.gameObject);
		}

		// 10. Cast lifecycle with the aim ray pointing straight ahead, high above the player.
		p.transform.position = start + Vector3.up * 0.3f;
		yield return new WaitForSeconds(0.3f);
		// The aim ray starts 30 m above the eye and looks straight ahead.
		SpiritBall.TestAim = pl => new Ray(pl.GetEyePoint() + Vector3.up * 30f, forward);
		try
		{
			// Setting NextCast to 0 removes any leftover cooldown, so the first TryCast is
			// allowed.
			SpiritBall.NextCast = 0;
			p.AddStamina(500f);
			float staminaBefore = p.GetStamina();
			int castsBefore = SpiritBall.CastCount;
			ends = SpiritBall.Releases;
			Check(SpiritBall.TryCast(p) && SpiritBall.Controlling(p) && SpiritBall.CastCount == castsBefore + 1
				&& p.GetStamina() < staminaBefore - SpiritBall.Cost.Value + 1f, "cast spends stamina once and starts steering");
			var first = SpiritBall.Current;
			yield return new WaitForSeconds(0.3f);
			// A second TryCast while steering returns true, but it releases the ball instead of
			// casting a new one.
			Check(SpiritBall.TryCast(p) && !SpiritBall.Controlling(p) && SpiritBall.Releases == ends + 1 && first,
				"reusing the rune releases the ball, which keeps flying");
			// lane is reused to hold the released ball's direction at that moment.
			lane = first.Direction;
			yield return new WaitForSeconds(0.3f);
			Check(first && Vector3.Angle(lane, first.Direction) < 0.5f, "released ball keeps its last direction");
			Check(!SpiritBall.TryCast(p), "cooldown blocks an immediate recast");

			ZDO zdo = NetworkMagic.Data(p);
			// The until value is in ticks and is compared against the ticks of ZNet's current
			// time.
			long until = zdo.GetLong("AncientRunes.spirit.until", 0);
			var now = ZNet.instance.GetTime();
			Check(until > now.Ticks && zdo.GetInt("AncientRunes.spirit.id", 0) == first.Id,
				"caster ZDO advertises the flying ball");

			// Clears the cooldown again so the recast is not blocked.
			SpiritBall.NextCast = 0;
			Check(SpiritBall.TryCast(p), "recast after cooldown");
			// One frame passes so the replaced ball has been destroyed before the check.
			yield return null;
			Check(!first && SpiritBall.LastEndReason == "replaced" && SpiritBall.Controlling(p),
				"new cast dissipates the released ball (one ball per caster)");
			var second = SpiritBall.Current;
			// Ends the second ball directly with the reason "test", then reads the caster ZDO.
			second.Finish(second.transform.position, "test");
			Check(zdo.GetLong("AncientRunes.spirit.until", 0) == 0, "ending the ball clears the caster ZDO");
		}
		finally
		{
			SpiritBall.TestAim = null;
			// Clear runs after the cast steps whatever their outcome, so no ball is left for the
			// capture or the next run.
			SpiritBall.Clear();
		}

		// 11. Opt-in: a short capture of the ball, steering and a hit for the evidence pack.
		if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-rentenix-spirit-capture") >= 0)
		{
			// Capture's enumerator is driven by hand and each yielded wait is passed on, so its
			// timing runs through this coroutine's scheduler.
			var cap = Capture(p, start, forward);
			while (cap.MoveNext()) yield return cap.Current;
		}

		TestArea.Reset(start, 100f);
	}

	/// <summary>
	/// Renders one 1280x720 frame with a 24-bit depth buffer into an offscreen texture and saves it
	/// as PNG.
	/// </summary>
	private static void Shot(Camera cam, string file)
	{
		var rt = new RenderTexture(1280, 720, 24);
		var prevTarget = cam.targetTexture;
		cam.targetTexture = rt;
		cam.Render();
		var prevActive = RenderTexture.active;
		// ReadPixels copies from RenderTexture.active, so the texture must be made active first.
		RenderTexture.active = rt;
		var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
		tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
		tex.Apply();
		// The camera's target and the active texture are restored so normal rendering carries on.
		cam.targetTexture = prevTarget;
		RenderTexture.active = prevActive;
		File.WriteAllBytes(file, tex.EncodeToPNG());
		// Both temporary textures are destroyed after each shot.
		Object.Destroy(rt);
		Object.Destroy(tex);
	}

	/// <summary>Development capture, not a pass/fail gate: staged photos of the ball beside a Magic
	/// Missile, then of the ball steering into a row of enemies, saved to the evidence folder.</summary>
	private static IEnumerator Capture(Player p, Vector3 origin, Vector3 forward)
	{
		// The evidence folder is a sibling of the folder that holds the preset files.
		string folder = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");
		var right = Vector3.Cross(Vector3.up, forward);
		var shots = new List<string>();
		TestArea.Reset(origin, 60f);
		yield return new WaitForSeconds(0.3f);
		var cam = Camera.main;
		var gc = GameCamera.instance;
		// GameCamera is disabled so it leaves the hand-placed camera alone. The finally turns it
		// back on.
		if (gc) gc.enabled = false;
		var enemies = new List<Character>();
		try
		{
			Vector3 c = origin + Vector3.up * 6f;
			// Both projectiles are slowed to 3 m/s and seeking is turned off, so they stay side by
			// side in frame.
			SpiritBall.Speed.Value = 3f;
			MagicMissile.Speed.Value = 3f;
			MagicMissile.SeekRadius.Value = 0f;   // nothing to seek; keep it on its rail
			var ball = Fire(p, c + right * 0.8f, forward, false);
			// The missile is launched 0.8 m to the left of centre and the ball 0.8 m to the right,
			// for a size comparison.
			var mm = MagicMissile.Launch(p, c - right * 0.8f, forward, 8888, true);
			cam.transform.position = c + forward * 4f + right * 3.5f + Vector3.up * 0.6f;
			cam.transform.LookAt(c + forward * 1.2f);
			yield return new WaitForSeconds(0.8f);
			string file = Path.GetFullPath(Path.Combine(folder, "spirit-ball-1-size.png"));
			Shot(cam, file);
			shots.Add(file);
			if (ball) Object.Destroy(ball.gameObject);
			if (mm) Object.Destroy(mm.gameObject);
			SpiritBall.Speed.Value = (float)SpiritBall.Speed.DefaultValue;
			MagicMissile.Speed.Value = (float)MagicMissile.Speed.DefaultValue;
			MagicMissile.SeekRadius.Value = (float)MagicMissile.SeekRadius.DefaultValue;

			// Steering and a hit over real ground, so the ball has honest world context
			// instead of floating over empty fixtures.
			origin += right * 22f - forward * 6f;
			if (Physics.Raycast(origin + Vector3.up * 20f, Vector3.down, out var hitInfo, 60f, MagicSystem.WorldMask))
				origin = hitInfo.point;
			TestArea.Reset(origin, 30f);
			foreach (float d in new[] { 6f, 9f, 12f })
			{
				// Enemies stand at 6, 9 and 12 m ahead, shifted sideways by (d − 9) × 0.6, which
				// is −1.8, 0 and +1.8 m.
				var at = origin + forward * d + right * (d - 9f) * 0.6f;
				if (Physics.Raycast(at + Vector3.up * 10f, Vector3.down, out var h, 30f, MagicSystem.WorldMask)) at = h.point;
				enemies.Add(TestArea.Spawn(at + Vector3.up * 0.2f, false, true));
			}
			yield return new WaitForSeconds(0.5f);
			// The aim point lies 4 m beyond the third enemy, so the steered ball sweeps along the
			// row.
			var aimAt = enemies[2].GetCenterPoint() + forward * 4f;
			var eye = origin + Vector3.up * 1.6f;
			SpiritBall.TestAim = _ => new Ray(eye, (aimAt - eye).normalized);
			// Frame the shot from the side, above the ball's own path.
			cam.transform.position = origin + forward * 8f + right * 9f + Vector3.up * 3.5f;
			cam.transform.LookAt(origin + forward * 8f + Vector3.up * 0.8f);
			yield return new WaitForSeconds(1.2f);
			// The ball starts angled toward the left of forward, so it has to turn toward the aim.
			ball = Fire(p, eye + forward * 0.5f, (forward - right * 0.4f).normalized, true);
			// The two shots are taken 0.45 s and 0.8 s after launch.
			foreach (var (wait, name) in new[] { (0.45f, "spirit-ball-2-steer.png"), (0.35f, "spirit-ball-3-hit.png") })
			{
				yield return new WaitForSeconds(wait);
				file = Path.GetFullPath(Path.Combine(folder, name));
				Shot(cam, file);
				shots.Add(file);
			}
			yield return new WaitForSeconds(2f);
		}
		finally
		{
			SpiritBall.TestAim = null;
			SpiritBall.Clear();
			foreach (var e in enemies) if (e) ZNetScene.instance.Destroy(e.gameObject);
			if (gc) gc.enabled = true;
		}
		// Logs the full paths of the shots that were saved.
		Plugin.instance.InfoLog("SPIRIT_BALL_CAPTURE " + string.Join(" ", shots));
	}
}

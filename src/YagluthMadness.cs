/*
 * Turns a rune into an area spell. TryCast opens a selection whose ring preview Tick redraws each
 * frame from a camera ray, and an attack press calls Confirm, which calls Cast to put the madness
 * status on every eligible creature in the radius. YagluthMadnessStatus runs on the creature's
 * owner, where it rolls or keeps a faction and writes the faction and an expiry time into the
 * creature's ZDO, so every client sees the same state. A Harmony prefix on BaseAI.IsEnemy reads
 * those values so that different factions fight and the same faction stays allied, while
 * MadnessTracker, ticked from Tick, finds mad creatures on each client and attaches or removes
 * their head visual. Initialize must run first: it binds the settings, installs the patches and
 * defers item and status registration until the built-in prefabs exist, and that registration is
 * what sets Ready.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace RenteNix.Test
{
internal static class YagluthMadness
{
internal const string RuneName = "RenteNix_YagluthMadnessRune";
internal const string StatusName = "RenteNix_YagluthMadness";
internal const string CastStage = "YagluthMadnessCast";
internal const string TargetStage = "YagluthMadnessTarget";
/// <summary>
/// These are the strings of GroupKey and UntilKey, hashed once. All ZDO reads and writes below use
/// these hashes.
/// </summary>
internal static readonly int GroupHash = StringExtensionMethods.GetStableHashCode("AncientRunes.madness.group");
internal static readonly int UntilHash = StringExtensionMethods.GetStableHashCode("AncientRunes.madness.until");
internal const string GroupKey = "AncientRunes.madness.group";
internal const string UntilKey = "AncientRunes.madness.until";
/// <summary>
/// The hash is computed again on every access. It is the key that Apply passes to the status
/// manager.
/// </summary>
internal static int StatusHash { get { return StatusName.GetStableHashCode(); } }
internal const string NativePower = "GP_Yagluth";
internal const string NativeTrophy = "TrophyGoblinKing";
internal const string NativeCastFx = "fx_goblinking_nova";
internal const string NativeTargetFx = "GoblinShaman_projectile_fireball";
internal static ConfigEntry<float> Radius;
internal static ConfigEntry<float> Duration;
internal static ConfigEntry<float> Cost;
internal static ConfigEntry<float> Cooldown;
internal static ConfigEntry<float> Range;
internal static ConfigEntry<int> Factions;
internal static ConfigEntry<bool> HostileToUnaffected;
internal static ConfigEntry<bool> AffectBosses;
/// <summary>
/// Only Register sets this, and only after it succeeds. TryCast refuses to start until then.
/// </summary>
internal static bool Ready;
/// <summary>
/// Measured in Time.time seconds on this client only. TryCast sets it back to 0 when a different
/// local player casts.
/// </summary>
internal static float NextCast;
/// <summary>
/// These counters are only ever incremented: CastCount once per confirmed cast, Applications once
/// per status request and CastVisuals once per burst actually played.
/// </summary>
internal static int CastCount;
internal static int Applications;
internal static int CastVisuals;
internal static Sprite Icon;
// Deterministic team for tests (1-based); null in the game.
internal static Func<Character, int> TestRoll;
/// <summary>
/// Non-null exactly while a selection is open, and Selecting reads it through Unity's
/// object-to-bool check.
/// </summary>
static Player selector;
static Player lastCaster;
static LineRenderer preview;
/// <summary>
/// Set when an input ends the selection, so the held button is not also treated as a normal attack.
/// Tick clears it once both attack buttons are released.
/// </summary>
static bool swallowAttack;
internal static bool Selecting { get { return selector; } }

internal static void Initialize(Plugin p, Harmony h)
{
	// Balance is server-authoritative in multiplayer.
	Radius = Bind(p, "Radius", 8f, 2f, 20f, "Raio da area em metros. Inimigos dentro dela enlouquecem.");
	Duration = Bind(p, "Duration", 20f, 3f, 120f, "Duracao da loucura em segundos. Reaplicar renova a duracao e mantem a faccao.");
	Cost = Bind(p, "Stamina", 30f, 0f, 100f, "Custo de estamina, cobrado ao confirmar uma area valida.");
	Cooldown = Bind(p, "Cooldown", 45f, 0f, 600f, "Recarga em segundos, iniciada na confirmacao.");
	Range = Bind(p, "Range", 30f, 5f, 60f, "Alcance da selecao de area.");
	Factions = p.Config.Bind("YagluthMadness", "Factions", 5, new ConfigDescription("Quantas faccoes da loucura sao sorteadas. Criaturas da mesma faccao viram aliadas entre si; faccoes diferentes se atacam. Mais faccoes = mais caos.", new AcceptableValueRange<int>(2, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));
	HostileToUnaffected = p.Config.Bind("YagluthMadness", "HostileToUnaffected", true, new ConfigDescription("Criaturas enlouquecidas tambem atacam (e sao atacadas por) criaturas fora da loucura, mesmo da propria especie.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
	AffectBosses = p.Config.Bind("YagluthMadness", "AffectBosses", false, new ConfigDescription("Permite enlouquecer chefes.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
	Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
	Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Command());
	// Three patches: attack input is blocked during selection, the enemy test becomes
	// faction-aware, and the madness HUD is added after enemy HUDs update.
	h.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput"), prefix: new HarmonyMethod(typeof(YagluthMadness), "AttackInput"));
	h.Patch(AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }), prefix: new HarmonyMethod(typeof(YagluthMadness), "IsEnemy"));
	h.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"), postfix: new HarmonyMethod(typeof(MadnessHud), "UpdateHuds"));
}

static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
{
	// Every float setting is clamped to [min, max] and is admin-only.
	return p.Config.Bind("YagluthMadness", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
}

/// <summary>
/// Runs once, when the built-in prefabs become available, and unsubscribes itself at the end.
/// </summary>
static void Register()
{
	var item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Madness of Yagluth", Description = "Selecione uma area no chao e confirme com ataque. Os inimigos dentro dela enlouquecem: sao sorteados entre faccoes da loucura e passam a atacar uns aos outros, sem deixar de ser hostis a voce. Reutilize para cancelar a selecao." });
	var shared = item.ItemDrop.m_itemData.m_shared;
	shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
	shared.m_maxStackSize = 1;
	shared.m_maxQuality = 1;
	shared.m_weight = 0.2f;
	shared.m_teleportable = true;
	// The icon is drawn in code on a 64x64 grid centred on (32,32).
	var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
	var pixels = new Color[64 * 64];
	for (int y = 0; y < 64; y++)
	for (int x = 0; x < 64; x++)
	{
		var uv = new Vector2(x, y);
		float r = Vector2.Distance(uv, new Vector2(32, 32));
		float a = Mathf.Atan2(y - 32, x - 32);
		// This is a ring at radius 25, broken into five arcs: a pixel draws only where the angle,
		// taken modulo 2π/5, exceeds 0.25 rad. Example: (32,57) has angle π/2, which shifted by π
		// and taken modulo 1.2566 gives 0.942, so that pixel is drawn.
		bool outer = Mathf.Abs(r - 25) < 1.8f && Mathf.Repeat(a + Mathf.PI, Mathf.PI * 2f / 5f) > 0.25f;
		float eye = Mathf.Pow((x - 32) / 15f, 2) + Mathf.Pow((y - 32) / 8f, 2);
		bool pupil = Mathf.Abs(x - 32) < 2.5f && Mathf.Abs(y - 32) < 7;
		// A Yagluth-like mad eye (squashed, slit pupil, flaming vein), not a spiral.
		bool vein = y > 40 && y < 54 && Mathf.Abs(x - 32) < (54 - y) * 0.45f;
		// Checks run in priority order: beyond radius 29 is transparent, then the ring, then the
		// pupil inside the ellipse, then the eye, which shades from yellow to orange as eye grows
		// from 0 to 1, then the vein, then the dark background. Example: the centre (32,32) lands
		// in the pupil.
		pixels[y * 64 + x] = r > 29 ? Color.clear : outer ? new Color(0.75f, 0.35f, 1f) : pupil && eye < 1 ? new Color(0.08f, 0f, 0.10f) : eye < 1 ? Color.Lerp(new Color(1, 0.85f, 0.3f), new Color(1, 0.35f, 0.05f), eye) : vein ? new Color(0.95f, 0.45f, 0.1f) : new Color(0.1f, 0.05f, 0.14f);
	}
	tex.SetPixels(pixels); tex.Apply();
	shared.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
	if (!RuneRegistry.RegisterItem(item))
	{
		throw new InvalidOperationException("Yagluth Madness registration failed");
	}
	var power = Jotunn.Managers.PrefabManager.Cache.GetPrefab<StatusEffect>(NativePower);
	GameObject trophy = Jotunn.Managers.PrefabManager.Instance.GetPrefab(NativeTrophy);
	// The icon falls back in order: the built-in power's icon, then the trophy's icon, then the
	// generated sprite.
	Icon = power && power.m_icon ? power.m_icon : trophy ? trophy.GetComponent<ItemDrop>().m_itemData.GetIcon() : shared.m_icons[0];
	var status = ScriptableObject.CreateInstance<YagluthMadnessStatus>();
	status.name = StatusName;
	status.m_name = "Madness";
	status.m_tooltip = "Loucura de Yagluth: ataca criaturas de outras faccoes da loucura.";
	status.m_icon = Icon;
	// This value only applies until a status is set up, because Setup and ResetTime read Duration
	// again at that point.
	status.m_ttl = Duration.Value;
	status.m_startEffects = new EffectList();
	status.m_stopEffects = new EffectList();
	Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
	Ready = true;
	Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
	Plugin.instance.InfoLog("RENTENIX_YAGLUTH_MADNESS_REGISTERED icon=" + (Icon ? Icon.name : "none") + " power=" + (power ? power.name : "missing") + " castFx=" + (Jotunn.Managers.PrefabManager.Instance.GetPrefab(NativeCastFx) ? NativeCastFx : "missing") + " targetFx=" + (Jotunn.Managers.PrefabManager.Instance.GetPrefab(NativeTargetFx) ? NativeTargetFx : "missing"));
}

/// <summary>
/// Shared network time in 100 ns ticks. It is 0 when no network instance exists, and then every
/// stored expiry counts as passed.
/// </summary>
internal static long Now { get { return ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L; } }

// 0 when not mad. The group is mirrored on the target's ZDO so that every
// client can read it.
internal static int Group(Character c)
{
	if (!c)
	{
		return 0;
	}
	var z = NetworkMagic.Data(c);
	if (z == null)
	{
		return 0;
	}
	int g = z.GetInt(GroupHash, 0);
	// A faction counts only while the stored expiry lies in the future, so madness lapses on every
	// client without any extra message.
	return g > 0 && z.GetLong(UntilHash, 0L) > Now ? g : 0;
}

internal static bool IsMad(Character c) { return Group(c) > 0; }

// The replicated expiry, so client-side displays can count down without waiting
// for the status object to replicate. 0 when absent.
internal static long Until(Character c)
{
	var z = NetworkMagic.Data(c);
	return z == null ? 0L : z.GetLong(UntilHash, 0L);
}

internal static bool CanAffect(Player caster, Character c)
{
	// A null caster skips the caster-hostility test, and the status uses it that way. Players, the
	// dead, tamed creatures, creatures without a BaseAI and, unless configured, bosses are
	// excluded.
	return c && !(c is Player) && !c.IsDead() && !c.IsTamed() && c.GetBaseAI() && (AffectBosses.Value || !c.IsBoss()) && (!caster || BaseAI.IsEnemy(caster, c));
}

internal static bool InArea(Vector3 center, Character c)
{
	// The creature's own radius widens the horizontal reach, and height must differ by less than 6
	// m. Example: with Radius 8, a creature of radius 0.5 counts up to 8.5 m away.
	return CrystalPillar.Horizontal(center, c.transform.position) <= Radius.Value + c.GetRadius() && Mathf.Abs(c.transform.position.y - center.y) < 6f;
}

internal static int Roll(Character c)
{
	// The upper bound of Random.Range is exclusive, so with Factions 5 this gives 1 to 5. TestRoll
	// results are clamped to the same range.
	return TestRoll != null ? Mathf.Clamp(TestRoll(c), 1, Factions.Value) : UnityEngine.Random.Range(1, Factions.Value + 1);
}

internal static void Apply(Character c)
{
	c.GetSEMan().AddStatusEffect(StatusHash, true, 0, 0f, -1);
	// This counts requests, not successes: CanAdd can still reject the target.
	Applications++;
}

// Faction-aware hostility. Mad creatures of different factions are enemies, of
// the same faction allies. Against an outsider, players (and everyone else when
// configured) are enemies; otherwise the native answer stands.
static bool IsEnemy(Character a, Character b, ref bool __result)
{
	if (MadnessTracker.Count == 0 || !a || !b || a == b)
	{
		return true;
	}
	if (!MadnessTracker.Tracked(a) && !MadnessTracker.Tracked(b))
	{
		return true;
	}
	int ga = Group(a), gb = Group(b);
	if (ga == 0 && gb == 0)
	{
		return true;
	}
	if (ga != 0 && gb != 0)
	{
		__result = ga != gb;
		return false;
	}
	// Exactly one side is mad. Example: a mad creature of faction 2 meets an unaffected wolf; the
	// wolf is the outsider, and if HostileToUnaffected is off the native answer decides.
	Character outsider = ga != 0 ? b : a;
	if (outsider is Player || HostileToUnaffected.Value)
	{
		__result = true;
		return false;
	}
	return true;
}

/// <summary>
/// Casting and confirming both require the local, living player outside teleport and cutscene, with
/// the network up.
/// </summary>
static bool Local(Player p) { return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene(); }

internal static bool TryCast(Player player)
{
	if (!Local(player) || !Ready)
	{
		return false;
	}
	// Using the rune again during selection cancels it, and that still counts as handled.
	if (selector)
	{
		Cancel();
		return true;
	}
	if (player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible())
	{
		return false;
	}
	if (lastCaster != player)
	{
		lastCaster = player;
		NextCast = 0f;
	}
	// The remaining cooldown is shown with one decimal place.
	if (Time.time < NextCast)
	{
		MagicSystem.Say(player, "Madness of Yagluth recarregando: " + (NextCast - Time.time).ToString("0.0") + "s");
		return false;
	}
	selector = player;
	preview = new GameObject("RenteNix_MadnessArea").AddComponent<LineRenderer>();
	preview.sharedMaterial = CrystalPillar.LineMaterial;
	preview.sortingOrder = 20;
	preview.widthMultiplier = .1f;
	// 65 points, so the last point repeats the first and closes the circle.
	preview.positionCount = 65;
	preview.useWorldSpace = true;
	MagicSystem.Say(player, "Madness of Yagluth: mire no chao. Ataque confirma; bloquear, Esc ou reutilizar cancela.");
	return true;
}

internal static void Cancel()
{
	selector = null;
	if (preview)
	{
		UnityEngine.Object.Destroy(preview.gameObject);
	}
	preview = null;
}

/// <summary>
/// The candidate must lie within Range of the eye. It is then snapped to ground found by a 2 m
/// downward ray started 0.5 m above it, and finally needs a clear line from the eye to 0.2 m above
/// that ground. When the line of sight is blocked, center still holds the snapped point.
/// </summary>
internal static bool GroundPoint(Player player, Vector3 candidate, out Vector3 center)
{
	center = candidate;
	if (!Local(player) || Vector3.Distance(player.GetEyePoint(), candidate) > Range.Value)
	{
		return false;
	}
	RaycastHit hit;
	if (!Physics.Raycast(candidate + Vector3.up * .5f, Vector3.down, out hit, 2f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
	{
		return false;
	}
	center = hit.point;
	return !Physics.Linecast(player.GetEyePoint(), center + Vector3.up * .2f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore);
}

static bool Aim(out Vector3 point)
{
	point = Vector3.zero;
	if (!selector || !Camera.main)
	{
		return false;
	}
	var ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
	RaycastHit hit;
	// The camera sits away from the eye, so the camera-to-eye distance is added and the ray can
	// reach as far as GroundPoint allows.
	if (!Physics.Raycast(ray, out hit, Range.Value + Vector3.Distance(ray.origin, selector.GetEyePoint()), MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
	{
		return false;
	}
	point = hit.point;
	// If the camera ray misses, point stays Vector3.zero, and Tick hides the preview in that case.
	return GroundPoint(selector, point, out point);
}

/// <summary>
/// Order matters: validate the area, check stamina, cast, then charge stamina and start the
/// cooldown even when no target was hit, and close the selection last.
/// </summary>
internal static bool Confirm(Vector3 candidate)
{
	var caster = selector;
	Vector3 center;
	if (!GroundPoint(caster, candidate, out center))
	{
		if (caster)
		{
			MagicSystem.Say(caster, "Area invalida.");
		}
		return false;
	}
	if (!caster.HaveStamina(Cost.Value))
	{
		MagicSystem.Say(caster, "Estamina insuficiente para Madness of Yagluth.");
		return false;
	}
	int affected = Cast(caster, center);
	caster.UseStamina(Cost.Value);
	NextCast = Time.time + Cooldown.Value;
	CastCount++;
	Cancel();
	MagicSystem.Say(caster, affected == 0 ? "Nenhum inimigo na area." : affected + " inimigo(s) enlouquecido(s).");
	return true;
}

internal static int Cast(Player caster, Vector3 center)
{
	int affected = 0;
	// Iterates over a copy of the character list rather than the live list.
	foreach (var c in Character.GetAllCharacters().ToArray())
	{
		if (CanAffect(caster, c) && InArea(center, c))
		{
			Apply(c);
			affected++;
		}
	}
	PlayCast(center);
	NetworkMagic.MadnessCast(caster, center);
	Plugin.instance.InfoLog("YAGLUTH_MADNESS_CAST point=" + center + " targets=" + affected);
	return affected;
}

/// <summary>
/// Example: Range 30 and Radius 8 give 53 m.
/// </summary>
internal static float AudibleDistance { get { return Range.Value + Radius.Value + 15f; } }

internal static void PlayCast(Vector3 point)
{
	if (!NetworkMagic.Graphics)
	{
		return; // no graphics: data and status only
	}
	// Counts only bursts played on clients with graphics.
	CastVisuals++;
	YagluthMadnessBurst.Play(point);
}

/// <summary>
/// A Harmony prefix for the local player. During selection, or while the confirm or cancel button
/// is still held, it clears the queued attack timers and skips the original input handling.
/// </summary>
static bool AttackInput(Player __instance)
{
	if (__instance != Player.m_localPlayer)
	{
		return true;
	}
	if (!selector && !swallowAttack)
	{
		return true;
	}
	AccessTools.Field(typeof(Player), "m_queuedAttackTimer").SetValue(__instance, 0f);
	AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer").SetValue(__instance, 0f);
	return false;
}

internal static void Tick()
{
	// The tracker runs every frame whether or not a selection is open, and the input-release check
	// runs before the early return.
	MadnessTracker.Tick();
	if (swallowAttack && !ZInput.GetButton("Attack") && !ZInput.GetButton("SecondaryAttack"))
	{
		swallowAttack = false;
	}
	if (!selector)
	{
		return;
	}
	// Losing local control or hotbar input closes the selection.
	if (!Local(selector) || !RuneHotbar.CanUseInput(selector))
	{
		Cancel();
		return;
	}
	if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("SecondaryAttack"))
	{
		Cancel();
		// Suppresses the cancel press, such as SecondaryAttack, until the button is released.
		swallowAttack = true;
		return;
	}
	Vector3 point;
	bool ok = Aim(out point);
	// A zero point means the camera ray hit nothing. When something was hit but the area is
	// invalid, the ring turns red instead.
	if (point == Vector3.zero)
	{
		preview.enabled = false;
	}
	else
	{
		preview.enabled = true;
		preview.startColor = preview.endColor = ok ? new Color(.75f, .35f, 1f) : new Color(1f, .20f, .15f);
		for (int i = 0; i < 65; i++)
		{
			// 64 steps around the circle. Example: i = 16 gives π/2, a rim point Radius metres
			// along +z.
			float angle = i * Mathf.PI * 2f / 64f;
			var rim = point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Radius.Value;
			RaycastHit hit;
			// Each rim point is dropped onto the surface by a ray from 3 m above that reaches 6 m
			// down, so the ring follows slopes.
			if (Physics.Raycast(rim + Vector3.up * 3f, Vector3.down, out hit, 6f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
			{
				rim.y = hit.point.y;
			}
			preview.SetPosition(i, rim + Vector3.up * .12f);
		}
	}
	if (ZInput.GetButtonDown("Attack"))
	{
		// Set before confirming, so the attack press never reaches a normal attack, whether the
		// cast succeeds or not.
		swallowAttack = true;
		if (ok)
		{
			Confirm(point);
		}
		else
		{
			MagicSystem.Say(selector, "Mire em um chao visivel dentro do alcance.");
		}
	}
}

internal static void Clear()
{
	// Closes any selection and destroys every tracked head visual.
	Cancel();
	MadnessTracker.Clear();
}

internal static ItemDrop.ItemData Give(Player player)
{
	var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(RuneName);
	// Clones the prefab's item data and returns null when the inventory cannot take it.
	var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
	data.m_dropPrefab = prefab;
	if (!player.GetInventory().AddItem(data))
	{
		MagicSystem.Say(player, "Inventario cheio.");
		return null;
	}
	return data;
}

sealed class Command : Jotunn.Entities.ConsoleCommand
{
	public override string Name { get { return "rentenix_madness"; } }
	public override string Help { get { return "Entrega a runa Madness of Yagluth."; } }
	public override void Run(string[] args)
	{
		if (Player.m_localPlayer && ZNet.instance && YagluthMadness.Give(Player.m_localPlayer) != null)
		{
			MagicSystem.Say(Player.m_localPlayer, "Runa de Madness of Yagluth recebida. Arraste para a hotbar.");
		}
	}
}

}

public sealed class YagluthMadnessStatus : StatusEffect
{
	ZNetView view;

	public override bool CanAdd(Character character)
	{
		// Uses the same eligibility rules as a cast, without the caster-hostility check.
		return YagluthMadness.CanAffect(null, character) && base.CanAdd(character);
	}

	public override void Setup(Character character)
	{
		// The duration is read from the current setting before base setup. Only the network owner
		// continues to write faction and expiry.
		m_ttl = YagluthMadness.Duration.Value;
		base.Setup(character);
		view = character ? character.GetComponent<ZNetView>() : null;
		if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance)
		{
			return;
		}
		if (!YagluthMadness.CanAffect(null, character))
		{
			// A target that no longer qualifies keeps the status only for about a hundredth of a
			// second.
			m_ttl = .01f;
			return;
		}
		var z = view.GetZDO();
		// The first application rolls the faction. Reapplying just renews it.
		int group = YagluthMadness.Group(character);
		// A stored faction above the current Factions setting is rolled again. Example: a creature
		// stored in faction 7 gets a new faction if Factions is now 5.
		if (group == 0 || group > YagluthMadness.Factions.Value)
		{
			group = YagluthMadness.Roll(character);
		}
		z.Set(YagluthMadness.GroupHash, group);
		Write();
		MadnessTracker.Register(character);
		Wake(character);
		Plugin.instance.InfoLog("YAGLUTH_MADNESS_APPLIED target=" + character.name + " faction=" + group + " seconds=" + m_ttl);
	}

	public override void ResetTime()
	{
		m_ttl = YagluthMadness.Duration.Value;
		base.ResetTime();
		// Renewing keeps the faction. A new one is rolled only when Group reads 0, for example
		// after the expiry has passed.
		if (view && view.IsValid() && view.IsOwner() && m_character && YagluthMadness.Group(m_character) == 0)
		{
			view.GetZDO().Set(YagluthMadness.GroupHash, YagluthMadness.Roll(m_character));
		}
		Write();
		if (m_character)
		{
			MadnessTracker.Register(m_character);
			Wake(m_character);
		}
	}

	public override void Stop()
	{
		base.Stop();
		// Pulls the expiry back to now, so other clients stop treating the creature as mad at once
		// instead of waiting out the old time.
		if (view && view.IsValid() && view.IsOwner() && YagluthMadness.Until(m_character) > YagluthMadness.Now)
		{
			view.GetZDO().Set(YagluthMadness.UntilHash, YagluthMadness.Now);
		}
	}

	void Write()
	{
		if (view && view.IsValid() && view.IsOwner() && m_ttl > .05f)
		{
			// Remaining seconds are converted to ticks. Example: m_ttl 20 and m_time 0 give Now
			// plus 200,000,000 ticks, which is 20 s. The 0.05 threshold skips the tiny lifetime
			// set for rejected targets.
			view.GetZDO().Set(YagluthMadness.UntilHash, YagluthMadness.Now + (long)((m_ttl - m_time) * TimeSpan.TicksPerSecond));
		}
	}

	// A sleeping or neutral AI rarely re-reads hostility, so the target is woken,
	// alerted and its target timer reset.
	internal static void Wake(Character c)
	{
		var ai = c.GetBaseAI();
		if (!ai)
		{
			return;
		}
		var monster = ai as MonsterAI;
		if (monster != null)
		{
			if (monster.IsSleeping())
			{
				AccessTools.Method(typeof(MonsterAI), "Wakeup").Invoke(monster, null);
			}
			// A zero timer makes the monster pick its target again on its next update.
			updateTimer(monster) = 0f;
		}
		AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { true });
	}

	static readonly AccessTools.FieldRef<MonsterAI, float> updateTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
}

// Tracks the mad creatures and their head visuals on every client.
internal static class MadnessTracker
{
	/// <summary>
	/// Maps each mad creature to its head-visual holder. The holder is null until a frame with
	/// graphics creates it.
	/// </summary>
	static readonly Dictionary<Character, UnityEngine.GameObject> mad = new Dictionary<Character, UnityEngine.GameObject>();
	static float next;

	internal static int Count { get { return mad.Count; } }

	internal static bool Tracked(Character c)
	{
		return mad.ContainsKey(c);
	}

	internal static void Register(Character c)
	{
		if (c && !mad.ContainsKey(c))
		{
			mad[c] = null;
		}
	}

	internal static void Clear()
	{
		foreach (var v in mad.Values)
		{
			if (v)
			{
				UnityEngine.Object.Destroy(v);
			}
		}
		mad.Clear();
	}

	internal static void Tick()
	{
		// Throttled to four passes per second.
		if (Time.time < next || !ZNet.instance)
		{
			return;
		}
		next = Time.time + .25f;
		// This discovers madness from ZDO state, so clients that did not run the status also track
		// and draw the creature.
		foreach (var c in Character.GetAllCharacters())
		{
			if (!(c is Player) && !mad.ContainsKey(c) && YagluthMadness.IsMad(c))
			{
				mad[c] = null;
			}
		}
		if (mad.Count == 0)
		{
			return;
		}
		// Iterates over a copy because entries are removed inside the loop.
		foreach (var creature in mad.Keys.ToArray())
		{
			var visual = mad[creature];
			if (!creature || creature.IsDead() || !YagluthMadness.IsMad(creature))
			{
				if (visual)
				{
					UnityEngine.Object.Destroy(visual);
				}
				mad.Remove(creature);
			}
			else if (NetworkMagic.Graphics && !visual)
			{
				var holder = new GameObject("AncientRunes_YagluthMadnessTargetHolder");
				holder.transform.SetParent(creature.transform, false);
				// The holder is parented to the creature and placed at its top point, so it
				// follows the creature's head.
				holder.transform.position = creature.GetTopPoint();
				holder.AddComponent<YagluthMadnessVisual>();
				mad[creature] = holder;
			}
		}
	}
}

// The visual on the creature's head. The default one is removed once a custom
// stage visual is present.
internal sealed class YagluthMadnessVisual : MonoBehaviour
{
	RuneStageVisual stage;
	GameObject fallback;
	bool removed;

	void Start()
	{
		stage = RuneStageVisual.Attach(transform, YagluthMadness.TargetStage);
		// The default visual is created only when no custom preset exists for the target stage.
		fallback = PresetVfx.CombustionPreset.HasCustom(YagluthMadness.TargetStage)
			? null
			: YagluthMadnessDefault.Create(transform);
	}

	void Update()
	{
		// This removes the default visual once, the first frame a custom stage visual reports
		// itself present.
		if (!removed && stage && stage.Custom)
		{
			removed = true;
			if (fallback)
			{
				UnityEngine.Object.Destroy(fallback);
			}
		}
	}
}
}

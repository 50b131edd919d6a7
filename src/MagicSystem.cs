/*
 * Sets up a reusable lightning rune: it binds admin-only "Lightning" config entries, registers the
 * rune item once vanilla prefabs exist, and adds a console command that hands one out. TryCast
 * checks player state, a cooldown shared across casts, and stamina, aims along the camera
 * crosshair, spawns a LightningMissile and reports it to NetworkMagic. Impact damages and pushes
 * enemies within the radius that no world geometry hides, then plays visuals and camera shake.
 * Initialize must run first, because it sets the plugin and config fields that everything else
 * reads. Static counters record casts, impacts and damage for inspection.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using BepInEx.Configuration;
using System;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

internal static class MagicSystem
{
    internal const string RuneName = "RenteNix_LightningRune";
    /// <summary>
    /// WorldMask holds the geometry layers used to test for cover; CollisionMask adds the character
    /// layers so the aiming ray can also stop on creatures.
    /// </summary>
    internal static readonly int WorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    internal static readonly int CollisionMask = WorldMask | LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox");
    /// <summary>
    /// Set only after RuneRegistry accepts the item.
    /// </summary>
    internal static bool RuneReady;
    internal static ConfigEntry<TrajectoryMode> Trajectory;
    internal static ConfigEntry<float> Damage, Radius, Push, Speed, Cost, Cooldown, Gravity;
    /// <summary>
    /// The Time.time from which the next cast is allowed. It is one value for every rune and is
    /// cleared when a different player casts.
    /// </summary>
    internal static float NextCast;
    internal static int CastCount, ImpactCount, DamageCount;
    internal static Vector3 LastImpact;
    internal static Player LastCaster;
    internal enum TrajectoryMode { Straight, Arrow }
    private static Plugin plugin;
    internal static Material Glow;

    internal static void Initialize(Plugin host, Harmony harmony)
    {
        plugin = host;
        Damage = Bind("Damage", 25f, 1f, 500f, "Dano eletrico por impacto.");
        Radius = Bind("Radius", 3f, .5f, 10f, "Raio do impacto em metros.");
        Push = Bind("Push", 20f, 0f, 100f, "Forca de empurrao; a resistencia do alvo influencia o resultado.");
        Speed = Bind("Speed", 30f, 5f, 80f, "Velocidade do projetil em metros por segundo.");
        Cost = Bind("Stamina", 10f, 0f, 100f, "Custo de estamina por disparo.");
        Cooldown = Bind("Cooldown", 2.5f, .2f, 30f, "Recarga compartilhada entre todas as runas eletricas.");
        Trajectory = plugin.Config.Bind("Lightning", "Trajectory", TrajectoryMode.Straight, new ConfigDescription("Straight: segue a mira sem queda. Arrow: trajetoria com queda suave, como uma flecha.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Gravity = Bind("Gravity", 4f, 0f, 30f, "Aceleracao de queda em m/s2, aplicada apenas no modo Arrow.");
        // RegisterRune unsubscribes itself after success, so the item is registered only once.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterRune;
        CommandManager.Instance.AddConsoleCommand(new RuneCommand());
    }

    /// <summary>
    /// Every float setting is clamped by AcceptableValueRange to [min, max] and can be changed only
    /// by admins.
    /// </summary>
    private static ConfigEntry<float> Bind(string key, float initial, float min, float max, string description)
    {
        return plugin.Config.Bind("Lightning", key, initial, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    private static void RegisterRune()
    {
        var custom = new CustomItem(RuneName, "Stone", new ItemConfig
        {
            Name = "Runa do Trovao",
            Description = "Canaliza um projetil eletrico pela mira. Use na hotbar sem guardar suas armas. Reutilizavel. Prototipo do laboratorio."
        });
        var shared = custom.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        // A stack size of 1 makes every rune take its own slot.
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = .2f;
        shared.m_teleportable = true;
        shared.m_icons = new[] { CreateIcon() };
        // On failure this throws before RuneReady is set and before the handler unsubscribes.
        if (!RuneRegistry.RegisterItem(custom)) throw new InvalidOperationException("Failed to register lightning rune.");
        RuneReady = true;
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterRune;
        plugin.InfoLog("RENTENIX_RUNE_REGISTERED " + RuneName);
    }

    private static Sprite CreateIcon()
    {
        // Draws the 64×64 icon pixel by pixel: a dark filled ellipse, a blue ring near its rim,
        // and a pale bolt made of two slanted bands.
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "RenteNix_RuneIcon" };
        var pixels = new Color[4096];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Ellipse coordinates centred on (32,31) with radii 25 and 29; r < 1 is inside.
                // For x=57, y=31: dx=1, r=1, so that pixel is outside.
                float dx = (x - 32f) / 25f, dy = (y - 31f) / 29f, r = dx * dx + dy * dy;
                Color c = r < 1f ? new Color(.11f, .18f, .25f, 1) : Color.clear;
                if (r > .77f && r < .9f) c = new Color(.1f, .55f, .8f, 1);
                // Each band is 12 px wide and moves right 1 px every two rows (integer division).
                // At y=40 the upper band spans x 29–40; the bands overlap on rows 30–33.
                bool bolt = (y >= 30 && y <= 53 && x >= 24 + (y - 30) / 2 && x <= 35 + (y - 30) / 2) ||
                    (y >= 10 && y < 34 && x >= 18 + (y - 10) / 2 && x <= 29 + (y - 10) / 2);
                if (bolt) c = new Color(.65f, .95f, 1f, 1);
                // The array is row-major, and SetPixels starts its first row at the texture's
                // bottom.
                pixels[y * 64 + x] = c;
            }
        t.SetPixels(pixels); t.Apply();
        return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
    }

    /// <summary>
    /// Matches by drop prefab name, so clones made by GiveRune count; a null item or prefab gives
    /// false.
    /// </summary>
    internal static bool IsRune(ItemDrop.ItemData item) => (item?.m_dropPrefab != null) && item.m_dropPrefab.name == RuneName;

    /// <summary>
    /// Returns true only when a missile was launched. The checks run in order: world loaded, player
    /// state, cooldown, stamina. Only the first three failure kinds show a message; a blocked
    /// player state fails silently.
    /// </summary>
    internal static bool TryCast(Player player)
    {
        if (!ZNet.instance) { Say(player, "Entre em um mundo para usar a runa."); return false; }
        if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
        if (LastCaster != player) { NextCast = 0; LastCaster = player; }
        if (Time.time < NextCast) { Say(player, "Runa recarregando: " + (NextCast - Time.time).ToString("0.0") + "s"); return false; }
        if (!player.HaveStamina(Cost.Value)) { Say(player, "Estamina insuficiente para a runa."); return false; }
        // Without a main camera the missile uses the raw look direction from 0.25 m below the
        // eyes.
        Vector3 origin = player.GetEyePoint() + Vector3.down * .25f, dir = player.GetLookDir();
        Camera cam = Camera.main;
        if (cam)
        {
            // Aim along the crosshair and steer from the origin toward the first valid hit.
            var aim = cam.ViewportPointToRay(new Vector3(.5f, .5f));
            // If nothing valid is hit within 60 m, the missile aims at the point 60 m along the
            // crosshair ray.
            Vector3 point = aim.GetPoint(60f);
            foreach (var hit in Physics.RaycastAll(aim, 60f, CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var target = hit.collider.GetComponentInParent<Character>();
                // The ray passes through the caster and through characters that are not valid
                // targets; world geometry (no Character) is accepted.
                if (target == player || (target && !IsTarget(target, player))) continue;
                // Hits that are not ahead of the origin along the look direction are skipped, so
                // the missile never aims backwards at objects between the camera and the player.
                if (Vector3.Dot(hit.point - origin, player.GetLookDir()) < .1f) continue;
                point = hit.point;
                break;
            }
            dir = (point - origin).normalized;
        }
        var obj = new GameObject("RenteNix_LightningMissile") { transform = { position = origin } };
        var missile = obj.AddComponent<LightningMissile>();
        missile.Initialize(player, dir, null);
        NetworkMagic.Projectile(1, player, origin, dir);
        // Stamina, cooldown and the counter change only after the missile exists, so failed casts
        // cost nothing.
        player.UseStamina(Cost.Value);
        NextCast = Time.time + Cooldown.Value;
        CastCount++;
        plugin.InfoLog("RENTENIX_CAST count=" + CastCount + " weapons_preserved=true");
        return true;
    }

    /// <summary>
    /// Only living, untamed non-player characters hostile to the owner count; other players are
    /// never targets.
    /// </summary>
    internal static bool IsTarget(Character target, Player owner)
    {
        return target && target != owner && target is not Player && !target.IsDead() && !target.IsTamed() && BaseAI.IsEnemy(owner, target);
    }

    internal static void Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
    }

    internal static void Impact(Player owner, Vector3 point, Vector3 normal, float damage, float radius, float push)
    {
        LastImpact = point;
        ImpactCount++;
        // Iterates over an array copy of the character list.
        var candidates = Character.GetAllCharacters().ToArray();
        int hit = 0;
        foreach (var target in candidates)
        {
            if (!IsTarget(target, owner)) continue;
            Vector3 center = target.GetCenterPoint();
            // Adds the target's radius, so with Radius 3 and a creature of radius 1 any centre
            // within 4 m is hit.
            if (Vector3.Distance(center, point) > radius + target.GetRadius()) continue;
            // The line starts 0.15 m off the impact surface along its normal so that the struck
            // surface itself does not count as cover.
            if (Physics.Linecast(point + normal * .15f, center, out var cover, WorldMask, QueryTriggerInteraction.Ignore))
            {
                plugin.InfoLog("RENTENIX_OCCLUDED target=" + target.name + " center=" + center + " obstacle=" + cover.collider.name);
                continue;
            }
            // Fixing y at 0.12 keeps the push mostly horizontal with a slight lift. For example,
            // (3,0,4) becomes (3,0.12,4) before normalizing.
            var away = center - point; away.y = .12f;
            // A stagger multiplier of 0 means the hit pushes and damages without adding stagger.
            var hitData = new HitData { m_point = center, m_dir = away.normalized, m_pushForce = push, m_dodgeable = true, m_blockable = true, m_ranged = true, m_staggerMultiplier = 0f };
            hitData.m_damage.m_lightning = damage;
            hitData.SetAttacker(owner);
            target.Damage(hitData);
            hit++; DamageCount++;
        }
        // Visuals sit 0.08 m off the surface so they don't clip into it.
        NetworkMagic.Impact(owner, point + normal * .08f, radius);
        ThunderclapEffects.Impact(point + normal * .08f, radius);
        if (GameCamera.instance) GameCamera.instance.AddShake(point, .45f, .12f, false);
        plugin.InfoLog("RENTENIX_IMPACT targets=" + hit + " electrical=" + damage + " push=" + push + " point=" + point);
    }

    /// <summary>
    /// Creates the material once and reuses it, falling back to Unlit/Color when Sprites/Default is
    /// missing.
    /// </summary>
    internal static Material GetGlow()
    {
        if (!Glow)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (!shader) throw new InvalidOperationException("No supported lightning shader found.");
            Glow = new Material(shader) { name = "RenteNix_ElectricGlow", color = new Color(.25f, .8f, 1f, 1f) };
        }
        return Glow;
    }

    internal static ItemDrop.ItemData GiveRune(Player player)
    {
        var inventory = player.GetInventory();
        // Clones the prefab's item data and sets its drop prefab so IsRune recognizes the new
        // copy; returns null without a message change when the inventory is full.
        var item = PrefabManager.Instance.GetPrefab(RuneName).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = PrefabManager.Instance.GetPrefab(RuneName);
        item.m_stack = 1;
        if (!inventory.AddItem(item)) { Say(player, "Inventario cheio."); return null; }
        return item;
    }

    private sealed class RuneCommand : ConsoleCommand
    {
        public override string Name => "rentenix_rune";
        public override string Help => "Entrega uma runa eletrica de teste. Coloque-a na hotbar e use sua tecla.";
        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Does nothing outside a loaded world or without a local player.
            if (!player || !ZNet.instance) return;
            if (GiveRune(player) != null) Say(player, "Runa recebida. Arraste para a hotbar.");
        }
    }
}

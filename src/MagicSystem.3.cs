/*
 * Sets up the lightning rune. It binds admin-only settings, registers the rune item once vanilla
 * prefabs are available, adds a console command that hands the rune out, and patches
 * Humanoid.UseItem so that using the rune casts a spell. TryCast checks the player's state,
 * cooldown and stamina, aims through the screen center, spawns a LightningMissile, notifies
 * NetworkMagic and charges stamina. The missile later calls Impact, which damages each enemy in
 * range with a clear line of sight, then triggers the burst, network, sound and camera effects.
 * Static counters and last-impact fields record activity for the log lines.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class MagicSystem
    {
        internal const string RuneName = "RenteNix_LightningRune";
        /// <summary>
        /// Set only after AddItem succeeds.
        /// </summary>
        internal static bool RuneReady;

        internal enum TrajectoryMode { Straight, Arrow }
        internal static ConfigEntry<TrajectoryMode> Trajectory;
        internal static ConfigEntry<float> Damage, Radius, Push, Speed, Cost, Cooldown, Gravity;
        /// <summary>
        /// Time.time at which the next cast is allowed. A single value is shared and is reset
        /// whenever a different player casts.
        /// </summary>
        internal static float NextCast;
        internal static int CastCount, ImpactCount, DamageCount;
        internal static Vector3 LastImpact;
        internal static Player LastCaster;
        private static Plugin plugin;

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            plugin = host;
            Damage = Bind("Damage", 25f, 1f, 500f, "Dano eletrico por impacto.");
            Radius = Bind("Radius", 3f, 0.5f, 10f, "Raio do impacto em metros.");
            Push = Bind("Push", 20f, 0f, 100f, "Forca de empurrao; a resistencia do alvo influencia o resultado.");
            Speed = Bind("Speed", 30f, 5f, 80f, "Velocidade do projetil em metros por segundo.");
            Cost = Bind("Stamina", 10f, 0f, 100f, "Custo de estamina por disparo.");
            Cooldown = Bind("Cooldown", 2.5f, 0.2f, 30f, "Recarga compartilhada entre todas as runas eletricas.");
            Trajectory = plugin.Config.Bind("Lightning", "Trajectory", TrajectoryMode.Straight, new ConfigDescription("Straight: segue a mira sem queda. Arrow: trajetoria com queda suave, como uma flecha.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Gravity = Bind("Gravity", 4f, 0f, 30f, "Aceleracao de queda em m/s2, aplicada apenas no modo Arrow.");

            // RegisterRune unsubscribes itself on success, so registration runs once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterRune;
            CommandManager.Instance.AddConsoleCommand(new RuneCommand());

            // The prefix returns false for the rune, which skips the original UseItem, so the
            // stone is never consumed or equipped.
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), prefix: new HarmonyMethod(typeof(MagicSystem), nameof(UseRune)));
        }

        /// <summary>
        /// Every float setting lives in the Lightning section, is clamped to its min–max range and
        /// is marked admin-only.
        /// </summary>
        private static ConfigEntry<float> Bind(string key, float initial, float min, float max, string description) => plugin.Config.Bind("Lightning", key, initial, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));

        private static void RegisterRune()
        {
            var config = new ItemConfig();
            config.Name = "Runa do Trovao";
            config.Description = "Canaliza um projetil eletrico pela mira. Use na hotbar sem guardar suas armas. Reutilizavel. Prototipo do laboratorio.";
            var item = new CustomItem(RuneName, "Stone", config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = 0.2f; shared.m_teleportable = true;
            shared.m_icons = new[] { CreateIcon() };
            // A failed registration throws before RuneReady is set and before the handler
            // unsubscribes.
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Failed to register lightning rune.");
            RuneReady = true;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterRune;
            plugin.InfoLog("RENTENIX_RUNE_REGISTERED " + RuneName);
        }

        // lightning bolt with a blue ring on a dark round background
        private static Sprite CreateIcon()
        {
            const int Size = 64;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "RenteNix_RuneIcon" };
            var pixels = new Color[Size * Size];
            var background = new Color(0.11f, 0.18f, 0.25f, 1f);
            var accent = new Color(0.1f, 0.55f, 0.8f, 1f);
            var bolt = new Color(0.65f, 0.95f, 1f, 1f);
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Pixels inside an ellipse centered at (32,31) with radii 25×29 get the
                    // background color. Normalized squared radius between 0.77 and 0.9 forms the
                    // ring. The bolt is two 12-pixel-wide parallelograms whose edges shift right
                    // one pixel every two rows, using integer division.
                    var dx = (x - 32f) / 25f;
                    var dy = (y - 31f) / 29f;
                    var radius = dx * dx + dy * dy;
                    var color = radius < 1f ? background : Color.clear;
                    if (radius > .77f && radius < .9f) color = accent;
                    var upperStroke = y >= 30 && y <= 53 && x >= 24 + (y - 30) / 2 && x <= 35 + (y - 30) / 2;
                    var lowerStroke = y >= 10 && y < 34 && x >= 18 + (y - 10) / 2 && x <= 29 + (y - 10) / 2;
                    if (upperStroke || lowerStroke) color = bolt;
                    pixels[y * Size + x] = color;
                }
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixel array set above. Without it, the sprite would show the blank
            // texture.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// WorldMask holds only level geometry and is used for occlusion. CollisionMask adds
        /// character layers for aiming and missile hits.
        /// </summary>
        internal static readonly int WorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        internal static readonly int CollisionMask = WorldMask | LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox");

        /// <summary>
        /// The rune is identified by its drop prefab name, so a null item or a missing prefab
        /// returns false.
        /// </summary>
        internal static bool IsRune(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == RuneName;

        private static bool UseRune(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true lets UseItem run normally for every other item.
            if (!IsRune(item)) return true;
            var player = __instance as Player;
            // Rune use by a non-local player or a non-player humanoid is suppressed without
            // casting.
            if (player != Player.m_localPlayer || player == null) return false;
            // The rune must be in the player's own inventory.
            if (inventory != null && !ReferenceEquals(inventory, player.GetInventory()) || !player.GetInventory().ContainsItem(item)) return false;
            TryCast(player);
            return false;
        }

        internal static bool TryCast(Player player)
        {
            if (!ZNet.instance) { Say(player, "Entre em um mundo para usar a runa."); return false; }
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
            if (LastCaster != player) { NextCast = 0f; LastCaster = player; }
            if (Time.time < NextCast) { Say(player, "Runa recarregando: " + (NextCast - Time.time).ToString("0.0") + "s"); return false; }
            if (!player.HaveStamina(Cost.Value)) { Say(player, "Estamina insuficiente para a runa."); return false; }

            // The missile spawns 0.25 m below the eye point.
            var aim = player.GetEyePoint() + Vector3.down * .25f;
            var dir = player.GetLookDir();
            var camera = Camera.main;
            if (camera)
            {
                // A ray from the screen center is cast up to 60 m, and the default target is the
                // point at 60 m. Hits are skipped if they are on the caster, on a non-target
                // character, or less than 0.1 ahead of the spawn point along the look direction,
                // such as geometry between a third-person camera and the player. The direction
                // then runs from the spawn point to the chosen point, so the missile converges on
                // the crosshair.
                var ray = camera.ViewportPointToRay(new Vector3(.5f, .5f));
                var hit = ray.GetPoint(60f);
                foreach (var raycast in Physics.RaycastAll(ray, 60f, CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    var target = raycast.collider.GetComponentInParent<Character>();
                    if (target == player) continue;
                    if (target && !IsTarget(target, player)) continue;
                    if (Vector3.Dot(raycast.point - aim, player.GetLookDir()) < .1f) continue;
                    hit = raycast.point;
                    break;
                }
                dir = (hit - aim).normalized;
            }

            var position = aim;
            var orb = new GameObject("RenteNix_LightningMissile") { transform = { position = position } };
            var missile = orb.AddComponent<LightningMissile>();
            missile.Initialize(player, dir, null);
            NetworkMagic.Projectile(1, player, position, dir);
            // Stamina is charged and the cooldown starts only after the missile has been spawned.
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            plugin.InfoLog("RENTENIX_CAST count=" + CastCount + " weapons_preserved=true");
            return true;
        }

        /// <summary>
        /// Returns false for null, the owner, any player, dead or tamed characters, and anything
        /// BaseAI does not treat as an enemy of the owner.
        /// </summary>
        internal static bool IsTarget(Character target, Player owner) => target && target != owner && !(target is Player) && !target.IsDead() && !target.IsTamed() && BaseAI.IsEnemy(owner, target);

        internal static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text, 0, null);

        internal static void Impact(Player owner, Vector3 point, Vector3 normal, float damage, float radius, float push)
        {
            LastImpact = point; ImpactCount++;
            var targets = Character.GetAllCharacters().ToArray();
            var hits = 0;
            foreach (var target in targets)
            {
                if (!IsTarget(target, owner)) continue;
                var center = target.GetCenterPoint();
                // The range check adds the target's radius. For example, with radius 3 and a
                // target radius of 0.5, a center within 3.5 m counts.
                if (Vector3.Distance(center, point) > radius + target.GetRadius()) continue;
                // The linecast starts 0.15 m off the impact surface so that surface does not count
                // as a blocker. Only WorldMask layers can occlude, never characters.
                if (Physics.Linecast(point + normal * .15f, center, out var block, WorldMask, QueryTriggerInteraction.Ignore))
                {
                    plugin.InfoLog("RENTENIX_OCCLUDED target=" + target.name + " center=" + center + " obstacle=" + block.collider.name);
                    continue;
                }
                // Fixing y at 0.12 before normalizing makes the push mostly horizontal with a
                // slight lift.
                var dir = center - point; dir.y = .12f;
                var damageData = new HitData { m_point = center, m_dir = dir.normalized, m_pushForce = push, m_dodgeable = true, m_blockable = true, m_ranged = true, m_staggerMultiplier = 0f };
                damageData.m_damage.m_lightning = damage;
                damageData.SetAttacker(owner);
                target.Damage(damageData);
                hits++; DamageCount++;
            }
            // All effects are placed 0.08 m along the normal, just above the surface.
            NetworkMagic.Impact(owner, point + normal * .08f, radius);
            LightningVisual.Burst(point + normal * .08f, radius);
            ImpactEffects.Play(point + normal * .08f, radius);
            if (GameCamera.instance) GameCamera.instance.AddShake(point, .45f, .12f, false);
            plugin.InfoLog("RENTENIX_IMPACT targets=" + hits + " electrical=" + damage + " push=" + push + " point=" + point);
        }

        /// <summary>
        /// The material is created lazily once and cached in Glow. Sprites/Default is tried first,
        /// then Unlit/Color, and it throws if neither is found.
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
        internal static Material Glow;

        /// <summary>
        /// Clones the item data from the registered prefab. It needs the rune already registered,
        /// and it returns null with a message when the inventory is full.
        /// </summary>
        internal static ItemDrop.ItemData GiveRune(Player player)
        {
            var inventory = player.GetInventory();
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = 1;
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
                // Does nothing outside a world or without a local player.
                if (!player || !ZNet.instance) return;
                if (GiveRune(player) != null) Say(player, "Runa recebida. Arraste para a hotbar.");
            }
        }
    }
}

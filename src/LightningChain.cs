/*
 * Implements a chain spell that binds a targeted hostile creature, plus nearby ones, to the local
 * player and drags them when the player moves away. Initialize binds admin-only settings,
 * registers the rune item once vanilla prefabs exist, adds a console command and patches
 * Character.UpdateMotion. TryCast either releases an active chain or starts one: it picks the
 * first target by a screen-center raycast, adds more with SelectTargets and creates one
 * LineRenderer per creature in links. Tick checks the chain, redraws the lines and releases some
 * or all links, while the motion patch pulls each creature that NetworkMagic.ChainOwner reports as
 * chained. Target, caster, expires and links are shared static state that Release clears together.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class LightningChain
    {
        internal const string RuneName = "RenteNix_LightningChainRune";
        internal static ConfigEntry<float> Cost, Cooldown, Range, Duration, LeashLength, PullSpeed;
        /// <summary>
        /// Maps each linked creature to the line drawn to it. The primary Target is one of the
        /// keys.
        /// </summary>
        private static readonly Dictionary<Character, LineRenderer> links = new Dictionary<Character, LineRenderer>();
        /// <summary>
        /// LinkedTargets drops destroyed creatures, while TargetCount still counts their entries.
        /// </summary>
        internal static Character[] LinkedTargets { get { return links.Keys.Where(c => c).ToArray(); } }
        internal static bool IsLinked(Character target) { return target && links.ContainsKey(target); }
        internal static int TargetCount { get { return links.Count; } }
        internal static bool Ready;
        /// <summary>
        /// Time.time at which the next cast is allowed. It is reset to 0 when a different player
        /// casts, which is tracked through lastCaster.
        /// </summary>
        internal static float NextCast;
        internal static Character Target;
        internal static Player caster;
        private static Player lastCaster;
        private static float expires;
        internal static ConfigEntry<float> ChainRadius;
        internal static ConfigEntry<int> MaxTargets;
        private static Material material;
        /// <summary>
        /// Character.m_moveDir is read and written by reflection in the motion patch.
        /// </summary>
        private static readonly FieldInfo MoveDir = AccessTools.Field(typeof(Character), "m_moveDir");

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            // Each setting is clamped to its range by AcceptableValueRange and flagged admin-only
            // for the configuration manager.
            Cost = Bind(host, "ActivationStamina", 15f, 0f, 200f, "Custo inicial. Reativar para soltar nao custa estamina.");
            Cooldown = Bind(host, "Cooldown", 3f, 0f, 120f, "Recarga desde a ativacao.");
            Range = Bind(host, "Range", 20f, 3f, 60f, "Alcance da mira e distancia maxima antes de romper o vinculo.");
            Duration = Bind(host, "Duration", 10f, 1f, 120f, "Duracao maxima em segundos.");
            LeashLength = Bind(host, "LeashLength", 3f, 1f, 10f, "Comprimento livre da corrente antes de puxar.");
            PullSpeed = Bind(host, "PullSpeed", 6f, 1f, 20f, "Velocidade maxima de arrasto; valores provisorios.");
            ChainRadius = Bind(host, "ChainRadius", 6f, 1f, 20f, "Raio ao redor do PRIMEIRO alvo para capturar inimigos adicionais na ativacao.");
            // MaxTargets counts the first target too, so SelectTargets takes MaxTargets minus 1
            // extras, and none at 1.
            MaxTargets = host.Config.Bind("LightningChain", "MaxTargets", 4, new ConfigDescription(
                "Total maximo de criaturas, incluindo o primeiro alvo. 1 desativa a propagacao.",
                new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Register unsubscribes itself only after a successful registration.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new ChainCommand());
            // The prefix and postfix around UpdateMotion pass the saved move direction between
            // them through Harmony's __state.
            harmony.Patch(AccessTools.Method(typeof(Character), "UpdateMotion"),
                new HarmonyMethod(typeof(LightningChain), nameof(BeforeMotion)),
                new HarmonyMethod(typeof(LightningChain), nameof(AfterMotion)));
        }

        private static ConfigEntry<float> Bind(Plugin host, string key, float value, float min, float max, string description)
        {
            return host.Config.Bind("LightningChain", key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Register()
        {
            var rune = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Lightning Chain",
                Description = "Prende o inimigo na mira e inimigos proximos com vinculos eletricos. Afaste-se para arrasta-lo; use novamente para soltar."
            });
            var data = rune.ItemDrop.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Material;
            data.m_maxStackSize = 1;
            data.m_maxQuality = 1;
            data.m_weight = 0.2f;
            // The icon is drawn in code. Pixels farther than 29 from the center (32,32) are
            // transparent, pixels near either of two ellipses centered at (24,25) and (40,39) with
            // half-axes 10 by 15 are pale cyan, and the rest are dark blue.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float distance = new Vector2(x - 32f, y - 32f).magnitude;
                    // Ellipse band test: the normalized sum is 1 on the ellipse, and values from
                    // 0.7 to 1.3 pass. Pixel (24,40) gives 0 + 1 = 1, so it lies on the left ring.
                    bool left = Mathf.Abs(Mathf.Pow((x - 24f) / 10f, 2f) + Mathf.Pow((y - 25f) / 15f, 2f) - 1f) < 0.3f;
                    bool right = Mathf.Abs(Mathf.Pow((x - 40f) / 10f, 2f) + Mathf.Pow((y - 39f) / 15f, 2f) - 1f) < 0.3f;
                    pixels[y * 64 + x] = distance > 29 ? Color.clear : (left || right ? new Color(0.9f, 1f, 1f) : new Color(0.12f, 0.17f, 0.32f));
                }
            texture.SetPixels(pixels);
            texture.Apply();
            data.m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            // A failure throws before Ready is set and before the handler is removed.
            if (!RuneRegistry.RegisterItem(rune)) throw new InvalidOperationException("Lightning Chain registration failed");
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_CHAIN_REGISTERED");
        }

        internal static bool ValidTarget(Character target, Player player)
        {
            // Bosses are excluded, and a Rigidbody and ZNetView are required; AfterMotion drives
            // Rigidbody velocity.
            return MagicSystem.IsTarget(target, player) && !target.IsBoss() && target.GetComponent<Rigidbody>() && target.GetComponent<ZNetView>();
        }

        internal static Character FindTarget(Player player)
        {
            if (!Camera.main) return null;
            // The ray runs from the camera through the screen center. Its length adds the
            // camera-to-eye distance, so a camera 4 units behind the eye with Range 20 casts 24
            // units.
            var ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
            foreach (var hit in Physics.RaycastAll(ray, Range.Value + Vector3.Distance(ray.origin, player.GetEyePoint()), MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var target = hit.collider.GetComponentInParent<Character>();
                // The player's own colliders are skipped, and the nearest other hit alone decides
                // the result, so a creature behind another object is never chosen.
                if (target == player) continue;
                // Range and world line of sight are rechecked from the eye, because the ray starts
                // at the camera.
                if (!ValidTarget(target, player) || Vector3.Distance(player.GetEyePoint(), hit.point) > Range.Value
                    || Physics.Linecast(player.GetEyePoint(), hit.point, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) return null;
                return target;
            }
            return null;
        }

        internal static bool TryCast(Player player)
        {
            if (!player || player != Player.m_localPlayer || !ZNet.instance) return false;
            // Recasting while a chain is active releases it at no cost, before the state checks,
            // so the player can let go even while attacking or staggering.
            if (caster == player && Target) { Release(); return true; }
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack()
                || player.IsDodgeInvincible() || player.IsStaggering()) return false;
            // Cooldown is per player, so a different local player starts with none.
            if (lastCaster != player) { NextCast = 0f; lastCaster = player; }
            if (Time.time < NextCast) { MagicSystem.Say(player, "Lightning Chain recarregando."); return false; }
            var target = FindTarget(player);
            if (!target) { MagicSystem.Say(player, "Mire em uma criatura hostil com caminho livre (exceto chefes)."); return false; }
            // Stamina is only checked here and is spent after the links are built.
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente."); return false; }
            // The line material is created once and shared by every chain.
            if (!material) material = new Material(Shader.Find("Sprites/Default"));
            // Release clears links left from an earlier chain whose Target was destroyed, since
            // the toggle above fires only while Target is alive.
            Release();
            caster = player;
            Target = target;
            expires = Time.time + Duration.Value;
            foreach (var victim in SelectTargets(player, target))
            {
                var chain = new GameObject("RenteNix_LightningChain").AddComponent<LineRenderer>();
                chain.sharedMaterial = material;
                chain.useWorldSpace = true;
                // 33 points match the 0..32 loop in Tick.
                chain.positionCount = 33;
                chain.widthMultiplier = 0.065f;
                chain.startColor = new Color(.3f, .85f, 1f, 1f);
                chain.endColor = new Color(.65f, .95f, 1f, 1f);
                links.Add(victim, chain);
            }
            player.UseStamina(Cost.Value);
            // Cooldown counts from activation, not from release.
            NextCast = Time.time + Cooldown.Value;
            // An immediate Tick gives the new lines real positions instead of their default
            // points.
            Tick();
            NetworkMagic.ChainLaunch(player);
            Plugin.instance.InfoLog("RENTENIX_CHAIN_CAST target=" + target.name);
            return true;
        }

        private static bool ClearPath(Vector3 from, Vector3 to)
        {
            return !Physics.Linecast(from, to, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore);
        }

        internal static Character[] SelectTargets(Player player, Character first)
        {
            // The first target is always element 0. Extras must be valid, within ChainRadius of
            // the first, within Range of the player and have clear world paths to both. They are
            // ordered nearest the first and capped at MaxTargets - 1, so MaxTargets 4 admits up to
            // 3 extras.
            return new[] { first }.Concat(Character.GetAllCharacters().Where(c => c != first && ValidTarget(c, player)
                && Vector3.Distance(first.GetCenterPoint(), c.GetCenterPoint()) <= ChainRadius.Value
                && Vector3.Distance(player.GetCenterPoint(), c.GetCenterPoint()) <= Range.Value
                && ClearPath(first.GetCenterPoint(), c.GetCenterPoint()) && ClearPath(player.GetCenterPoint(), c.GetCenterPoint()))
                .OrderBy(c => (c.transform.position - first.transform.position).sqrMagnitude)
                .Take(MaxTargets.Value - 1)).ToArray();
        }

        private static void RemoveLink(Character target)
        {
            LineRenderer chain;
            // The key is removed even when its line object is already gone.
            if (links.TryGetValue(target, out chain) && chain) UnityEngine.Object.Destroy(chain.gameObject);
            links.Remove(target);
        }

        internal static void Release()
        {
            // Keys are copied first because RemoveLink changes the dictionary.
            foreach (var target in links.Keys.ToArray()) RemoveLink(target);
            Target = null;
            caster = null;
        }

        internal static void Tick()
        {
            // Losing the primary target or the caster ends the whole chain.
            if (!Target || !caster) { Release(); return; }
            // Any of these breaks every link: the caster is no longer local or is disabled, the
            // primary is invalid, the duration has passed, the network is gone, or the primary is
            // beyond Range or blocked from the caster.
            if (caster != Player.m_localPlayer || caster.IsDead() || caster.IsTeleporting() || caster.InCutscene() || caster.IsAttached()
                || !ValidTarget(Target, caster) || Time.time >= expires || !ZNet.instance
                || Vector3.Distance(caster.GetCenterPoint(), Target.GetCenterPoint()) > Range.Value
                || !ClearPath(caster.GetCenterPoint(), Target.GetCenterPoint())) { Release(); return; }
            // Extras are checked one by one, and only the failing link is dropped. The key
            // snapshot allows removal during the loop.
            foreach (var victim in links.Keys.ToArray())
            {
                if (!ValidTarget(victim, caster) || Vector3.Distance(caster.GetCenterPoint(), victim.GetCenterPoint()) > Range.Value
                    || !ClearPath(caster.GetCenterPoint(), victim.GetCenterPoint())
                    || !ClearPath(Target.GetCenterPoint(), victim.GetCenterPoint())) { RemoveLink(victim); continue; }
                // The primary's line starts 0.3 to the caster's right, and each extra's line
                // starts at the primary, so the chain fans out from it.
                var a = victim == Target ? caster.GetCenterPoint() + caster.transform.right * .3f : Target.GetCenterPoint();
                var b = victim.GetCenterPoint();
                var chain = links[victim];
                for (int i = 0; i < 33; i++)
                {
                    // sway is sin(t*pi), which is 0 at both ends and 1 at i=16, so the endpoints
                    // stay attached while the middle wobbles up to 0.12 per axis, changing each
                    // frame with Time.time.
                    float t = i / 32f; float sway = Mathf.Sin(t * Mathf.PI);
                    var wobble = new Vector3(Mathf.Sin(i * 9 + Time.time * 35), Mathf.Sin(i * 13 - Time.time * 29), Mathf.Cos(i * 7 + Time.time * 31)) * .12f * sway;
                    chain.SetPosition(i, Vector3.Lerp(a, b, t) + wobble);
                }
            }
        }

        private static void BeforeMotion(Character __instance, ref Vector3 __state)
        {
            // Only creatures that ChainOwner reports as chained have their move direction zeroed,
            // so their own movement input does nothing during UpdateMotion.
            if (!NetworkMagic.ChainOwner(__instance)) return;
            __state = (Vector3)MoveDir.GetValue(__instance);
            MoveDir.SetValue(__instance, Vector3.zero);
        }

        private static void AfterMotion(Character __instance, Vector3 __state)
        {
            var owner = NetworkMagic.ChainOwner(__instance);
            if (!owner) return;
            // The saved direction is restored after the update.
            MoveDir.SetValue(__instance, __state);
            var body = __instance.GetComponent<Rigidbody>();
            var delta = owner.transform.position - __instance.transform.position; delta.y = 0;
            // Pull speed is four times the slack beyond LeashLength, capped at PullSpeed. With the
            // defaults 3 and 6, a creature 4 units away moves at 4, at 5 units it reaches the cap
            // of 6, and within 3 units its horizontal velocity is zero.
            float speed = Mathf.Min(PullSpeed.Value, Mathf.Max(0f, delta.magnitude - LeashLength.Value) * 4f);
            // Only horizontal motion is overridden; the current vertical velocity is kept.
            var velocity = delta.normalized * speed; velocity.y = body.linearVelocity.y;
            body.linearVelocity = velocity;
        }

        internal static ItemDrop.ItemData Give(Player player)
        {
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            // Clones the registered prefab's item data so the inventory gets its own instance,
            // linked back to the prefab through m_dropPrefab.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Returns null and tells the player when the inventory has no room.
            if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return item;
        }

        private sealed class ChainCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_chain"; } }
            public override string Help { get { return "Entrega a runa Lightning Chain experimental."; } }
            /// <summary>
            /// Does nothing without a local player and a network instance.
            /// </summary>
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) LightningChain.Give(Player.m_localPlayer); }
        }
    }
}

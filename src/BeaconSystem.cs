/*
 * Sets up the Lightning Beacon rune: admin-only config, item registration, a console command, and
 * Harmony patches for pure damage. TryCast checks the player's state, cooldown, target and stamina
 * in that order, then spends stamina, starts the cooldown, sends the network calls and plays the
 * effects. For pure damage, ApplyPureHit records a pending target and caster. The RPC_Damage
 * prefix tags the first matching HitData in a weak table, and the ApplyModifier postfix scales
 * m_damage only on tagged hits. All state is static and shared, and the cooldown follows the last
 * caster.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers;
using BepInEx.Configuration;
using UnityEngine;

namespace RenteNix.Test;

public sealed class BeaconTestModifier : StatusEffect
{
    public float Factor = 1f;
    /// <summary>
    /// Scales each hit on its owner by Factor; on tagged pure hits the postfix scales m_damage by
    /// the same factor as well.
    /// </summary>
    public override void OnDamaged(HitData hit, Character attacker) { hit.ApplyModifier(Factor); }
}

internal static class BeaconSystem
{
    internal const string RuneName = "RenteNix_BeaconRune";
    internal static ConfigEntry<float> Damage, Cost, Cooldown, Range;
    /// <summary>
    /// NextCast is a Time.time deadline; Ready becomes true after the item registers.
    /// </summary>
    internal static bool Ready; internal static float NextCast; internal static int CastCount;
    /// <summary>
    /// Keyed by HitData identity; the table does not keep a hit alive.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, object> pureHits = new();
    /// <summary>
    /// The pending fields hold values only during ApplyPureHit's Damage call; pendingConsumed
    /// limits tagging to one hit.
    /// </summary>
    private static Player lastCaster; private static Character pendingTarget;
    private static Player pendingCaster; private static bool pendingConsumed;

    internal static void Initialize(Plugin host, Harmony harmony)
    {
        Damage = Bind(host, "PureDamage", 100f, 1f, 5000f,
            "Dano puro base. Ignora armadura/resistencias por tipo; modificadores gerais continuam validos.");
        Cost = Bind(host, "ActivationStamina", 25f, 0f, 200f,
            "Custo por raio. Sem alvo valido, nao cobra estamina.");
        Cooldown = Bind(host, "Cooldown", 6f, 0f, 120f,
            "Recarga em segundos, contada desde o raio.");
        Range = Bind(host, "Range", 50f, 5f, 100f,
            "Alcance em metros. Exige inimigo na mira, linha de visao e 30 metros livres acima do alvo.");
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new BeaconCommand());
        // In the RPC_Damage prefix, the HitData is the method's second parameter (__1).
        harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
            prefix: new HarmonyMethod(typeof(BeaconSystem), nameof(TagReceivedHit)));
        harmony.Patch(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier),
                new[] { typeof(float) }),
            postfix: new HarmonyMethod(typeof(BeaconSystem), nameof(ModifyPureDamage)));
    }

    private static ConfigEntry<float> Bind(Plugin host, string key, float value,
        float min, float max, string text)
    {
        // Every value sits under the Beacon section, is clamped to its range and is marked
        // admin-only.
        return host.Config.Bind("Beacon", key, value,
            new ConfigDescription(text, new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    private static void Register()
    {
        CustomItem rune = new(RuneName, "Stone", new ItemConfig
        {
            Name = "Runa de Lightning Beacon",
            Description = "Invoca um raio do ceu sobre o inimigo na mira. " +
                "Dano puro, sem explosao em area. Requer caminho livre e alvo descoberto. " +
                "Use na hotbar mantendo suas armas.",
        });
        ItemDrop.ItemData.SharedData s = rune.ItemDrop.m_itemData.m_shared;
        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
        s.m_maxStackSize = s.m_maxQuality = 1;
        s.m_weight = 0.2f;
        // Draws the 64x64 icon: pixels beyond radius 29 are clear, and the bolt is a zigzag in
        // rows 15 to 54. For example, at y=20, y%13 is 7, so |x-34|<3 lights x 32 to 36. The ring
        // is an ellipse centred at (32,14) with radii 19 and 6.
        Texture2D icon = new(64, 64, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            float radius = new Vector2(x - 32, y - 32).magnitude;
            bool bolt = y is > 14 and < 55 && Math.Abs((x - 27) - y % 13) < 3;
            bool ring = Mathf.Abs(Mathf.Pow((x - 32f) / 19, 2) +
                Mathf.Pow((y - 14f) / 6, 2) - 1) < 0.25f;
            pixels[y * 64 + x] = radius > 29 ? Color.clear :
                bolt || ring ? new Color(0.9f, 1f, 1f) :
                new Color(0.12f, 0.17f, 0.32f);
        }
        icon.SetPixels(pixels); icon.Apply();
        s.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
        if (!RuneRegistry.RegisterItem(rune)) throw new InvalidOperationException("Beacon registration failed");
        // Unsubscribing after success registers the item once; a failed registration throws and
        // leaves the handler attached.
        Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Plugin.instance.InfoLog("RENTENIX_BEACON_REGISTERED");
    }

    internal static Character FindTarget(Player player, out string reason)
    {
        reason = "Mire diretamente em um inimigo.";
        if (!Camera.main) return null;
        Ray ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
        // The ray length adds the camera-to-eye gap because range is measured from the eye. With
        // Range 50 and the camera 4 m back, the ray is 54 m long, yet a hit 52 m from the eye is
        // still rejected below.
        foreach (RaycastHit hit in Physics.RaycastAll(ray,
            Range.Value + Vector3.Distance(ray.origin, player.GetEyePoint()),
            MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance))
        {
            Character target = hit.collider.GetComponentInParent<Character>();
            // The caster's own colliders are skipped; the first other hit decides, and a
            // non-target there returns null with the default reason.
            if (target == player) continue;
            if (!MagicSystem.IsTarget(target, player)) return null;
            if (Vector3.Distance(player.GetEyePoint(), hit.point) > Range.Value)
            { reason = "Alvo fora do alcance."; return null; }
            if (Physics.Linecast(player.GetEyePoint(), hit.point, MagicSystem.WorldMask,
                    QueryTriggerInteraction.Ignore))
            { reason = "O caminho ate o alvo esta bloqueado."; return null; }
            // The 30 m above the target's centre must be clear of world geometry.
            if (Physics.Raycast(target.GetCenterPoint(), Vector3.up, 30f, MagicSystem.WorldMask,
                    QueryTriggerInteraction.Ignore))
            { reason = "O alvo esta sob cobertura."; return null; }
            return target;
        }
        return null;
    }

    internal static bool TryCast(Player player)
    {
        if (!ZNet.instance) return false;
        if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() ||
            player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
        // A different player gets a fresh cooldown.
        if (lastCaster != player) { NextCast = 0; lastCaster = player; }
        if (Time.time < NextCast) { MagicSystem.Say(player, "Beacon recarregando."); return false; }
        Character target = FindTarget(player, out string reason);
        if (!target) { MagicSystem.Say(player, reason); return false; }
        // Stamina is checked only once a target is valid, so a miss costs nothing; the stamina is
        // spent later, after the cast effects start.
        if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Beacon."); return false; }
        RuneStageBurst.Play("BeaconCast", player.GetCenterPoint());
        NetworkMagic.BeaconCast(player);
        // The impact point is taken from the target's transform position, not its centre.
        Vector3 point = target.transform.position;
        player.UseStamina(Cost.Value); NextCast = Time.time + Cooldown.Value;
        NetworkMagic.Beacon(player, target);
        BeaconEffects.Play(point);
        NetworkMagic.BeaconVisual(player, point);
        CastCount++;
        Plugin.instance.InfoLog("RENTENIX_BEACON_CAST target=" + target.name + " pureBase=" + Damage.Value);
        return true;
    }

    internal static HitData MakeHit(Player player, Character target, float amount)
    {
        // Ranged, dodgeable and unblockable, with no stagger or push; all the damage is in the
        // untyped m_damage field.
        HitData hit = new() { m_point = target.GetCenterPoint(), m_dir = Vector3.down,
            m_ranged = true, m_dodgeable = true, m_blockable = false, m_backstabBonus = 1f,
            m_staggerMultiplier = 0f, m_pushForce = 0f };
        hit.m_damage.m_damage = amount; hit.SetAttacker(player);
        return hit;
    }

    internal static void ApplyPureHit(Player player, Character target, float amount)
    {
        // The previous pending values are saved and restored, so a nested call returns the outer
        // call's state intact.
        Character oldTarget=pendingTarget; Player oldCaster=pendingCaster;
        bool oldConsumed=pendingConsumed;
        pendingTarget=target; pendingCaster=player; pendingConsumed=false;
        try { target.Damage(MakeHit(player,target,amount)); }
        finally { pendingTarget=oldTarget; pendingCaster=oldCaster; pendingConsumed=oldConsumed; }
    }

    private static void TagReceivedHit(Character __instance,HitData __1)
    {
        // Tags only the first hit that reaches pendingTarget from pendingCaster with positive
        // damage; GetValue adds the table entry.
        if (!pendingConsumed && pendingTarget && __instance==pendingTarget &&
            __1.GetAttacker()==pendingCaster && __1.m_damage.m_damage>0f)
        { pendingConsumed=true; pureHits.GetValue(__1,_=>new object()); }
    }

    private static void ModifyPureDamage(HitData __instance,float __0)
    {
        // Runs after the original ApplyModifier and multiplies m_damage by the same factor on
        // tagged hits, so with 0.5 this line halves whatever value the original left.
        if (pureHits.TryGetValue(__instance,out _)) __instance.m_damage.m_damage*=__0;
    }

    internal static ItemDrop.ItemData Give(Player player)
    {
        GameObject prefab=PrefabManager.Instance.GetPrefab(RuneName);
        // The data is cloned so the inventory item does not share the prefab's data; m_dropPrefab
        // is set so a dropped item spawns the rune prefab.
        ItemDrop.ItemData runeData=prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        runeData.m_dropPrefab=prefab;
        if (!player.GetInventory().AddItem(runeData)) { MagicSystem.Say(player,"Inventario cheio."); return null; }
        return runeData;
    }

    private sealed class BeaconCommand : ConsoleCommand
    {
        public override string Name => "rentenix_beacon";
        public override string Help => "Entrega a runa Lightning Beacon experimental.";
        /// <summary>
        /// Does nothing unless there is a local player and a network instance.
        /// </summary>
        public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer); }
    }
}

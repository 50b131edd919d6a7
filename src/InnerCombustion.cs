/*
 * Implements a rune that marks nearby enemies when the local player uses it, then turns the next
 * damaging hit on a marked enemy into a timed fire burn. Initialize binds the settings, defers
 * item registration until vanilla prefabs exist, and patches Character.ApplyDamage with a prefix
 * and a postfix. Mark and burn state is stored on each character's ZDO as ZNet-time tick values,
 * so every peer reads the same expiry. Only the owner of a character adds status effects and deals
 * burn damage, and Tick keeps restoring both on a timer. IgniteSmoke follows a marked character
 * and removes itself once the mark ends.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

internal static class InnerCombustion
{
    /// <summary>
    /// MarkName and FireName also serve as status-effect names, so their stable hashes find or
    /// remove the effects in SEMan.
    /// </summary>
    internal const string RuneName = "RenteNix_InnerCombustionRune";
    internal const string MarkName = "RenteNix_Ignite";
    internal const string FireName = "RenteNix_CombustionFire";
    /// <summary>
    /// These entries are filled by Initialize, and most of them are read again on every cast, hit
    /// or tick, so edits apply without a restart.
    /// </summary>
    internal static ConfigEntry<float> MarkDuration;
    internal static ConfigEntry<float> FireDuration;
    internal static ConfigEntry<float> FireDamage;
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<float> Cost;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<float> BurstOpacity;
    internal static ConfigEntry<float> BurstParticles;
    internal static ConfigEntry<float> BurstSpeed;
    internal static ConfigEntry<float> IgniteOpacity;
    internal static ConfigEntry<float> IgniteEmission;
    internal static ConfigEntry<bool> UsePreset;
    internal static ConfigEntry<bool> RequireLineOfSight;
    internal static bool Ready;
    /// <summary>
    /// Time.time in seconds at which the next cast is allowed. It resets to 0 whenever the local
    /// player object changes.
    /// </summary>
    internal static float NextCast;
    static Player lastPlayer;
    /// <summary>
    /// Created once by Prepare and shared by every character. The m_ttl field is overwritten just
    /// before each AddStatusEffect call.
    /// </summary>
    static StatusEffect mark;
    static CombustionFire fire;

    static Material smokeMaterial;
    /// <summary>
    /// The Until and Start keys hold ZNet time in ticks. FireTicks counts the burn ticks already
    /// dealt, FireCount is the planned total, FireTotal is the total damage and FireAttacker is a
    /// ZDOID.
    /// </summary>
    internal const string MarkUntil = "AncientRunes.ignite.until";
    internal const string FireStart = "AncientRunes.fire.start";
    internal const string FireUntil = "AncientRunes.fire.until";
    internal const string FireTicks = "AncientRunes.fire.ticks";
    internal const string FireCount = "AncientRunes.fire.count";
    internal const string FireTotal = "AncientRunes.fire.total";
    internal const string FireAttacker = "AncientRunes.fire.attacker";

    /// <summary>
    /// Unscaled time before which Tick does nothing, which limits it to one pass every 0.2 s.
    /// </summary>
    static float nextSync;
    internal static StatusEffect NativeFire;
    /// <summary>
    /// ZNet time expressed in ticks (10,000,000 per second). It is 0 while no ZNet instance exists.
    /// </summary>
    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
    /// <summary>
    /// A missing key reads as 0, so an unmarked character or an expired mark gives false.
    /// </summary>
    internal static bool Marked(Character c) => NetworkMagic.Data(c) != null && NetworkMagic.Data(c).GetLong(MarkUntil, 0L) > Now;
    internal static bool Burning(Character c) => NetworkMagic.Data(c) != null && NetworkMagic.Data(c).GetLong(FireUntil, 0L) > Now;
    /// <summary>
    /// Binds the settings, then waits for vanilla prefabs before building the item, because the
    /// rune is cloned from the vanilla Stone. The damage patch must be in place before any mark can
    /// be consumed.
    /// </summary>
    internal static void Initialize(Plugin host, Harmony h)
    {
        RuneAreaDebug.Initialize(host);
        UsePreset = host.Config.Bind("InnerCombustion.Visual", "UseV3Preset", true, "Usa o preset V3_BETA na explosao. Desative para usar a fumaca antiga e seus controles Burst.");
        // With this off, RuneAreaDebug.Contains is asked for a pure sphere test.
        RequireLineOfSight = host.Config.Bind("InnerCombustion", "RequireLineOfSight", false, new ConfigDescription("Exige caminho livre ate o alvo. Desligado: afeta toda a esfera, inclusive atraves de pisos e paredes.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        MarkDuration = Bind(host, "IgniteDuration", 10f, 1f, 60f, "Duracao da marca Ignite, antes de um golpe causar chamas.");
        FireDuration = Bind(host, "FireDuration", 10f, 1f, 60f, "Duracao das chamas apos consumir a marca.");
        FireDamage = Bind(host, "TotalFireDamage", 30f, 0f, 1000f, "Dano total de fogo antes de resistencias, distribuido durante a queimadura.");
        Radius = Bind(host, "Radius", 5f, 1f, 20f, "Raio da explosao de fumaca em metros.");
        Cost = Bind(host, "Stamina", 20f, 0f, 200f, "Custo de estamina ao ativar.");
        Cooldown = Bind(host, "Cooldown", 15f, 0f, 120f, "Recarga em segundos.");
        BurstOpacity = Visual(host, "BurstOpacity", .38f, .02f, 1f, "Opacidade da fumaca da explosao. Maior deixa mais visivel; aplicada na proxima ativacao.");
        BurstParticles = Visual(host, "BurstParticles", 64f, 8f, 160f, "Quantidade de particulas da explosao; aumenta a densidade. Aplicada na proxima ativacao.");
        BurstSpeed = Visual(host, "BurstSpeed", 10f, 1f, 40f, "Velocidade de expansao da fumaca, em metros por segundo. Aplicada na proxima ativacao.");
        IgniteOpacity = Visual(host, "IgniteOpacity", .32f, .02f, 1f, "Opacidade da fumaca em inimigos com Ignite; aplicada imediatamente.");
        IgniteEmission = Visual(host, "IgniteEmission", 12f, 1f, 40f, "Particulas por segundo nos inimigos com Ignite; aplicada imediatamente.");
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new Command());
        h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: new HarmonyMethod(typeof(InnerCombustion), nameof(BeforeDamage)), postfix: new HarmonyMethod(typeof(InnerCombustion), nameof(AfterDamage)));
    }
    /// <summary>
    /// Visual entries are local settings. Bind entries carry IsAdminOnly. Both limit values through
    /// AcceptableValueRange.
    /// </summary>
    static ConfigEntry<float> Visual(Plugin p, string key, float value, float min, float max, string help) => p.Config.Bind("InnerCombustion.Visual", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
    static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help) => p.Config.Bind("InnerCombustion", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    /// <summary>
    /// Runs once, since it unsubscribes itself after a successful registration.
    /// </summary>
    static void Register()
    {
        var item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Inner Combustion", Description = "Fumaca marca inimigos com Ignite. O proximo golpe que causar dano consome a marca e inicia uma queimadura." });
        var data = item.ItemDrop.m_itemData.m_shared; data.m_itemType = ItemDrop.ItemData.ItemType.Material; data.m_maxStackSize = 1; data.m_maxQuality = 1; data.m_weight = .2f;
        // Draws the 64x64 icon pixel by pixel. Pixels more than 29 from the centre are
        // transparent. Cyan is used for distances between 17 and 20 and for the bar with |x-32| <
        // 3 and y 11..47, and the rest is brown. For example, (32,20) has distance 12 but lies on
        // the bar, so it is cyan.
        var texture = new Texture2D(64, 64); var px = new Color[4096];
        for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
        {
            var dist = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)); var ring = (dist is > 17 and < 20) || (Math.Abs(x - 32) < 3 && y is > 10 and < 48);
            px[y * 64 + x] = dist > 29 ? Color.clear : ring ? new Color(.2f, .85f, 1) : new Color(.19f, .12f, .07f);
        }
        texture.SetPixels(px); texture.Apply(); data.m_icons = [Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f))];
        // Throwing here leaves Ready false and keeps the handler subscribed.
        if (!RuneRegistry.RegisterItem(item)) throw new Exception("Inner Combustion registration failed"); Ready = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register; Plugin.instance.InfoLog("RENTENIX_COMBUSTION_REGISTERED");
    }
    /// <summary>
    /// Returns true only when the cast actually happens. Only the local player can cast, and only
    /// while free to act.
    /// </summary>
    internal static bool TryCast(Player p)
    {
        if (!p || p != Player.m_localPlayer || !ZNet.instance || p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.InAttack() || p.IsStaggering() || p.IsAttached()) return false;
        // Switching to a different player object clears the cooldown left by the previous one.
        if (lastPlayer != p) { lastPlayer = p; NextCast = 0; }
        // Cooldown and missing stamina share one message. A refused cast spends nothing.
        if (Time.time < NextCast || !p.HaveStamina(Cost.Value)) { MagicSystem.Say(p, "Inner Combustion recarregando ou estamina insuficiente."); return false; }
        // Any running VineSwarm or RootCage effect ends before this rune takes over.
        VineSwarm.Stop();
        RootCage.Cancel();
        // Loops over a copy of the character list. NetworkMagic.Ignite is called for each valid
        // target inside the radius.
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (MagicSystem.IsTarget(c, p) && RuneAreaDebug.Contains(p.GetCenterPoint(), c.GetCenterPoint(), Radius.Value, RequireLineOfSight.Value)) NetworkMagic.Ignite(p, c);
        RuneAreaDebug.Show(p.GetCenterPoint(), Radius.Value, RuneAreaDebug.Combustion, new Color(1f, .65f, .15f), 3f);
        Smoke(p.GetCenterPoint(), Radius.Value);
        NetworkMagic.CombustionVisual(p, p.GetCenterPoint());
        // Stamina and cooldown are charged only after the marks and visuals have been issued.
        p.UseStamina(Cost.Value);
        NextCast = Time.time + Cooldown.Value;
        return true;
    }
    /// <summary>
    /// Builds the shared mark and fire effects on first need, guarded by mark. It requires the rune
    /// prefab to be registered and ObjectDB to hold the native Burning effect, and throws if
    /// Burning is missing.
    /// </summary>
    internal static void Prepare()
    {
        if (mark) return;
        mark = ScriptableObject.CreateInstance<StatusEffect>();
        mark.name = MarkName;
        mark.m_name = "Ignite";
        mark.m_tooltip = "O proximo golpe inicia chamas.";
        mark.m_icon = PrefabManager.Instance.GetPrefab(RuneName).GetComponent<ItemDrop>().m_itemData.GetIcon();
        var native = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode());
        if (!native) throw new InvalidOperationException("Native Burning status missing");
        fire = ScriptableObject.CreateInstance<CombustionFire>();
        fire.name = FireName;
        fire.m_name = "Inner Combustion";
        fire.m_icon = native.m_icon;
        NativeFire = native;
        // The fire effect reuses Burning's icon and attributes, and NativeFire keeps the native
        // effect for other code.
        fire.m_attributes = native.m_attributes;
        Plugin.instance.InfoLog("COMBUSTION_FIRE_EFFECTS count=" + native.m_startEffects.m_effectPrefabs.Length);
    }
    /// <summary>
    /// Only the owner writes the mark. For example, with MarkDuration 10 the expiry becomes Now +
    /// 100,000,000 ticks.
    /// </summary>
    internal static void ApplyMark(Character c)
    {
        if (!NetworkMagic.Owned(c) || c.IsDead()) return;
        Prepare();
        NetworkMagic.Data(c).Set(MarkUntil, Now + (long)(MarkDuration.Value * TimeSpan.TicksPerSecond));
        mark.m_ttl = MarkDuration.Value;
        // The old effect is removed first so that re-marking restarts the status timer with the
        // new ttl.
        c.GetSEMan().RemoveStatusEffect(MarkName.GetStableHashCode(), false);
        c.GetSEMan().AddStatusEffect(mark, false, 0, 0, -1);
        if (NetworkMagic.Graphics && !c.GetComponent<IgniteSmoke>()) c.gameObject.AddComponent<IgniteSmoke>();
    }
    /// <summary>
    /// Runs every 0.2 s of unscaled time. For each character, the owner rebuilds any missing status
    /// effect from the ZDO and advances the burn. Every client adds the visual components while the
    /// mark or burn lasts.
    /// </summary>
    internal static void Tick()
    {
        if (!ZNetScene.instance || Time.unscaledTime < nextSync) return;
        nextSync = Time.unscaledTime + .2f;
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            var zdo = NetworkMagic.Data(c);
            if (zdo == null || c.IsDead()) continue;
            var marked = Marked(c);
            var burning = Burning(c);
            if (NetworkMagic.Owned(c))
            {
                // The ttl is the remaining ZDO time. For example, 35,000,000 ticks left gives 3.5
                // s, so a new owner shows the right remaining duration.
                if (marked && !c.GetSEMan().HaveStatusEffect(MarkName.GetStableHashCode())) { Prepare(); mark.m_ttl = (zdo.GetLong(MarkUntil) - Now) / (float)TimeSpan.TicksPerSecond; c.GetSEMan().AddStatusEffect(mark, false, 0, 0, -1); }
                if (burning && !c.GetSEMan().HaveStatusEffect(FireName.GetStableHashCode())) { Prepare(); fire.m_ttl = (zdo.GetLong(FireUntil) - Now) / (float)TimeSpan.TicksPerSecond; c.GetSEMan().AddStatusEffect(fire, false, 0, 0, -1); }
                ProcessBurn(c);
            }
            if (NetworkMagic.Graphics && marked && !c.GetComponent<IgniteSmoke>()) c.gameObject.AddComponent<IgniteSmoke>();
            if (NetworkMagic.Graphics && burning && !c.GetComponent<CombustionFlames>()) c.gameObject.AddComponent<CombustionFlames>();
        }
    }
    /// <summary>
    /// Spreads the burn into evenly spaced ticks and catches up on any that are due. For example,
    /// with 10 ticks over 10 s and 4.3 s elapsed, the target is 4; if done is 2, two hits of
    /// FireTotal/10 each are dealt now.
    /// </summary>
    internal static void ProcessBurn(Character c)
    {
        if (!NetworkMagic.Owned(c) || c.IsDead()) return;
        var zdo = NetworkMagic.Data(c);
        var start = zdo.GetLong(FireStart);
        var end = zdo.GetLong(FireUntil);
        var count = zdo.GetInt(FireCount);
        var done = zdo.GetInt(FireTicks);
        // Nothing happens when no burn was started, the times are inconsistent, or every tick is
        // already dealt.
        if (start <= 0 || end <= start || count <= 0 || done >= count) return;
        // Min(Now, end) caps the fraction at 1, so the target never exceeds count. The small
        // epsilon keeps a product such as 3.9999999 from flooring to 3.
        var target = Mathf.Clamp((int)((Math.Min(Now, end) - start) / (double)(end - start) * count + .00001), 0, count);
        while (done < target && !c.IsDead())
        {
            // The counter is stored before each hit, so an owner change or a later Tick never
            // repeats a tick.
            zdo.Set(FireTicks, ++done);
            var hit = new HitData { m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.Burning, m_staggerMultiplier = 0 };
            hit.m_damage.m_fire = zdo.GetFloat(FireTotal) / count;
            // If the attacker is not loaded on this peer, the hit is applied without an attacker.
            var attacker = ZNetScene.instance.FindInstance(zdo.GetZDOID(FireAttacker));
            var ch = attacker ? attacker.GetComponent<Character>() : null;
            if (ch) hit.SetAttacker(ch);
            // Resistances are resolved here and the result is passed straight to ApplyDamage. That
            // call runs the patch again, which is why AfterDamage ignores Burning hits.
            hit.ApplyResistance(c.GetDamageModifiers(), out var after);
            AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(c, [hit, true, false, after]);
        }
    }


    /// <summary>
    /// Harmony prefix that saves health before damage so the postfix can tell whether the hit
    /// really hurt.
    /// </summary>
    static void BeforeDamage(Character __instance, out float __state) => __state = __instance.GetHealth();
    /// <summary>
    /// Consumes the mark only on a hit that lowers health, comes from an attacker, is not a burn
    /// tick, and lands on an owned, living, untamed non-player that is still marked.
    /// </summary>
    static void AfterDamage(Character __instance, HitData hit, float __state)
    {
        if (!NetworkMagic.Owned(__instance) || __instance.IsDead() || __instance is Player || __instance.IsTamed() || __instance.GetHealth() >= __state || !hit.GetAttacker() || hit.m_hitType == HitData.HitType.Burning || !Marked(__instance)) return;
        // Setting the expiry to 0 ends the mark for every peer at once.
        var zdo = NetworkMagic.Data(__instance); zdo.Set(MarkUntil, 0L); var now = Now;
        zdo.Set(FireStart, now); zdo.Set(FireUntil, now + (long)(FireDuration.Value * TimeSpan.TicksPerSecond)); zdo.Set(FireTicks, 0);
        // One tick per started second, with at least one. For example, FireDuration 7.5 gives 8
        // ticks of FireDamage/8 each.
        zdo.Set(FireCount, Mathf.Max(1, Mathf.CeilToInt(FireDuration.Value))); zdo.Set(FireTotal, FireDamage.Value); zdo.Set(FireAttacker, hit.GetAttacker().GetZDOID());
        __instance.GetSEMan().RemoveStatusEffect(MarkName.GetStableHashCode(), false);
        Prepare(); fire.m_ttl = FireDuration.Value;
        // Removing before adding restarts the fire effect with the fresh ttl when a burn is
        // re-triggered.
        __instance.GetSEMan().RemoveStatusEffect(FireName.GetStableHashCode(), false);
        __instance.GetSEMan().AddStatusEffect(fire, false, 0, 0, -1);
    }
    /// <summary>
    /// Finds a loaded particle renderer whose name or material name contains "smoke". Material-name
    /// matches are preferred, then material names in alphabetical order. The chosen material is
    /// copied and cached; false means no smoke visuals can be built.
    /// </summary>
    internal static bool EnsureSmokeMaterial()
    {
        if (smokeMaterial) return true;
        var source = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()
            .Where(r => r && r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.isSupported && (r.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 || (r.sharedMaterial.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)))
            .OrderByDescending(r => r.sharedMaterial.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0).ThenBy(r => r.sharedMaterial.name).FirstOrDefault();
        if (!source) { Plugin.instance.ErrorLog("COMBUSTION_SMOKE_MATERIAL_MISSING: no supported native smoke material loaded"); return false; }
        smokeMaterial = new Material(source.sharedMaterial);
        smokeMaterial.name = "AncientRunes_TransparentSmoke";
        smokeMaterial.DisableKeyword("SOFTPARTICLES_ON");
        // White tints leave the colour to the particle start colour and the gradient.
        if (smokeMaterial.HasProperty("_Color")) smokeMaterial.SetColor("_Color", Color.white);
        if (smokeMaterial.HasProperty("_TintColor")) smokeMaterial.SetColor("_TintColor", Color.white);
        Plugin.instance.InfoLog("COMBUSTION_SMOKE_MATERIAL source=" + source.sharedMaterial.name + " shader=" + source.sharedMaterial.shader.name);
        return true;
    }
    /// <summary>
    /// Returns null when graphics are off or no material exists. Looping smoke emits continuously
    /// from a sphere. A burst has emission disabled and gets its particles from SmokeNow.
    /// </summary>
    internal static ParticleSystem CreateSmoke(string name, Vector3 point, bool looping, float size)
    {
        if (!NetworkMagic.Graphics || !EnsureSmokeMaterial()) return null;
        var system = new GameObject(name) { transform = { position = point } }.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = looping; main.playOnAwake = false; main.startLifetime = looping ? 1.7f : 1.5f; main.startSpeed = 0;
        // Each particle starts between 70% and 100% of size, with a random rotation.
        main.startSize = new ParticleSystem.MinMaxCurve(size * .7f, size); main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new Color(.65f, .63f, .6f, 1); main.maxParticles = 200; main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Keeps simulating while off screen so the effect does not freeze or restart out of view.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = system.emission; emission.enabled = looping; emission.rateOverTime = looping ? IgniteEmission.Value : 0;
        var shape = system.shape; shape.enabled = looping; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = size * .25f;
        var color = system.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in from 0 to the configured opacity by 10% of the lifetime for the aura or
        // 2.5% for a burst, then fades back to 0.
        gradient.SetKeys([
            new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1)
        ], [
            new GradientAlphaKey(0, 0), new GradientAlphaKey(looping ? IgniteOpacity.Value : BurstOpacity.Value, looping ? .1f : .025f),
            new GradientAlphaKey(0, 1)
        ]);
        color.color = gradient;
        var sizeOverLifetime = system.sizeOverLifetime; sizeOverLifetime.enabled = true;
        // Particles grow from 0.65 to 1.4 times their start size over their lifetime.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .65f, 1, 1.4f));
        if (looping) { var velocity = system.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World; velocity.y = .4f; }
        var renderer = system.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = smokeMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        system.Play(); return system;
    }
    /// <summary>
    /// The work is handed to DeferredVisual.Run, so the sound and smoke come from SmokeNow rather
    /// than from the caller.
    /// </summary>
    internal static void Smoke(Vector3 point, float radius) => DeferredVisual.Run(null, () => SmokeNow(point, radius));
    static void SmokeNow(Vector3 point, float radius)
    {
        RuneAudio.Play("InnerCombustion", point);
        // When the preset plays, the fallback particle burst is skipped.
        if (UsePreset.Value && PresetVfx.CombustionPreset.Play(point)) return;
        // Puff size is 40% of the radius with a minimum of 1. A radius of 5 gives 2.
        var system = CreateSmoke("AncientRunes_CombustionSmoke", point, false, Mathf.Max(1, radius * .4f));
        if (!system) return;
        var count = Mathf.RoundToInt(BurstParticles.Value);
        // The lifetime is set so particles travel about the radius. For example, 5 m at 10 m/s
        // gives 0.5 s, clamped to 0.2–3 s.
        var main = system.main; main.startLifetime = Mathf.Clamp(radius / BurstSpeed.Value, .2f, 3f);
        for (var i = 0; i < count; i++)
        {
            // Particles are spaced evenly around a horizontal ring with a slight upward tilt,
            // starting 0.2 m from the centre.
            var angle = i * Mathf.PI * 2 / count;
            var dir = new Vector3(Mathf.Cos(angle), .08f, Mathf.Sin(angle));
            system.Emit(new ParticleSystem.EmitParams { position = point + dir * .2f, velocity = dir * BurstSpeed.Value }, 1);
        }
        // Removed half a second after the longest possible particle life.
        UnityEngine.Object.Destroy(system.gameObject, main.startLifetime.constantMax + .5f);
    }
    /// <summary>
    /// Adds a fresh copy of the rune to the inventory. Returns null if the inventory refuses it.
    /// </summary>
    internal static ItemDrop.ItemData Give(Player p)
    {
        var prefab = PrefabManager.Instance.GetPrefab(RuneName); var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab;
        return p.GetInventory().AddItem(item) ? item : null;
    }
    /// <summary>
    /// Console command that gives the rune to the local player once a world is running.
    /// </summary>
    sealed class Command : ConsoleCommand
    {
        public override string Name => "rentenix_combustion"; public override string Help => "Entrega a runa Inner Combustion experimental.";
        public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) InnerCombustion.Give(Player.m_localPlayer); }
    }
}

/// <summary>
/// Aura on a marked character. It removes itself when the character is invalid or the mark is gone.
/// It prefers the attached preset and falls back to a looping smoke parented to the character.
/// </summary>
public sealed class IgniteSmoke : MonoBehaviour
{
    PresetVfx.AttachedStatusPreset custom;
    Character target; ParticleSystem smoke;
    void Start()
    {
        target = GetComponent<Character>(); if (!target || target.IsDead() || !InnerCombustion.Marked(target) || !NetworkMagic.Graphics) { Destroy(this); return; }
        if (target) { RuneAudio.Play("InnerCombustionIgnite", target.GetCenterPoint(), target.transform);
        custom = PresetVfx.AttachedStatusPreset.Create(target, "Ignite");
        if (custom) return;
        smoke = InnerCombustion.CreateSmoke("AncientRunes_IgniteSmoke", target.GetCenterPoint(), true, Mathf.Clamp(target.GetRadius() * 2f, .7f, 2f));
        if (smoke) smoke.transform.SetParent(transform, true); }
    }
    /// <summary>
    /// Starting at -1 makes the first Update apply the current opacity and emission settings.
    /// </summary>
    float lastOpacity = -1f, lastEmission = -1f;
    void Update()
    {
        // Mark expiry or consumption destroys the component, and OnDestroy then removes its
        // visuals.
        if (!target || target.IsDead() || !InnerCombustion.Marked(target)) { Destroy(this); return; }
        if (smoke)
        {
            // The particles simulate in world space, so the emitter is moved to follow the target.
            smoke.transform.position = target.GetCenterPoint();
            // The gradient is rebuilt only when the setting changes, which is why opacity edits
            // show immediately.
            if (lastOpacity != InnerCombustion.IgniteOpacity.Value) { lastOpacity = InnerCombustion.IgniteOpacity.Value; var color = smoke.colorOverLifetime; var gradient = new Gradient(); gradient.SetKeys([new GradientColorKey(Color.white,0), new GradientColorKey(Color.white,1)], [new GradientAlphaKey(0,0), new GradientAlphaKey(lastOpacity,.1f), new GradientAlphaKey(0,1)]); color.color = gradient; }
            if (lastEmission != InnerCombustion.IgniteEmission.Value) { lastEmission = InnerCombustion.IgniteEmission.Value; var emission = smoke.emission; emission.rateOverTime = lastEmission; }
        }
    }
    /// <summary>
    /// Disabling hides the visuals without destroying them. Destroying the component removes them
    /// completely.
    /// </summary>
    void OnDisable() { if (custom) custom.gameObject.SetActive(false); if (smoke) smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    void OnDestroy() { if (custom) Destroy(custom.gameObject); if (smoke) Destroy(smoke.gameObject); }
}

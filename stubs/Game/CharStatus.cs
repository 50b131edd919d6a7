// Stand-in for the game's status effects (StatusEffect, SE_Stats, SE_Frost, SE_Poison, SE_Burning) and the per-character manager SEMan: effects tick in plain rules, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [Flags] public enum StatusAttribute { None = 0 }
    public string m_name = "", m_tooltip = "", m_startMessage = "", m_stopMessage = "", m_repeatMessage = "";
    public Sprite m_icon;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft, m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public float m_repeatInterval, m_ttl;
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    [NonSerialized] public float m_time;
    protected Character m_character;
    protected bool m_stopped;
    protected float m_msgTimer;
    protected GameObject[] m_startEffectInstances = new GameObject[0];
    public StatusEffect Clone() { var c = Instantiate(this); c.name = name; return c; }
    public int NameHash() => name.GetStableHashCode();
    public bool IsStopped() => m_stopped;
    public virtual bool CanAdd(Character character) => true;
    public virtual void Setup(Character character)
    {
        m_character = character; m_stopped = false;
        if (!string.IsNullOrEmpty(m_startMessage)) ShowMessage(m_startMessageType, m_startMessage);
        TriggerStartEffects();
    }
    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_repeatInterval > 0f && !string.IsNullOrEmpty(m_repeatMessage)) { m_msgTimer += dt; if (m_msgTimer > m_repeatInterval) { m_msgTimer = 0f; ShowMessage(m_repeatMessageType, m_repeatMessage); } }
    }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    public virtual void Stop()
    {
        if (m_stopped) return; m_stopped = true;
        RemoveStartEffects();
        if (m_character) m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
        if (!string.IsNullOrEmpty(m_stopMessage)) ShowMessage(m_stopMessageType, m_stopMessage);
    }
    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (m_character && m_startEffects != null) m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, m_character.GetRadius() * 2f);
    }
    protected void RemoveStartEffects() { foreach (var go in m_startEffectInstances ?? new GameObject[0]) if (go) Destroy(go); m_startEffectInstances = new GameObject[0]; }
    void ShowMessage(MessageHud.MessageType type, string text) { if (m_character && m_character == Player.m_localPlayer) Player.m_localPlayer.Message(type, text); }
    // Hooks that other systems ask every active effect; the plain effect changes nothing.
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxFallSpeed(ref float maxSpeed) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval, m_healthPerTickMinHealthPercentage, m_healthPerTick, m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f, m_healthUpFront;
    public float m_staminaOverTime, m_staminaOverTimeDuration, m_staminaDrainPerSec, m_staminaUpFront;
    public float m_staminaRegenMultiplier = 1f, m_runStaminaDrainModifier;
    public float m_speedModifier, m_maxMaxFallSpeed, m_fallDamageModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    float m_tickTimer, m_healthOverTimeTimer, m_healthOverTimeTickHP, m_staminaOverTimeRate;
    int m_healthTicksDone, m_healthTicksTotal;
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_tickTimer = 0f; m_healthOverTimeTimer = 0f; m_healthTicksDone = 0;
        if (m_healthOverTime > 0f)
        {
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
            m_healthTicksTotal = m_healthOverTimeInterval > 0f && duration > 0f ? Mathf.Max(1, Mathf.RoundToInt(duration / m_healthOverTimeInterval)) : 1;
            m_healthOverTimeTickHP = m_healthOverTime / m_healthTicksTotal;
        }
        m_staminaOverTimeRate = m_staminaOverTime > 0f && m_staminaOverTimeDuration > 0f ? m_staminaOverTime / m_staminaOverTimeDuration : 0f;
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront, true);
        if (m_staminaUpFront > 0f) character.AddStamina(m_staminaUpFront);
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_character) return;
        if (m_tickInterval > 0f && m_healthPerTick != 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer -= m_tickInterval;
                if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
                else if (m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage) { var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Self }; hit.m_damage.m_damage = -m_healthPerTick; m_character.Damage(hit); }
            }
        }
        if (m_healthOverTime > 0f && m_healthTicksDone < m_healthTicksTotal)
        {
            float interval = m_healthTicksTotal > 1 ? (m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl) / m_healthTicksTotal : m_healthOverTimeInterval;
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer >= interval - 1e-4f) { m_healthOverTimeTimer -= interval; m_healthTicksDone++; m_character.Heal(m_healthOverTimeTickHP, true); }
        }
        if (m_staminaOverTimeRate > 0f && m_time <= m_staminaOverTimeDuration) m_character.AddStamina(m_staminaOverTimeRate * dt);
        if (m_staminaDrainPerSec > 0f) m_character.UseStamina(m_staminaDrainPerSec * dt);
    }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { drain += baseDrain * m_runStaminaDrainModifier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage += baseDamage * m_fallDamageModifier; if (damage < 0f) damage = 0f; }
    public override void ModifyMaxFallSpeed(ref float maxSpeed) { if (m_maxMaxFallSpeed > 0f && (maxSpeed <= 0f || m_maxMaxFallSpeed < maxSpeed)) maxSpeed = m_maxMaxFallSpeed; }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

public class SE_Frost : StatusEffect
{
    [Serializable] public class SlowMultiplier { public HitData.DamageModifier m_modifier; public float m_multiplier = 1f; }
    public float m_freezeTimeEnemy = 10f, m_freezeTimePlayer = 10f, m_minSpeedFactor = .4f;
    public List<SlowMultiplier> m_frostSlowMultipliers = new List<SlowMultiplier>();
    // Slows to m_minSpeedFactor of the base speed, weakened by the character's frost resistance.
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        var ch = character ? character : m_character;
        float scale = 1f;
        if (ch)
        {
            var mod = ch.GetDamageModifiers().m_frost;
            var listed = m_frostSlowMultipliers?.FirstOrDefault(m => m != null && m.m_modifier == mod);
            scale = listed != null ? listed.m_multiplier : HitData.DamageModifiers.Factor(mod) >= 1f ? 1f : HitData.DamageModifiers.Factor(mod);
        }
        float factor = Mathf.Lerp(1f, m_minSpeedFactor, Mathf.Clamp01(scale));
        speed -= baseSpeed * (1f - factor);
        if (speed < 0f) speed = 0f;
    }
    public void AddDamage(float damage) { if (damage > 0f) ResetTime(); }
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f, m_baseTTL = 2f, m_TTLPerDamagePlayer = 2f, m_TTLPerDamage = 2f, m_TTLPower = .5f;
    public EffectList m_tickEffect = new EffectList();
    float m_timer, m_damageLeft, m_damagePerHit;
    // A dose of poison: the damage is dealt in equal parts every interval over a lifetime that grows with the dose; a new dose keeps the tick rhythm.
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        float perDamage = m_character && m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * perDamage, m_TTLPower);
        int ticks = Mathf.Max(1, (int)(m_ttl / Mathf.Max(.01f, m_damageInterval)));
        m_damagePerHit = m_damageLeft / ticks; ResetTime();
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f || !m_character) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned, m_dodgeable = false, m_blockable = false };
        float dmg = Mathf.Min(m_damagePerHit, m_damageLeft); m_damageLeft -= dmg; hit.m_damage.m_damage = dmg;
        m_tickEffect.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
        m_character.ApplyDamage(hit, true, false);
    }
}

public class SE_Burning : StatusEffect
{
    // Read by the plug-in's reports; the stand-in's burning itself deals no damage over time.
    public float m_damageInterval = 1f;
    public EffectList m_tickEffect = new EffectList();
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode(),
        s_statusEffectFrost = "Frost".GetStableHashCode(), s_statusEffectLightning = "Lightning".GetStableHashCode();
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly List<StatusEffect> m_removeList = new List<StatusEffect>();
    readonly Character m_character;
    readonly ZNetView m_nview;
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int sourceId = -1)
    {
        if (nameHash == 0) return null;
        // A character owned by another peer gets the effect from its owner, not here.
        if (m_nview && m_nview.GetZDO() != null && !m_nview.IsOwner()) return null;
        var existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); existing.SetLevel(itemLevel, skillLevel); return existing; }
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
    }
    // Adds a copy of the template under the template's name; an effect of that name already present is renewed instead.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int sourceId = -1)
    {
        if (!statusEffect || !m_character) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); existing.SetLevel(itemLevel, skillLevel); return existing; }
        if (!statusEffect.CanAdd(m_character)) return null;
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash); if (!se) return false;
        return RemoveStatusEffect(se, quiet);
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!se || !m_statusEffects.Contains(se)) return false;
        m_statusEffects.Remove(se);
        se.Stop();
        return true;
    }
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet); }
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se && !se.IsStopped() && se.NameHash() == nameHash) return se; return null; }
    // Ticks every effect and drops the ones that are done.
    public void Update(float dt)
    {
        m_removeList.Clear();
        foreach (var se in m_statusEffects.ToArray())
        {
            if (!se) { m_removeList.Add(se); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeList.Add(se);
        }
        foreach (var se in m_removeList) { if (se) RemoveStatusEffect(se, true); else m_statusEffects.Remove(se); }
    }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToArray()) if (se) se.OnDamaged(hit, attacker); }
    public void ModifySpeed(float baseSpeed, ref float speed, Vector3 dir = default) { foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        if (minZero && drain < 0f) drain = 0f;
    }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifyStaminaRegen(ref staminaRegen); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifyFallDamage(baseDamage, ref damage); if (damage < 0f) damage = 0f; }
    public float GetMaxFallSpeed() { float max = 0f; foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifyMaxFallSpeed(ref max); return max; }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects.ToArray()) if (se) se.ModifyDamageMods(ref mods); }
}

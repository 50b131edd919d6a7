// Stand-in for the game's characters (Character, Humanoid, Player, PlayerController and their animation helpers), global namespace as the plug-in uses them: a plain simulation, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters simulate their own motion rather than leaving it to the physics engine. On the owner,
/// FixedUpdate samples the liquid level, probes the ground with raycasts, integrates velocity with
/// a fixed downward acceleration and writes the position into the ZDO. Hits run Damage, then
/// RPC_Damage, ApplyDamage and OnDeath, all in one process. Humanoid adds an inventory, slot-based
/// equipment and timed attacks, and Player adds stamina, hover and input handling, fed every
/// physics step by PlayerController. The animation and footstep helpers act only on the local
/// animator and local colliders.
/// </summary>
public interface IWaterInteractable { void SetLiquidLevel(float level, LiquidType type, Component liquidObj); }

public class WeakSpot : MonoBehaviour { public HitData.DamageModifiers m_damageModifiers; }

public class Character : MonoBehaviour, Hoverable, IDestructible, IWaterInteractable
{
    public enum Faction { Players, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, Boss, PlayerSpawned, TrainingDummy }
    static readonly List<Character> s_characters = new List<Character>();
    protected static readonly int s_animatorFalling = ZSyncAnimation.GetHash("falling"), s_onGround = ZSyncAnimation.GetHash("onGround"), s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed"),
        s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed"), s_inWater = ZSyncAnimation.GetHash("inWater");

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_aiSkipTarget, m_canSwim = true, m_flying;
    public float m_health = 10f, m_crouchSpeed = 2f, m_walkSpeed = 1.6f, m_speed = 4f, m_turnSpeed = 300f, m_runSpeed = 7f, m_runTurnSpeed = 300f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_flyTurnSpeed = 12f,
        m_acceleration = 1f, m_jumpForce = 8f, m_jumpForceForward, m_jumpStaminaUsage = 10f, m_airControl = .1f, m_swimDepth = 2f, m_swimSpeed = 2f, m_swimTurnSpeed = 100f,
        m_staggerDamageFactor;
    public Transform m_eye, m_head;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList(), m_waterEffects = new EffectList(), m_jumpEffects = new EffectList();
    public HitData.DamageModifiers m_damageModifiers;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;
    public Action<Vector3> m_onLand;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Collider m_collider, m_lastGroundCollider;
    protected Vector3 m_currentVel, m_moveDir, m_lookDir = Vector3.forward, m_pushForce;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected float m_lastGroundTouch, m_jumpTimer, m_maxAirAltitude = -10000f, m_swimTimer = 999f, m_liquidLevel = -10000f, m_cashedInLiquidDepth, m_standUp, m_staggerDamage, m_staggerTimer;
    protected LiquidType m_liquidType = LiquidType.Water;
    protected bool m_run, m_walk, m_crouchToggled, m_groundContact, m_dead, m_godMode, m_ghostMode, m_tamed, m_flyUp, m_flyDown;
    protected float m_stamina = 100f, m_staminaRegenTimer, m_localHealth = -1f, m_localMaxHealth = -1f;
    protected int m_level = 1;

    // ---- registry and lifecycle ----
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(); m_animEvent = GetComponentInChildren<CharacterAnimEvent>(); m_baseAI = GetComponent<BaseAI>();
        m_collider = GetComponent<Collider>(); m_seman = new SEMan(this, m_nview);
        if (m_body) m_body.useGravity = false;
        if (!m_eye) m_eye = Utils.FindChild(transform, "EyePos");
        m_lookDir = transform.forward; m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f); m_maxAirAltitude = transform.position.y;
        var z = Zdo(); if (z != null) { m_level = z.GetInt(ZDOVars.s_level, 1); if (m_nview.IsOwner() && z.GetFloat(ZDOVars.s_health, -1f) < 0f) z.Set(ZDOVars.s_health, GetMaxHealth()); }
    }
    protected virtual void Start() { }
    protected virtual void OnDestroy() { s_characters.Remove(this); m_seman?.RemoveAllStatusEffects(true); }
    public static List<Character> GetAllCharacters() { s_characters.RemoveAll(c => !c); return s_characters; }
    protected ZDO Zdo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    protected bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner() || !m_nview.HasOwner();
    public ZDOID GetZDOID() => Zdo() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this, m_nview);
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); Zdo()?.Set(ZDOVars.s_level, m_level); m_onLevelSet?.Invoke(m_level); }
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    // ---- health and stamina ----
    public float GetHealth() { var z = Zdo(); return z != null ? z.GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_localHealth < 0f ? GetMaxHealth() : m_localHealth; }
    public virtual void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth()); if (health < 0f) health = 0f;
        var z = Zdo(); if (z != null) z.Set(ZDOVars.s_health, health); else m_localHealth = health;
    }
    public float GetMaxHealth() { var z = Zdo(); return z != null ? z.GetFloat(ZDOVars.s_maxHealth, m_localMaxHealth < 0f ? m_health : m_localMaxHealth) : m_localMaxHealth < 0f ? m_health : m_localMaxHealth; }
    public void SetMaxHealth(float health) { m_localMaxHealth = health; Zdo()?.Set(ZDOVars.s_maxHealth, health); if (GetHealth() > health) SetHealth(health); }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public void Heal(float hp, bool showText = true) { if (hp <= 0f || IsDead()) return; SetHealth(GetHealth() + hp); }
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetStamina() => 0f;
    public virtual void AddStamina(float v) { }
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public bool IsDead() => m_dead;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGhostMode() => m_ghostMode;
    public bool IsTamed() { var z = Zdo(); return z != null ? z.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; Zdo()?.Set(ZDOVars.s_tamed, tamed); }

    // ---- positions ----
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up * GetHeight() * .5f;
    public Vector3 GetTopPoint() => m_collider ? new Vector3(m_collider.bounds.center.x, m_collider.bounds.max.y, m_collider.bounds.center.z) : transform.position + Vector3.up * GetHeight();
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * GetHeight() * .9f;
    public Vector3 GetHeadPoint() => m_head ? m_head.position : GetEyePoint();
    public float GetRadius() => m_collider is CapsuleCollider c ? c.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) : m_collider ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : .5f;
    public float GetHeight() => m_collider is CapsuleCollider c ? c.height * transform.lossyScale.y : m_collider ? m_collider.bounds.size.y : 1.8f;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : m_currentVel;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z); if (flat.sqrMagnitude > 1e-6f) m_lookYaw = Quaternion.LookRotation(flat);
    }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < .2f;
    public bool IsSwimming() => m_swimTimer < .5f;
    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public bool IsFlying() => m_flying;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > .01f && IsOnGround();
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InCutscene() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool InEmote() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool CanMove() => !IsStaggering() && !IsDead() && !InEmote();
    public virtual bool TakeInput() => true;
    public float GetLiquidLevel() => m_liquidLevel;
    public virtual void AddNoise(float range) { Zdo()?.Set(ZDOVars.s_noise, Mathf.Max(range, Zdo().GetFloat(ZDOVars.s_noise))); }
    public float GetNoiseRange() => Zdo() != null ? Zdo().GetFloat(ZDOVars.s_noise) : 0f;

    // ---- damage ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The hit travels as a copy, so the caller's HitData keeps its values for other targets.
        if (!m_nview || !m_nview.IsValid()) { RPC_Damage(ZDOMan.GetSessionID(), hit.Clone()); return; }
        // The damage goes to the owner of the character; a body owned by another peer is damaged there.
        if (m_nview.IsOwner() || !m_nview.HasOwner()) RPC_Damage(ZDOMan.GetSessionID(), hit.Clone());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDebugFlying() || IsDead() || !IsOwner() || GetHealth() <= 0f || IsTeleporting() || InCutscene()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && attacker && attacker.IsPlayer() && !hit.m_ignorePVP && (!IsPVPEnabled() || !attacker.IsPVPEnabled()) && attacker != this) return;
        GetSEMan().OnDamaged(hit, attacker);
        if (this is Humanoid h && hit.m_blockable && h.BlockAttack(hit, attacker)) return;
        if (m_baseAI && attacker) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        float poison = hit.m_damage.m_poison; hit.m_damage.m_poison = 0f;
        hit.ApplyResistance(GetDamageModifiers(hit.m_hitCollider ? hit.m_hitCollider.GetComponent<WeakSpot>() : null), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        ApplyDamage(hit, true, true, mod);
        if (poison > 0f && !IsDead() && ObjectDB.instance && ObjectDB.instance.GetStatusEffect("Poison".GetStableHashCode()))
        {
            var p = new HitData(); p.m_damage.m_poison = poison; p.ApplyResistance(GetDamageModifiers(), out _);
            if (p.m_damage.m_poison > 0f && GetSEMan().AddStatusEffect("Poison".GetStableHashCode(), true) is SE_Poison se) se.AddDamage(p.m_damage.m_poison);
        }
        // Frost left after resistances slows the target (Frost), lightning shocks it (Lightning).
        if (!IsDead() && hit.m_damage.m_frost > 0f && GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true) is SE_Frost frost) frost.AddDamage(hit.m_damage.m_frost);
        if (!IsDead() && hit.m_damage.m_lightning > 0f) GetSEMan().AddStatusEffect(SEMan.s_statusEffectLightning, true);
        if (!IsDead() && hit.m_statusEffectHash != 0 && GetSEMan().AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel) is StatusEffect applied && attacker) applied.SetAttacker(attacker);
        if (!IsDead() && hit.m_pushForce > 0f) { Vector3 push = hit.m_dir; push.y = 0f; m_pushForce += push.normalized * hit.m_pushForce; }
        if (!IsDead() && hit.m_staggerMultiplier > 0f && m_staggerDamageFactor > 0f) { m_staggerDamage += hit.GetTotalPhysicalDamage() * hit.m_staggerMultiplier; if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor) { m_staggerDamage = 0f; m_staggerTimer = 1f; } }
    }
    // Lowers health by the hit's total damage (modifiers were applied by the caller) and handles death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead()) return;
        float shown = hit.GetTotalDamage();
        if (triggerEffects && shown > 2f) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        float damage = hit.GetTotalDamage();
        float health = GetHealth() - damage;
        if (health <= 0f && (m_godMode || InGhostMode())) health = 1f;
        SetHealth(health);
        // showDamageText has no effect in this stub because the branch is empty, unlike the game,
        // which shows floating damage numbers for the hit.
        if (showDamageText && damage > 0f && IsPlayer() && this == Player.m_localPlayer) { }
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }
    protected virtual void OnDeath()
    {
        if (m_dead) return; m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
    public virtual bool IsPVPEnabled() => false;
    public virtual float GetBodyArmor() => 0f;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        var mods = weakspot ? weakspot.m_damageModifiers : m_damageModifiers;
        GetSEMan().ApplyDamageMods(ref mods);
        return mods;
    }

    // ---- physics step ----
    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        GetSEMan().Update(dt);
        if (IsDead()) return;
        // Health set to zero by any path (not only a hit) kills the character on its owner.
        if (IsOwner() && GetHealth() <= 0f) { OnDeath(); return; }
        if (IsOwner())
        {
            SetLiquidLevel(Floating.GetLiquidLevel(transform.position + Vector3.up * .1f, 1f, LiquidType.All), m_liquidType, null);
            CalculateLiquidDepth();
            UpdateWater(dt);
            UpdateGroundContact();
            UpdateMotion(dt);
            if (Zdo() is ZDO z) { z.SetPosition(transform.position); z.SetRotation(transform.rotation); }
        }
        else UpdateWater(dt);
        if (m_animEvent) m_animEvent.CustomFixedUpdate(dt);
    }
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj) { m_liquidLevel = level; m_liquidType = type; }
    public float CalculateLiquidDepth() { m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y); return m_cashedInLiquidDepth; }
    // Swim state: the swim timer restarts whenever the feet are deeper than the swim depth; swimming means it is below 0.5 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWater(float dt)
    {
        m_swimTimer += dt;
        if (m_canSwim && m_cashedInLiquidDepth > m_swimDepth) m_swimTimer = 0f;
        if (m_zanim && IsOwner()) m_zanim.SetBool(s_inWater, IsSwimming());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        m_jumpTimer += dt;
        Vector3 pos = transform.position;
        if (m_flying || IsDebugFlying()) { UpdateFlying(dt); return; }
        bool swimming = IsSwimming();
        ProbeGround(pos, out bool grounded, out RaycastHit ground);
        float speed = GetMoveSpeed(swimming);
        Vector3 dir = m_moveDir; dir.y = 0f; if (dir.sqrMagnitude > 1f) dir.Normalize();
        GetSEMan().ModifySpeed(speed, ref speed, dir);
        Vector3 wish = dir * speed;
        Vector3 vel = m_currentVel;
        float accel = grounded || swimming ? 1f : m_airControl;
        vel.x = Mathf.Lerp(vel.x, wish.x, Mathf.Clamp01(accel * 10f * dt * Mathf.Max(.1f, m_acceleration)));
        vel.z = Mathf.Lerp(vel.z, wish.z, Mathf.Clamp01(accel * 10f * dt * Mathf.Max(.1f, m_acceleration)));
        if (swimming)
        {
            float target = m_liquidLevel - m_swimDepth;
            vel.y = Mathf.Clamp((target - pos.y) / Mathf.Max(dt, .001f) * .2f, -2f, 2f);
            m_maxAirAltitude = pos.y; m_lastGroundTouch = 0f;
        }
        else if (grounded && vel.y <= .01f)
        {
            if (!m_groundContact) Landed(pos);
            m_groundContact = true; m_lastGroundTouch = 0f; m_lastGroundCollider = ground.collider;
            pos.y = ground.point.y; transform.position = pos; vel.y = 0f; m_maxAirAltitude = pos.y;
        }
        else
        {
            m_groundContact = false; m_lastGroundTouch += dt;
            vel.y -= 20f * dt;
            float maxFall = GetSEMan().GetMaxFallSpeed(); if (maxFall > 0f && vel.y < -maxFall) vel.y = -maxFall;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        AddPushbackForce(ref vel);
        m_currentVel = vel;
        // A kinematic body ignores velocity, so it stays where it is.
        if (!m_body) transform.position = pos + vel * dt; else if (!m_body.isKinematic) m_body.linearVelocity = vel;
        UpdateRotation(dt, dir);
        UpdateEyeRotation();
        if (m_zanim)
        {
            Vector3 local = transform.InverseTransformDirection(new Vector3(vel.x, 0f, vel.z));
            m_zanim.SetFloat(s_forwardSpeed, local.z); m_zanim.SetFloat(s_sidewaySpeed, local.x);
            m_zanim.SetBool(s_onGround, m_groundContact); m_zanim.SetBool(s_animatorFalling, !m_groundContact && !swimming && m_lastGroundTouch > .3f);
        }
    }
    protected virtual float GetMoveSpeed(bool swimming)
    {
        if (swimming) return m_swimSpeed;
        if (m_crouchToggled) return m_crouchSpeed;
        if (m_walk) return m_walkSpeed;
        return m_run ? m_runSpeed * GetRunFactor() : m_speed;
    }
    protected virtual float GetRunFactor() => 1f;
    void ProbeGround(Vector3 pos, out bool grounded, out RaycastHit best)
    {
        grounded = false; best = default; float reach = .5f + Mathf.Max(.05f, -m_currentVel.y * Time.fixedDeltaTime + .05f);
        int mask = 0; for (int l = 0; l < 32; l++) if (!Physics.GetIgnoreLayerCollision(gameObject.layer, l)) mask |= 1 << l;
        foreach (var h in Physics.RaycastAll(pos + Vector3.up * .5f, Vector3.down, reach, mask, QueryTriggerInteraction.Ignore))
        {
            if (!h.collider || h.collider.transform.IsChildOf(transform) || (m_body && h.collider.attachedRigidbody == m_body)) continue;
            var other = h.collider.GetComponentInParent<Character>(); if (other == this) continue;
            if (!grounded || h.distance < best.distance) { best = h; grounded = true; }
        }
    }
    // Ground contact as collisions report it, whatever moves the body: feet on or sunk into a collider below stand on it.
    void UpdateGroundContact()
    {
        if (m_flying || IsDebugFlying() || IsSwimming() || m_currentVel.y > .01f) return;
        Vector3 pos = transform.position;
        ProbeGround(pos, out bool grounded, out RaycastHit ground);
        if (!grounded) return;
        if (!m_groundContact) Landed(pos);
        m_groundContact = true; m_lastGroundTouch = 0f; m_lastGroundCollider = ground.collider;
        pos.y = ground.point.y; transform.position = pos; m_maxAirAltitude = pos.y; m_currentVel.y = 0f;
        if (m_body && !m_body.isKinematic && m_body.linearVelocity.y < 0f) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
    }
    void Landed(Vector3 pos)
    {
        float fall = m_maxAirAltitude - pos.y;
        m_onLand?.Invoke(pos);
        if (fall > 4f && !IsSwimming() && IsOwner())
        {
            float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            GetSEMan().ModifyFallDamage(damage, ref damage);
            if (damage > .5f) { var hit = new HitData { m_point = pos, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall }; hit.m_damage.m_damage = damage; Damage(hit); }
        }
    }
    void UpdateFlying(float dt)
    {
        float speed = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        GetSEMan().ModifySpeed(speed, ref speed, m_moveDir);
        Vector3 wish = m_moveDir * speed + (m_flyUp ? Vector3.up * speed : Vector3.zero) - (m_flyDown ? Vector3.up * speed : Vector3.zero);
        m_currentVel = Vector3.Lerp(m_currentVel, wish, Mathf.Clamp01(dt * 4f * Mathf.Max(.1f, m_acceleration)));
        AddPushbackForce(ref m_currentVel);
        if (!m_body) transform.position += m_currentVel * dt; else if (!m_body.isKinematic) m_body.linearVelocity = m_currentVel;
        m_groundContact = false; m_maxAirAltitude = transform.position.y;
        UpdateRotation(dt, m_moveDir); UpdateEyeRotation();
    }
    protected void UpdateRotation(float dt, Vector3 moveDir)
    {
        float turn = IsSwimming() ? m_swimTurnSpeed : m_flying ? m_flyTurnSpeed * 25f : m_run ? m_runTurnSpeed : m_turnSpeed;
        Quaternion target = IsPlayer() || moveDir.sqrMagnitude < .01f ? m_lookYaw : Quaternion.LookRotation(new Vector3(moveDir.x, 0f, moveDir.z));
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turn * dt);
    }
    protected void UpdateEyeRotation() { if (m_eye) m_eye.rotation = Quaternion.LookRotation(m_lookDir); }
    // Pushes the velocity once by the pending knock-back; the velocity kept from frame to frame then
    // fades it out as it turns back to the wished movement.
    protected void AddPushbackForce(ref Vector3 velocity)
    {
        if (m_pushForce.sqrMagnitude < 1e-4f) { m_pushForce = Vector3.zero; return; }
        velocity += m_pushForce; m_pushForce = Vector3.zero;
    }
    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack() || IsEncumbered() || IsSwimming() || m_jumpTimer < .3f)) return;
        if (!force && !HaveStamina(m_jumpStaminaUsage)) return;
        if (!force) UseStamina(m_jumpStaminaUsage);
        m_currentVel.y = m_jumpForce; m_currentVel += transform.forward * m_jumpForceForward; m_groundContact = false; m_lastGroundTouch = 1f; m_jumpTimer = 0f;
        if (m_body) m_body.linearVelocity = m_currentVel;
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_currentVel = vel; m_groundContact = false; m_lastGroundTouch = 1f; m_jumpTimer = 0f; m_maxAirAltitude = transform.position.y;
        if (m_body) m_body.linearVelocity = vel;
        if (effects) m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }
    public void StandUpOnNextGround() => m_standUp = 1f;
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList(), m_dropEffects = new EffectList(), m_consumeItemEffects = new EffectList(), m_equipEffects = new EffectList();
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem, m_trinketItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected Attack m_currentAttack;
    /// <summary>
    /// There is no parry here: m_blockTimer is counted up but never read, unlike the game, where a
    /// block raised just before the hit counts as a timed block with extra block power.
    /// </summary>
    protected float m_attackTimer, m_blockTimer = 9999f;
    protected bool m_blocking;
    protected VisEquipment m_visEquipment;
    bool m_defaultsGiven;
    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged += OnInventoryChanged;
    }
    protected override void Start() { base.Start(); if (!IsPlayer() && IsOwner()) GiveDefaultItems(); }
    // The attack runs at the animator's speed (a paused animator holds it) and strikes once its wind-up is over, unless the attacker died.
    protected virtual void Update()
    {
        if (m_attackTimer > 0f)
        {
            float step = Time.deltaTime * (m_animator ? m_animator.speed : 1f);
            m_attackTimer -= step;
            if (m_currentAttack != null && m_currentAttack.m_windUpTimer > 0f && (m_currentAttack.m_windUpTimer -= step) <= 0f && !IsDead()) m_currentAttack.Strike();
            if (m_attackTimer <= 0f) m_currentAttack = null;
        }
        m_blockTimer += Time.deltaTime;
    }
    public Inventory GetInventory() => m_inventory;
    void OnInventoryChanged()
    {
        foreach (var slot in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem, m_trinketItem })
            if (slot != null && !m_inventory.ContainsItem(slot)) UnequipItem(slot, false);
    }
    public void GiveDefaultItems()
    {
        if (m_defaultsGiven) return; m_defaultsGiven = true;
        var items = new List<GameObject>(m_defaultItems ?? new GameObject[0]);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) items.Add(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor != null && m_randomArmor.Length > 0) items.Add(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) items.Add(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0) items.AddRange(m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items ?? new GameObject[0]);
        foreach (var prefab in items) GiveDefaultItem(prefab);
    }
    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null; if (!drop) return null;
        var item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = 1;
        if (!m_inventory.AddItem(item)) return null;
        if (item.IsEquipable()) EquipItem(item, false);
        return item;
    }
    // Using an item: equipment toggles, food is eaten, anything else is offered to the hovered object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (this is Player p && p.GetHoverObject() is GameObject hover && hover && hover.GetComponentInParent<Interactable>() is Interactable it && it.UseItem(this, item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item, true); else if (inventory == m_inventory) EquipItem(item, true); return; }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && ConsumeItem(inventory, item)) return;
    }
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (shared.m_food > 0f) Heal(shared.m_food, true);
        if (shared.m_foodStamina > 0f) AddStamina(shared.m_foodStamina);
        if (shared.m_consumeStatusEffect) GetSEMan().AddStatusEffect(shared.m_consumeStatusEffect, true);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        inventory.RemoveOneItem(item);
        return true;
    }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item)) return item != null && IsItemEquiped(item);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_rightItem != null) UnequipItem(m_rightItem, false); if (m_leftItem != null) UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
                if (m_rightItem != null) UnequipItem(m_rightItem, false); if (m_leftItem != null) UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: if (m_chestItem != null) UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: if (m_legItem != null) UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: if (m_helmetItem != null) UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: if (m_shoulderItem != null) UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: if (m_utilityItem != null) UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: if (m_trinketItem != null) UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: if (m_ammoItem != null) UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) GetSEMan().AddStatusEffect(item.m_shared.m_equipStatusEffect, true);
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity);
        m_visEquipment?.SetItems(this);
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null; if (m_leftItem == item) m_leftItem = null; if (m_chestItem == item) m_chestItem = null; if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null; if (m_shoulderItem == item) m_shoulderItem = null; if (m_utilityItem == item) m_utilityItem = null; if (m_ammoItem == item) m_ammoItem = null; if (m_trinketItem == item) m_trinketItem = null;
        if (item.m_equipped && item.m_shared.m_equipStatusEffect) GetSEMan().RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        item.m_equipped = false;
        m_visEquipment?.SetItems(this);
    }
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item || m_trinketItem == item);
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
    public override bool InAttack() => m_currentAttack != null && m_attackTimer > 0f;
    public override bool IsBlocking() => m_blocking && !InAttack();
    public override float GetBodyArmor()
    {
        float a = 0f; foreach (var i in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (i != null) a += i.GetArmor(); return a;
    }
    // A block with stamina absorbs the hit's physical damage up to the blocker's block power.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || Vector3.Dot(hit.m_dir, transform.forward) > .5f) return false;
        var blocker = GetCurrentBlocker(); if (blocker == null) return false;
        float power = blocker.GetBlockPower(), total = hit.GetTotalDamage();
        if (!HaveStamina(m_blockStaminaDrain * .1f)) return false;
        UseStamina(m_blockStaminaDrain * Mathf.Clamp01(total / Mathf.Max(1f, power)));
        if (total <= power) { blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity); return true; }
        hit.m_damage.Modify(Mathf.Clamp01((total - power) / total)); return false;
    }
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        var template = weapon == null ? new Attack() : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None) return false;
        var attack = template.Clone();
        if (target) SetLookDir(target.GetCenterPoint() - GetEyePoint());
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack; m_attackTimer = Mathf.Max(Attack.WindUp + .1f, weapon?.m_shared.m_attackDuration ?? .6f);
        return true;
    }
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !drop.CanPickup(autoPickupDelay)) return false;
        var item = drop.m_itemData; if (item.m_dropPrefab == null && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        drop.OnPickedUp();
        if (autoequip && item.IsEquipable() && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) && m_rightItem == null) EquipItem(item, true);
        return true;
    }
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        var dropped = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return dropped;
    }
    public override void Jump(bool force = false) { if (!InAttack() || force) base.Jump(force); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static int s_attackMask;
    public float m_maxInteractDistance = 5f, m_staminaRegen = 5f, m_staminaRegenDelay = 1f, m_runStaminaDrain = 10f, m_dodgeStaminaUsage = 10f, m_baseStamina = 100f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    int m_placeRayMask, m_placeGroundRayMask, m_removeRayMask, m_interactMask;
    float m_queuedAttackTimer, m_queuedSecondAttackTimer, m_dodgeTimer, m_teleportTimer;
    bool m_autoRun, m_attack, m_secondaryAttack, m_teleporting;
    GameObject m_hovering;
    Character m_hoveringCreature;
    long m_playerID;
    string m_playerName = "Player";
    public Player() { m_faction = Faction.Players; m_health = 100f; m_name = "Human"; m_jumpForce = 8f; m_speed = 4f; m_runSpeed = 7f; m_swimDepth = 1.3f; }
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_stamina = GetMaxStamina();
        int Mask(params string[] names) => LayerMask.GetMask(names);
        if (s_attackMask == 0) s_attackMask = Mask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        m_placeRayMask = Mask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); m_placeGroundRayMask = Mask("terrain");
        m_removeRayMask = Mask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); m_interactMask = Mask("item", "piece", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        if (Zdo() is ZDO z) { m_playerID = z.GetLong(ZDOVars.s_playerID, 0L); m_playerName = z.GetString(ZDOVars.s_playerName, m_playerName); }
    }
    protected override void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; base.OnDestroy(); }
    public static List<Player> GetAllPlayers() { s_players.RemoveAll(p => !p); return s_players; }
    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerID);
    public void SetLocalPlayer() { m_localPlayer = this; if (m_nview && m_nview.IsValid()) m_nview.ClaimOwnership(); }
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (Zdo() is ZDO z) { z.Set(ZDOVars.s_playerID, playerID); z.Set(ZDOVars.s_playerName, name); }
    }
    public long GetPlayerID() => Zdo() is ZDO z ? z.GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => Zdo() is ZDO z ? z.GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public override string GetHoverName() => GetPlayerName();
    public override bool IsPlayer() => true;
    public override bool IsTeleporting() => m_teleporting;
    public bool InPlaceMode() => false;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0f;
    public GameObject GetHoverObject() => m_hovering;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }

    // ---- stamina ----
    public override float GetMaxStamina() => m_baseStamina;
    public override float GetStamina() => m_stamina;
    public override void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina()); }
    public override void UseStamina(float stamina) { if (stamina <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - stamina); m_staminaRegenTimer = m_staminaRegenDelay; }
    // God mode keeps the player alive; stamina is still spent and checked.
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;
    protected override float GetRunFactor() => GetRunSpeedFactor();

    // ---- emotes ----
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (!CanMove() && !InEmote() || InAttack() || IsDead()) return false;
        if (Zdo() is ZDO z) { z.Set(ZDOVars.s_emote, emote); z.Set(ZDOVars.s_emoteID, z.GetInt(ZDOVars.s_emoteID) + 1); z.Set(ZDOVars.s_emoteOneshot, oneshot); }
        return true;
    }
    public void StopEmote() { if (Zdo() is ZDO z && z.GetString(ZDOVars.s_emote) != "") { z.Set(ZDOVars.s_emote, ""); z.Set(ZDOVars.s_emoteID, z.GetInt(ZDOVars.s_emoteID) + 1); } }
    public override bool InEmote() => Zdo() is ZDO z && z.GetString(ZDOVars.s_emote) != "";
    public override bool CanMove() => !IsStaggering() && !IsDead() && !m_teleporting;

    // A teleport lasts half a second: the player is moved at once and IsTeleporting holds until Update ends it.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The game instead fades out, waits for the target area to load and only then moves the
        // player.
        if (IsDead() || m_teleporting) return false;
        m_teleporting = true; m_teleportTimer = .5f;
        transform.position = pos; transform.rotation = rot; m_currentVel = Vector3.zero; m_maxAirAltitude = pos.y; SetLookDir(rot * Vector3.forward);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        Zdo()?.SetPosition(pos);
        return true;
    }

    // ---- input ----
    public override bool TakeInput()
    {
        if (this != m_localPlayer || IsDead() || m_teleporting) return false;
        return !Jotunn.Managers.GUIManager.IsInputBlocked() && !(Console.instance && Console.IsVisible()) && !(Chat.instance && Chat.instance.HasFocus()) && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) { m_moveDir = Vector3.zero; return; }
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir.sqrMagnitude > .01f && m_autoRun && movedir.z < 0f) m_autoRun = false;
        if (m_autoRun && movedir.sqrMagnitude < .01f) movedir = Vector3.forward;
        Vector3 world = m_lookYaw * movedir; world.y = 0f; if (world.sqrMagnitude > 1f) world.Normalize();
        m_moveDir = CanMove() ? world : Vector3.zero;
        if (m_moveDir.sqrMagnitude > .01f && InEmote()) StopEmote();
        m_run = run; m_blocking = blockHold || block;
        m_attack = attack; m_secondaryAttack = secondaryAttack;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (dodge && IsOnGround() && HaveStamina(m_dodgeStaminaUsage)) { UseStamina(m_dodgeStaminaUsage); m_dodgeTimer = .5f; }
        if (jump) Jump();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        if (m_teleporting && (m_teleportTimer -= dt) <= 0f) m_teleporting = false;
        UpdateStaminaRegen(dt);
        if (this != m_localPlayer || IsDead()) return;
        bool input = TakeInput();
        UpdateHover();
        if (input)
        {
            for (int i = 1; i <= 8; i++) if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha0 + i)) || ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, false);
        }
        PlayerAttackInput(dt);
    }
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (IsDead() || !IsOwner() || !IsRunning() || m_godMode) return;
        float drain = m_runStaminaDrain;
        GetSEMan().ModifyRunStaminaDrain(drain, ref drain, m_moveDir, true);
        UseStamina(drain * Time.fixedDeltaTime); if (m_stamina <= 0f) m_run = false;
    }
    protected override float GetMoveSpeed(bool swimming) => m_run && !HaveStamina(0f) ? m_speed : base.GetMoveSpeed(swimming);
    void UpdateStaminaRegen(float dt)
    {
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        if (m_stamina < GetMaxStamina()) { float regen = m_staminaRegen * dt; GetSEMan().ModifyStaminaRegen(ref regen); AddStamina(regen); }
    }
    // Queues attacks from the controls and starts them when the player is free to attack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerAttackInput(float dt)
    {
        if (m_queuedAttackTimer > 0f) m_queuedAttackTimer -= dt;
        if (m_queuedSecondAttackTimer > 0f) m_queuedSecondAttackTimer -= dt;
        if (m_attack) { m_queuedAttackTimer = .5f; m_queuedSecondAttackTimer = 0f; }
        if (m_secondaryAttack) { m_queuedSecondAttackTimer = .5f; m_queuedAttackTimer = 0f; }
        m_attack = false; m_secondaryAttack = false;
        if (InAttack() || IsBlocking() || !CanMove() || InEmote()) return;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        else if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }
    // Hotbar slot i (1..8) is column i-1 of the inventory's first row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }
    void UpdateHover()
    {
        m_hovering = null; m_hoveringCreature = null;
        Vector3 origin = GetEyePoint(), dir = GameCamera.instance ? GameCamera.instance.transform.forward : m_lookDir;
        if (GameCamera.instance) origin = GameCamera.instance.transform.position;
        foreach (var h in Physics.RaycastAll(origin, dir, 50f, m_interactMask).OrderBy(h => h.distance))
        {
            if (!h.collider || h.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(GetEyePoint(), h.point) > m_maxInteractDistance) break;
            var ch = h.collider.GetComponentInParent<Character>(); if (ch) { m_hoveringCreature = ch; }
            var hov = h.collider.GetComponentInParent<Hoverable>() as Component; var inter = h.collider.GetComponentInParent<Interactable>() as Component;
            m_hovering = inter ? inter.gameObject : hov ? hov.gameObject : h.collider.gameObject; break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || IsDead()) return false;
        var drop = go.GetComponentInParent<ItemDrop>(); if (drop) return Pickup(drop.gameObject, true, false);
        var it = go.GetComponentInParent<Interactable>(); return it != null && it.Interact(this, hold, alt);
    }
    /// <summary>
    /// The dead player object stays in the scene and no tombstone is made, unlike the game, which
    /// creates a tombstone holding the inventory and removes the dead player.
    /// </summary>
    protected override void OnDeath()
    {
        if (m_dead) return; m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        GetSEMan().RemoveAllStatusEffects(true);
        Message(MessageHud.MessageType.Center, "You died");
    }
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1.5f, m_gamepadSens = 1f;
    public static bool m_invertMouse;
    Player m_character;
    ZNetView m_nview;
    void Awake() { m_character = GetComponent<Player>(); m_nview = GetComponent<ZNetView>(); }
    // Reads the game buttons and hands them to the player every physics step.
    void FixedUpdate()
    {
        if (!m_character || m_nview && m_nview.IsValid() && !m_nview.IsOwner() || m_character != Player.m_localPlayer) return;
        if (!TakeInput(false)) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f; if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f; if (ZInput.GetButton("Right")) move.x += 1f;
        Vector2 stick = ZInput.GetJoyLeftStick(); move.x += stick.x; move.z -= stick.y;
        if (move.sqrMagnitude > 1f) move.Normalize();
        bool attack = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"), attackHold = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
        bool second = ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack"), secondHold = ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack");
        bool block = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"), blockHold = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
        bool jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"), crouch = ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch");
        bool run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"), autoRun = ZInput.GetButtonDown("AutoRun"), dodge = blockHold && jump;
        if (dodge) jump = false;
        m_character.SetControls(move, attack, attackHold, second, secondHold, block, blockHold, jump, crouch, run, autoRun, dodge);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character && m_character.TakeInput();
}

/// <summary>
/// Parameters reach only the local animator, and the two dictionaries keep them where nothing reads
/// them, unlike the game, which also writes them to the ZDO so other peers animate the character
/// the same way.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;
    readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>(); readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    void Awake() { m_animator = GetComponentInChildren<Animator>(); }
    Animator Anim() { if (!m_animator) m_animator = GetComponentInChildren<Animator>(); return m_animator; }
    public static int GetHash(string name) => Animator.StringToHash(name);
    public void SetBool(int hash, bool value) { m_bools[hash] = value; if (Anim()) m_animator.SetBool(hash, value); }
    public void SetFloat(int hash, float value) { m_floats[hash] = value; if (Anim()) m_animator.SetFloat(hash, value); }
}

public class CharacterAnimEvent : MonoBehaviour
{
    Character m_character;
    Animator m_animator;
    float m_pauseTimer;
    void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>() ?? GetComponentInChildren<Animator>(); }
    // Driven by the character every physics step: holds the animator's pause for attack hit-stop,
    // otherwise runs the animator at normal speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_character || !m_animator) return;
        if (m_pauseTimer > 0f) m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f) m_animator.speed = 1f;
    }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand, m_rightHand;
    public string m_rightItem = "", m_leftItem = "";
    readonly Dictionary<string, GameObject> m_instances = new Dictionary<string, GameObject>();
    void Awake() { if (!m_bodyModel) m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>(true); }
    public void SetItems(Humanoid h)
    {
        string Name(ItemDrop.ItemData i) => i?.m_dropPrefab ? i.m_dropPrefab.name : "";
        m_rightItem = Name(h.m_rightItem); m_leftItem = Name(h.m_leftItem);
        Attach("right", h.m_rightItem, m_rightHand); Attach("left", h.m_leftItem, m_leftHand);
    }
    void Attach(string slot, ItemDrop.ItemData item, Transform hand)
    {
        if (m_instances.TryGetValue(slot, out var old) && old) Destroy(old); m_instances.Remove(slot);
        if (item?.m_dropPrefab == null || !hand) return;
        var model = item.m_dropPrefab.transform.Find("attach"); if (!model) return;
        var go = Instantiate(model.gameObject, hand, false); m_instances[slot] = go;
    }
}

public class FootStepCollider : MonoBehaviour { public FootStep.GroundMaterial m_material = FootStep.GroundMaterial.Default; }

public class FootStep : MonoBehaviour
{
    [Flags] public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Grass = 64, GenericGround = 128, Ashlands = 1024 }
    public enum MotionType { Jog = 1, Run = 2, Swimming = 16, Walk = 64 }
    [Serializable] public class StepEffect { public string m_name = ""; public MotionType m_motionType = MotionType.Jog; public GroundMaterial m_material = GroundMaterial.Default; public GameObject[] m_effectPrefabs = new GameObject[0]; }
    public List<StepEffect> m_effects = new List<StepEffect>();
    Character m_character;
    float m_distance;
    void Awake() { m_character = GetComponent<Character>(); }
    // The material under the character: the FootStepCollider of the ground it last touched, water when swimming, else terrain ground.
    public GroundMaterial GetGroundMaterial(Character character, Vector3 point)
    {
        if (character && character.IsSwimming()) return GroundMaterial.Water;
        foreach (var h in Physics.RaycastAll(point + Vector3.up * .5f, Vector3.down, 1f).OrderBy(h => h.distance))
        {
            if (!h.collider || (character && h.collider.transform.IsChildOf(character.transform))) continue;
            var fs = h.collider.GetComponentInParent<FootStepCollider>(); if (fs) return fs.m_material;
            return h.collider.gameObject.layer == LayerMask.NameToLayer("terrain") ? GroundMaterial.GenericGround : GroundMaterial.Default;
        }
        return GroundMaterial.None;
    }
    void FixedUpdate()
    {
        if (!m_character || !m_character.IsOnGround()) return;
        m_distance += new Vector3(m_character.GetVelocity().x, 0f, m_character.GetVelocity().z).magnitude * Time.fixedDeltaTime;
        if (m_distance < 1.5f) return; m_distance = 0f;
        var mat = GetGroundMaterial(m_character, transform.position);
        var motion = m_character.IsSwimming() ? MotionType.Swimming : m_character.IsRunning() ? MotionType.Run : MotionType.Jog;
        foreach (var e in m_effects) if (e != null && (e.m_material & mat) != 0 && (e.m_motionType & motion) != 0) foreach (var p in e.m_effectPrefabs ?? new GameObject[0]) if (p) Instantiate(p, transform.position, Quaternion.identity);
    }
}

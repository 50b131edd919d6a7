// Stand-in for the game's creature AI (BaseAI, MonsterAI) and taming: simple sense-chase-attack rules, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pathfinding { public enum AgentType { Humanoid = 1, Abomination } }

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f, m_randomMoveInterval = 5f, m_randomMoveRange = 4f;
    public bool m_avoidWater = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();
    protected Character m_character;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected bool m_alerted;
    protected float m_timeSinceHurt = 99999f, m_randomMoveUpdateTimer;
    protected Vector3 m_randomMoveTarget, m_spawnPoint;
    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>();
        m_spawnPoint = transform.position; m_randomMoveTarget = m_spawnPoint;
        if (m_nview && m_nview.IsValid()) { m_alerted = m_nview.GetZDO().GetBool("alert", false); }
    }
    protected virtual void OnDestroy() => s_instances.Remove(this);
    protected bool IsOwnerView() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    void FixedUpdate() { if (IsOwnerView() && m_character && !m_character.IsDead()) UpdateAI(Time.fixedDeltaTime); }
    // One AI step; false means the AI may not act now (not the owner, or dead).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (!IsOwnerView() || !m_character || m_character.IsDead()) return false;
        m_timeSinceHurt += dt;
        if (m_character.IsStaggering()) { StopMoving(); return false; }
        return true;
    }
    public virtual Character GetTargetCreature() => null;
    public virtual bool IsSleeping() => false;
    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }
    public virtual void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; if (attacker && IsEnemy(attacker)) SetAlerted(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool pa = a.IsPlayer() || a.IsTamed() || a.m_faction == Character.Faction.Players || a.m_faction == Character.Faction.PlayerSpawned;
        bool pb = b.IsPlayer() || b.IsTamed() || b.m_faction == Character.Faction.Players || b.m_faction == Character.Faction.PlayerSpawned;
        if (pa && pb) return a.IsPlayer() && b.IsPlayer() && a.IsPVPEnabled() && b.IsPVPEnabled();
        if (pa != pb) return true;
        if (a.m_faction == Character.Faction.TrainingDummy || b.m_faction == Character.Faction.TrainingDummy) return false;
        return false;
    }
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    // Heard only when the target's noise reaches this far and within the hearing range: a silent target is not heard.
    public bool CanHearTarget(Character target) => target && Vector3.Distance(target.transform.position, transform.position) <= Mathf.Min(m_hearRange > 9000f ? 0f : m_hearRange, target.GetNoiseRange());
    public bool CanSeeTarget(Character target)
    {
        if (!target || !m_character) return false;
        Vector3 eye = m_character.GetEyePoint(), center = target.GetCenterPoint(), to = center - eye;
        if (to.magnitude > m_viewRange) return false;
        if (!m_alerted && Vector3.Angle(new Vector3(to.x, 0f, to.z), transform.forward) > m_viewAngle * .5f) return false;
        foreach (var h in Physics.RaycastAll(eye, to.normalized, to.magnitude, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker"), QueryTriggerInteraction.Ignore))
            if (h.collider && !h.collider.transform.IsChildOf(target.transform) && !h.collider.transform.IsChildOf(transform) && h.distance < to.magnitude - .1f) return false;
        return true;
    }
    public bool CanSenseTarget(Character target) => target && !target.IsDead() && (CanHearTarget(target) || CanSeeTarget(target));
    public Character FindEnemy()
    {
        Character best = null; float bestDist = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(c) || !CanSenseTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position); if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }
    public void StopMoving() { if (m_character) { m_character.SetMoveDir(Vector3.zero); m_character.SetRun(false); } }
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f; if (dir.sqrMagnitude < 1e-6f) { StopMoving(); return; }
        dir.Normalize(); m_character.SetMoveDir(dir); m_character.SetRun(run); m_character.SetLookDir(dir);
    }
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position; to.y = 0f;
        if (to.magnitude <= dist) { StopMoving(); return true; }
        MoveTowards(to, run); return false;
    }
    public void LookAt(Vector3 point) { if (m_character) m_character.SetLookDir(point - m_character.GetEyePoint()); }
    public bool IsLookingAt(Vector3 point, float minAngle) { Vector3 to = point - transform.position; to.y = 0f; return Vector3.Angle(to, transform.forward) <= minAngle; }
    protected void RandomMovement(float dt)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval) { m_randomMoveUpdateTimer = 0f; Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange; m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y); }
        if (m_randomMoveRange <= 0f) { StopMoving(); return; }
        MoveTo(dt, m_randomMoveTarget, 1f, false);
    }
    public void Follow(GameObject go, float dt) { if (go) MoveTo(dt, go.transform.position, 3f, Vector3.Distance(go.transform.position, transform.position) > 10f); }
}


public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f, m_maxChaseDistance, m_minAttackInterval, m_wakeupRange = 5f;
    /// <summary>
    /// m_enableHuntPlayer and m_attackPlayerObjects are never read in this stub. The game uses them
    /// to send a monster after players it cannot sense and to let it attack player-built pieces.
    /// </summary>
    public bool m_enableHuntPlayer, m_attackPlayerObjects = true, m_sleeping;
    public EffectList m_wakeupEffects = new EffectList();
    Character m_targetCreature;
    float m_updateTargetTimer, m_updateWeaponTimer;
    protected override void Awake()
    {
        base.Awake();
        if (m_nview && m_nview.IsValid()) m_sleeping = m_nview.GetZDO().GetBool("sleeping", m_sleeping);
    }
    public override Character GetTargetCreature() => m_targetCreature;
    public override bool IsSleeping() => m_sleeping;
    GameObject m_follow;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false; m_wakeupEffects.Create(transform.position, transform.rotation);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("sleeping", false);
    }
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        if (attacker && IsEnemy(attacker) && (!m_targetCreature || !m_targetCreature.IsPlayer())) m_targetCreature = attacker;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            StopMoving();
            var near = FindEnemy();
            if (near && Vector3.Distance(near.transform.position, transform.position) < m_wakeupRange) Wakeup();
            return true;
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_alerted ? 1f : 2f;
            var enemy = FindEnemy();
            if (enemy) m_targetCreature = enemy;
            if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature) || m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_maxChaseDistance)) m_targetCreature = null;
            SetAlerted(m_targetCreature != null);
        }
        if (!m_targetCreature)
        {
            if (m_follow) { Follow(m_follow, dt); }
            else { RandomMovement(dt); }
            return true;
        }
        var humanoid = m_character as Humanoid;
        var weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        float dist = Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius();
        LookAt(m_targetCreature.GetCenterPoint());
        if (dist > range) { MoveTo(dt, m_targetCreature.transform.position, range * .8f, true); return true; }
        StopMoving();
        m_updateWeaponTimer -= dt;
        if (humanoid && m_updateWeaponTimer <= 0f && !humanoid.InAttack() && IsLookingAt(m_targetCreature.transform.position, 30f))
        {
            m_updateWeaponTimer = Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f);
            humanoid.StartAttack(m_targetCreature, false);
        }
        return true;
    }
}


/// <summary>
/// This stub has no feeding, taming timer or tameness progress: only Awake sets the creature tamed,
/// from m_startsTamed. The game tames a fed creature over its taming time.
/// </summary>
public class Tameable : MonoBehaviour, Interactable
{
    public float m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds;
    public bool m_startsTamed, m_commandable;
    public EffectList m_petEffect = new EffectList(), m_unSummonEffect = new EffectList();
    public List<string> m_randomStartingName = new List<string>();
    Character m_character;
    ZNetView m_nview;
    MonsterAI m_monsterAI;
    float m_ownerGoneTimer;
    void Awake()
    {
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed && m_character) m_character.SetTamed(true);
    }
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !m_character || !m_character.IsTamed()) return false; if (m_commandable) Command(user, true); else m_petEffect.Create(transform.position, transform.rotation); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    // Follow the commanding player, or stop following when already following them (that does not make them the summoner).
    public void Command(Humanoid user, bool message = true)
    {
        if (!m_nview || !m_nview.IsValid() || !user) return;
        var z = m_nview.GetZDO(); long id = user is Player p ? p.GetPlayerID() : 0L;
        bool follow = !(m_monsterAI && m_monsterAI.GetFollowTarget() == user.gameObject);
        if (m_monsterAI) m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        z.Set("follow", follow ? id : 0L);
        if (message && user is Player pl) pl.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " follows" : " stays"));
    }
    public Player GetSummoner() { if (!m_nview || !m_nview.IsValid()) return null; long id = m_nview.GetZDO().GetLong("summoner"); return id != 0L ? Player.GetPlayer(id) : null; }
    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || !m_character.IsTamed()) return;
        long follow = m_nview.GetZDO().GetLong("follow");
        var leader = follow != 0L ? Player.GetPlayer(follow) : null;
        if (leader && m_monsterAI && !m_monsterAI.GetFollowTarget()) m_monsterAI.SetFollowTarget(leader.gameObject);
        if (m_unsummonDistance <= 0f && m_unsummonOnOwnerLogoutSeconds <= 0f) return;
        var summoner = GetSummoner();
        long summonerId = m_nview.GetZDO().GetLong("summoner");
        if (summonerId != 0L && !summoner && m_unsummonOnOwnerLogoutSeconds > 0f) { m_ownerGoneTimer += Time.deltaTime; if (m_ownerGoneTimer > m_unsummonOnOwnerLogoutSeconds) UnSummon(); return; }
        m_ownerGoneTimer = 0f;
        if (summoner && m_unsummonDistance > 0f && Vector3.Distance(summoner.transform.position, transform.position) > m_unsummonDistance) UnSummon();
    }
    void UnSummon()
    {
        if (!m_character) return;
        m_unSummonEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

// Stand-in for the game's combat data and effects (HitData, EffectList, Attack, Projectile, Aoe, Skills): plain rules, not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Models the combat flow. Damage bundles are scaled, armored and resisted per type, and the
/// strongest protection wins when modifier sets merge. Attack.Start spends stamina and plays start
/// effects. Strike then either launches projectiles or damages each enemy inside a range and a
/// horizontal cone, using HitData built by MakeHit from the weapon. Each Projectile advances per
/// fixed step under gravity and drag, and sweeps for contacts only on the owning view; it then
/// bounces, or damages one target or an area, spawns follow-ups and destroys itself. Aoe re-checks
/// its radius each hit interval, hitting each object at most once per interval until its lifetime
/// ends.
/// </summary>
public class HitData
{
    [Flags] public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning, Freezing, Poisoned, Water, Self, Catapult }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public bool HaveDamage() => GetTotalDamage() + m_chop + m_pickaxe > 0f;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public void Add(DamageTypes o, int multiplier = 1) { m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier; }
        public override string ToString() => $"damage {m_damage} blunt {m_blunt} slash {m_slash} pierce {m_pierce} chop {m_chop} pickaxe {m_pickaxe} fire {m_fire} frost {m_frost} lightning {m_lightning} poison {m_poison} spirit {m_spirit}";
    }
    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() => this;
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop, DamageType.Pickaxe => m_pickaxe,
            DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };
        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break; case DamageType.Slash: m_slash = mod; break; case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break; case DamageType.Pickaxe: m_pickaxe = mod; break; case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break; case DamageType.Lightning: m_lightning = mod; break; case DamageType.Poison: m_poison = mod; break; case DamageType.Spirit: m_spirit = mod; break;
            }
        }
        // Order from weakest protection to strongest, used to merge modifier sets.
        static int Rank(DamageModifier m) => m switch { DamageModifier.VeryWeak => 0, DamageModifier.Weak => 1, DamageModifier.SlightlyWeak => 2, DamageModifier.Normal => 3, DamageModifier.SlightlyResistant => 4, DamageModifier.Resistant => 5, DamageModifier.VeryResistant => 6, DamageModifier.Immune => 7, _ => 8 };
        public void Apply(List<DamageModPair> pairs)
        {
            if (pairs == null) return;
            foreach (var p in pairs) foreach (DamageType t in new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce, DamageType.Chop, DamageType.Pickaxe, DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison, DamageType.Spirit })
                    if ((p.m_type & t) != 0 && (GetModifier(t) == DamageModifier.Normal || Rank(p.m_modifier) > Rank(GetModifier(t)) && GetModifier(t) != DamageModifier.Ignore)) SetModifier(t, p.m_modifier);
        }
        public static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => .5f, DamageModifier.VeryResistant => .25f, DamageModifier.SlightlyResistant => .75f, DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f, DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f
        };
        public override string ToString() => $"blunt {m_blunt} slash {m_slash} pierce {m_pierce} chop {m_chop} pickaxe {m_pickaxe} fire {m_fire} frost {m_frost} lightning {m_lightning} poison {m_poison} spirit {m_spirit}";
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true, m_blockable = true, m_ranged, m_ignorePVP;
    public short m_toolTier, m_itemLevel, m_weakSpot = -1;
    public float m_pushForce, m_eitrAdd, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillRaiseAmount = 1f, m_skillLevel, m_healthReturn, m_radius;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    // Scales every typed damage; the untyped m_damage part is left as it is.
    public void ApplyModifier(float multiplier)
    {
        m_damage.m_blunt *= multiplier; m_damage.m_slash *= multiplier; m_damage.m_pierce *= multiplier; m_damage.m_chop *= multiplier; m_damage.m_pickaxe *= multiplier;
        m_damage.m_fire *= multiplier; m_damage.m_frost *= multiplier; m_damage.m_lightning *= multiplier; m_damage.m_poison *= multiplier; m_damage.m_spirit *= multiplier;
    }
    // Armor lowers each typed damage d to d*d/(d+armor); the untyped part passes.
    public void ApplyArmor(float armor)
    {
        if (armor <= 0f) return;
        float A(float d) => d > 0f ? d * d / (d + armor) : d;
        m_damage.m_blunt = A(m_damage.m_blunt); m_damage.m_slash = A(m_damage.m_slash); m_damage.m_pierce = A(m_damage.m_pierce); m_damage.m_fire = A(m_damage.m_fire);
        m_damage.m_frost = A(m_damage.m_frost); m_damage.m_lightning = A(m_damage.m_lightning); m_damage.m_poison = A(m_damage.m_poison); m_damage.m_spirit = A(m_damage.m_spirit);
    }
    // Applies each type's modifier and reports the modifier of the largest changed part (Normal when none changed).
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal; float best = 0f;
        float R(float d, DamageModifier m, ref DamageModifier sig, ref float top) { if (d > 0f && m != DamageModifier.Normal && d > top) { top = d; sig = m; } return d * DamageModifiers.Factor(m); }
        m_damage.m_blunt = R(m_damage.m_blunt, modifiers.m_blunt, ref significantModifier, ref best); m_damage.m_slash = R(m_damage.m_slash, modifiers.m_slash, ref significantModifier, ref best);
        m_damage.m_pierce = R(m_damage.m_pierce, modifiers.m_pierce, ref significantModifier, ref best); m_damage.m_chop = R(m_damage.m_chop, modifiers.m_chop, ref significantModifier, ref best);
        m_damage.m_pickaxe = R(m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier, ref best); m_damage.m_fire = R(m_damage.m_fire, modifiers.m_fire, ref significantModifier, ref best);
        m_damage.m_frost = R(m_damage.m_frost, modifiers.m_frost, ref significantModifier, ref best); m_damage.m_lightning = R(m_damage.m_lightning, modifiers.m_lightning, ref significantModifier, ref best);
        m_damage.m_poison = R(m_damage.m_poison, modifiers.m_poison, ref significantModifier, ref best); m_damage.m_spirit = R(m_damage.m_spirit, modifiers.m_spirit, ref significantModifier, ref best);
    }
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
    public override string ToString() => $"hit {m_hitType} total {GetTotalDamage()} ({m_damage}) at {m_point}";
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab; public bool m_enabled = true, m_attach, m_follow, m_inheritParentRotation, m_randomRotation, m_scale;
        public int m_variant = -1; public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    // Places a copy of each enabled prefab at the point (attached to the parent when asked) and returns them.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || !e.m_prefab || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent && !string.IsNullOrEmpty(e.m_childTransform)) { var c = Utils.FindChild(parent, e.m_childTransform); if (c) parent = c; }
            Vector3 pos = parent && (e.m_attach || e.m_follow) ? parent.position : basePos;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : e.m_inheritParentRotation && parent ? parent.rotation : baseRot;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// Only some skill types are listed in this stub; the game's enum also defines types on the
    /// numbers between these.
    /// </summary>
    public enum SkillType { None = 0, Swords = 1, Clubs = 3, Blocking = 6, Unarmed = 11, Jump = 100, Run = 102, All = 999 }
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile, None, Area }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_hitFriendly;
    public float m_attackStamina = 10f, m_attackHitNoise = 30f, m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f, m_attackHeight = .6f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth, m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f, m_burstInterval;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public GameObject m_attackProjectile;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_burstEffect = new EffectList();
    public Attack Clone() => (Attack)MemberwiseClone();

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    // The attack animation's wind-up (seconds at the animator's speed) before the attack strikes or launches.
    internal const float WindUp = .5f;
    [NonSerialized] internal float m_windUpTimer = WindUp;
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina)) return false;
        character.UseStamina(m_attackStamina);
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }
    // Plain attack, at the end of the wind-up: melee hits every target within range in front of the attacker; ranged kinds launch the projectile.
    internal void Strike()
    {
        var character = m_character;
        if (m_attackProjectile) { FireProjectiles(); return; }
        Vector3 origin = character.transform.position + Vector3.up * m_attackHeight, fwd = character.GetLookDir(); fwd.y = 0f; if (fwd.sqrMagnitude < 1e-4f) fwd = character.transform.forward; fwd.Normalize();
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c == character || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - origin; float range = m_attackRange + c.GetRadius();
            if (to.magnitude > range || Vector3.Angle(fwd, new Vector3(to.x, 0f, to.z)) > Mathf.Max(m_attackAngle, 30f) * .5f) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(character, c)) continue;
            var hit = MakeHit(c.GetCenterPoint(), to.normalized);
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            c.Damage(hit);
        }
        m_triggerEffect.Create(character.transform.position, character.transform.rotation, character.transform);
    }
    HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var shared = m_weapon?.m_shared;
        var hit = new HitData { m_point = point, m_dir = dir, m_toolTier = (short)(shared?.m_toolTier ?? 0), m_pushForce = (shared?.m_attackForce ?? 0f) * m_forceMultiplier, m_backstabBonus = shared?.m_backstabBonus ?? 1f, m_staggerMultiplier = m_staggerMultiplier, m_skill = shared?.m_skillType ?? Skills.SkillType.Unarmed, m_dodgeable = shared?.m_dodgeable ?? true, m_blockable = shared?.m_blockable ?? true, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.m_damage = m_weapon != null ? m_weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 5f };
        hit.m_damage.Modify(m_damageMultiplier);
        if (shared?.m_attackStatusEffect) hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(m_character);
        return hit;
    }
    void FireProjectiles()
    {
        Vector3 origin = m_character.GetEyePoint() + m_character.GetLookDir() * .5f, aim = m_character.GetLookDir();
        if (m_character.GetBaseAI() is BaseAI ai && ai.GetTargetCreature() is Character t && t) aim = (t.GetCenterPoint() - origin).normalized;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy) * .1f, UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy) * .1f, 0f) * aim;
            var go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            var p = go.GetComponent<Projectile>();
            if (p) p.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, MakeHit(origin, dir), m_weapon, null);
        }
    }
}

public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);

public interface IProjectile
{
}

public class Projectile : MonoBehaviour, IProjectile
{
    public static int s_rayMaskSolids = 0;
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_attackForce, m_backstabBonus = 4f, m_healthReturn, m_ttl = 4f, m_hitNoise = 50f, m_gravity, m_drag, m_rayRadius, m_spawnOnHitChance = 1f, m_spawnProjectileMinVel = 2f, m_spawnProjectileMaxVel = 5f, m_spawnProjectileRandomDir, m_bouncePower = .85f, m_bounceRoughness = .3f, m_minBounceVel = .25f;
    public bool m_dodgeable, m_blockable, m_canHitWater, m_stayAfterHitStatic, m_stayAfterHitDynamic, m_staticHitOnly, m_groundHitOnly, m_spawnProjectileNewVelocity, m_spawnProjectileHemisphereDir, m_projectilesInheritHitData, m_onlySpawnedProjectilesDealDamage, m_divideDamageBetweenProjectiles, m_bounce, m_bounceOnWater, m_respawnItemOnHit, m_spawnOnCharacters = true, m_spawnOnTerrain = true, m_spawnOnWearNTear = true, m_aoeSkipWearNTear, m_spawnOnTtl, m_hitFriendly, m_hitOwner, m_noDamageFriendly;
    public string m_statusEffect = "";
    public int m_spawnCount = 1, m_maxBounces = 99, m_randomSpawnOnHitCount = 1;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList(), m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit, m_visual;
    public ItemDrop m_spawnItem;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public OnProjectileHit m_onHit;
    Character m_owner;
    int m_bounceCount;
    Vector3 m_vel;
    HitData m_originalHitData;
    ItemDrop.ItemData m_weapon, m_ammo;
    bool m_stopped;
    float m_lifetime;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (s_rayMaskSolids == 0) s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
    }
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo; m_lifetime = 0f;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            if (hitData.m_damage.HaveDamage()) m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; m_attackForce = hitData.m_pushForce; m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill; if (hitData.m_statusEffectHash != 0 && ObjectDB.instance && ObjectDB.instance.GetStatusEffect(hitData.m_statusEffectHash) is StatusEffect se) m_statusEffect = se.name;
        }
        if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
    }
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        var c = collider.GetComponentInParent<Character>(); if (c) return c.gameObject;
        var d = collider.GetComponentInParent<IDestructible>() as Component; if (d) return d.gameObject;
        var v = collider.GetComponentInParent<ZNetView>(); if (v) return v.gameObject;
        return collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }
    bool IsOwnerView() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    void FixedUpdate()
    {
        if (m_stopped) return;
        float dt = Time.fixedDeltaTime; m_lifetime += dt;
        if (m_lifetime > m_ttl)
        {
            if (m_spawnOnTtl) SpawnOnHit(null, transform.position, Vector3.up, null);
            Finish(); return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        if (m_drag > 0f) m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        Vector3 from = transform.position, step = m_vel * dt; float len = step.magnitude;
        if (len > 1e-6f && IsOwnerView())
        {
            int mask = s_rayMaskSolids != 0 ? s_rayMaskSolids : ~0;
            RaycastHit best = default; bool found = false;
            var hits = m_rayRadius > 0f ? Physics.SphereCastAll(from, m_rayRadius, step / len, len, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(from, step / len, len, mask, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (!h.collider) continue;
                var ch = h.collider.GetComponentInParent<Character>();
                // A projectile that may not hit friends passes through its owner's friends.
                if (ch && (ch == m_owner || ch.IsDead() || (!m_hitFriendly && m_owner && !BaseAI.IsEnemy(m_owner, ch)))) continue;
                if (h.collider.GetComponentInParent<Projectile>() == this) continue;
                if (!found || h.distance < best.distance) { best = h; found = true; }
            }
            float water = m_canHitWater ? Floating.GetLiquidLevel(from + step) : -10000f;
            if (m_canHitWater && water > -1000f && from.y + step.y <= water && (!found || from.y > water)) { transform.position = new Vector3(from.x + step.x, water, from.z + step.z); OnHit(null, transform.position, true, Vector3.up); return; }
            // A sphere that starts inside a collider reports no contact point (distance 0): it hits where it is.
            if (found) { Vector3 at = best.distance <= 0f ? from : best.point; transform.position = at; OnHit(best.collider, at, false, best.normal); return; }
        }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(m_vel);
    }
    void OnHit(Collider collider, Vector3 point, bool water, Vector3 normal)
    {
        GameObject target = FindHitObject(collider);
        Character ch = target ? target.GetComponent<Character>() : null;
        bool canDamage = !m_onlySpawnedProjectilesDealDamage;
        if (m_bounce && !ch && m_bounceCount < m_maxBounces && m_vel.magnitude > m_minBounceVel && (!water || m_bounceOnWater))
        {
            m_bounceCount++;
            Vector3 dir = Vector3.Reflect(m_vel.normalized, normal);
            if (m_bounceRoughness > 0f) dir = Vector3.Lerp(dir, UnityEngine.Random.onUnitSphere, m_bounceRoughness * .5f).normalized;
            m_vel = dir * m_vel.magnitude * m_bouncePower; transform.position = point + normal * .05f;
            return;
        }
        if (m_aoe > 0f && canDamage) DoAOE(point);
        else if (canDamage && target) DamageTarget(target, point);
        (water ? m_hitWaterEffects : m_hitEffects).Create(point, Quaternion.identity);
        SpawnOnHit(ch, point, normal, collider);
        m_onHit?.Invoke(collider, point, water);
        Finish();
    }
    HitData Hit(Vector3 point)
    {
        var hit = m_projectilesInheritHitData && m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage; hit.m_pushForce = m_attackForce; hit.m_backstabBonus = m_backstabBonus; hit.m_point = point; hit.m_dir = m_vel.normalized; hit.m_ranged = true; hit.m_skill = m_skill;
        hit.m_dodgeable = m_dodgeable; hit.m_blockable = m_blockable; hit.m_healthReturn = m_healthReturn; hit.m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
        if (m_owner) hit.SetAttacker(m_owner);
        return hit;
    }
    void DamageTarget(GameObject target, Vector3 point)
    {
        var ch = target.GetComponent<Character>();
        if (ch)
        {
            if (ch == m_owner && !m_hitOwner) return;
            if (m_owner && ch != m_owner && !BaseAI.IsEnemy(m_owner, ch) && (!m_hitFriendly || m_noDamageFriendly)) return;
            ch.Damage(Hit(point)); return;
        }
        var d = target.GetComponent<IDestructible>(); if (d != null) d.Damage(Hit(point));
    }
    void DoAOE(Vector3 point)
    {
        var done = new HashSet<GameObject>();
        foreach (var col in Physics.OverlapSphere(point, m_aoe))
        {
            var go = FindHitObject(col); if (!go || !done.Add(go)) continue;
            if (m_aoeSkipWearNTear && go.GetComponent<WearNTear>()) continue;
            var ch = go.GetComponent<Character>(); if (ch && (ch == m_owner || ch.IsDead())) continue;
            DamageTarget(go, point);
        }
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c && !done.Contains(c.gameObject) && c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), point) <= m_aoe + c.GetRadius()) { done.Add(c.gameObject); DamageTarget(c.gameObject, point); }
    }
    void SpawnOnHit(Character ch, Vector3 point, Vector3 normal, Collider collider)
    {
        if (ch && !m_spawnOnCharacters) return;
        if (!ch && collider && collider.GetComponentInParent<WearNTear>() && !m_spawnOnWearNTear) return;
        if (!ch && !m_spawnOnTerrain && (!collider || !collider.GetComponentInParent<WearNTear>())) return;
        if (m_spawnOnHit && UnityEngine.Random.value <= m_spawnOnHitChance)
            for (int i = 0; i < m_spawnCount; i++)
            {
                // Clear of the surface by the spawned projectile's own radius, so its first sweep does not start in it.
                var go = UnityEngine.Object.Instantiate(m_spawnOnHit, point + normal * (.1f + (m_spawnOnHit.GetComponent<Projectile>()?.m_rayRadius ?? 0f)), Quaternion.identity);
                var p = go.GetComponent<Projectile>();
                if (!p) continue;
                Vector3 dir = m_spawnProjectileNewVelocity ? UnityEngine.Random.onUnitSphere : m_vel.normalized;
                dir = Vector3.Lerp(dir, UnityEngine.Random.onUnitSphere, m_spawnProjectileRandomDir).normalized;
                if (m_spawnProjectileHemisphereDir && Vector3.Dot(dir, normal) < 0f) dir = -dir;
                var hit = m_projectilesInheritHitData ? Hit(point) : null;
                if (hit != null && m_divideDamageBetweenProjectiles && m_spawnCount > 0) hit.m_damage.Modify(1f / m_spawnCount);
                p.Setup(m_owner, dir * UnityEngine.Random.Range(m_spawnProjectileMinVel, m_spawnProjectileMaxVel), m_hitNoise, hit, m_weapon, m_ammo);
            }
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
            for (int i = 0; i < m_randomSpawnOnHitCount; i++) { var pick = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)]; if (pick) UnityEngine.Object.Instantiate(pick, point, Quaternion.identity); }
        m_spawnOnHitEffects.Create(point, Quaternion.identity);
    }
    void Finish()
    {
        m_stopped = true;
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "", m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public bool m_dodgeable, m_blockable, m_hitProps = true, m_hitCharacters = true, m_scaleDamageByDistance;
    public HitData.DamageTypes m_damage;
    public float m_attackForce, m_backstabBonus = 4f, m_radius = 4f, m_ttl = 4f, m_hitInterval = 1f;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    float m_timer, m_hitTimer;
    readonly HashSet<GameObject> m_hitList = new HashSet<GameObject>();
    void Start() { if (m_hitInterval <= 0f) CheckHits(); }
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime; m_timer += dt;
        if (m_hitInterval > 0f) { m_hitTimer -= dt; if (m_hitTimer <= 0f) { m_hitTimer = m_hitInterval; m_hitList.Clear(); CheckHits(); } }
        if (m_ttl > 0f && m_timer > m_ttl) UnityEngine.Object.Destroy(gameObject);
    }
    void CheckHits()
    {
        var seen = new HashSet<GameObject>();
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius()) continue;
            seen.Add(c.gameObject);
            if (!m_hitList.Add(c.gameObject)) continue;
            if (!m_hitCharacters) continue;
            Apply(c.gameObject, c.GetCenterPoint());
        }
        if (!m_hitProps) return;
        foreach (var col in Physics.OverlapSphere(transform.position, m_radius))
        {
            var go = Projectile.FindHitObject(col); if (!go || seen.Contains(go) || go.GetComponent<Character>() || !m_hitList.Add(go)) continue;
            if (go.GetComponent<IDestructible>() != null) Apply(go, col.ClosestPoint(transform.position));
        }
    }
    void Apply(GameObject go, Vector3 point)
    {
        var hit = new HitData { m_damage = m_damage, m_point = point, m_dir = (point - transform.position).normalized, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_toolTier = (short)m_toolTier, m_skill = m_skill, m_hitType = HitData.HitType.EnemyHit };
        if (m_scaleDamageByDistance) hit.m_damage.Modify(Mathf.Clamp01(1f - Vector3.Distance(point, transform.position) / Mathf.Max(.01f, m_radius)));
        var ch = go.GetComponent<Character>();
        string se = ch && ch.IsBoss() && m_statusEffectIfBoss != "" ? m_statusEffectIfBoss : ch && ch.IsPlayer() && m_statusEffectIfPlayer != "" ? m_statusEffectIfPlayer : m_statusEffect;
        if (!string.IsNullOrEmpty(se)) hit.m_statusEffectHash = se.GetStableHashCode();
        m_hitEffects.Create(point, Quaternion.identity);
        if (ch) ch.Damage(hit); else go.GetComponent<IDestructible>()?.Damage(hit);
    }
}

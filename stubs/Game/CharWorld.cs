// Stand-in for the game's damageable and usable world objects (trees, rocks, pieces, pickables, fire, timed objects): plain rules, not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Damageable objects (Destructible, TreeBase, TreeLog, MineRock, WearNTear) take the damage
/// CharHealth.Amount gives off health kept in the ZDO or a local field. At zero or below they play
/// their effects, spawn any leftover prefabs and remove themselves. The usable objects (Pickable,
/// Fireplace, PrivateArea) and the timers and spawners act on local fields or plain ZDO keys. In
/// these stubs, a hit on an object owned by another peer returns at once, while the game's damage
/// methods send the hit by RPC to the owner, who applies it.
/// </summary>
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }
public interface IDestructible { void Damage(HitData hit); DestructibleType GetDestructibleType(); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

// Health kept in the object's ZDO (key ZDOVars.s_health), or locally when it has no network view.
static class CharHealth
{
    public static ZDO Zdo(Component c) { var v = c ? c.GetComponent<ZNetView>() : null; return v && v.IsValid() ? v.GetZDO() : null; }
    public static bool Owner(Component c) { var v = c ? c.GetComponent<ZNetView>() : null; return !v || !v.IsValid() || v.IsOwner(); }
    public static float Get(Component c, float fallback) { var z = Zdo(c); return z != null ? z.GetFloat(ZDOVars.s_health, fallback) : fallback; }
    public static void Set(Component c, float value) { var z = Zdo(c); if (z != null) z.Set(ZDOVars.s_health, value); }
    public static void Remove(GameObject go) { if (ZNetScene.instance && Zdo(go.transform) != null) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go); }
    // Damage after the modifiers: chop, pickaxe, or every type but those two.
    public static float Amount(HitData hit, HitData.DamageModifiers mods, bool chop, bool pickaxe)
    {
        var h = hit.Clone(); h.ApplyResistance(mods, out _);
        float d = h.m_damage.m_damage + h.m_damage.m_blunt + h.m_damage.m_slash + h.m_damage.m_pierce + h.m_damage.m_fire + h.m_damage.m_frost + h.m_damage.m_lightning + h.m_damage.m_poison + h.m_damage.m_spirit;
        if (chop) d = h.m_damage.m_chop + h.m_damage.m_damage; if (pickaxe) d = h.m_damage.m_pickaxe + h.m_damage.m_damage + h.m_damage.m_blunt;
        return d;
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public Action m_onDestroyed, m_onDamaged;
    float m_localHealth = -1f; bool m_destroyed;
    public DestructibleType GetDestructibleType() => m_destructibleType;
    public float GetHealth() => CharHealth.Zdo(this) != null ? CharHealth.Get(this, m_health) : m_localHealth < 0f ? m_health : m_localHealth;
    public void Damage(HitData hit)
    {
        if (m_destroyed || !CharHealth.Owner(this)) return;
        if (hit.m_toolTier < m_minToolTier) return;
        // A tree takes chop; any other destructible (a rock) takes every type, pickaxe and chop included.
        float dmg = m_destructibleType == DestructibleType.Tree ? CharHealth.Amount(hit, m_damages, true, false) : CharHealth.Amount(hit, m_damages, false, false) + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg <= m_minDamageTreshold) return;
        float hp = GetHealth() - dmg; m_localHealth = hp; CharHealth.Set(this, hp);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform); m_onDamaged?.Invoke();
        if (hp <= 0f) Destroy();
    }
    public void Destroy()
    {
        if (m_destroyed) return; m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_spawnWhenDestroyed) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke(); CharHealth.Remove(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(), m_respawnEffect = new EffectList();
    public GameObject m_stubPrefab, m_logPrefab;
    public Transform m_logSpawnPoint;
    float m_localHealth = -1f; bool m_dead;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public float GetHealth() => CharHealth.Zdo(this) != null ? CharHealth.Get(this, m_health) : m_localHealth < 0f ? m_health : m_localHealth;
    public void Damage(HitData hit)
    {
        if (m_dead || !CharHealth.Owner(this) || hit.m_toolTier < m_minToolTier) return;
        float dmg = CharHealth.Amount(hit, m_damageModifiers, true, false);
        if (dmg <= 0f) return;
        float hp = GetHealth() - dmg; m_localHealth = hp; CharHealth.Set(this, hp);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (hp <= 0f)
        {
            m_dead = true; m_destroyedEffect.Create(transform.position, transform.rotation, transform);
            if (m_stubPrefab) UnityEngine.Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
            if (m_logPrefab) UnityEngine.Object.Instantiate(m_logPrefab, m_logSpawnPoint ? m_logSpawnPoint.position : transform.position + Vector3.up, transform.rotation);
            CharHealth.Remove(gameObject);
        }
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    float m_localHealth = -1f; bool m_dead;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public float GetHealth() => CharHealth.Zdo(this) != null ? CharHealth.Get(this, m_health) : m_localHealth < 0f ? m_health : m_localHealth;
    public void Damage(HitData hit)
    {
        if (m_dead || !CharHealth.Owner(this) || hit.m_toolTier < m_minToolTier) return;
        float dmg = CharHealth.Amount(hit, m_damages, true, false); if (dmg <= 0f) return;
        float hp = GetHealth() - dmg; m_localHealth = hp; CharHealth.Set(this, hp);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (hp <= 0f)
        {
            m_dead = true; m_destroyedEffect.Create(transform.position, transform.rotation, transform);
            if (m_subLogPrefab) foreach (var t in m_subLogPoints) if (t) UnityEngine.Object.Instantiate(m_subLogPrefab, t.position, t.rotation);
            CharHealth.Remove(gameObject);
        }
    }
}

public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    float m_localHealth = -1f; bool m_dead;
    public string GetHoverText() => m_name; public string GetHoverName() => m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealth() => CharHealth.Zdo(this) != null ? CharHealth.Get(this, m_health) : m_localHealth < 0f ? m_health : m_localHealth;
    public void Damage(HitData hit)
    {
        if (m_dead || !CharHealth.Owner(this) || hit.m_toolTier < m_minToolTier) return;
        float dmg = CharHealth.Amount(hit, m_damageModifiers, false, true); if (dmg <= 0f) return;
        float hp = GetHealth() - dmg; m_localHealth = hp; CharHealth.Set(this, hp);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (hp <= 0f) { m_dead = true; m_destroyedEffect.Create(transform.position, transform.rotation, transform); if (m_removeWhenDestroyed) CharHealth.Remove(gameObject); }
    }
}

// A rock of several parts; here it breaks as one, like MineRock.
public class MineRock5 : MineRock { }

public class Piece : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public EffectList m_placeEffect = new EffectList();
    public string GetHoverText() => m_name; public string GetHoverName() => m_name;
}

/// <summary>
/// Here a piece breaks only from damage and no structural support is computed, unlike the game,
/// where a piece that loses its support collapses.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Ancient }
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    public Action m_onDestroyed, m_onDamaged;
    float m_localHealth = -1f; bool m_dead;
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    void Awake() => s_allInstances.Add(this);
    void OnDestroy() => s_allInstances.Remove(this);
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealth() => CharHealth.Zdo(this) != null ? CharHealth.Get(this, m_health) : m_localHealth < 0f ? m_health : m_localHealth;
    public void Damage(HitData hit)
    {
        if (m_dead || !CharHealth.Owner(this)) return;
        float dmg = CharHealth.Amount(hit, m_damages, false, false) + hit.m_damage.m_chop + hit.m_damage.m_pickaxe; if (dmg <= 0f) return;
        float hp = GetHealth() - dmg; m_localHealth = hp; CharHealth.Set(this, hp);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform); m_onDamaged?.Invoke();
        if (hp <= 0f) Remove();
    }
    public void Remove() { if (m_dead) return; m_dead = true; m_destroyedEffect.Create(transform.position, transform.rotation, transform); m_onDestroyed?.Invoke(); CharHealth.Remove(gameObject); }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public int m_amount = 1;
    public string m_overrideName = "";
    public EffectList m_pickEffector = new EffectList();
    /// <summary>
    /// The picked state is a local flag that never resets, unlike the game, which keeps it in the
    /// ZDO and can let the pickable grow back after a respawn time.
    /// </summary>
    bool m_picked;
    public string GetHoverText() => GetHoverName(); public string GetHoverName() => m_overrideName != "" ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_picked || hold) return false;
        m_picked = true; m_pickEffector.Create(transform.position, Quaternion.identity);
        if (m_itemPrefab && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop)
        {
            var data = drop.m_itemData.Clone(); data.m_stack = m_amount; data.m_dropPrefab = m_itemPrefab;
            if (!(user && user.GetInventory().AddItem(data))) ItemDrop.DropItem(data, m_amount, transform.position + Vector3.up * .3f, Quaternion.identity);
        }
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(false); else CharHealth.Remove(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public string GetHoverText() => m_name + " " + GetFuel().ToString("0.0") + "/" + m_maxFuel; public string GetHoverName() => m_name;
    public float GetFuel() { var z = CharHealth.Zdo(this); return z != null ? z.GetFloat(ZDOVars.s_fuel, m_startFuel) : m_startFuel; }
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    public void SetFuel(float fuel) { var z = CharHealth.Zdo(this); if (z != null) z.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel)); else m_startFuel = Mathf.Clamp(fuel, 0f, m_maxFuel); }
    void Update() { if (m_enabledObject) m_enabledObject.SetActive(IsBurning()); if (!m_infiniteFuel && CharHealth.Owner(this) && GetFuel() > 0f) SetFuel(GetFuel() - Time.deltaTime / Mathf.Max(.01f, m_secPerFuel)); }
    /// <summary>
    /// Interacting does nothing in this stub, unlike the game, where interacting with a fire adds
    /// one piece of fuel from the user's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1); SetFuel(GetFuel() + 1f); m_fuelAddedEffects.Create(transform.position, transform.rotation); return true;
    }
}

public class Catapult : MonoBehaviour
{
    public float m_launchForce = 30f, m_preLaunchForce = 5f;
    public void LaunchCharacters(Vector3 dir)
    {
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c && Vector3.Distance(c.transform.position, transform.position) < 3f) c.ForceJump(dir.normalized * m_launchForce, true);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f, m_timeoutMin, m_timeoutMax;
    public bool m_triggerOnAwake;
    float m_started = -1f, m_span;
    void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Trigger(m_timeoutMax > m_timeoutMin ? UnityEngine.Random.Range(m_timeoutMin, m_timeoutMax) : m_timeout);
    public void Trigger(float timeout) { m_started = Time.time; m_span = timeout; }
    void Update() { if (m_started >= 0f && Time.time - m_started >= m_span) { m_started = -1f; CharHealth.Remove(gameObject); } }
}

public class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeoutMin = 1f, m_timeoutMax = 1f;
    public bool m_triggerOnAwake;
    float m_deadline = -1f;
    void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Trigger(UnityEngine.Random.Range(m_timeoutMin, Mathf.Max(m_timeoutMin, m_timeoutMax)));
    public void Trigger(float timeout) => m_deadline = Time.time + timeout;
    void Update()
    {
        if (m_deadline < 0f || Time.time < m_deadline) return;
        m_deadline = -1f; var c = GetComponent<Character>();
        if (c && !c.IsDead()) { var hit = new HitData(); hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 99999f; hit.m_hitType = HitData.HitType.Self; c.Damage(hit); }
        else CharHealth.Remove(gameObject);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1, m_maxToSpawn = 1, m_maxSpawned = 3;
    public float m_spawnRadius = 3f;
    public bool m_alertSpawnedCreature = true, m_setTamed, m_spawnOnAwake;
    public EffectList m_spawnEffects = new EffectList();
    void Awake() { if (m_spawnOnAwake) Spawn(); }
    public void Spawn()
    {
        int n = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < n; i++)
            foreach (var p in m_spawnPrefab)
            {
                if (!p) continue;
                Vector2 r = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
                var go = UnityEngine.Object.Instantiate(p, transform.position + new Vector3(r.x, 0f, r.y), Quaternion.identity);
                m_spawnEffects.Create(go.transform.position, Quaternion.identity);
                var ch = go.GetComponent<Character>(); if (ch && m_setTamed) ch.SetTamed(true);
                var ai = go.GetComponent<BaseAI>(); if (ai && m_alertSpawnedCreature) ai.SetAlerted(true);
            }
    }
}

// Loot on death: the stand-in creatures carry none, so the component only marks a creature as one that would drop loot.
public class CharacterDrop : MonoBehaviour { }

public class RandomMovement : MonoBehaviour
{
    public float m_frequency = 10f, m_movement = .1f;
    Vector3 m_base; bool m_init;
    void Update() { if (!m_init) { m_base = transform.localPosition; m_init = true; } float t = Time.time * m_frequency; transform.localPosition = m_base + new Vector3(Mathf.Sin(t), Mathf.Sin(t * 1.3f), Mathf.Sin(t * .7f)) * m_movement; }
}

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public EffectList m_flashEffect = new EffectList();
    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);
    public bool IsEnabled() { var z = CharHealth.Zdo(this); return z != null ? z.GetBool("enabled", m_enabledByDefault) : m_enabledByDefault; }
    /// <summary>
    /// Only the ward's creator is permitted in this stub, unlike the game, which also permits the
    /// players on the ward's list of permitted players.
    /// </summary>
    public bool IsPermitted(long playerID) { var z = CharHealth.Zdo(this); long creator = z != null ? z.GetLong("creator", 0L) : 0L; return playerID == creator; }
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(point.x, 0f, point.z), new Vector3(transform.position.x, 0f, transform.position.z)) < m_radius + radius;
    // True when no enabled ward of someone else covers the point for the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var a in s_allAreas) if (a && a.IsEnabled() && a.IsInside(point, radius) && !a.IsPermitted(id)) { if (flash) a.m_flashEffect.Create(a.transform.position, Quaternion.identity); return false; }
        return true;
    }
}

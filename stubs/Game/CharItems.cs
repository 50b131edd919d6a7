// Stand-in for the game's items (ItemDrop and its ItemData), inventories and containers: a plain grid of item stacks, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, TwoHandedWeaponLeft = 22, Trinket = 24 }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_toolTier;
            public float m_weight = 1f, m_food, m_foodStamina, m_armor = 10f, m_armorPerLevel = 1f,
                m_blockPower = 10f, m_blockPowerPerLevel,
                m_attackForce = 30f, m_backstabBonus = 4f, m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 5f, m_attackDuration = .6f;
            public bool m_teleportable = true, m_dodgeable, m_blockable;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect, m_attackStatusEffect, m_consumeStatusEffect;
            public EffectList m_hitEffect = new EffectList(), m_blockEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>()); return c; }
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder
                or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Tool or ItemType.Trinket or ItemType.Hands => true,
            _ => false
        };
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch or ItemType.Tool;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored in this stub, which adds only the per-level bonus for
        /// each quality step above 1, unlike the game, which also raises the damage with the world
        /// level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { var d = m_shared.m_damages; if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1); return d; }
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public override string ToString() => $"{m_shared.m_name} x{m_stack} q{m_quality} at {m_gridPos.x},{m_gridPos.y}";
    }

    static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    public EffectList m_pickupEffects = new EffectList();
    ZNetView m_nview;
    float m_spawnTime;
    bool m_pickedUp;
    void Awake()
    {
        s_instances.Add(this); m_nview = GetComponent<ZNetView>(); m_spawnTime = Time.time;
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = PrefabOf(Utils.GetPrefabName(gameObject));
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt("stack", -1) >= 0) Load();
    }
    void OnDestroy() => s_instances.Remove(this);
    static GameObject PrefabOf(string name)
    {
        var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!go && ZNetScene.instance) go = ZNetScene.instance.GetPrefab(name);
        return go && go.GetComponent<ItemDrop>() ? go : null;
    }
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user && user.Pickup(gameObject, true, false);
    public bool UseItem(Humanoid user, ItemData item) => false;
    public bool CanPickup(bool autoPickupDelay = true) => !m_pickedUp && (!autoPickupDelay || Time.time - m_spawnTime > .5f || !m_autoPickup);
    public void OnPickedUp()
    {
        m_pickedUp = true; m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
    // Writes the item's state into the network object so a copy elsewhere (or a reload) reads the same item.
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var z = m_nview.GetZDO();
        z.Set("durability", m_itemData.m_durability); z.Set("stack", m_itemData.m_stack); z.Set("quality", m_itemData.m_quality); z.Set("variant", m_itemData.m_variant);
        z.Set("crafterID", m_itemData.m_crafterID); z.Set("crafterName", m_itemData.m_crafterName); z.Set("worldLevel", m_itemData.m_worldLevel); z.Set("pickedUp", m_itemData.m_pickedUp);
        z.Set("dataCount", m_itemData.m_customData.Count); int i = 0;
        foreach (var kv in m_itemData.m_customData) { z.Set("data_" + i, kv.Key); z.Set("data__" + i, kv.Value); i++; }
    }
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var z = m_nview.GetZDO();
        m_itemData.m_durability = z.GetFloat("durability", m_itemData.m_durability); m_itemData.m_stack = z.GetInt("stack", m_itemData.m_stack); m_itemData.m_quality = z.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = z.GetInt("variant", m_itemData.m_variant); m_itemData.m_crafterID = z.GetLong("crafterID", m_itemData.m_crafterID); m_itemData.m_crafterName = z.GetString("crafterName", m_itemData.m_crafterName);
        m_itemData.m_worldLevel = z.GetInt("worldLevel", m_itemData.m_worldLevel); m_itemData.m_pickedUp = z.GetBool("pickedUp", m_itemData.m_pickedUp);
        int n = z.GetInt("dataCount", 0);
        if (n > 0 || m_itemData.m_customData == null) m_itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < n; i++) m_itemData.m_customData[z.GetString("data_" + i)] = z.GetString("data__" + i);
    }
    // Places a world copy of the item (amount of its stack) from its drop prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_dropPrefab = item.m_dropPrefab; drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_spawnTime = Time.time; drop.Save();
        return drop;
    }
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    /// <summary>
    /// The bkg sprite is dropped in this stub, unlike the game's Inventory, which keeps it as the
    /// grid's background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    /// <summary>
    /// In this stub, matchWorldLevel is ignored and stacks of every world level are counted, unlike
    /// the game, which also filters by world level when the flag is true.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    ItemDrop.ItemData FindFreeStack(string name, int quality, int worldLevel) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    int FreeStackSpace(string name, int quality, int worldLevel) => m_inventory.Where(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel).Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false; if (stack <= 0) stack = item.m_stack;
        int slots = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return FreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_worldLevel) + GetEmptySlots() * slots >= stack;
    }
    // Adds the item: first onto existing stacks of the same kind, then into the first empty cells.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        if (!CanAddItem(item)) return false;
        AddStacked(item);
        Changed(); return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item != null ? item.m_stack : 0, pos.x, pos.y);
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        if (there != null)
        {
            if (there == item || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount; Changed(); return true;
        }
        var copy = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
        copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy);
        Changed(); return true;
    }
    void AddStacked(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        while (left > 0)
        {
            var stack = FindFreeStack(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack == null) break;
            int move = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack); stack.m_stack += move; left -= move;
        }
        bool first = true;
        while (left > 0)
        {
            var slot = FindEmptySlot(true); if (slot.x < 0) break;
            var part = first ? item : item.Clone(); first = false;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize)); part.m_gridPos = slot; left -= part.m_stack;
            m_inventory.Add(part);
        }
    }
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(); return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        amount = Mathf.Min(amount, item.m_stack); item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(); return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, i.m_stack); i.m_stack -= take; amount -= take; if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item)) return;
        // An add that is refused leaves the item where it was.
        if (!CanAddItem(item) || !AddItem(item)) return;
        fromInventory.RemoveItem(item);
        item.m_equipped = false;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        if (there == item) return false;
        if (there != null && (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality))
        {
            // Different items swap places when the whole stack moves.
            if (amount != item.m_stack) return false;
            var from = item.m_gridPos;
            if (fromInventory == this) { there.m_gridPos = from; item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
            fromInventory.RemoveItem(item); RemoveItem(there);
            item.m_gridPos = new Vector2i(x, y); item.m_equipped = false; m_inventory.Add(item);
            there.m_gridPos = from; there.m_equipped = false; fromInventory.m_inventory.Add(there);
            Changed(); fromInventory.Changed(); return true;
        }
        if (fromInventory == this && there == null && amount == item.m_stack) { item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
        if (there != null && there.m_stack + amount > there.m_shared.m_maxStackSize) amount = there.m_shared.m_maxStackSize - there.m_stack;
        if (amount <= 0) return false;
        if (amount == item.m_stack && there == null) { fromInventory.RemoveItem(item); item.m_equipped = false; item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); Changed(); return true; }
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToArray())
        {
            if (!CanAddItem(item)) continue;
            fromInventory.RemoveItem(item); item.m_equipped = false; AddItem(item);
        }
        Changed();
    }
    // Moves into this inventory every item of fromInventory that this one already holds a stack of; returns how many moved.
    public int StackAll(Inventory fromInventory, bool animation = false)
    {
        int moved = 0;
        foreach (var item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name) || !CanAddItem(item)) continue;
            int n = item.m_stack; fromInventory.RemoveItem(item); AddItem(item); moved += n;
        }
        if (moved > 0) Changed();
        return moved;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();
    public void Save(ZPackage pkg)
    {
        pkg.Write(106); pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos); pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_customData.Count); foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
        }
    }
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt(), n = pkg.ReadInt();
        m_inventory.Clear();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>(); int dc = pkg.ReadInt(); for (int d = 0; d < dc; d++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab && ZNetScene.instance) prefab = ZNetScene.instance.GetPrefab(name);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) { Debug.LogWarning("Inventory: unknown item prefab " + name); continue; }
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
            item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = data; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse, m_loading;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_inventory == null) m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_items, "") != "") Load();
    }
    public Inventory GetInventory() => m_inventory;
    public string GetHoverText() => m_name + (IsInUse() ? " (in use)" : "");
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    public bool IsInUse() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_inUse) : m_inUse;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || IsInUse() == inUse) return;
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p) || p != Player.m_localPlayer || !InventoryGui.instance) return false;
        if (IsInUse() && !IsOwner()) return false;
        InventoryGui.instance.Show(this, 1);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    // Moves the local player's items that this container already stacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        var player = Player.m_localPlayer; if (!player) return;
        int moved = m_inventory.StackAll(player.GetInventory(), true);
        if (moved > 0) player.Message(MessageHud.MessageType.Center, "Stacked " + moved);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character)
    {
        if (!character || m_inventory.NrOfItems() == 0) return false;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }
    void OnContainerChanged() { if (!m_loading) Save(); }
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage(); m_inventory.Save(pkg); m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, ""); if (data == "") return;
        m_loading = true; try { m_inventory.Load(new ZPackage(data)); } finally { m_loading = false; }
    }
}

/*
 * Adds a second, eight-slot hotbar whose slots point at individual rune items kept inside bags in
 * the local player's inventory. Binding stores a per-item GUID plus the prefab name in the
 * player's custom data. Casting rescans the carried bags and accepts only one exact match. The
 * number-key hotbar call is intercepted while rune mode is on. A per-frame Tick builds, lays out
 * and refreshes the overlay canvas, aligned to the vanilla HotkeyBar. The overlay is re-laid below
 * the inventory's player panel while a rune bag is open for editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenteNix.Test;

// Separate hotkey bar with eight individual, user-chosen runes. A slot stores the rune's private
// identity because item UniqueId is not persisted by Valheim. The hotbar resolves the exact item
// from an open or carried rune bag while a press is being cast.
internal static class RuneHotbar
{
    /// <summary>
    /// IdentityKey names the GUID entry written into a rune's own custom data. BindingPrefix plus a
    /// slot index 0..7 names a player custom-data entry whose value is "guid|prefabName".
    /// </summary>
    internal const string IdentityKey = "RenteNix.RuneIdentity.v1", BindingPrefix = "RenteNix.RuneHotbar.v1.";
    internal static ConfigEntry<bool> Enabled; internal static ConfigEntry<KeyCode> ToggleKey;
    /// <summary>
    /// RuneMode decides whether number keys cast runes or use equipment. It is reset to false
    /// whenever CurrentPlayer changes, and whenever no slot is bound.
    /// </summary>
    internal static bool RuneMode; internal static Player CurrentPlayer; internal static GameObject CanvasObject; internal static RectTransform Panel;
    static RectTransform vanillaRect; static HotkeyBar vanillaBar;
    /// <summary>
    /// The arrays below are parallel and indexed by slot 0..7. The UI arrays are filled by
    /// CreateUI. bindings and prefabs mirror player custom data. available holds the matched item
    /// from the last Refresh.
    /// </summary>
    static readonly Image[] slotBackgrounds = new Image[8], icons = new Image[8];
    static readonly Text[] numbers = new Text[8], levels = new Text[8];
    static readonly ItemDrop.ItemData[] available = new ItemDrop.ItemData[8];
    static readonly string[] bindings = new string[8], prefabs = new string[8];
    internal static ConfigEntry<float> BackgroundOpacity, BarGap;
    static Text heading, equipmentHeading, hint; static Image runeIndicator, equipmentIndicator; static int hover = -1;
    internal static ConfigEntry<Color> RuneArrowColor, RuneOutlineColor, EquipmentArrowColor, EquipmentOutlineColor;
    static RectTransform runeFrame, equipmentFrame; static RectTransform shiftedContainer; static Vector2 containerPosition; static Font font;
    static float nextRefresh;
    static Image[] runeEdges, equipmentEdges; static Color appliedRuneEdge, appliedEquipmentEdge;
    /// <summary>
    /// Reflection handles for private game members: the input gate, the drag reset, and the current
    /// drag item and its source inventory.
    /// </summary>
    static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput"), SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem"), DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    /// <summary>
    /// Holds the frame of the last toggle, so that a second Update call in the same frame cannot
    /// flip RuneMode back.
    /// </summary>
    static int lastToggleFrame = -1;

    /// <summary>
    /// Cache entry for a closed bag: the two raw custom-data strings it was read from, and the
    /// inventory parsed from them.
    /// </summary>
    sealed class BagCache
    {
        internal string Saved;
        internal string Manifest;
        internal Inventory Contents;
    }

    /// <summary>
    /// Must run before any other member, because every path reads Enabled and the other config
    /// entries. The patches route number keys, poll the toggle key, block world drops over the bar,
    /// and speed up refresh on inventory changes.
    /// </summary>
    internal static void Initialize(Plugin host, Harmony harmony)
    {
        Enabled = host.Config.Bind("RuneHotbar", "Enabled", true, "Exibe a hotbar azul de oito atalhos para runas individuais nas bolsas carregadas.");
        BackgroundOpacity = host.Config.Bind("RuneHotbar", "BackgroundOpacity", 0.22f, new ConfigDescription("Opacidade do fundo dos slots (0 transparente, 1 opaco). Aplicada imediatamente.", new AcceptableValueRange<float>(0f, 1f)));
        BarGap = host.Config.Bind("RuneHotbar", "BarGap", 8f, new ConfigDescription("Espaco entre a barra de equipamentos e a barra de runas, em unidades da interface.", new AcceptableValueRange<float>(4f, 80f)));
        ToggleKey = host.Config.Bind("RuneHotbar", "ToggleKey", KeyCode.CapsLock, "Alterna entre equipamentos e runas. Independente do estado de maiusculas do Windows. Bloqueada ao digitar ou em menus.");
        RuneArrowColor = host.Config.Bind("RuneHotbar", "RuneArrowColor", new Color(0.2f, 0.7f, 1f, 1f), "Cor da seta das runas. Aplicada imediatamente.");
        RuneOutlineColor = host.Config.Bind("RuneHotbar", "RuneOutlineColor", new Color(0.2f, 0.7f, 1f, 0.85f), "Cor do contorno ativo das runas. Aplicada imediatamente.");
        EquipmentArrowColor = host.Config.Bind("RuneHotbar", "EquipmentArrowColor", new Color(1f, 0.76f, 0.22f, 1f), "Cor da seta dos equipamentos. Aplicada imediatamente.");
        EquipmentOutlineColor = host.Config.Bind("RuneHotbar", "EquipmentOutlineColor", new Color(1f, 0.76f, 0.22f, 0.85f), "Cor do contorno ativo dos equipamentos. Aplicada imediatamente.");
        harmony.Patch(AccessTools.Method(typeof(Player), "UseHotbarItem"), prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(RouteHotbar)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Update"), prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(PlayerUpdate)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnDropOutside"), prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(DropOutside)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"), postfix: new HarmonyMethod(typeof(RuneHotbar), nameof(InventoryChanged)));
    }

    internal static bool Supported(ItemDrop.ItemData item) => RuneRegistry.Supports(item);

    /// <summary>
    /// Runs at the start of most entry points, so a new or respawned player object reloads its own
    /// bindings and starts in equipment mode, with a refresh due immediately.
    /// </summary>
    internal static void EnsurePlayer(Player player)
    {
        if (CurrentPlayer == player) return;
        CurrentPlayer = player; RuneMode = false; ReloadBindings(); nextRefresh = 0f;
    }

    /// <summary>
    /// Rebuilds bindings and prefabs from the current player's custom data. A value must split into
    /// exactly two parts, and its first part must be a 32-hex-digit "N" GUID. Any other value
    /// leaves the slot unbound, as does a prefab name that itself contains a pipe.
    /// </summary>
    internal static void ReloadBindings()
    {
        for (var i = 0; i < 8; i++)
        {
            bindings[i] = prefabs[i] = null;
            available[i] = null;
            if (CurrentPlayer && CurrentPlayer.m_customData.TryGetValue(BindingPrefix + i, out var value))
            {
                var parts = value.Split('|');
                if (parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out _)) { bindings[i] = parts[0]; prefabs[i] = parts[1]; }
            }
        }
    }

    /// <summary>
    /// Returns the item's stored GUID. If the GUID is missing or not in "N" format, a new one is
    /// created and written into the item, so calling this changes the item.
    /// </summary>
    internal static string Identity(ItemDrop.ItemData item)
    {
        if (!item.m_customData.TryGetValue(IdentityKey, out var id) || !Guid.TryParseExact(id, "N", out _))
        {
            id = Guid.NewGuid().ToString("N"); item.m_customData[IdentityKey] = id;
        }
        return id;
    }

    /// <summary>
    /// A bind succeeds only for a single, supported, unstacked rune dragged from the currently open
    /// bag, and that bag must still be in the player's inventory. RuneBag.Save runs afterwards
    /// because Identity may just have written a new GUID into the rune inside that bag.
    /// </summary>
    internal static bool Bind(int slot, ItemDrop.ItemData item, Inventory source)
    {
        var player = Player.m_localPlayer; EnsurePlayer(player);
        if (slot < 0 || slot >= 8 || !player || !Enabled.Value || !Supported(item) || item.m_stack != 1 || source != RuneBag.Contents || RuneBag.OpenItem == null || !player.GetInventory().ContainsItem(RuneBag.OpenItem) || !source.ContainsItem(item)) return false;
        bindings[slot] = Identity(item); prefabs[slot] = item.m_dropPrefab.name;
        player.m_customData[BindingPrefix + slot] = bindings[slot] + "|" + prefabs[slot];
        RuneBag.Save(); nextRefresh = 0f; return true;
    }

    /// <summary>
    /// Removes the persisted entry and the cached state for one slot. Out-of-range slots and a
    /// missing player are ignored.
    /// </summary>
    internal static void Clear(int slot)
    {
        if (!CurrentPlayer || slot < 0 || slot >= 8) return;
        CurrentPlayer.m_customData.Remove(BindingPrefix + slot);
        bindings[slot] = prefabs[slot] = null; available[slot] = null;
    }

    /// <summary>
    /// Returns null for an unbound or out-of-range slot. Otherwise it scans every carried bag on
    /// each call.
    /// </summary>
    internal static ItemDrop.ItemData Resolve(Player player, int slot)
    {
        EnsurePlayer(player); if (!player || slot < 0 || slot >= 8 || bindings[slot] == null) return null;
        return Match(Collect(player), slot);
    }

    /// <summary>
    /// Gathers the items inside every bag in the player's inventory. The bags themselves are not
    /// included.
    /// </summary>
    static List<ItemDrop.ItemData> Collect(Player player)
    {
        var list = new List<ItemDrop.ItemData>(); if (!player) return list;
        var carried = new List<ItemDrop.ItemData>();
        // ToArray takes a snapshot, so reading a bag cannot disturb the enumeration.
        foreach (var bag in player.GetInventory().GetAllItems().Where(RuneBag.IsBag).ToArray())
        {
            carried.Add(bag);
            Inventory contents;
            // The open bag uses its live contents, so unsaved edits count. Other bags go through
            // the cache. A bag that throws while reading is dropped from the cache and skipped,
            // rather than failing the whole scan.
            try { using (UpdateProfiler.Measure(3)) contents = bag == RuneBag.OpenItem && RuneBag.Contents != null ? RuneBag.Contents : ReadCached(bag); } catch { bagCache.Remove(bag); continue; }
            list.AddRange(contents.GetAllItems());
        }
        // Pruning runs only when the cache holds more entries than bags carried, so entries for
        // bags dropped or moved elsewhere are released.
        if (bagCache.Count > carried.Count)
            foreach (var stale in bagCache.Keys.Where(k => !carried.Contains(k)).ToArray()) bagCache.Remove(stale);
        return list;
    }

    /// <summary>
    /// Re-parses a bag only when its saved contents string or its prefab manifest string differs,
    /// by ordinal comparison, from the strings cached for that same bag object. Otherwise it
    /// returns the cached inventory.
    /// </summary>
    static Inventory ReadCached(ItemDrop.ItemData bag)
    {
        bag.m_customData.TryGetValue("RenteNix.RuneBag.v1", out var saved); bag.m_customData.TryGetValue("RenteNix.RuneBag.prefabs.v1", out var manifest);
        if (bagCache.TryGetValue(bag, out var cached) && string.Equals(cached.Saved, saved, StringComparison.Ordinal) && string.Equals(cached.Manifest, manifest, StringComparison.Ordinal)) return cached.Contents;
        var contents = RuneBag.Read(bag); bagCache[bag] = new BagCache { Saved = saved, Manifest = manifest, Contents = contents }; return contents;
    }

    static readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData, BagCache> bagCache = new();
    /// <summary>
    /// Reports whether some slot bound to this prefab currently resolves to a unique carried item.
    /// It collects bag contents lazily, only once a slot's prefab matches, and reuses that list for
    /// later slots.
    /// </summary>
    internal static bool BoundAndAvailable(Player player, string prefab)
    {
        EnsurePlayer(player);
        if (!Enabled.Value || !player || player != Player.m_localPlayer) return false;
        List<ItemDrop.ItemData> items = null;
        for (var i = 0; i < 8; i++)
            if (bindings[i] != null && prefabs[i] == prefab)
            {
                items ??= Collect(player);
                if (Match(items, i) != null) return true;
            }
        return false;
    }

    /// <summary>
    /// An item matches when it is supported and unstacked, and both its GUID and its drop prefab
    /// name equal the slot's. A second match returns null, so two copies sharing one GUID make the
    /// slot unavailable rather than picking one arbitrarily.
    /// </summary>
    static ItemDrop.ItemData Match(List<ItemDrop.ItemData> items, int slot)
    {
        ItemDrop.ItemData found = null;
        if (bindings[slot] == null) return null;
        foreach (var item in items)
            if (Supported(item) && item.m_stack == 1 && item.m_customData.TryGetValue(IdentityKey, out var id) && id == bindings[slot] && item.m_dropPrefab.name == prefabs[slot])
            {
                if (found != null) return null; found = item;
            }
        return found;
    }

    static bool InWorld => ZNet.instance;
    /// <summary>
    /// Input counts only in a running world with the HUD present, when the player's own TakeInput
    /// allows it, with no radial or build-piece menu open and the cursor hidden.
    /// </summary>
    internal static bool CanUseInput(Player player) =>
        player && Hud.instance && InWorld && (bool)TakeInput.Invoke(player, null) && !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && !Cursor.visible;
    static bool HasBindings => bindings.Any(id => !string.IsNullOrEmpty(id));
    /// <summary>
    /// Flips RuneMode only when at least one slot is bound and input is usable. The return value
    /// reports whether a flip happened.
    /// </summary>
    internal static bool Toggle(Player player)
    {
        EnsurePlayer(player);
        if (!Enabled.Value || !HasBindings || !CanUseInput(player)) return false;
        RuneMode = !RuneMode; nextRefresh = 0f;
        return true;
    }

    /// <summary>
    /// Harmony prefix on Player.Update. It returns void, so the original Update always runs
    /// afterwards.
    /// </summary>
    static void PlayerUpdate(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        EnsurePlayer(__instance);
        if (Input.GetKeyDown(ToggleKey.Value) && lastToggleFrame != Time.frameCount) { lastToggleFrame = Time.frameCount; Toggle(__instance); }
    }

    /// <summary>
    /// Harmony prefix on UseHotbarItem, where __0 is the 1-based hotbar index, so key 1 casts slot
    /// 0. While rune mode is on it always returns false, so the equipment item is never used, even
    /// when input is blocked and nothing is cast.
    /// </summary>
    static bool RouteHotbar(Player __instance, int __0)
    {
        if (__instance != Player.m_localPlayer) return true;
        EnsurePlayer(__instance);
        if (!HasBindings) RuneMode = false;
        if (!Enabled.Value || !RuneMode) return true;
        if (CanUseInput(__instance)) Cast(__instance, __0 - 1);
        return false;
    }

    /// <summary>
    /// Refuses to cast when the player is dead, in a cutscene, teleporting or not the local player.
    /// A slot that resolves to nothing shows a message instead of casting.
    /// </summary>
    internal static bool Cast(Player player, int slot)
    {
        if (!Enabled.Value || !InWorld || !player || player != Player.m_localPlayer || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return false;
        var item = Resolve(player, slot);
        if (item == null) { MagicSystem.Say(player, "Runa indisponivel: mantenha este exemplar em uma bolsa no inventario."); return false; }
        // Casting any other rune ends an active vine swarm first.
        if (VineSwarm.Active && item.m_dropPrefab.name != "RenteNix_VineSwarmRune") VineSwarm.Stop();
        return RuneRegistry.Cast(player, item);
    }

    /// <summary>
    /// Zeroing nextRefresh makes the next Tick refresh at once, instead of waiting out the 0.25 s
    /// throttle.
    /// </summary>
    static void InventoryChanged() => nextRefresh = 0f;
    /// <summary>
    /// Harmony prefix: returning false skips OnDropOutside, so an item released over the visible
    /// bar stays held instead of being dropped into the world.
    /// </summary>
    static bool DropOutside() => !OverPanel();

    static bool OverPanel() => Enabled.Value && Panel && Panel.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(Panel, Input.mousePosition);

    /// <summary>
    /// Binds whatever the inventory GUI is dragging, read through reflection. On success the drag
    /// is cleared by calling SetupDragItem with null, null and 1, and the icons are refreshed. With
    /// nothing dragged, a failure stays silent.
    /// </summary>
    internal static bool BindDragged(int slot)
    {
        if (!InventoryGui.IsVisible() || !InventoryGui.instance) return false;
        var item = DragItem.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
        var source = DragInventory.GetValue(InventoryGui.instance) as Inventory;
        var bound = Bind(slot, item, source);
        if (bound) { SetupDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 }); Refresh(); }
        else if (item != null) MagicSystem.Say(Player.m_localPlayer, "Arraste uma das oito runas do mod de uma bolsa carregada.");
        return bound;
    }

    /// <summary>
    /// Acts only while the inventory is open. A right click unbinds the slot, and any other click
    /// tries to bind the dragged item.
    /// </summary>
    internal static void Click(int slot, bool right)
    {
        if (!InventoryGui.IsVisible()) return;
        if (right) { Clear(slot); Refresh(); }
        else BindDragged(slot);
    }

    internal static void Hover(int slot) => hover = slot;

    /// <summary>
    /// Per-call driver of the overlay. Without the mod enabled, a local player or a HUD, it tears
    /// the UI down. Otherwise it builds the UI if needed, decides visibility, lays out, refreshes
    /// on a throttle and updates labels and colours.
    /// </summary>
    internal static void Tick()
    {
        var player = Player.m_localPlayer; EnsurePlayer(player);
        if (!Enabled.Value || !player || !Hud.instance) { RuneMode = false; DestroyUI(); return; }
        if (!CanvasObject) CreateUI(); if (!CanvasObject) return;
        if (!HasBindings) RuneMode = false;
        // The bar is hidden while the inventory is open, unless a rune bag is open in it. It also
        // needs either a bound slot or an open bag, so an empty bar appears only for editing.
        var show = !player.IsDead() && !player.InCutscene() && !player.IsTeleporting() && Hud.instance.m_rootObject.activeInHierarchy && (!InventoryGui.IsVisible() || RuneBag.IsOpenInInventory) && (HasBindings || RuneBag.IsOpenInInventory);
        CanvasObject.SetActive(show);
        // Hiding puts back any inventory container that Layout moved down, and forgets the hovered
        // slot.
        if (!show) { RestoreContainer(); hover = -1; return; }
        using (UpdateProfiler.Measure(0)) Layout();
        // Refresh costs a bag scan, so it runs at most every 0.25 s of unscaled time. Setting
        // nextRefresh to 0 forces the next call to refresh.
        if (Time.unscaledTime >= nextRefresh) { using (UpdateProfiler.Measure(1)) Refresh(); nextRefresh = Time.unscaledTime + 0.25f; }
        using (UpdateProfiler.Measure(5))
        {
            // The key combines the mode and the numeric key code. Example: rune mode with KeyCode
            // 301 gives "1301". The heading string is rebuilt only when that key changes.
            var headingKey = (RuneMode ? "1" : "0") + (int)ToggleKey.Value;
            if (headingKey != RuneHotbar.headingKey) { RuneHotbar.headingKey = headingKey; heading.text = (RuneMode ? "RUNAS ATIVAS" : "RUNAS") + "  ·  " + ToggleKey.Value; }
            equipmentHeading.text = RuneMode ? "EQUIPAMENTOS" : "EQUIPAMENTOS ATIVOS";
        }
        using (UpdateProfiler.Measure(6))
        {
            runeIndicator.color = RuneArrowColor.Value; runeIndicator.gameObject.SetActive(RuneMode);
            equipmentIndicator.color = EquipmentArrowColor.Value; equipmentIndicator.gameObject.SetActive(!RuneMode && !InventoryGui.IsVisible());
            // Edge images are fetched once per UI build and recoloured only when the configured
            // outline colour differs from the one last applied.
            if (runeEdges == null || appliedRuneEdge != RuneOutlineColor.Value) { runeEdges ??= runeFrame.GetComponentsInChildren<Image>(true); appliedRuneEdge = RuneOutlineColor.Value; foreach (var edge in runeEdges) edge.color = appliedRuneEdge; }
            if (equipmentEdges == null || appliedEquipmentEdge != EquipmentOutlineColor.Value) { equipmentEdges ??= equipmentFrame.GetComponentsInChildren<Image>(true); appliedEquipmentEdge = EquipmentOutlineColor.Value; foreach (var edge in equipmentEdges) edge.color = appliedEquipmentEdge; }
            runeFrame.gameObject.SetActive(RuneMode); equipmentFrame.gameObject.SetActive(!RuneMode && !InventoryGui.IsVisible());
        }
        using (UpdateProfiler.Measure(7))
        {
            hint.text = InventoryGui.IsVisible() ? "Bolsa → arraste para vincular  |  Botao direito: remover atalho" : "";
            // While the inventory is open and a bound slot is hovered, the hint shows the rune's
            // localized name, or the raw prefab name if the prefab is not found. It also says
            // whether the slot currently resolves to a unique item.
            if (hover >= 0 && hover < 8 && prefabs[hover] != null && InventoryGui.IsVisible())
            {
                var prefab = PrefabManager.Instance.GetPrefab(prefabs[hover]);
                var name = prefab ? Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : prefabs[hover];
                hint.text = name + (available[hover] != null ? " — exemplar disponivel" : " — exemplar ausente ou duplicado");
            }
        }
    }

    /// <summary>
    /// Re-matches all eight slots against one bag scan, and stores the results in available for the
    /// hint and the icons. Slots whose UI is not built are matched but not drawn.
    /// </summary>
    internal static void Refresh()
    {
        List<ItemDrop.ItemData> items;
        using (UpdateProfiler.Measure(2)) items = Collect(CurrentPlayer);
        using (UpdateProfiler.Measure(4))
        for (var i = 0; i < 8; i++)
        {
            available[i] = Match(items, i);
            if (!icons[i]) continue;
            var item = available[i];
            // An unresolved but bound slot still shows its prefab's icon, greyed out, so the
            // player can see which rune is missing.
            var fallback = prefabs[i] != null ? PrefabManager.Instance.GetPrefab(prefabs[i]) : null;
            icons[i].sprite = item != null ? item.GetIcon() : fallback ? fallback.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
            icons[i].enabled = icons[i].sprite;
            icons[i].color = item != null ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
            var def = item != null ? RuneRegistry.Find(item) : null;
            // The label is a passive rune's own SlotLabel when it has one, otherwise "N" plus the
            // item quality. A bound slot with no unique match shows "Ausente", and an unbound slot
            // shows nothing.
            levels[i].text = item != null ? def != null && def.Takes(RuneTraits.Passive) && def.SlotLabel != null ? def.SlotLabel(CurrentPlayer) : "N" + item.m_quality : bindings[i] != null ? "Ausente" : "";
            // Filled slots use the full configured opacity, and empty or unresolved slots use half
            // of it.
            slotBackgrounds[i].color = item != null ? new Color(0.06f, 0.25f, 0.48f, BackgroundOpacity.Value) : new Color(0.035f, 0.09f, 0.16f, BackgroundOpacity.Value * 0.5f);
        }
    }

    /// <summary>
    /// Anchors and pivots every created element at its parent's top-left, so anchoredPosition is an
    /// offset with y growing downward as negative values.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false); r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.anchoredPosition = position; r.sizeDelta = size;
        return r;
    }

    static Text Label(string name, Transform parent, string text, int size)
    {
        var label = Rect(name, parent, Vector2.zero, Vector2.one).gameObject.AddComponent<Text>();
        label.font = font; label.fontSize = size; label.text = text; label.color = Color.white; label.raycastTarget = false;
        label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Overflow;
        return label;
    }

    /// <summary>
    /// Returns early, leaving CanvasObject null, when the HUD has no HotkeyBar, so Tick retries on
    /// the next call. The caches are cleared first so that Layout and the recolouring run in full
    /// against the new objects.
    /// </summary>
    static void CreateUI()
    {
        equipmentEdges = runeEdges = null; headingKey = null; layoutValid = false;
        vanillaBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
        if (!vanillaBar) return;
        vanillaRect = vanillaBar.GetComponent<RectTransform>(); font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        CanvasObject = new GameObject("RenteNix_RuneHotbar", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var canvas = CanvasObject.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
        Panel = Rect("RuneBar", CanvasObject.transform, Vector2.zero, new Vector2(600f, 90f));
        runeFrame = Frame("RuneOutline", Panel, RuneOutlineColor.Value);
        equipmentFrame = Frame("EquipmentOutline", Panel, EquipmentOutlineColor.Value);
        heading = Label("Runes", Panel, "RUNAS", 14);
        equipmentHeading = Label("Equipment", Panel, "EQUIPAMENTOS", 12);
        runeIndicator = Rect("RuneActive", Panel, Vector2.zero, new Vector2(9f, 9f)).gameObject.AddComponent<Image>();
        runeIndicator.raycastTarget = false;
        equipmentIndicator = Rect("EquipmentActive", Panel, Vector2.zero, new Vector2(9f, 9f)).gameObject.AddComponent<Image>();
        equipmentIndicator.raycastTarget = false;
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        var pixels = new Color[32 * 32];
        // Paints a white arrow pointing right on a transparent 32x32 texture: a shaft at x 2..16,
        // y 11..20, and a head that narrows towards x 30. Example: at x 20 the head's half-height
        // is (30-20)*0.85 = 8.5, which fills y 7..24.
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++) {
                var shaft = x >= 2 && x < 17 && y >= 11 && y <= 20;
                var head = x >= 13 && x <= 30 && Mathf.Abs(y - 15.5f) <= (30 - x) * 0.85f;
                pixels[y * 32 + x] = shaft || head ? Color.white : Color.clear;
            }
        texture.SetPixels(pixels); texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        runeIndicator.sprite = equipmentIndicator.sprite = sprite;
        foreach (var arrow in new[] { runeIndicator, equipmentIndicator })
        {
            var shadow = arrow.gameObject.AddComponent<Shadow>(); shadow.effectColor = new Color(0f, 0f, 0f, 0.75f); shadow.effectDistance = new Vector2(1f, -1f);
        }
        hint = Label("Hint", Panel, "", 12);
        for (var i = 0; i < 8; i++)
        {
            var slot = Rect("RuneSlot" + (i + 1), Panel, Vector2.zero, new Vector2(64f, 64f));
            slotBackgrounds[i] = slot.gameObject.AddComponent<Image>();
            var outline = slot.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(0.15f, 0.6f, 1f, 0.25f); outline.effectDistance = new Vector2(1f, -1f);
            // Each slot carries a RuneHotbarSlot, which passes hover and clicks back with its
            // 0-based index.
            slot.gameObject.AddComponent<RuneHotbarSlot>().Slot = i;
            icons[i] = Rect("Icon", slot, new Vector2(6f, -6f), new Vector2(52f, 52f)).gameObject.AddComponent<Image>();
            icons[i].preserveAspect = true; icons[i].raycastTarget = false;
            numbers[i] = Label("Key", slot, (i + 1).ToString(), 13);
            levels[i] = Label("Level", slot, "", 11);
        }
        // Lays out and refreshes at once, so the first visible frame already has its positions and
        // icons.
        using (UpdateProfiler.Measure(0)) Layout(); Refresh();
        Plugin.instance.InfoLog("RENTENIX_HOTBAR_UI_CREATED native=" + vanillaRect.name + " position=" + vanillaRect.anchoredPosition + " spacing=" + vanillaBar.m_elementSpace);
    }

    /// <summary>
    /// Builds an outline out of four 2-unit edges, stretched by anchors along the top, bottom, left
    /// and right of the frame. The frame's size comes from Layout. ActiveTab is anchored to the
    /// right edge at full height with its pivot on its left side, so the 26*scale width set in
    /// Layout sticks out to the right.
    /// </summary>
    static RectTransform Frame(string name, Transform parent, Color color)
    {
        var frame = Rect(name, parent, Vector2.zero, Vector2.one);
        for (var i = 0; i < 4; i++)
        {
            var edge = Rect("Edge" + i, frame, Vector2.zero, Vector2.zero);
            var image = edge.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            edge.anchorMin = i == 0 ? new Vector2(0f, 1f) : Vector2.zero;
            edge.anchorMax = i == 0 ? Vector2.one : i == 1 ? new Vector2(1f, 0f) : i == 2 ? new Vector2(0f, 1f) : Vector2.one;
            if (i == 3) edge.anchorMin = new Vector2(1f, 0f);
            edge.pivot = new Vector2(.5f, .5f);
            edge.sizeDelta = i < 2 ? new Vector2(0f, 2f) : new Vector2(2f, 0f);
        }
        var tab = Rect("ActiveTab", frame, Vector2.zero, Vector2.zero);
        tab.anchorMin = new Vector2(1f, 0f); tab.anchorMax = new Vector2(1f, 1f); tab.pivot = new Vector2(0f, .5f);
        var tabImage = tab.gameObject.AddComponent<Image>(); tabImage.color = color; tabImage.raycastTarget = false;
        return frame;
    }

    /// <summary>
    /// Moves the inventory container back to the position saved before Layout shifted it. Calling
    /// it when nothing is shifted does nothing.
    /// </summary>
    static void RestoreContainer()
    {
        if (shiftedContainer) shiftedContainer.anchoredPosition = containerPosition;
        shiftedContainer = null;
    }

    static bool layoutValid, layoutEditing;
    static Vector3 layoutOrigin;
    static float layoutScale, layoutSpace, layoutGap;
    static int layoutWidth, layoutHeight;
    static string headingKey;
    /// <summary>
    /// Places the overlay on an overlay canvas, in screen pixels, just below the vanilla hotbar. It
    /// scales with the vanilla bar's lossy scale and element spacing. While a rune bag is open, it
    /// instead spans the inventory's player panel and pushes the inventory container down to make
    /// room.
    /// </summary>
    static void Layout()
    {
        if (!vanillaRect || !Panel) return;
        // Scale is kept at 0.5 or more, and the slot size at 32 or more. Example: spacing 70 at
        // scale 1 gives step 70 and size 66.
        var scale = Mathf.Max(.5f, vanillaRect.lossyScale.x); var step = vanillaBar.m_elementSpace * scale; var size = Mathf.Max(32f, step - 4f * scale);
        var origin = RectTransformUtility.WorldToScreenPoint(null, vanillaRect.position);
        Panel.anchorMin = Panel.anchorMax = Vector2.zero;
        var edit = RuneBag.IsOpenInInventory;
        // Outside edit mode the layout is skipped while the origin, scale, spacing, gap and screen
        // size all match the last pass. Edit mode, or the pass right after it, is always
        // recomputed.
        if (!edit && layoutValid && !layoutEditing && (Vector3)origin == layoutOrigin && scale == layoutScale && vanillaBar.m_elementSpace == layoutSpace && BarGap.Value == layoutGap && Screen.width == layoutWidth && Screen.height == layoutHeight) return;
        layoutValid = true; layoutEditing = edit; layoutOrigin = origin; layoutScale = scale; layoutSpace = vanillaBar.m_elementSpace; layoutGap = BarGap.Value; layoutWidth = Screen.width; layoutHeight = Screen.height;
        // x is kept at least 8 pixels from the left edge, and y at most 4 pixels below the top of
        // the screen.
        Panel.position = new Vector3(Mathf.Max(8f, origin.x), Mathf.Min(Screen.height - 4f, origin.y - size - BarGap.Value * scale + 20f * scale), 0f);
        if (edit && InventoryGui.instance)
        {
            var anchor = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(InventoryGui.instance);
            var corners = new Vector3[4]; anchor.GetWorldCorners(corners);
            // Eight slots share the panel width. Example: a 560-pixel-wide panel gives a step of
            // 70, and with spacing 70 a scale of 1 and a size of 66.
            step = (corners[3].x - corners[0].x) / 8f;
            scale = step / vanillaBar.m_elementSpace;
            size = step - 4f * scale;
            Panel.position = new Vector3(corners[0].x, corners[0].y - 6f * scale, 0f);
            var container = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_container").GetValue(InventoryGui.instance);
            // The container's own position is saved once per container object, so repeated passes
            // offset from the original position and do not drift.
            if (shiftedContainer != container) { RestoreContainer(); shiftedContainer = container; containerPosition = container.anchoredPosition; }
            // The 110*scale screen-space shift is divided by the container's lossy y scale to
            // convert it into the container's local units. The 0.01 floor avoids dividing by zero.
            container.anchoredPosition = containerPosition + Vector2.down * (110f * scale / Mathf.Max(.01f, container.lossyScale.y));
        }
        else RestoreContainer();
        Panel.sizeDelta = new Vector2(step * 8f, 90f * scale);
        runeFrame.anchoredPosition = new Vector2(-3f, -17f) * scale;
        runeFrame.sizeDelta = new Vector2(step * 8f + 2f * scale, size + 6f * scale);
        // The equipment outline and arrow are placed in screen space around the vanilla bar's
        // origin, not relative to the rune panel.
        equipmentFrame.position = new Vector3(origin.x - 3f * scale, origin.y + 3f * scale, 0f);
        equipmentFrame.sizeDelta = new Vector2(step * 8f + 2f * scale, size + 6f * scale);
        ((RectTransform)runeFrame.Find("ActiveTab")).sizeDelta = ((RectTransform)equipmentFrame.Find("ActiveTab")).sizeDelta = new Vector2(26f * scale, 0f);
        heading.gameObject.SetActive(edit);
        heading.rectTransform.anchoredPosition = new Vector2(0f, 0f); heading.fontSize = Mathf.RoundToInt(14f * scale);
        runeIndicator.rectTransform.sizeDelta = equipmentIndicator.rectTransform.sizeDelta = new Vector2(26f, 26f) * scale;
        runeIndicator.rectTransform.anchoredPosition = new Vector2(-33f * scale, -20f * scale - size / 2f + 13f * scale);
        equipmentIndicator.rectTransform.position = new Vector3(origin.x - 33f * scale, origin.y - size / 2f + 13f * scale, 0f);
        equipmentHeading.rectTransform.anchoredPosition = new Vector2(16f, -84f) * scale;
        equipmentHeading.fontSize = Mathf.RoundToInt(12f * scale);
        equipmentHeading.gameObject.SetActive(false);
        equipmentIndicator.gameObject.SetActive(!edit);
        hint.rectTransform.anchoredPosition = new Vector2(0f, edit ? -88f : -165f) * scale; hint.fontSize = Mathf.RoundToInt(12f * scale);
        for (var i = 0; i < 8; i++)
        {
            // Slots sit one step apart, 20*scale below the panel's top. Icons are inset by 6*scale
            // on each side.
            var r = slotBackgrounds[i].rectTransform; r.anchoredPosition = new Vector2(i * step, -20f * scale); r.sizeDelta = new Vector2(size, size);
            icons[i].rectTransform.anchoredPosition = new Vector2(6f, -6f) * scale; icons[i].rectTransform.sizeDelta = new Vector2(size - 12f * scale, size - 12f * scale);
            numbers[i].rectTransform.anchoredPosition = new Vector2(4f, -1f) * scale; numbers[i].fontSize = Mathf.RoundToInt(13f * scale);
            levels[i].rectTransform.anchoredPosition = new Vector2(4f, -size + 15f * scale); levels[i].fontSize = Mathf.RoundToInt(11f * scale);
        }
    }

    /// <summary>
    /// Also clears the bag cache and layout caches, so a later CreateUI starts from nothing and no
    /// inventories are held on to.
    /// </summary>
    static void DestroyUI()
    {
        RestoreContainer(); if (CanvasObject) UnityEngine.Object.Destroy(CanvasObject); CanvasObject = null; Panel = null; vanillaRect = null; vanillaBar = null; hover = -1; equipmentEdges = runeEdges = null; headingKey = null; layoutValid = false;
        bagCache.Clear();
    }
}

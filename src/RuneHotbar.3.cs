/*
 * Adds an eight-slot rune hotbar over the game's equipment hotbar, where each slot is bound to one
 * specific rune item carried inside a bag in the player's inventory. A binding is a per-item GUID
 * plus prefab name, stored in the player's custom data and matched against the contents of all
 * carried bags. Harmony hooks poll the toggle key, route number-key hotbar use to Cast while rune
 * mode is on, keep drops over the bar from reaching the world, and force a refresh on any
 * inventory change. Tick builds the UI lazily, lays it out from the equipment hotbar's screen
 * position every call, and refreshes slot state at most every 0.25 s. All state is static and
 * keyed to CurrentPlayer, so EnsurePlayer runs before bindings are read.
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

internal static class RuneHotbar
{
    /// <summary>
    /// Key in an item's custom data that holds its GUID in "N" form (32 hex digits, no dashes).
    /// </summary>
    internal const string IdentityKey = "RenteNix.RuneIdentity.v1";
    /// <summary>
    /// Prefix for the player's custom data keys; the slot index 0–7 is appended, and the value is
    /// "guid|prefab".
    /// </summary>
    internal const string BindingPrefix = "RenteNix.RuneHotbar.v1.";
    private static readonly Image[] slotBackgrounds = new Image[8];
    private static readonly Image[] icons = new Image[8];
    private static readonly Text[] numbers = new Text[8];
    private static readonly Text[] levels = new Text[8];
    /// <summary>
    /// Item matched to each slot by the last Refresh; null means absent or duplicated, and the
    /// hover hint reads it.
    /// </summary>
    private static readonly ItemDrop.ItemData?[] available = new ItemDrop.ItemData?[8];
    /// <summary>
    /// GUID bound to each slot, or null when the slot is empty or its stored value did not parse.
    /// </summary>
    private static readonly string?[] bindings = new string?[8];
    private static readonly string?[] prefabs = new string?[8];
    /// <summary>
    /// Slot under the mouse, set by RuneHotbarSlot; -1 when none.
    /// </summary>
    private static int hover = -1;
    internal static ConfigEntry<bool>? Enabled;
    internal static ConfigEntry<KeyCode>? ToggleKey;
    /// <summary>
    /// True while number keys cast runes instead of using equipment; reset on player change and
    /// while disabled.
    /// </summary>
    internal static bool RuneMode;
    internal static Player? CurrentPlayer;
    internal static GameObject? CanvasObject;
    internal static RectTransform? Panel;
    private static RectTransform? vanillaRect;
    private static HotkeyBar? vanillaBar;
    /// <summary>
    /// Anchored position of the equipment hotbar before CreateUI moved it down; DestroyUI puts it
    /// back.
    /// </summary>
    private static Vector2 originalPosition;
    private static Text? heading;
    private static Text? equipmentHeading;
    private static Text? hint;
    private static Image? runeIndicator;
    private static Image? equipmentIndicator;
    internal static ConfigEntry<Color>? RuneArrowColor;
    internal static ConfigEntry<Color>? RuneOutlineColor;
    internal static ConfigEntry<Color>? EquipmentArrowColor;
    internal static ConfigEntry<Color>? EquipmentOutlineColor;
    private static RectTransform? runeFrame;
    private static RectTransform? equipmentFrame;
    /// <summary>
    /// Inventory container moved down while the inventory is open, with its position before the
    /// move in containerPosition.
    /// </summary>
    private static RectTransform? shiftedContainer;
    private static Vector2 containerPosition;
    /// <summary>
    /// Reflection handles for private game members; they are resolved once when the class is first
    /// touched.
    /// </summary>
    private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static Font? font;
    /// <summary>
    /// Unscaled time of the next slot refresh; setting it to 0 makes the next Tick refresh at once.
    /// </summary>
    private static float nextRefresh;
    /// <summary>
    /// Frame in which the toggle last fired, so the toggle runs at most once per frame.
    /// </summary>
    private static int lastToggleFrame = -1;

    internal static void Initialize(Plugin host, Harmony harmony)
    {
        // Color settings are read again on every Tick, so edits take effect without rebuilding the
        // UI.
        Enabled = host.Config.Bind("RuneHotbar", "Enabled", true,
            "Exibe a hotbar azul de oito atalhos para runas individuais nas bolsas carregadas.");
        ToggleKey = host.Config.Bind("RuneHotbar", "ToggleKey", KeyCode.CapsLock,
            "Alterna entre equipamentos e runas. Independente do estado de maiusculas do Windows. Bloqueada ao digitar ou em menus.");
        RuneArrowColor = host.Config.Bind("RuneHotbar", "RuneArrowColor", new Color(0.20f, 0.70f, 1f, 1f),
            "Cor da seta das runas. Aplicada imediatamente.");
        RuneOutlineColor = host.Config.Bind("RuneHotbar", "RuneOutlineColor", new Color(0.20f, 0.70f, 1f, 0.85f),
            "Cor do contorno ativo das runas. Aplicada imediatamente.");
        EquipmentArrowColor = host.Config.Bind("RuneHotbar", "EquipmentArrowColor", new Color(1f, 0.76f, 0.22f, 1f),
            "Cor da seta dos equipamentos. Aplicada imediatamente.");
        EquipmentOutlineColor = host.Config.Bind("RuneHotbar", "EquipmentOutlineColor", new Color(1f, 0.76f, 0.22f, 0.85f),
            "Cor do contorno ativo dos equipamentos. Aplicada imediatamente.");
        // Prefixes that return false skip the game's method: RouteHotbar in rune mode, DropOutside
        // over the bar.
        harmony.Patch(AccessTools.Method(typeof(Player), "UseHotbarItem"),
            prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(RouteHotbar)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Update"),
            prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(PlayerUpdate)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnDropOutside"),
            prefix: new HarmonyMethod(typeof(RuneHotbar), nameof(DropOutside)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"),
            postfix: new HarmonyMethod(typeof(RuneHotbar), nameof(InventoryChanged)));
    }

    /// <summary>
    /// True only for an item with a drop prefab whose name is one of the eight rune prefabs; the
    /// same names are switched on in Cast.
    /// </summary>
    internal static bool Supported(ItemDrop.ItemData? item) =>
        item?.m_dropPrefab != null && new[]
        {
            "RenteNix_LightningRune", "RenteNix_SurgeRune", "RenteNix_BeaconRune",
            "RenteNix_WindScarRune", "RenteNix_LightningChainRune", "RenteNix_RootCageRune",
            "RenteNix_VineSwarmRune", "RenteNix_NatureBlessingRune"
        }.Contains(item.m_dropPrefab.name);

    /// <summary>
    /// Reloads bindings and leaves rune mode only when the local player object changes, so calling
    /// it every frame costs one comparison.
    /// </summary>
    internal static void EnsurePlayer(Player player)
    {
        if (CurrentPlayer == player)
        {
            return;
        }

        CurrentPlayer = player;
        RuneMode = false;
        ReloadBindings();
        nextRefresh = 0f;
    }

    /// <summary>
    /// Rebuilds the three slot arrays from the player's custom data. With no player, every slot
    /// ends empty.
    /// </summary>
    internal static void ReloadBindings()
    {
        for (var slot = 0; slot < 8; slot++)
        {
            bindings[slot] = null;
            prefabs[slot] = null;
            available[slot] = null;
            if (CurrentPlayer && CurrentPlayer!.m_customData.TryGetValue(BindingPrefix + slot, out var value))
            {
                var parts = value.Split('|');
                // A value that does not split into exactly two parts, or whose first part is not a
                // valid "N" GUID, leaves the slot empty; the stored entry itself stays.
                if (parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out _))
                {
                    bindings[slot] = parts[0];
                    prefabs[slot] = parts[1];
                }
            }
        }
    }

    /// <summary>
    /// Returns the item's GUID, stamping a fresh one into its custom data if the key is missing or
    /// malformed; a stamped item keeps that identity from then on.
    /// </summary>
    internal static string Identity(ItemDrop.ItemData item)
    {
        if (!item.m_customData.TryGetValue(IdentityKey, out var value) || !Guid.TryParseExact(value, "N", out _))
        {
            value = Guid.NewGuid().ToString("N");
            item.m_customData[IdentityKey] = value;
        }

        return value;
    }

    /// <summary>
    /// Binds a slot to a rune being dragged out of the open bag. Returns false for a slot outside
    /// 0–7, the feature turned off, a stack other than 1, or an item that does not come from
    /// RuneBag.Contents while that bag is still in the player's inventory.
    /// </summary>
    internal static bool Bind(int slot, ItemDrop.ItemData? item, Inventory? source)
    {
        var player = Player.m_localPlayer;
        EnsurePlayer(player);
        if (slot < 0 || slot >= 8 || !player || !(Enabled?.Value ?? false) || !Supported(item) || item!.m_stack != 1 ||
            source != RuneBag.Contents || RuneBag.OpenItem == null || !player.GetInventory().ContainsItem(RuneBag.OpenItem) ||
            !source.ContainsItem(item))
        {
            return false;
        }

        // Identity may add a GUID to the item here, and RuneBag.Save runs after it with the
        // changed custom data.
        bindings[slot] = Identity(item);
        prefabs[slot] = item.m_dropPrefab.name;
        player.m_customData[BindingPrefix + slot] = bindings[slot] + "|" + prefabs[slot];
        RuneBag.Save();
        nextRefresh = 0f;
        return true;
    }

    /// <summary>
    /// Removes the slot's stored binding; the caller refreshes the UI.
    /// </summary>
    internal static void Clear(int slot)
    {
        if (!CurrentPlayer || slot < 0 || slot >= 8)
        {
            return;
        }

        CurrentPlayer!.m_customData.Remove(BindingPrefix + slot);
        bindings[slot] = null;
        prefabs[slot] = null;
        available[slot] = null;
    }

    /// <summary>
    /// Finds the single carried item bound to the slot, searching all bags on every call.
    /// </summary>
    internal static ItemDrop.ItemData? Resolve(Player player, int slot)
    {
        EnsurePlayer(player);
        if (!player || slot < 0 || slot >= 8 || bindings[slot] == null)
        {
            return null;
        }

        return Match(Collect(player), slot);
    }

    /// <summary>
    /// Gathers the items of every bag in the player's inventory. The open bag uses its live
    /// Contents, so unsaved changes count; every other bag is read from its stored data.
    /// </summary>
    private static List<ItemDrop.ItemData?> Collect(Player? player)
    {
        var result = new List<ItemDrop.ItemData?>();
        if (!player)
        {
            return result;
        }

        // ToArray takes a snapshot, so reading bags cannot disturb the enumeration of the player's
        // inventory.
        foreach (var bag in player!.GetInventory().GetAllItems().Where(RuneBag.IsBag).ToArray())
        {
            Inventory inventory;
            try
            {
                inventory = bag == RuneBag.OpenItem && RuneBag.Contents != null ? RuneBag.Contents : RuneBag.Read(bag);
            }
            catch
            {
                continue;
            }

            result.AddRange(inventory.GetAllItems());
        }

        return result;
    }

    /// <summary>
    /// Returns the item whose GUID and prefab name both equal the slot's binding. A second match
    /// returns null, so a duplicated rune, such as a copy that kept its custom data, disables the
    /// slot rather than picking one.
    /// </summary>
    private static ItemDrop.ItemData? Match(List<ItemDrop.ItemData?> items, int slot)
    {
        ItemDrop.ItemData? found = null;
        if (bindings[slot] == null)
        {
            return null;
        }

        foreach (var item in items)
        {
            // Runes never bound have no identity key and can never match.
            if (!Supported(item) || item!.m_stack != 1 || !item.m_customData.TryGetValue(IdentityKey, out var id) ||
                id != bindings[slot] || item.m_dropPrefab!.name != prefabs[slot])
            {
                continue;
            }

            if (found != null)
            {
                return null;
            }

            found = item;
        }

        return found;
    }

    private static bool InWorld => (bool)ZNet.instance;

    /// <summary>
    /// Input is allowed only when the game itself accepts player input (TakeInput), no radial or
    /// build menu is open, and the cursor is hidden.
    /// </summary>
    internal static bool CanUseInput(Player? player) =>
        player && (bool)Hud.instance && InWorld && GetTakeInput(player!) &&
        !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && !Cursor.visible;

    private static bool GetTakeInput(Player player) =>
        (bool)TakeInput.Invoke(player, null);

    internal static bool Toggle(Player player)
    {
        EnsurePlayer(player);
        if (!(Enabled?.Value ?? false) || !CanUseInput(player))
        {
            return false;
        }

        RuneMode = !RuneMode;
        nextRefresh = 0f;
        return true;
    }

    /// <summary>
    /// Player.Update prefix that polls the toggle key with Input.GetKeyDown, so the key's own
    /// toggle state in the operating system plays no part.
    /// </summary>
    private static void PlayerUpdate(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        EnsurePlayer(__instance);
        if (ToggleKey != null && Input.GetKeyDown(ToggleKey.Value) && lastToggleFrame != Time.frameCount)
        {
            lastToggleFrame = Time.frameCount;
            Toggle(__instance);
        }
    }

    /// <summary>
    /// UseHotbarItem prefix; __0 is treated as 1-based, so hotbar index 3 casts slot 2.
    /// </summary>
    private static bool RouteHotbar(Player __instance, int __0)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }

        EnsurePlayer(__instance);
        if (!(Enabled?.Value ?? false) || !RuneMode)
        {
            return true;
        }

        // When input is blocked, the call is still swallowed, so no equipment is used either.
        if (CanUseInput(__instance))
        {
            Cast(__instance, __0 - 1);
        }

        // The real equipment hotbar remains dormant while the rune bar is active.
        return false;
    }

    /// <summary>
    /// Casts the rune bound to a slot after checking that the local player is alive, in the world,
    /// and not in a cutscene or teleport.
    /// </summary>
    internal static bool Cast(Player? player, int slot)
    {
        if (!(Enabled?.Value ?? false) || !InWorld || !player || player != Player.m_localPlayer ||
            player!.IsDead() || player.InCutscene() || player.IsTeleporting())
        {
            return false;
        }

        var rune = Resolve(player, slot);
        if (rune == null)
        {
            MagicSystem.Say(player, "Runa indisponivel: mantenha este exemplar em uma bolsa no inventario.");
            return false;
        }

        // An active vine swarm is stopped before any other rune is cast; casting the vine rune
        // again passes the check and reaches VineSwarm.TryCast.
        if (VineSwarm.Active && rune.m_dropPrefab!.name != "RenteNix_VineSwarmRune")
        {
            VineSwarm.Stop();
        }

        switch (rune.m_dropPrefab!.name)
        {
            case "RenteNix_LightningRune": return MagicSystem.TryCast(player);
            case "RenteNix_SurgeRune": return SurgeSystem.TryCast(player);
            case "RenteNix_BeaconRune": return BeaconSystem.TryCast(player);
            case "RenteNix_NatureBlessingRune": return NatureBlessing.TryCast(player);
            case "RenteNix_VineSwarmRune": return VineSwarm.TryCast(player);
            case "RenteNix_RootCageRune": return RootCage.TryCast(player);
            case "RenteNix_LightningChainRune": return LightningChain.TryCast(player);
            case "RenteNix_WindScarRune": return WindScar.TryCast(player);
            default: return false;
        }
    }

    /// <summary>
    /// Postfix on every Inventory.Changed, not only the player's, so any inventory change refreshes
    /// the bar on the next Tick.
    /// </summary>
    private static void InventoryChanged() => nextRefresh = 0f;

    /// <summary>
    /// Returning false skips the game's drop-outside handling while the mouse is over the bar, so
    /// releasing a dragged item there leaves it where it was.
    /// </summary>
    private static bool DropOutside() => !OverPanel();

    private static bool OverPanel() =>
        (Enabled?.Value ?? false) && Panel != null && Panel!.gameObject.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(Panel, Input.mousePosition);

    /// <summary>
    /// Binds the item currently held by the inventory drag, read through reflection.
    /// </summary>
    internal static bool BindDragged(int slot)
    {
        if (!InventoryGui.IsVisible() || !InventoryGui.instance)
        {
            return false;
        }

        var item = DragItem.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
        var source = DragInventory.GetValue(InventoryGui.instance) as Inventory;
        var bound = Bind(slot, item, source);
        if (bound)
        {
            // Clears the drag state so the rune stays in its bag; only the binding records it.
            SetupDrag.Invoke(InventoryGui.instance, new object?[] { null, null, 1 });
            Refresh();
        }
        else if (item != null)
        {
            MagicSystem.Say(Player.m_localPlayer, "Arraste uma das oito runas do mod de uma bolsa carregada.");
        }

        return bound;
    }

    /// <summary>
    /// Left click binds the dragged item and right click clears the slot, both only while the
    /// inventory is open.
    /// </summary>
    internal static void Click(int slot, bool right)
    {
        if (!InventoryGui.IsVisible())
        {
            return;
        }

        if (right)
        {
            Clear(slot);
            Refresh();
        }
        else
        {
            BindDragged(slot);
        }
    }

    internal static void Hover(int slot) => hover = slot;

    /// <summary>
    /// Per-call driver: tears the UI down when disabled or when there is no player or HUD, builds
    /// it when missing, and otherwise lays it out, refreshes and recolors it.
    /// </summary>
    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        EnsurePlayer(player);
        if (!(Enabled?.Value ?? false) || !player || !(bool)Hud.instance)
        {
            RuneMode = false;
            DestroyUI();
            return;
        }

        if (!CanvasObject)
        {
            CreateUI();
        }

        // CreateUI gives up if the HUD has no HotkeyBar, so this check can still fail.
        if (!CanvasObject)
        {
            return;
        }

        var visible = !player.IsDead() && !player.InCutscene() && !player.IsTeleporting() &&
            Hud.instance.m_rootObject.activeInHierarchy;
        CanvasObject!.SetActive(visible);
        if (!visible)
        {
            return;
        }

        Layout();
        // Unscaled time keeps the 0.25 s refresh working while game time is paused or slowed.
        if (Time.unscaledTime >= nextRefresh)
        {
            Refresh();
            nextRefresh = Time.unscaledTime + 0.25f;
        }

        heading!.text = (RuneMode ? "RUNAS ATIVAS" : "RUNAS") + "  ·  " + ToggleKey!.Value;
        equipmentHeading!.text = RuneMode ? "EQUIPAMENTOS" : "EQUIPAMENTOS ATIVOS";
        runeIndicator!.color = RuneArrowColor!.Value;
        runeIndicator!.gameObject.SetActive(RuneMode);
        equipmentIndicator!.color = EquipmentArrowColor!.Value;
        // Set after Layout, whose own SetActive on this arrow is overridden here by the mode
        // check.
        equipmentIndicator!.gameObject.SetActive(!RuneMode && !InventoryGui.IsVisible());
        foreach (var segment in runeFrame!.GetComponentsInChildren<Image>(true))
        {
            segment.color = RuneOutlineColor!.Value;
        }

        foreach (var segment in equipmentFrame!.GetComponentsInChildren<Image>(true))
        {
            segment.color = EquipmentOutlineColor!.Value;
        }
        runeFrame!.gameObject.SetActive(RuneMode);
        equipmentFrame!.gameObject.SetActive(!RuneMode && !InventoryGui.IsVisible());
        hint!.text = InventoryGui.IsVisible()
            ? "Bolsa → arraste para vincular  |  Botao direito: remover atalho"
            : "";
        // While a bound slot is hovered with the inventory open, the hint gives the rune's
        // localized name and whether exactly one copy was found.
        if (hover >= 0 && hover < 8 && prefabs[hover] != null && InventoryGui.IsVisible())
        {
            var prefab = PrefabManager.Instance.GetPrefab(prefabs[hover]);
            var name = prefab ? Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : prefabs[hover];
            hint.text = name + (available[hover] != null ? " — exemplar disponivel" : " — exemplar ausente ou duplicado");
        }
    }

    /// <summary>
    /// Recomputes every slot's match from one Collect call, then updates icons and labels once the
    /// UI exists.
    /// </summary>
    internal static void Refresh()
    {
        var items = Collect(CurrentPlayer);
        for (var slot = 0; slot < 8; slot++)
        {
            available[slot] = Match(items, slot);
            // Before CreateUI, only available[] is filled and the UI update is skipped.
            if (!icons[slot])
            {
                continue;
            }

            var item = available[slot];
            var prefab = prefabs[slot] != null ? PrefabManager.Instance.GetPrefab(prefabs[slot]) : null;
            // A missing rune still shows its prefab icon, greyed out by the color below, so the
            // binding stays visible.
            icons[slot].sprite = item != null ? item.GetIcon() : (prefab ? prefab!.GetComponent<ItemDrop>().m_itemData.GetIcon() : null);
            icons[slot].enabled = icons[slot].sprite;
            icons[slot].color = item != null ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.55f);
            // "N" plus the quality for a found rune, a missing-text label for an unmatched
            // binding, and blank for an unbound slot.
            levels[slot].text = item != null ? "N" + item.m_quality : bindings[slot] != null ? "Ausente" : "";
            slotBackgrounds[slot].color = item != null
                ? new Color(0.06f, 0.25f, 0.48f, 0.95f)
                : new Color(0.035f, 0.09f, 0.16f, 0.9f);
        }
    }

    /// <summary>
    /// Creates a RectTransform with pivot and anchors at the parent's top-left, so positive x moves
    /// right and negative y moves down.
    /// </summary>
    private static RectTransform Rect(string name, Transform? parent, Vector2 position, Vector2 size)
    {
        var value = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        value.SetParent(parent, false);
        value.pivot = new Vector2(0f, 1f);
        value.anchorMin = value.anchorMax = new Vector2(0f, 1f);
        value.anchoredPosition = position;
        value.sizeDelta = size;
        return value;
    }

    private static Text Label(string name, Transform? parent, string text, int size)
    {
        // Labels ignore raycasts so clicks reach the slot's background image and its
        // RuneHotbarSlot.
        var label = Rect(name, parent, Vector2.zero, Vector2.one).gameObject.AddComponent<Text>();
        label.font = font;
        label.fontSize = size;
        label.text = text;
        label.color = Color.white;
        label.raycastTarget = false;
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        return label;
    }

    /// <summary>
    /// Builds the canvas, the two frames, the arrows, the hint and the eight slots, after moving
    /// the equipment hotbar down 68 units to make room above it.
    /// </summary>
    private static void CreateUI()
    {
        vanillaBar = Hud.instance!.GetComponentInChildren<HotkeyBar>(true);
        if (!vanillaBar)
        {
            return;
        }

        vanillaRect = vanillaBar!.GetComponent<RectTransform>();
        originalPosition = vanillaRect.anchoredPosition;
        vanillaRect.anchoredPosition = originalPosition + Vector2.down * 68f;
        font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        CanvasObject = new GameObject("RenteNix_RuneHotbar",
            typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var cv = CanvasObject.GetComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above other canvases with lower orders.
        cv.sortingOrder = 30000;

        Panel = Rect("RuneBar", CanvasObject.transform, Vector2.zero, new Vector2(600, 90));
        runeFrame = Frame("RuneOutline", Panel, RuneOutlineColor!.Value);
        equipmentFrame = Frame("EquipmentOutline", Panel, EquipmentOutlineColor!.Value);
        heading = Label("Runes", Panel, "RUNAS", 14);
        equipmentHeading = Label("Equipment", Panel, "EQUIPAMENTOS", 12);
        runeIndicator = Rect("RuneActive", Panel, Vector2.zero, new Vector2(9, 9)).gameObject.AddComponent<Image>();
        runeIndicator.raycastTarget = false;
        equipmentIndicator = Rect("EquipmentActive", Panel, Vector2.zero, new Vector2(9, 9)).gameObject.AddComponent<Image>();
        equipmentIndicator.raycastTarget = false;
        // Draws a right-pointing arrow: a tail bar over x 2–16, y 11–20, and a head whose
        // half-height around y 15.5 shrinks by 0.85 per column, from 14.45 at x 13 to nothing at x
        // 30.
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        var pixels = new Color[32 * 32];
        for (var y = 0; y < 32; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                var tail = x >= 2 && x < 17 && y >= 11 && y <= 20;
                var head = x >= 13 && x <= 30 && Mathf.Abs(y - 15.5f) <= (30 - x) * 0.85f;
                pixels[y * 32 + x] = tail || head ? Color.white : Color.clear;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        runeIndicator.sprite = equipmentIndicator.sprite = sprite;
        foreach (var indicator in new[] { runeIndicator, equipmentIndicator })
        {
            var shadow = indicator.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
            shadow.effectDistance = new Vector2(1f, -1f);
        }

        hint = Label("Hint", Panel, "", 12);

        for (var i = 0; i < 8; i++)
        {
            var slotRect = Rect("RuneSlot" + (i + 1), Panel, Vector2.zero, new Vector2(64, 64));
            slotBackgrounds[i] = slotRect.gameObject.AddComponent<Image>();
            var outline = slotRect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.15f, 0.60f, 1f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            // The slot's Image is a raycast target, so pointer events reach this handler through
            // the canvas's GraphicRaycaster.
            slotRect.gameObject.AddComponent<RuneHotbarSlot>().Slot = i;
            icons[i] = Rect("Icon", slotRect, new Vector2(6, -6), new Vector2(52, 52)).gameObject.AddComponent<Image>();
            icons[i].preserveAspect = true;
            icons[i].raycastTarget = false;
            numbers[i] = Label("Key", slotRect, (i + 1).ToString(), 13);
            levels[i] = Label("Level", slotRect, "", 11);
        }

        // Layout runs before Refresh so slots have their size before icons are set.
        Layout();
        Refresh();
        Plugin.instance!.InfoLog("RENTENIX_HOTBAR_UI_CREATED native=" + vanillaRect!.name + " position=" + originalPosition + " spacing=" + vanillaBar.m_elementSpace);
    }

    /// <summary>
    /// Builds an outline from four 2-unit edge strips, each anchored to one side of the root with a
    /// centered pivot so it straddles the border, plus a tab on the right edge.
    /// </summary>
    private static RectTransform Frame(string name, Transform? parent, Color color)
    {
        var root = Rect(name, parent, Vector2.zero, Vector2.one);
        for (var edge = 0; edge < 4; edge++)
        {
            var rect = Rect("Edge" + edge, root, Vector2.zero, Vector2.zero);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            // Edge 0 spans the top, 1 the bottom, 2 the left side and 3 the right side.
            rect.anchorMin = edge == 0 ? new Vector2(0f, 1f) : Vector2.zero;
            rect.anchorMax = edge == 0 ? Vector2.one : edge == 1 ? new Vector2(1f, 0f) : edge == 2 ? new Vector2(0f, 1f) : Vector2.one;
            if (edge == 3)
            {
                rect.anchorMin = new Vector2(1f, 0f);
            }

            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = edge < 2 ? new Vector2(0f, 2f) : new Vector2(2f, 0f);
        }

        // The tab stretches along the right edge with pivot x 0, so it extends outward; its width
        // stays 0 until Layout sets it.
        var tab = Rect("ActiveTab", root, Vector2.zero, Vector2.zero);
        tab.anchorMin = new Vector2(1f, 0f);
        tab.anchorMax = new Vector2(1f, 1f);
        tab.pivot = new Vector2(0.0f, 0.5f);
        var tabImage = tab.gameObject.AddComponent<Image>();
        tabImage.color = color;
        tabImage.raycastTarget = false;
        return root;
    }

    /// <summary>
    /// Puts the moved inventory container back and forgets it; calling it when nothing was moved
    /// does nothing.
    /// </summary>
    private static void RestoreContainer()
    {
        if (shiftedContainer)
        {
            shiftedContainer!.anchoredPosition = containerPosition;
        }

        shiftedContainer = null;
    }

    /// <summary>
    /// Sizes everything from the equipment hotbar. For example, with an element spacing of 70 and a
    /// scale of 1, each slot is 70 apart and 66 wide.
    /// </summary>
    private static void Layout()
    {
        if (!vanillaRect || !Panel)
        {
            return;
        }

        // Scale is at least 0.5 and slot size at least 32 units, so a tiny HUD scale still gives
        // usable slots.
        var effectiveScale = Mathf.Max(0.5f, vanillaRect!.lossyScale.x);
        var spacing = vanillaBar!.m_elementSpace * effectiveScale;
        var size = Mathf.Max(32f, spacing - 4f * effectiveScale);
        // The panel's top-left is placed 68 scaled units above the moved equipment bar, undoing
        // the CreateUI shift, then clamped to stay at least 8 from the left edge and 4 below the
        // top.
        var p = RectTransformUtility.WorldToScreenPoint(null, vanillaRect.position);
        Panel!.anchorMin = Panel.anchorMax = Vector2.zero;
        var inventory = InventoryGui.IsVisible();
        Panel!.position = new Vector3(Mathf.Max(8f, p.x),
            Mathf.Min(Screen.height - 4f, p.y + 68f * effectiveScale + size / 2f + 20f * effectiveScale), 0f);
        // With the inventory open, the bar matches the player grid: its width divided by 8 gives
        // the spacing, and the bar sits 6 units below the grid's bottom-left corner.
        if (inventory && InventoryGui.instance)
        {
            var playerInventory = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(InventoryGui.instance);
            var corners = new Vector3[4];
            playerInventory.GetWorldCorners(corners);
            spacing = (corners[3].x - corners[0].x) / 8f;
            effectiveScale = spacing / vanillaBar!.m_elementSpace;
            size = spacing - 4f * effectiveScale;
            Panel!.position = new Vector3(corners[0].x, corners[0].y - 6f * effectiveScale, 0f);

            var container = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_container").GetValue(InventoryGui.instance);
            // The container's position is saved only when a new container appears, so moving it
            // each frame never compounds; a previously moved one is restored first.
            if (shiftedContainer != container)
            {
                RestoreContainer();
                shiftedContainer = container;
                containerPosition = container.anchoredPosition;
            }

            // The 110-unit screen offset is divided by the container's scale to convert it to
            // local units; the 0.01 floor avoids dividing by zero.
            container.anchoredPosition = containerPosition + Vector2.down * (110f * effectiveScale / Mathf.Max(0.01f, container.lossyScale.y));
        }
        else
        {
            RestoreContainer();
        }

        Panel!.sizeDelta = new Vector2(spacing * 8f, 90f * effectiveScale);
        // The rune frame surrounds the slots, which start 20 scaled units below the panel top.
        runeFrame!.anchoredPosition = new Vector2(-3f, -17f) * effectiveScale;
        runeFrame!.sizeDelta = new Vector2(spacing * 8f + 2f * effectiveScale, size + 6f * effectiveScale);
        // The equipment frame is placed in screen space around the equipment hotbar's position,
        // not relative to the panel.
        equipmentFrame!.position = new Vector3(p.x - 3f * effectiveScale, p.y + 3f * effectiveScale, 0f);
        equipmentFrame!.sizeDelta = new Vector2(spacing * 8f + 2f * effectiveScale, size + 6f * effectiveScale);
        ((RectTransform)runeFrame!.Find("ActiveTab")!).sizeDelta = new Vector2(26f * effectiveScale, 0f);
        ((RectTransform)equipmentFrame!.Find("ActiveTab")!).sizeDelta = new Vector2(26f * effectiveScale, 0f);
        heading!.rectTransform.anchoredPosition = new Vector2(0f, 0f);
        heading.fontSize = Mathf.RoundToInt(14f * effectiveScale);
        runeIndicator!.rectTransform.sizeDelta = equipmentIndicator!.rectTransform.sizeDelta = new Vector2(26f, 26f) * effectiveScale;
        // Both arrows sit 33 scaled units to the left of their bars, at about the height of the
        // slot row.
        runeIndicator.rectTransform.anchoredPosition = new Vector2(-33f * effectiveScale, -20f * effectiveScale - size / 2f + 13f * effectiveScale);
        equipmentIndicator.rectTransform.position = new Vector3(p.x - 33f * effectiveScale, p.y - size / 2f + 13f * effectiveScale, 0f);
        equipmentHeading!.rectTransform.anchoredPosition = new Vector2(16f, -84f) * effectiveScale;
        equipmentHeading.fontSize = Mathf.RoundToInt(12f * effectiveScale);
        equipmentHeading.gameObject.SetActive(false);
        equipmentIndicator.gameObject.SetActive(!inventory);
        // The hint sits just under the slots with the inventory open, and lower otherwise.
        hint!.rectTransform.anchoredPosition = new Vector2(0f, inventory ? -88f : -165f) * effectiveScale;
        hint.fontSize = Mathf.RoundToInt(12f * effectiveScale);
        for (var i = 0; i < 8; i++)
        {
            var background = slotBackgrounds[i].rectTransform;
            background.anchoredPosition = new Vector2(i * spacing, -20f * effectiveScale);
            background.sizeDelta = new Vector2(size, size);
            icons[i].rectTransform.anchoredPosition = new Vector2(6f, -6f) * effectiveScale;
            icons[i].rectTransform.sizeDelta = new Vector2(size - 12f * effectiveScale, size - 12f * effectiveScale);
            numbers[i].rectTransform.anchoredPosition = new Vector2(4f, -1f) * effectiveScale;
            numbers[i].fontSize = Mathf.RoundToInt(13f * effectiveScale);
            // The level label is placed from the slot's bottom edge at -size.
            levels[i].rectTransform.anchoredPosition = new Vector2(4f, -size + 15f * effectiveScale);
            levels[i].fontSize = Mathf.RoundToInt(11f * effectiveScale);
        }
    }

    /// <summary>
    /// Undoes both position changes and destroys the canvas; the cleared references make the next
    /// enabled Tick rebuild everything.
    /// </summary>
    private static void DestroyUI()
    {
        RestoreContainer();
        if (vanillaRect != null)
        {
            vanillaRect!.anchoredPosition = originalPosition;
        }

        if (CanvasObject)
        {
            UnityEngine.Object.Destroy(CanvasObject);
        }

        CanvasObject = null;
        Panel = null;
        vanillaRect = null;
        vanillaBar = null;
        hover = -1;
    }
}

/// <summary>
/// Component on each slot that forwards click and hover events to RuneHotbar with its slot index
/// 0–7.
/// </summary>
internal sealed class RuneHotbarSlot : MonoBehaviour,
    IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    internal int Slot;

    public void OnPointerClick(PointerEventData eventData) =>
        RuneHotbar.Click(Slot, eventData.button == PointerEventData.InputButton.Right);

    public void OnPointerEnter(PointerEventData eventData) => RuneHotbar.Hover(Slot);

    public void OnPointerExit(PointerEventData eventData) => RuneHotbar.Hover(-1);
}

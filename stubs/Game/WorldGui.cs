// Stand-in for the game's screens and input (inventory, HUD, enemy bars, messages, console, chat, menu, map, camera, buttons,
// localization) in the global namespace: they keep their state and print to standard output, they draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ZInput
{
    public static ZInput instance = new ZInput();
    // Button state set by the host (key presses) and read by the game: a press counts as "down" for the frame it is first seen.
    class State { public bool held; public int downFrame = -10, downSeen = -1; }
    static readonly Dictionary<string, State> s_buttons = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
    public static Vector2 s_mouseDelta, s_joyLeftStick; public static float s_joyRightStickX, s_joyRightStickY; public static bool s_mouseActive = true;
    static State Get(string name) { if (!s_buttons.TryGetValue(name, out var s)) s_buttons[name] = s = new State(); return s; }
    public static void SetButton(string name, bool down)
    {
        var s = Get(name); if (s.held == down) return; s.held = down;
        if (down) { s.downFrame = Time.frameCount; s.downSeen = -1; }
    }
    static bool Edge(ref int seen, int frame)
    {
        int now = Time.frameCount; if (now > frame + 1) return false;
        if (seen < 0) seen = now; return seen == now;
    }
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var s) && s.held;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var s) && s.held && Edge(ref s.downSeen, s.downFrame);
    public static Vector2 GetJoyLeftStick(bool smooth = true) => s_joyLeftStick;
    public static float GetJoyRightStickX(bool smooth = true) => s_joyRightStickX;
    public static float GetJoyRightStickY(bool smooth = true) => s_joyRightStickY;
    public static Vector2 GetMouseDelta() => s_mouseDelta;
    public static bool IsMouseActive() => s_mouseActive;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>
    /// A fixed table of seven entries, where the game loads its translations for the chosen
    /// language, so most $tokens come out as [token].
    /// </summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_Attack", "Mouse0" }, { "KEY_Block", "Mouse1" }, { "KEY_Jump", "Space" },
        { "item_stone", "Stone" }, { "item_leatherscraps", "Leather scraps" }, { "item_wood", "Wood" },
    };
    public string TranslateSingleId(string word) => m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";
    // Replaces each $token (letters, digits and underscores) with its translation; unknown tokens show as [token].
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new System.Text.StringBuilder(); int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int j = i + 1; while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                if (j > i + 1) { sb.Append(TranslateSingleId(text.Substring(i + 1, j - i - 1))); i = j; continue; }
            }
            sb.Append(text[i++]);
        }
        return sb.ToString();
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHudHidden = false)
    {
        text = Localization.instance.Localize(text); if (amount > 1) text += " x" + amount;
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    // Set by the mod loader's command manager: gets the command name and its arguments, returns true when it ran the command.
    public static Func<string, string[], bool> CommandHandler;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static Console GetOrCreate()
    {
        if (!instance) { var go = new GameObject("_Console"); DontDestroyOnLoad(go); go.AddComponent<Console>(); }
        return instance;
    }
    /// <summary>
    /// Always false in this stub, unlike the game, where it reports whether the console window is
    /// open; GameCamera therefore never frees the mouse for the console.
    /// </summary>
    public static bool IsVisible() => false;
    public void Print(string text) { System.Console.WriteLine(text); }
    // Lines typed into the console, read in Update as the game's console reads its input field.
    internal readonly Queue<string> m_typed = new Queue<string>();
    void Update() { while (m_typed.Count > 0) InputText(m_typed.Dequeue()); }
    // One line typed into the console: echoed, then run.
    public void InputText(string text) { Print("> " + text); TryRunCommand(text); }
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] parts = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        string name = parts[0]; string[] args = parts.Skip(1).ToArray();
        if (CommandHandler != null && CommandHandler(name, args)) return;
        if (name.ToLowerInvariant() == "spawn") { Spawn(args); return; }
        if (!silentFail) Print("Unknown command: " + name);
    }
    // spawn NAME [count]: places the prefab 2 m in front of the local player, copies spread sideways.
    void Spawn(string[] args)
    {
        if (args.Length == 0) { Print("Usage: spawn NAME [count]"); return; }
        var player = Player.m_localPlayer; if (!player) { Print("No local player"); return; }
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(args[0]);
        if (!prefab) { Print("Missing object " + args[0]); return; }
        int count = args.Length > 1 && int.TryParse(args[1], out int c) ? Math.Max(1, c) : 1;
        Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude > 0f ? fwd.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        for (int i = 0; i < count; i++)
        {
            Vector3 at = player.transform.position + fwd * 2f + side * ((i - (count - 1) * 0.5f) * 1.2f);
            if (ZoneSystem.instance) at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            Instantiate(prefab, at, Quaternion.LookRotation(-fwd));
        }
        Print("Spawning object " + args[0] + (count > 1 ? " x" + count : ""));
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() { m_visible = true; if (Game.CanPause()) Game.Pause(); }
    public void Hide() { m_visible = false; Game.Unpause(); }
    void Update() { if ((Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Menu")) && !InventoryGui.IsVisible() && !(InventoryGui.instance && InventoryGui.instance.m_escapeFrame == Time.frameCount)) { if (m_visible) Hide(); else Show(); } }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small; public bool m_nameInput;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool InTextInput() => instance && instance.m_mode == MapMode.Large && instance.m_nameInput;
    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class HotkeyBar : MonoBehaviour
{
    public float m_elementSpace = 70f;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject; public bool m_userHidden;
    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform)); m_rootObject.transform.SetParent(transform, false);
        var bar = new GameObject("HotKeyBar", typeof(RectTransform)); bar.transform.SetParent(m_rootObject.transform, false);
        ((RectTransform)bar.transform).anchoredPosition = new Vector2(70f, -70f);
        bar.AddComponent<HotkeyBar>();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { bool show = !m_userHidden; if (m_rootObject.activeSelf != show) m_rootObject.SetActive(show); }
    public static bool InRadial() => false;
    public static bool IsPieceSelectionVisible() => false;
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) { m_inventory = inventory; }
    public Inventory GetInventory() => m_inventory;
    // Drops the dragged item (or part of its stack) on a cell of this grid; false when the cell holds that same item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null) return false;
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer; public bool m_firstContainerUpdate = true;
    public ItemDrop.ItemData m_dragItem; public Inventory m_dragInventory; public int m_dragAmount = 1;
    public RectTransform m_player, m_container; public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_takeAllButton, m_stackAllButton;
    internal int m_escapeFrame = -1; // the frame Escape closed this screen: that press opens no menu
    bool m_visible;
    void Awake()
    {
        instance = this;
        // The player's grid sits above the container's, as on the game's inventory screen.
        m_player = Panel("Player", new Vector2(0f, 200f)); m_container = Panel("Container", new Vector2(0f, -200f));
        m_playerGrid = Panel("PlayerGrid", Vector2.zero, m_player).gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = Panel("ContainerGrid", Vector2.zero, m_container).gameObject.AddComponent<InventoryGrid>();
        (m_takeAllButton = Panel("TakeAll", new Vector2(600f, 0f), m_container).gameObject.AddComponent<Button>()).onClick.AddListener(OnTakeAll);
        (m_stackAllButton = Panel("StackAll", new Vector2(600f, -100f), m_container).gameObject.AddComponent<Button>()).onClick.AddListener(OnStackAll);
    }
    RectTransform Panel(string name, Vector2 at, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform)); var rt = (RectTransform)go.transform; rt.SetParent(parent ? parent : transform, false);
        rt.sizeDelta = new Vector2(560f, 280f); rt.anchoredPosition = at; return rt;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (Player.m_localPlayer) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        if (container != m_currentContainer) { CloseContainer(); m_currentContainer = container; m_firstContainerUpdate = true; }
        if (m_currentContainer) { m_currentContainer.SetInUse(true); m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem); }
    }
    public void Hide() { m_visible = false; SetupDragItem(null, null, 1); CloseContainer(); }
    public void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null; m_containerGrid.UpdateInventory(null, null, null);
    }
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    // The dragged item leaves the inventory and drops in front of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        var player = Player.m_localPlayer;
        if (m_dragItem != null && m_dragInventory != null && player && m_dragInventory.ContainsItem(m_dragItem)) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
    public void OnTakeAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.TakeAll(Player.m_localPlayer); }
    public void OnStackAll() { if (m_currentContainer) m_currentContainer.StackAll(); }
    void Update()
    {
        if (m_currentContainer == null && !ReferenceEquals(m_currentContainer, null)) CloseContainer();
        if (m_visible && m_currentContainer) { m_firstContainerUpdate = false; m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem); }
        if (ZInput.GetButtonDown("Inventory") || Input.GetKeyDown(KeyCode.Tab)) { if (m_visible) Hide(); else if (Player.m_localPlayer) Show(null); }
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) { Hide(); m_escapeFrame = Time.frameCount; }
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public class HudData
    {
        public Character m_character; public GameObject m_gui; public Text m_name;
    }
    public float m_maxShowDistance = 30f;
    public GameObject m_hudRoot;
    Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    void Awake() { instance = this; m_hudRoot = new GameObject("EnemyHuds", typeof(RectTransform)); m_hudRoot.transform.SetParent(transform, false); }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }
    // One bar per living creature within m_maxShowDistance of the player: name and health, removed when it dies, leaves or is destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        if (player)
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
                if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
                m_huds[c] = ShowHud(c);
            }
        foreach (var pair in m_huds.ToList())
        {
            HudData hud = pair.Value; Character c = hud.m_character;
            if (!player || !c || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            { if (hud.m_gui) Destroy(hud.m_gui); m_huds.Remove(pair.Key); continue; }
            hud.m_name.text = Localization.instance.Localize(c.m_name);
        }
    }
    HudData ShowHud(Character c)
    {
        var hud = new HudData { m_character = c };
        hud.m_gui = new GameObject("EnemyHud " + c.name, typeof(RectTransform)); hud.m_gui.transform.SetParent(m_hudRoot.transform, false);
        var nameGo = new GameObject("Name", typeof(RectTransform)); nameGo.transform.SetParent(hud.m_gui.transform, false);
        hud.m_name = nameGo.AddComponent<Text>(); hud.m_name.text = Localization.instance.Localize(c.m_name);
        return hud;
    }
}

public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f, m_range = 50f; public bool m_continous;
    void Start() { if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, m_range, m_strength, m_continous); }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f;
    public LayerMask m_blockCameraMask; public bool m_freeFly;
    public Vector3 m_shakeOffset; float m_shakeIntensity, m_shakeTimer;
    void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }
    void OnDestroy() { if (instance == this) { instance = null; Cursor.visible = true; Cursor.lockState = CursorLockMode.None; } }
    void LateUpdate() { UpdateMouseCapture(); UpdateCamera(Time.unscaledDeltaTime); }
    // The mouse is captured (cursor hidden) while playing, and free while a screen that takes the mouse is open.
    void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible();
        Cursor.visible = !capture; Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
    }
    public static bool InFreeFly() => instance && instance.m_freeFly;
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength); m_shakeTimer = continous ? 0.1f : 0.3f;
    }
    // Places the camera m_distance behind the local player's eyes, looking where the player looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (m_shakeTimer > 0f) { m_shakeTimer -= dt; m_shakeOffset = new Vector3(Mathf.Sin(Time.time * 40f), Mathf.Cos(Time.time * 37f), 0f) * m_shakeIntensity * 0.1f; if (m_shakeTimer <= 0f) { m_shakeIntensity = 0f; m_shakeOffset = Vector3.zero; } }
        var player = Player.m_localPlayer; if (!player || m_freeFly) return;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Vector3 eye = player.GetEyePoint(), look = player.GetLookDir();
        if (look.sqrMagnitude < 1e-6f) look = player.transform.forward;
        Vector3 pos = eye - look.normalized * m_distance;
        if (Physics.Raycast(eye, -look.normalized, out RaycastHit hit, m_distance, m_blockCameraMask)) pos = hit.point + look.normalized * 0.2f;
        transform.position = pos + m_shakeOffset; transform.rotation = Quaternion.LookRotation(look.normalized);
    }
}

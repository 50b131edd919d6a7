// The host example's input lines: a plain line goes to the game's console; lines starting with /
// stand for what a player does with the keyboard, the mouse and the screen.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

static class HostInput
{
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    internal static void Run(string line)
    {
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) { FrameLoop.Step(); return; }
        if (!parts[0].StartsWith("/")) { global::Console.GetOrCreate().m_typed.Enqueue(line.Trim()); FrameLoop.Step(); return; }
        switch (parts[0])
        {
            case "/play": if (FejdStartup.instance) FejdStartup.instance.Play(); FrameLoop.RunFrames(2); break;
            case "/wait": FrameLoop.RunSeconds(parts.Length > 1 ? Number(parts[1]) : 1f); break;
            case "/key": Key(parts[1], parts.Length > 2 ? Number(parts[2]) : 0f); break;
            case "/look": Look(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3]))); FrameLoop.Step(); break;
            case "/show": Show(); break;
            case "/logout": if (Game.instance) Game.instance.Logout(); FrameLoop.RunFrames(2); break;
            case "/click": case "/rclick": Click(parts); FrameLoop.Step(); break;
            case "/drop": Pointer(parts[1], new PointerEventData(EventSystem.current), ExecuteEvents.dropHandler); FrameLoop.Step(); break;
            case "/drag": Drag(parts.Skip(1).Select(Number).ToArray()); break;
            case "/peer": Peer(parts); FrameLoop.Step(); break;
            default: System.Console.WriteLine("Unknown host line: " + parts[0]); break;
        }
    }

    // 1..8 are the hotbar keys; a KeyCode name is a keyboard key; anything else is a game button.
    static void Key(string name, float seconds)
    {
        bool isKey = Enum.TryParse(name.Length == 1 && char.IsDigit(name[0]) ? "Alpha" + name : name, true, out KeyCode key);
        if (isKey) Input.SetKey(key, true); else ZInput.SetButton(name, true);
        if (seconds > 0f) FrameLoop.RunSeconds(seconds); else FrameLoop.Step();
        if (isKey) Input.SetKey(key, false); else ZInput.SetButton(name, false);
        FrameLoop.Step();
    }

    // The left mouse button is held through screen points (x y pairs, origin bottom left), one frame
    // each, and let go at the last: OnGUI sees MouseDown, MouseDrag and MouseUp. One point clicks.
    static void Drag(float[] xy)
    {
        int n = xy.Length / 2;
        for (int i = 0; i <= n && n > 0; i++)
        {
            int p = Math.Min(i, n - 1) * 2;
            Input.mousePosition = new Vector3(xy[p], xy[p + 1]);
            Input.SetKey(KeyCode.Mouse0, i < n);
            Event.current = new Event { type = i == 0 ? EventType.MouseDown : i < n ? EventType.MouseDrag : EventType.MouseUp, mousePosition = new Vector2(xy[p], Screen.height - xy[p + 1]) };
            FrameLoop.Step();
        }
        Event.current = null;
    }

    // The mouse on the game's UI, by the element's GameObject name or path. With a cell X Y the element
    // is an inventory grid: a click picks up the item there (InventoryGui's drag item) or puts the held
    // one down, a shift click moves it to the other open inventory, a right click uses it. Otherwise
    // the element gets the click; a click on an element that takes none drops a held item outside.
    static void Click(string[] parts)
    {
        InventoryGui gui = InventoryGui.instance; Player player = Player.m_localPlayer; bool right = parts[0] == "/rclick";
        if (parts.Length < 4) { if (!Pointer(parts[1], new PointerEventData(EventSystem.current) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler) && gui && gui.m_dragItem != null) gui.OnDropOutside(); return; }
        InventoryGrid grid = GameObject.Find(parts[1]) is GameObject g ? g.GetComponent<InventoryGrid>() : null;
        if (!grid || !InventoryGui.IsVisible() || grid.GetInventory() == null) { System.Console.WriteLine("No open inventory grid " + parts[1]); return; }
        Inventory inventory = grid.GetInventory(), other = inventory == gui.m_playerGrid.GetInventory() ? gui.m_containerGrid.GetInventory() : gui.m_playerGrid.GetInventory();
        var cell = new Vector2i((int)Number(parts[2]), (int)Number(parts[3])); ItemDrop.ItemData item = inventory.GetItemAt(cell.x, cell.y);
        if (right) { if (item != null && player) player.UseItem(inventory, item, true); }
        else if (parts.Length > 4 && parts[4] == "shift") { if (item != null && other != null) other.MoveItemToThis(inventory, item); }
        else if (gui.m_dragItem == null) { if (item != null) gui.SetupDragItem(item, inventory, item.m_stack); }
        else if (grid.DropItem(gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount, cell)) gui.SetupDragItem(null, null, 1);
    }

    // Moves the mouse over the element's centre and sends it the event (or to the nearest parent
    // that takes it); false when none does.
    static bool Pointer<T>(string name, PointerEventData data, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
    {
        GameObject element = GameObject.Find(name);
        if (!element) { System.Console.WriteLine("No UI element " + name); return true; }
        var corners = new Vector3[4]; Canvas.ForceUpdateCanvases(); (element.transform as RectTransform)?.GetWorldCorners(corners);
        Input.mousePosition = data.position = (corners[0] + corners[2]) * 0.5f;
        return ExecuteEvents.ExecuteHierarchy(element, data, handler) != null;
    }

    // Another player's client on the same world, as the game's network brings it. "/peer join": peer
    // 2000000002 connects and its player appears 3 m to the local player's right, its ZDO owned by that
    // peer; routed RPCs sent to it are printed. "/peer rpc NAME FIELD...": that peer sends the routed RPC
    // with one package argument. "/peer zdo KEY FIELD...": it writes the package (base64 text) into its
    // player's ZDO. FIELD: i:N int, f:X float, b:0|1 bool, v:X,Y,Z vector, id:peer|local|none ZDOID.
    const long PeerId = 2000000002L;
    static Player peer;
    static void Peer(string[] parts)
    {
        Player local = Player.m_localPlayer;
        if (!local || !ZNetScene.instance) { System.Console.WriteLine("No world"); return; }
        if (parts[1] == "join")
        {
            Vector3 at = local.transform.position + Vector3.right * 3f;
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode()); zdo.SetOwner(PeerId);
            ZNetView.m_initZDO = zdo;
            peer = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
            ZNet.instance.m_peers.Add(new ZNetPeer(PeerId, "Peer"));
            ZRoutedRpc.instance.m_sendToPeer = (to, method, args) => System.Console.WriteLine($"PEER {to} received {method}: {args.GetBase64()}");
            System.Console.WriteLine($"PEER {PeerId} joined, player {peer.GetZDOID()} at {at}");
            return;
        }
        if (!peer) { System.Console.WriteLine("No peer"); return; }
        var pkg = new ZPackage();
        foreach (string field in parts.Skip(3))
        {
            string value = field.Substring(field.IndexOf(':') + 1);
            switch (field.Substring(0, field.IndexOf(':')))
            {
                case "i": pkg.Write(int.Parse(value, CultureInfo.InvariantCulture)); break;
                case "f": pkg.Write(Number(value)); break;
                case "b": pkg.Write(value == "1"); break;
                case "v": float[] v = value.Split(',').Select(Number).ToArray(); pkg.Write(new Vector3(v[0], v[1], v[2])); break;
                case "id": pkg.Write(value == "peer" ? peer.GetZDOID() : value == "local" ? local.GetZDOID() : ZDOID.None); break;
            }
        }
        if (parts[1] == "rpc") ZRoutedRpc.instance.Deliver(PeerId, parts[2], pkg);
        else if (parts[1] == "zdo") peer.GetComponent<ZNetView>().GetZDO().Set(parts[2], pkg.GetBase64());
    }

    static void Look(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (!player) { System.Console.WriteLine("No player"); return; }
        player.SetLookDir(point - player.GetEyePoint());
    }

    static void Show()
    {
        Player player = Player.m_localPlayer;
        if (!player) { System.Console.WriteLine("SCREEN main menu"); return; }
        System.Console.WriteLine(FormattableString.Invariant($"SCREEN player health={player.GetHealth():0.#}/{player.GetMaxHealth():0.#} stamina={player.GetStamina():0.#}/{player.GetMaxStamina():0.#} at {player.transform.position}"));
        System.Console.WriteLine("SCREEN status " + Effects(player));
        if (Camera.main) System.Console.WriteLine(FormattableString.Invariant($"SCREEN camera at {Camera.main.transform.position}"));
        if (EnvMan.instance) { int minutes = (int)(EnvMan.instance.GetDayFraction() * 1440f) % 1440; System.Console.WriteLine(FormattableString.Invariant($"SCREEN clock day {(int)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec)} {minutes / 60:00}:{minutes % 60:00}")); }
        foreach (var item in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            System.Console.WriteLine($"SCREEN item {(item.m_gridPos.y == 0 ? "hotbar " + (item.m_gridPos.x + 1) : "inventory")}: {item.m_shared.m_name} x{item.m_stack} ({(item.m_dropPrefab ? item.m_dropPrefab.name : "?")})");
        InventoryGui gui = InventoryGui.instance;
        if (gui && gui.m_dragItem != null) System.Console.WriteLine($"SCREEN held {gui.m_dragItem.m_shared.m_name} x{gui.m_dragAmount}");
        Inventory open = InventoryGui.IsVisible() && gui.m_currentContainer ? gui.m_currentContainer.GetInventory() : null;
        foreach (var item in open?.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x) ?? Enumerable.Empty<ItemDrop.ItemData>())
            System.Console.WriteLine($"SCREEN container {open.GetName()} {item.m_gridPos.x},{item.m_gridPos.y}: {item.m_shared.m_name} x{item.m_stack} ({(item.m_dropPrefab ? item.m_dropPrefab.name : "?")})");
        // The plug-in's rune bar, when shown: its lit arrow tells the mode; each slot shows a rune's icon and a label.
        if (GameObject.Find("RenteNix_RuneHotbar/RuneBar") is GameObject bar)
        {
            System.Console.WriteLine("SCREEN runebar mode=" + (bar.transform.Find("RuneActive").gameObject.activeSelf ? "runes" : "equipment"));
            for (int i = 1; i <= 8; i++)
            {
                Sprite icon = bar.transform.Find("RuneSlot" + i + "/Icon").GetComponent<UnityEngine.UI.Image>().sprite;
                var rune = icon ? ObjectDB.instance.m_items.Select(p => p.GetComponent<ItemDrop>()).FirstOrDefault(d => d && d.m_itemData.m_shared.m_icons?.Contains(icon) == true) : null;
                System.Console.WriteLine($"SCREEN runebar {i}: {(rune ? rune.m_itemData.m_shared.m_name : "-")} {bar.transform.Find("RuneSlot" + i + "/Level").GetComponent<UnityEngine.UI.Text>().text}");
            }
        }
        foreach (Character c in Character.GetAllCharacters().Where(c => c != player && Vector3.Distance(c.transform.position, player.transform.position) < 40f))
            System.Console.WriteLine(FormattableString.Invariant($"SCREEN creature {c.name} health={c.GetHealth():0.#}/{c.GetMaxHealth():0.#} {(c.IsTamed() ? "tamed " : "")}status {Effects(c)} at {c.transform.position}"));
        // Effects near by (a missile in flight, a burst): scene objects outside the network that draw something or give light.
        foreach (Transform o in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => !t.parent && !t.GetComponent<ZNetView>() && Vector3.Distance(t.position, player.transform.position) < 40f && (t.GetComponentInChildren<Renderer>() || t.GetComponentInChildren<Light>())))
            System.Console.WriteLine(FormattableString.Invariant($"SCREEN effect {o.name} at {o.position}"));
        // Trees, logs and stumps near by: they stand until their health is gone, then fall or break.
        foreach (Component o in new[] { typeof(TreeBase), typeof(TreeLog), typeof(Destructible) }.SelectMany(t => UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None)).Cast<Component>().Where(o => Vector3.Distance(o.transform.position, player.transform.position) < 40f))
            System.Console.WriteLine(FormattableString.Invariant($"SCREEN object {o.name} health={(float)o.GetType().GetMethod("GetHealth").Invoke(o, null):0.#} at {o.transform.position}"));
        // Texts that OnGUI drew in the last frame (labels, buttons, boxes), a line each.
        foreach (var drawn in GUI.Drawn.Where(d => d.kind != "Texture" && !string.IsNullOrEmpty(d.text)))
            System.Console.WriteLine("SCREEN text " + drawn.text.Replace("\n", " / "));
    }

    static string Effects(Character c)
    {
        var effects = c.GetSEMan().GetStatusEffects();
        // A timed effect shows its time left; an untimed one shows its icon text (a counter such as a reserve), if any.
        return effects.Count == 0 ? "-" : string.Join(", ", effects.Select(e => e.m_ttl > 0f ? FormattableString.Invariant($"{e.m_name} {e.GetRemaningTime():0.#}s") : (e.m_name + " " + e.GetIconText()).Trim()));
    }
}

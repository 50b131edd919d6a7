// The host example's input lines: a plain line goes to the game's console; lines starting with /
// stand for what a player does with the keyboard, the mouse and the screen.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

static class HostInput
{
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    internal static void Run(string line)
    {
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) { FrameLoop.Step(); return; }
        if (!parts[0].StartsWith("/")) { global::Console.GetOrCreate().InputText(line.Trim()); FrameLoop.Step(); return; }
        switch (parts[0])
        {
            case "/play": if (FejdStartup.instance) FejdStartup.instance.Play(); FrameLoop.RunFrames(2); break;
            case "/wait": FrameLoop.RunSeconds(parts.Length > 1 ? Number(parts[1]) : 1f); break;
            case "/key": Key(parts[1], parts.Length > 2 ? Number(parts[2]) : 0f); break;
            case "/look": Look(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3]))); FrameLoop.Step(); break;
            case "/show": Show(); break;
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
        foreach (var item in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            System.Console.WriteLine($"SCREEN item {(item.m_gridPos.y == 0 ? "hotbar " + (item.m_gridPos.x + 1) : "inventory")}: {item.m_shared.m_name} x{item.m_stack} ({(item.m_dropPrefab ? item.m_dropPrefab.name : "?")})");
        foreach (Character c in Character.GetAllCharacters().Where(c => c != player && Vector3.Distance(c.transform.position, player.transform.position) < 40f))
            System.Console.WriteLine(FormattableString.Invariant($"SCREEN creature {c.name} health={c.GetHealth():0.#}/{c.GetMaxHealth():0.#} {(c.IsTamed() ? "tamed " : "")}status {Effects(c)} at {c.transform.position}"));
    }

    static string Effects(Character c)
    {
        var effects = c.GetSEMan().GetStatusEffects();
        return effects.Count == 0 ? "-" : string.Join(", ", effects.Select(e => FormattableString.Invariant($"{e.m_name} {e.GetRemaningTime():0.#}s")));
    }
}

/*
 * Lets the local player open a drawing panel from a placed table, collect mouse strokes, and turn
 * a recognized two-diagonal cross into a rune item. RuneDrawing keeps one shared session in static
 * fields. Open resets it and blocks game input. Tick closes it when the player leaves, dies or
 * presses Escape. Draw renders the panel and records strokes on each GUI event, and Craft checks
 * the player, runs Recognize on the strokes and adds the item. Initialize must run first so the
 * tolerance setting exists and the piece registers once vanilla prefabs load. RuneDrawingTable
 * routes game interaction into Open, and RuneDrawingTest throws at the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class RuneDrawing
    {
        /// <summary>
        /// Shared by registration, the spawn command and the self-check prefab lookup.
        /// </summary>
        internal const string PrefabName = "RenteNix_DrawingTable";
        /// <summary>
        /// Set only after AddPiece succeeds; a failed registration leaves it false.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Bound in Initialize and read by Craft, so Craft needs Initialize to have run first.
        /// </summary>
        internal static ConfigEntry<float> Tolerance;
        /// <summary>
        /// The table whose editor is open, or null; Opened uses Unity's object-to-bool conversion,
        /// so a destroyed table also reads as closed.
        /// </summary>
        internal static RuneDrawingTable Table;
        /// <summary>
        /// Board-local points, one list per mouse press; Draw stops adding once the total reaches
        /// 6000, the recognizer's own upper limit.
        /// </summary>
        private static readonly List<List<Vector2>> strokes = new List<List<Vector2>>();
        /// <summary>
        /// The stroke that drag events extend; null between strokes.
        /// </summary>
        private static List<Vector2> current;
        private static bool held;
        /// <summary>
        /// Records that this class blocked input, so Close unblocks only what Open blocked.
        /// </summary>
        private static bool inputBlocked;
        /// <summary>
        /// Draw ignores mouse-downs in the frame Open ran, so a press delivered in that frame
        /// cannot start a stroke.
        /// </summary>
        private static int openedFrame;
        private static string message = "Desenhe um X com dois tracos. Depois clique em Gravar.";
        internal static bool Opened => Table;

        internal static void Initialize(Plugin host)
        {
            // Tolerance is measured in units of the normalized drawing size, clamped to 0.04–0.14.
            Tolerance = host.Config.Bind("RuneDrawing", "Tolerance", 0.09f,
                new ConfigDescription("Tolerancia do reconhecimento do X experimental. Maior aceita mais imprecisao.", new AcceptableValueRange<float>(0.04f, 0.14f)));
            // Deferred until vanilla prefabs exist because the piece is cloned from "piece_table".
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new TableCommand());
        }

        private static void Register()
        {
            // Costs 10 Wood and 2 Stone; the trailing true marks both as recoverable.
            var piece = new CustomPiece(PrefabName, "piece_table", new PieceConfig
            {
                Name = "Mesa de gravacao runica",
                Description = "Prototipo: desenhe X para criar Wind Scar gratuitamente.",
                PieceTable = "Hammer",
                Requirements = new[] { new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Stone", 2, 0, true) },
            });
            // Every built copy carries the component that forwards use into Open.
            piece.PiecePrefab.AddComponent<RuneDrawingTable>();
            if (!PieceManager.Instance.AddPiece(piece))
            {
                throw new InvalidOperationException("Drawing table registration failed");
            }
            Ready = true;
            // Unsubscribing after success keeps a later invocation from registering the piece
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_DRAWING_REGISTERED");
        }

        /// <summary>
        /// Returns false without changing anything unless in lab mode with a living local player
        /// who is not attacking and has the inventory closed, and no other session is open.
        /// </summary>
        internal static bool Open(RuneDrawingTable table, Humanoid user)
        {
            if (!Plugin.IsLab || !(user is Player player) || !player || player != Player.m_localPlayer ||
                player.IsDead() || player.InAttack() || InventoryGui.IsVisible()) return false;
            if (Opened) return false;
            VineSwarm.Stop();
            RootCage.Cancel();
            Table = table;
            // Every piece of drawing state is reset, so strokes never carry over from an earlier
            // session.
            strokes.Clear();
            current = null;
            held = false;
            openedFrame = Time.frameCount;
            message = "Desenhe um X com dois tracos. Depois clique em Gravar.";
            GUIManager.BlockInput(true);
            inputBlocked = true;
            return true;
        }

        /// <summary>
        /// Repeated calls are harmless: inputBlocked is cleared, so input is unblocked only once.
        /// The message is left for the next Open to reset.
        /// </summary>
        internal static void Close()
        {
            if (inputBlocked) GUIManager.BlockInput(false);
            inputBlocked = false;
            Table = null;
            held = false;
            current = null;
            strokes.Clear();
        }

        /// <summary>
        /// Closes on a missing, dead, teleporting or cutscene player, on a distance over 5 units,
        /// or on Escape. Otherwise it reapplies the unlocked, visible cursor each frame.
        /// </summary>
        internal static void Tick()
        {
            if (!Opened) return;
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
                Vector3.Distance(player.transform.position, Table.transform.position) > 5 ||
                Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        internal static bool Recognize(IList<List<Vector2>> input, float tolerance, out float error)
        {
            // Early rejections report the maximal error of 1.
            error = 1;
            List<Vector2> raw = input.SelectMany(s => s).ToList();
            if (raw.Count < 4 || raw.Count > 6000) return false;
            // The bounding box must be at least 50 px on each side with an aspect ratio of
            // 0.55–1.8. For example, Stroke(20,20,25,25) is 5×5 and is rejected here.
            float x0 = raw.Min(p => p.x), x1 = raw.Max(p => p.x), y0 = raw.Min(p => p.y), y1 = raw.Max(p => p.y);
            float width = x1 - x0, height = y1 - y0;
            if (width < 50 || height < 50 || width / height < .55f || width / height > 1.8f) return false;

            // Each segment is normalized into the unit square and resampled every 0.025, so long
            // segments weigh as much as many short ones. Strokes are never joined, so the gap
            // between them adds no ink.
            var ink = new List<Vector2>(); float length = 0;
            foreach (List<Vector2> s in input)
            {
                for (int i = 1; i < s.Count; i++)
                {
                    Vector2 a = new Vector2((s[i - 1].x - x0) / width, (s[i - 1].y - y0) / height);
                    Vector2 b = new Vector2((s[i].x - x0) / width, (s[i].y - y0) / height);
                    float part = Vector2.Distance(a, b); length += part;
                    // A full diagonal from (0,0) to (1,1) has length ≈1.414, giving 57 parts and
                    // 58 points.
                    int parts = Mathf.Max(1, Mathf.CeilToInt(part / .025f));
                    for (int j = 0; j <= parts; j++) ink.Add(Vector2.Lerp(a, b, j / (float)parts));
                }
            }
            // A clean X is two diagonals totalling ≈2.83. A single diagonal (1.41) and a plus (1.0
            // + 1.0 = 2.0) fail here. A square's perimeter of 4.0 passes and must be rejected by
            // shape instead.
            if (ink.Count < 4 || length < 2.1f || length > 4.6f) return false;

            // The reference X has 41 samples along each unit diagonal, 82 points in all, with the
            // center listed twice.
            var reference = new List<Vector2>();
            for (int i = 0; i <= 40; i++)
            {
                float p = i / 40f; reference.Add(new Vector2(p, p)); reference.Add(new Vector2(p, 1 - p));
            }
            // first measures stray ink far from the X and second measures parts of the X left
            // undrawn. The error is the larger of the two, and farthest bounds the worst undrawn
            // point at 2.5×tolerance, which is 0.225 at the default 0.09.
            float first = ink.Average(p => reference.Min(q => Vector2.Distance(p, q)));
            float second = reference.Average(p => ink.Min(q => Vector2.Distance(p, q)));
            float farthest = reference.Max(p => ink.Min(q => Vector2.Distance(p, q)));
            error = Mathf.Max(first, second);
            return error <= tolerance && farthest <= tolerance * 2.5f;
        }

        /// <summary>
        /// Every failure sets a player-facing message in result and returns false without touching
        /// the inventory.
        /// </summary>
        internal static bool Craft(Player player, IList<List<Vector2>> ink, out string result)
        {
            if (!Opened || !player || player != Player.m_localPlayer || player.IsDead() ||
                Vector3.Distance(player.transform.position, Table.transform.position) > 5)
            { result = "Aproxime-se da mesa."; return false; }
            if (!Recognize(ink, Tolerance.Value, out float error))
            { result = "Desenho nao reconhecido. Tente duas diagonais cruzadas, formando X."; return false; }
            // The rune prefab is looked up by name at craft time, so a missing rune yields a
            // message rather than an exception.
            GameObject prefab = PrefabManager.Instance.GetPrefab("RenteNix_WindScarRune");
            if (!prefab) { result = "Wind Scar ainda nao esta disponivel."; return false; }
            // The item data is cloned before m_dropPrefab is set and the item is added.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // CanAddItem is checked first so a full inventory produces the message; AddItem's own
            // result is also honored.
            if (!player.GetInventory().CanAddItem(item, 1) || !player.GetInventory().AddItem(item))
            { result = "Inventario cheio. Libere um espaco e tente novamente."; return false; }
            result = "Wind Scar criada! A runa esta no seu inventario.";
            return true;
        }

        private sealed class TableCommand : ConsoleCommand
        {
            public override string Name => "rentenix_table";
            public override string Help => "Cria uma mesa experimental de desenho a frente do jogador no laboratorio.";
            public override void Run(string[] args)
            {
                Player player = Player.m_localPlayer;
                // Runs only in lab mode with a player and a network scene.
                if (!Plugin.IsLab || !player || !ZNetScene.instance) return;
                // Places the table 2 units ahead of the player. A ray cast from 3 units above,
                // reaching down 8 units on WorldMask, snaps it to the floor; with no hit the
                // player's height is kept.
                Vector3 position = player.transform.position + player.transform.forward * 2;
                if (Physics.Raycast(position + Vector3.up * 3, Vector3.down, out RaycastHit floor, 8, MagicSystem.WorldMask))
                {
                    position.y = floor.point.y;
                }
                // Instantiates the prefab directly, with no build cost.
                UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(PrefabName), position, player.transform.rotation);
                MagicSystem.Say(player, "Mesa criada. Aproxime-se e pressione E.");
            }
        }

        /// <summary>
        /// Draws only on Repaint. It rotates the GUI matrix about a so that a rectangle of
        /// thickness width and length |ab| runs from a to b, then restores the matrix and color.
        /// </summary>
        private static void Line(Vector2 a, Vector2 b, Color color, float width)
        {
            if (Event.current.type != EventType.Repaint) return;
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            GUI.color = color;
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(a.x, a.y, 0), Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg), Vector3.one);
            GUI.DrawTexture(new Rect(0, -width / 2, Vector2.Distance(a, b), width), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix; GUI.color = oldColor;
        }

        internal static void Draw()
        {
            if (!Opened) return;
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            const float w = 760, h = 590;
            // The 760×590 layout is scaled to fit and capped at 1.4. At 1920×1080, min(2.4,
            // 1.6875) = 1.6875, which is capped to 1.4.
            float scale = Mathf.Min(1.4f, Mathf.Min(Screen.width / 800f, Screen.height / 640f));
            Vector2 center = new Vector2((Screen.width - w * scale) / 2f, (Screen.height - h * scale) / 2f);
            GUI.matrix = Matrix4x4.TRS(new Vector3(center.x, center.y, 0), Quaternion.identity, Vector3.one * scale);
            // Flips screen y, which starts at the bottom, then removes the offset and scale so hit
            // tests match the drawn panel.
            Vector2 mouse = (new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) - center) / scale;
            GUI.color = new Color(.14f, .10f, .07f, .98f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture); GUI.color = Color.white;
            GUIStyle title = new GUIStyle(GUI.skin.label) { fontSize = 23 };
            title.normal.textColor = new Color(1f, .78f, .43f);
            GUI.Label(new Rect(24, 16, 650, 40), "MESA DE GRAVACAO RUNICA", title);
            // Restores the matrix and color before returning because the rest of the panel is
            // skipped.
            if (GUI.Button(new Rect(696, 18, 42, 30), "X"))
            {
                Close();
                GUI.matrix = oldMatrix; GUI.color = oldColor; return;
            }

            Rect board = new Rect(24, 72, 420, 420);
            GUI.color = new Color(.25f, .24f, .22f); GUI.DrawTexture(board, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(470, 74, 270, 30), "WIND SCAR — gravura fixa");
            Line(new Vector2(520, 130), new Vector2(650, 260), Color.cyan, 5);
            Line(new Vector2(650, 130), new Vector2(520, 260), Color.cyan, 5);
            GUI.Label(new Rect(470, 285, 260, 110), "Segure o botao esquerdo para desenhar.\nSolte para iniciar outro traco.\n\nPrototipo gratuito: sem sangue,\nsem upgrades e sem livro.");

            Event e = Event.current;
            // A left press inside the board starts a new stroke if the total is under the cap; the
            // event is consumed either way.
            if (Time.frameCount > openedFrame && e.type == EventType.MouseDown && e.button == 0 && board.Contains(mouse))
            {
                if (strokes.Sum(s => s.Count) < 6000)
                {
                    current = new List<Vector2>(); strokes.Add(current); current.Add(mouse - board.position); held = true;
                } e.Use();
            }
            // A point is added only after moving more than 2 units, which thins dense input.
            // Leaving the board or reaching the cap ends the stroke.
            if (e.type == EventType.MouseDrag && held)
            {
                if (board.Contains(mouse) && strokes.Sum(s => s.Count) < 6000)
                {
                    Vector2 p = mouse - board.position;
                    if (Vector2.Distance(current[current.Count - 1], p) > 2) current.Add(p);
                }
                else { held = false; current = null; }
                e.Use();
            }
            // Releasing ends the stroke, so each diagonal becomes its own list.
            if (e.type == EventType.MouseUp && e.button == 0) { held = false; current = null; }
            foreach (List<Vector2> stroke in strokes)
            {
                for (int i = 1; i < stroke.Count; i++) Line(board.position + stroke[i - 1], board.position + stroke[i], new Color(.2f, .8f, 1), 4);
            }
            if (GUI.Button(new Rect(470, 414, 125, 42), "Limpar"))
            {
                strokes.Clear(); held = false; current = null; message = "Desenho limpo.";
            }
            if (GUI.Button(new Rect(605, 414, 125, 42), "Gravar"))
            {
                held = false; current = null;
                // On success the strokes are cleared; on failure they stay visible, and message
                // shows the outcome either way.
                if (Craft(Player.m_localPlayer, strokes, out message)) strokes.Clear();
            }
            GUI.Label(new Rect(24, 508, 710, 65), message + "\nEsc: fechar mesa");
            GUI.matrix = oldMatrix; GUI.color = oldColor;
        }
    }

    public sealed class RuneDrawingTable : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Mesa de gravacao runica";
        public string GetHoverText() => Localization.instance.Localize("Mesa de gravacao runica\n[<color=yellow><b>$KEY_Use</b></color>] Desenhar runa");
        public float GetHoverOffset() => 0;
        /// <summary>
        /// Held interaction is ignored; only a single press opens the editor.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && RuneDrawing.Open(this, user);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        /// <summary>
        /// Closes the session only when this instance is the open table.
        /// </summary>
        private void OnDestroy() { if (RuneDrawing.Table == this) RuneDrawing.Close(); }
    }

    internal static class RuneDrawingTest
    {
        /// <summary>
        /// Logs a pass, or throws with the label and ends the run.
        /// </summary>
        private static void Check(bool ok, string label)
        {
            if (!ok) throw new System.Exception("Drawing: " + label);
            Plugin.instance.InfoLog("DRAWING_PASS " + label);
        }
        /// <summary>
        /// Reads values as x,y pairs, so it expects an even count.
        /// </summary>
        private static System.Collections.Generic.List<Vector2> Stroke(params float[] xy)
        {
            var result = new System.Collections.Generic.List<Vector2>();
            for (int i = 0; i < xy.Length; i += 2) result.Add(new Vector2(xy[i], xy[i + 1]));
            return result;
        }
        internal static void Run(Player p)
        {
            var strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> {
                Stroke(20,20,180,180), Stroke(180,20,20,180) };
            Check(RuneDrawing.Recognize(strokes, .09f, out _), "X accepted");
            // Shifted and resized bounds, with reversed stroke direction, to show the
            // normalization works.
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> {
                Stroke(90,260,270,80), Stroke(270,260,90,80) };
            Check(RuneDrawing.Recognize(strokes, .09f, out _), "translation size order direction independent");
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> {
                Stroke(20,20,80,85,110,100,180,180), Stroke(180,20,100,105,20,180) };
            Check(RuneDrawing.Recognize(strokes, .09f, out _), "imprecise X accepted");
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> { Stroke(20,20,180,180) };
            Check(!RuneDrawing.Recognize(strokes, .09f, out _), "single diagonal rejected");
            // Passes the size and length checks; only the shape comparison rejects it.
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> {
                Stroke(20,20,180,20,180,180,20,180,20,20) };
            Check(!RuneDrawing.Recognize(strokes, .09f, out _), "square rejected");
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> { Stroke(20,20,25,25) };
            Check(!RuneDrawing.Recognize(strokes, .09f, out _), "tiny mark rejected");
            // Total normalized length is 2.0, below the 2.1 minimum.
            strokes = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> {
                Stroke(100,20,100,180), Stroke(20,100,180,100) };
            Check(!RuneDrawing.Recognize(strokes, .09f, out _), "plus rejected");

            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneDrawing.PrefabName);
            Check(prefab, "table registered");
            // The live cycle needs lab mode, because Interact goes through Open.
            GameObject table = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2, Quaternion.identity);
            try
            {
                Check(table.GetComponent<RuneDrawingTable>().Interact(p, false, false), "table interaction opens editor");
                // Reads GUIManager's IsInputBlocked through reflection.
                Check((bool)HarmonyLib.AccessTools.Method(typeof(Jotunn.Managers.GUIManager), "IsInputBlocked").Invoke(null, null), "game input blocked");
                int before = p.GetInventory().CountItems("Runa de Wind Scar");
                Check(!RuneDrawing.Craft(p, new List<List<Vector2>>(), out _), "blank drawing cannot craft");
                // x is reassigned to a valid X, so the later closed check shows that Close, not
                // the drawing, causes the rejection.
                Check(RuneDrawing.Craft(p, strokes = new List<List<Vector2>> { Stroke(20,20,180,180), Stroke(180,20,20,180) }, out _), "recognized X creates rune");
                Check(p.GetInventory().CountItems("Runa de Wind Scar") == before + 1, "exactly one rune delivered");
                RuneDrawing.Close();
                Check(!(bool)HarmonyLib.AccessTools.Method(typeof(Jotunn.Managers.GUIManager), "IsInputBlocked").Invoke(null, null), "closing restores game input");
                Check(!RuneDrawing.Craft(p, strokes, out _), "closed editor cannot craft");
            }
            finally { RuneDrawing.Close(); ZNetScene.instance.Destroy(table); }
        }
    }
}

// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, Event), uGUI (RectTransform, Canvas, UnityEngine.UI graphics), UnityEngine.EventSystems and the post-processing stacks v1/v2: layout maths and hit tests are real, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum FontStyle { Normal, Bold, BoldAndItalic }
    public enum ScaleMode { StretchToFill }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Command = 8, CapsLock = 32 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Event
    {
        static Event cur;
        /// <summary>
        /// Outside OnGUI, Unity's Event.current is null. This stub instead lazily creates a Repaint
        /// event, so code reading it never gets null.
        /// </summary>
        public static Event current { get => cur ??= new Event { type = EventType.Repaint }; set => cur = value; }
        public EventType type { get; set; } = EventType.Layout;
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public Event() { }
        public Event(Event other) { type = other.type; mousePosition = other.mousePosition; button = other.button; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; }
        /// <summary>
        /// On Repaint and Layout events, Unity logs an error when Use is called. This stub silently
        /// leaves those types unchanged.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }
    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// This stub drops the image and the tooltip in every constructor, keeping only text.
        /// Unity's GUIContent stores both.
        /// </summary>
        public GUIContent(Texture image) { }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; }
    }
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }
    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; alignment = other.alignment;
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
        internal static string Strip(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "");
        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str) ?? new GUIStyle { name = str };
    }
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", padding = new RectOffset(0, 0, 3, 3), normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 18, 8) };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUIStyle FindStyle(string styleName) => new[] { box, label, button, toggle, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalScrollbar, scrollView }.Concat(customStyles).FirstOrDefault(s => string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
    }
    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }
    // Immediate-mode GUI: draws nothing; controls answer from Event.current (a mouse press inside a button's rect, through GUI.matrix, clicks it).
    public static class GUI
    {
        static GUISkin sk; static readonly Stack<Vector2> groups = new Stack<Vector2>(); static int windowDepth;
        public static GUISkin skin { get => sk ? sk : sk = ScriptableObject.CreateInstance<GUISkin>(); set => sk = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        internal static List<(string kind, Rect rect, string text)> Drawn { get; } = new List<(string, Rect, string)>();
        static void Record(string kind, Rect r, string text) { if (Event.current.type == EventType.Repaint) { if (Drawn.Count > 4096) Drawn.Clear(); Drawn.Add((kind, r, text)); } }
        static Vector2 Mouse => (Vector2)matrix.inverse.MultiplyPoint3x4(Event.current.mousePosition) - (groups.Count > 0 ? groups.Peek() : Vector2.zero);
        internal static bool Clicked(Rect position)
        {
            var e = Event.current;
            // Unity's GUI.Button reports a click when the mouse is released over a control that
            // received the press, tracked through a hot control. This stub reports it on the
            // MouseDown itself, with no hot control.
            if (!enabled || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(Mouse)) return false;
            e.Use(); changed = true; return true;
        }
        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text);
        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, Texture image) => Box(position, new GUIContent(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content?.text);
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Record("Button", position, content?.text); return Clicked(position); }
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { Record("Toggle", position, content?.text); return Clicked(position) ? !value : value; }
        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            Record("TextField", position, text); var e = Event.current; text ??= "";
            // Unity sends keys only to the text field whose own control id has keyboard focus, and
            // a click sets that focus. Here any non-zero keyboardControl lets every TextField
            // drawn during the KeyDown event edit its text, and clicks never change focus.
            if (enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl != 0)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; e.Use(); }
                else if (e.character >= ' ' && (maxLength < 0 || text.Length < maxLength)) { text += e.character; changed = true; e.Use(); }
            }
            return text;
        }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Record("Texture", position, image ? image.name : "");
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        { Record("Window", clientRect, content?.text); BeginGroup(clientRect); windowDepth++; try { func(id); } finally { windowDepth--; EndGroup(); } return clientRect; }
        /// <summary>
        /// Unity's groups also clip drawing and input to the group rect. This stub only accumulates
        /// the offset that Mouse subtracts, so clicks outside a group's bounds can still hit its
        /// controls.
        /// </summary>
        public static void BeginGroup(Rect position) => groups.Push((groups.Count > 0 ? groups.Peek() : Vector2.zero) + new Vector2(position.x, position.y));
        public static void EndGroup() { if (groups.Count > 0) groups.Pop(); }
    }
    public class Font : Object
    {
        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
    }

    public class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top }
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);
        internal RectTransform ParentRect => parent as RectTransform;
        internal Vector2 ParentSize { get { var p = ParentRect; if (p != null) return p.rect.size; var c = GetComponent<Canvas>(); return c != null && c.renderMode != RenderMode.WorldSpace ? new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, c.scaleFactor) : Vector2.zero; } }
        Vector2 ParentMin { get { var p = ParentRect; return p != null ? p.rect.min : -ParentSize * 0.5f; } }
        Vector2 AnchorRef { get { Vector2 ps = ParentSize, a = new Vector2(Mathf.Lerp(aMin.x, aMax.x, pv.x), Mathf.Lerp(aMin.y, aMax.y, pv.y)); return ParentMin + Vector2.Scale(ps, a); } }
        public Vector2 anchorMin { get => aMin; set { var ap = anchoredPosition; aMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get => aMax; set { var ap = anchoredPosition; aMax = value; anchoredPosition = ap; } }
        public Vector2 pivot { get => pv; set { var ap = anchoredPosition; pv = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; Vector2 r = AnchorRef; return new Vector2(lp.x - r.x, lp.y - r.y); }
            set { Vector2 r = AnchorRef; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                var c = GetComponent<Canvas>(); Vector2 s;
                if (c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) s = new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, c.scaleFactor);
                else s = Vector2.Scale(ParentSize, aMax - aMin) + size;
                return new Rect(-pv.x * s.x, -pv.y * s.y, s.x, s.y);
            }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect; fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0); fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0); fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray) { GetLocalCorners(fourCornersArray); for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]); }
    }
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        RenderMode mode = RenderMode.ScreenSpaceOverlay; float scale = 1f;
        public RenderMode renderMode { get => mode; set { mode = value; Place(); } }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float scaleFactor { get => scale; set { scale = Mathf.Max(0.0001f, value); Place(); } }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; while (!c.isRootCanvas) c = c.transform.parent.GetComponentInParent<Canvas>(); return c; } }
        // A root overlay canvas covers the screen: centred on it, unscaled beyond scaleFactor, so world units are pixels.
        internal void Place()
        {
            if (!isRootCanvas || mode != RenderMode.ScreenSpaceOverlay) return;
            transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); transform.rotation = Quaternion.identity; transform.localScale = new Vector3(scale, scale, scale);
        }
        public static void ForceUpdateCanvases() { foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) c.Place(); willRenderCanvases?.Invoke(); }
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        /// <summary>
        /// Unity returns one shared built-in material here. This stub builds a new Material on
        /// every call, so two calls give different objects.
        /// </summary>
        public static Material GetDefaultCanvasMaterial() => new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
    }
    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
    public sealed class CanvasRenderer : Component
    {
        Color c = Color.white;
        /// <summary>
        /// Empty in this stub. Unity's Clear removes the geometry the renderer holds.
        /// </summary>
        public void Clear() { }
    }
    public static class RectTransformUtility
    {
        static void Prepare(RectTransform rect) { var c = rect.GetComponentInParent<Canvas>(); if (c != null) c.rootCanvas.Place(); }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { if (cam == null) return new Vector2(worldPoint.x, worldPoint.y); var s = cam.WorldToScreenPoint(worldPoint); return new Vector2(s.x, s.y); }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            Prepare(rect); worldPoint = Vector3.zero;
            Vector3 n = rect.rotation * Vector3.back, o, d;
            if (cam == null) { o = new Vector3(screenPoint.x, screenPoint.y, -1000f); d = Vector3.forward; }
            else { var ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f)); o = ray.origin; d = ray.direction; }
            float den = Vector3.Dot(d, n); if (Mathf.Abs(den) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - o, n) / den; if (t < 0) return false;
            worldPoint = o + d * t; return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero; if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 w)) return false;
            Vector3 l = rect.InverseTransformPoint(w); localPoint = new Vector2(l.x, l.y); return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 l) && rect.rect.Contains(l);
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer)), DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        Material mat;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get => mat != null ? mat : defaultMaterial; set => mat = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        static Material defMat;
        public static Material defaultGraphicMaterial => defMat ? defMat : defMat = Canvas.GetDefaultCanvasMaterial();
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        /// <summary>
        /// Unity's Graphic.depth is the graphic's draw order within its canvas, and is -1 when it
        /// is not drawn. Here it counts the transform and its ancestors, so a top-level object
        /// gives 1 and each nesting level adds 1.
        /// </summary>
        public int depth { get { int d = 0; for (var t = transform; t != null; t = t.parent) d++; return d; } }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            // Unity's Graphic.Raycast also asks each ICanvasRaycastFilter on the hierarchy, such
            // as masks. This stub checks only CanvasGroups, stopping at the first group that
            // ignores parent groups.
            for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled && !g.blocksRaycasts) return false; if (g != null && g.ignoreParentGroups) break; }
            return true;
        }
        public virtual float preferredWidth => rectTransform != null ? rectTransform.rect.width : 0f;
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => sprite != null ? sprite.texture : base.mainTexture;
        /// <summary>
        /// Unity divides the sprite width by a pixels-per-unit value made from the sprite's
        /// pixelsPerUnit, the canvas's referencePixelsPerUnit and this multiplier. This stub
        /// divides only by the multiplier, so a 256-pixel-wide sprite with multiplier 2 gives 128
        /// whatever its pixels-per-unit.
        /// </summary>
        public override float preferredWidth => sprite != null ? sprite.rect.width / pixelsPerUnitMultiplier : 0f;
    }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public class Text : MaskableGraphic
    {
        string txt = "";
        public string text { get => txt; set => txt = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public override Texture mainTexture => font != null && font.material != null ? font.material.mainTexture : base.mainTexture;
        string Plain => supportRichText ? GUIStyle.Strip(txt) : txt;
        float CharWidth => fontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.53f);
        /// <summary>
        /// Unity measures glyphs from the font. This stub estimates from character counts, so a
        /// different font gives the same width. It takes the longest line after tags are stripped
        /// (when rich text is on) and multiplies it by fontSize times 0.53, or 0.58 when bold. For
        /// example, "&lt;b&gt;Hi&lt;/b&gt;\nHello" at size 14, Normal style, gives 5 × 14 × 0.53 =
        /// 37.1.
        /// </summary>
        public override float preferredWidth => Plain.Split('\n').Max(l => l.Length) * CharWidth;
    }
    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        Vector2 dist = new Vector2(1f, -1f);
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get => dist; set => dist = new Vector2(Mathf.Clamp(value.x, -600f, 600f), Mathf.Clamp(value.y, -600f, 600f)); }
    }
    public class Outline : Shadow { }
    // A left click on an active button calls its onClick listeners.
    public class Button : UIBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent { Action calls; public void AddListener(Action call) => calls += call; public void Invoke() => calls?.Invoke(); }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        /// <summary>
        /// Unity's Button also requires IsInteractable() before invoking onClick. This stub has no
        /// interactable state and checks only the left button and IsActive.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive()) onClick.Invoke(); }
    }
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }
        public override int sortOrderPriority { get { var c = GetComponent<Canvas>(); return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : base.sortOrderPriority; } }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>(); if (canvas == null) return;
            canvas.rootCanvas.Place(); Camera cam = eventCamera;
            var hits = new List<(Graphic g, string key)>();
            // Unity raycasts only the graphics registered to this canvas and orders hits by draw
            // depth. This stub walks every Graphic among the children, including those under
            // nested canvases, and orders them by the sibling-path key.
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                var rt = g.rectTransform; if (!g.raycastTarget || rt == null || g.GetComponentInParent<Canvas>() == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, cam) || !g.Raycast(eventData.position, cam)) continue;
                hits.Add((g, Order(g.transform)));
            }
            foreach (var h in hits.OrderByDescending(h => h.key, StringComparer.Ordinal))
                resultAppendList.Add(new RaycastResult { gameObject = h.g.gameObject, module = this, distance = 0f, index = resultAppendList.Count, depth = h.g.depth });
        }
        // Later siblings draw on top: a key of zero-padded sibling indices from the root orders graphics front to back.
        static string Order(Transform t) { var parts = new List<string>(); for (; t != null; t = t.parent) parts.Insert(0, t.GetSiblingIndex().ToString("D6")); return string.Join("/", parts); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() => m_Used = true;
        public virtual void Reset() => m_Used = false;
    }
    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem es;
        public BaseEventData(EventSystem eventSystem) { es = eventSystem; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
        GameObject press;
        public GameObject pointerPress { get => press; set { if (press != value) { press = value; } } }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public override string ToString() => "<b>Position</b>: " + position + "\n<b>button</b>: " + button + "\n<b>pointerEnter</b>: " + (pointerEnter ? pointerEnter.name : "null") + "\n<b>pointerPress</b>: " + (pointerPress ? pointerPress.name : "null");
    }
    public struct RaycastResult
    {
        GameObject go;
        public GameObject gameObject { get => go; set => go = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public bool isValid => module != null && go != null;
        public void Clear() { go = null; module = null; distance = 0; index = 0; depth = 0; }
        public override string ToString() => isValid ? "Name: " + go.name + "\nmodule: " + module + "\ndistance: " + distance + "\ndepth: " + depth : "";
    }
    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
    }
    public abstract class BaseInputModule : UIBehaviour
    {
    }
    public abstract class PointerInputModule : BaseInputModule { }
    public class StandaloneInputModule : PointerInputModule
    {
    }
    public class EventSystem : UIBehaviour
    {
        static EventSystem cur;
        public static EventSystem current
        {
            get { if (cur == null) cur = Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None).FirstOrDefault(e => e.isActiveAndEnabled); return cur; }
            set => cur = value;
        }
        protected virtual void Awake() { if (cur == null) cur = this; }
        protected virtual void OnEnable() { if (cur == null) cur = this; }
        protected virtual void OnDisable() { if (cur == this) cur = null; }
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Unity sorts all gathered results afterwards by module priority, sorting layer, depth
            // and distance. This stub keeps them in the order the casters append them: highest
            // sortOrderPriority caster first, then each caster's own order. It only renumbers
            // index to match the list position.
            var casters = Object.FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None).Where(r => r.IsActive()).OrderByDescending(r => r.sortOrderPriority).ToList();
            foreach (var r in casters) r.Raycast(eventData, raycastResults);
            for (int i = 0; i < raycastResults.Count; i++) { var x = raycastResults[i]; x.index = i; raycastResults[i] = x; }
        }
    }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static T ValidateEventData<T>(BaseEventData data) where T : class => data as T ?? throw new ArgumentException("Invalid type: " + data.GetType() + " passed to event expecting " + typeof(T));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop(ValidateEventData<PointerEventData>(d));
        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
            => go == null || !go.activeInHierarchy ? new List<T>() : go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToList();
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var hs = Handlers<T>(target);
            foreach (var h in hs) { try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); } }
            // Unity's Execute returns true whenever at least one handler was found. This stub also
            // requires that eventData was marked used, so a handler that never calls Use yields
            // false.
            return hs.Count > 0 && eventData.used;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent) if (Handlers<T>(t.gameObject).Count > 0) { Execute(t.gameObject, eventData, callbackFunction); return t.gameObject; }
            return null;
        }
    }
}

namespace UnityEngine.PostProcessing
{
    [Serializable]
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
        public abstract void Reset();
        internal PostProcessingModel Copy() => (PostProcessingModel)MemberwiseClone();
    }
    [Serializable]
    public class ColorGradingModel : PostProcessingModel
    {
        public enum Tonemapper { None, Neutral }
        [Serializable] public struct TonemappingSettings { public Tonemapper tonemapper; public static TonemappingSettings defaultSettings => new TonemappingSettings { tonemapper = Tonemapper.Neutral }; }
        [Serializable] public struct ChannelMixerSettings { public Vector3 red, green, blue; public static ChannelMixerSettings defaultSettings => new ChannelMixerSettings { red = new Vector3(1f, 0f, 0f), green = new Vector3(0f, 1f, 0f), blue = new Vector3(0f, 0f, 1f) }; }
        [Serializable] public struct Settings { public TonemappingSettings tonemapping; public ChannelMixerSettings channelMixer; public static Settings defaultSettings => new Settings { tonemapping = TonemappingSettings.defaultSettings, channelMixer = ChannelMixerSettings.defaultSettings }; }
        Settings s = Settings.defaultSettings;
        public Settings settings { get => s; set { s = value; } }
        public override void Reset() { s = Settings.defaultSettings; }
    }
    [Serializable]
    public class BloomModel : PostProcessingModel
    {
        [Serializable] public struct Settings { public static Settings defaultSettings => new Settings(); }
        public Settings settings { get; set; } = Settings.defaultSettings;
        public override void Reset() => settings = Settings.defaultSettings;
    }
    [Serializable]
    public class VignetteModel : PostProcessingModel
    {
        public enum Mode { Classic }
        [Serializable] public struct Settings { public Mode mode; public Color color; public Vector2 center; public float intensity, opacity; public static Settings defaultSettings => new Settings { color = new Color(0f, 0f, 0f, 1f), center = new Vector2(0.5f, 0.5f), intensity = 0.45f, opacity = 1f }; }
        public Settings settings { get; set; } = Settings.defaultSettings;
        public override void Reset() => settings = Settings.defaultSettings;
    }
    /// <summary>
    /// In Unity these models' Reset restores their default settings. Here the five models without
    /// settings have empty Reset bodies.
    /// </summary>
    [Serializable]
    public class EyeAdaptationModel : PostProcessingModel { public override void Reset() { } }
    [Serializable]
    public class AntialiasingModel : PostProcessingModel { public override void Reset() { } }
    [Serializable]
    public class AmbientOcclusionModel : PostProcessingModel { public override void Reset() { } }
    [Serializable]
    public class DepthOfFieldModel : PostProcessingModel { public override void Reset() { } }
    [Serializable]
    public class MotionBlurModel : PostProcessingModel { public override void Reset() { } }
    public class PostProcessingProfile : ScriptableObject
    {
        PostProcessingProfile owner;
        ColorGradingModel cg = new ColorGradingModel(); BloomModel bl = new BloomModel(); VignetteModel vg = new VignetteModel();
        EyeAdaptationModel ea = new EyeAdaptationModel(); AntialiasingModel aa = new AntialiasingModel(); AmbientOcclusionModel ao = new AmbientOcclusionModel();
        DepthOfFieldModel dof = new DepthOfFieldModel(); MotionBlurModel mb = new MotionBlurModel();
        // A copy made by Instantiate shares the models until first touched; then it takes its own.
        void Own()
        {
            if (owner == this) return;
            if (owner != null) { cg = (ColorGradingModel)cg.Copy(); bl = (BloomModel)bl.Copy(); vg = (VignetteModel)vg.Copy(); ea = (EyeAdaptationModel)ea.Copy(); aa = (AntialiasingModel)aa.Copy(); ao = (AmbientOcclusionModel)ao.Copy(); dof = (DepthOfFieldModel)dof.Copy(); mb = (MotionBlurModel)mb.Copy(); }
            owner = this;
        }
        public ColorGradingModel colorGrading { get { Own(); return cg; } set { Own(); cg = value; } }
    }
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T> { public T value; public ParameterOverride() { } public ParameterOverride(T value) { this.value = value; } public static implicit operator T(ParameterOverride<T> prop) => prop.value; }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public bool active { get; set; } = true;
        public BoolParameter enabled = new BoolParameter { value = false };
    }
    public sealed class Bloom : PostProcessEffectSettings { public FloatParameter intensity = new FloatParameter(); public ColorParameter color = new ColorParameter { value = Color.white }; }
}

// Stand-in for the Unity engine, written for this project: immediate-mode GUI controls (GUI, GUIUtility) without rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        sealed class ScrollView { public Rect clip, position, view; public Vector2 offset, scroll; public int id; }

        static readonly List<ScrollView> views = new();
        static readonly Dictionary<int, Vector2> wheelScroll = new();
        internal static List<InputSimulator.DrawnControl> drawing;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Stored but never read here; in Unity, depth orders the drawing and input handling of the
        /// OnGUI calls of different scripts.
        /// </summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Read-only here, whereas Unity's GUI.skin can also be assigned to switch skins.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginPass(Event e, bool repaint)
        {
            views.Clear(); GUIUtility.nextId = 0;
            enabled = true; color = Color.white; matrix = Matrix4x4.identity;
            drawing = repaint ? new List<InputSimulator.DrawnControl>() : null;
            Event.current = e;
        }

        internal static void EndPass() { Event.current = null; views.Clear(); drawing = null; }

        static Vector2 Offset => views.Count == 0 ? Vector2.zero : views[views.Count - 1].offset;

        static Vector2 ToScreen(Vector2 p)
        {
            var v = matrix.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y);
        }

        // Inverse of the 2D part of GUI.matrix, solved from three mapped points.
        static Vector2 FromScreen(Vector2 s)
        {
            Vector2 o = ToScreen(Vector2.zero), ax = ToScreen(new Vector2(1f, 0f)) - o, ay = ToScreen(new Vector2(0f, 1f)) - o;
            float det = ax.x * ay.y - ax.y * ay.x;
            if (det == 0f) return s;
            Vector2 d = s - o;
            return new Vector2((d.x * ay.y - d.y * ay.x) / det, (ax.x * d.y - ax.y * d.x) / det);
        }

        internal static Vector2 ToContent(Vector2 screen) => FromScreen(screen) - Offset;
        internal static Vector2 FromContent(Vector2 content) => ToScreen(content + Offset);

        static Event Current() => Event.current ?? throw new ArgumentException("You can only call GUI functions from inside OnGUI.");

        // A hit needs the mouse inside the control and inside the visible part of every open scroll view.
        static bool Hit(Rect rect, Event e)
        {
            Vector2 mouse = e.mousePosition;
            return rect.Contains(mouse) && (views.Count == 0 || views[views.Count - 1].clip.Contains(mouse + Offset));
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Min(a.xMax, b.xMax) - x, Mathf.Min(a.yMax, b.yMax) - y);
        }

        // Repaint only: the control's visible rectangle in screen coordinates goes to the draw list.
        static void Record(string kind, Rect rect, string text)
        {
            if (drawing == null || Current().type != EventType.Repaint) return;
            Vector2 off = Offset;
            var r = new Rect(rect.x + off.x, rect.y + off.y, rect.width, rect.height);
            if (views.Count > 0)
            {
                r = Intersect(r, views[views.Count - 1].clip);
                if (r.width <= 0f || r.height <= 0f) return;
            }
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.xMax, r.y)),
                c = ToScreen(new Vector2(r.x, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMax));
            float minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), minY = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            float maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), maxY = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            drawing.Add(new InputSimulator.DrawnControl(kind, new Rect(minX, minY, maxX - minX, maxY - minY), text ?? "", enabled));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image == null) { Debug.LogError("Texture is null"); return; }
            Record("Texture", position, image.name);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            Event e = Current();
            Record("Button", position, content?.text);
            if (!enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return Hit(position, e);
            }
            return false;
        }

        // Single-line field: a click gives it keyboard focus, typed characters append, Backspace removes the last one.
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            Event e = Current();
            text ??= "";
            if (enabled)
            {
                if (e.type == EventType.MouseDown && Hit(position, e)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; e.Use(); }
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
                {
                    // Unity's text field also moves a caret with the arrow keys, selects text,
                    // deletes forward and pastes; none of that happens here.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character >= ' ' && e.character != (char)127) { text += e.character; e.Use(); }
                }
            }
            Record("TextField", position, text);
            return text;
        }

        // No control carries a name (SetNextControlName is never called), so every name clears keyboard focus.
        public static void FocusControl(string name) => GUIUtility.keyboardControl = 0;

        /// <summary>
        /// The scrollbar styles are ignored and no scrollbars are drawn or dragged here, unlike
        /// Unity, which shows them when the view is larger than the area; only the mouse wheel
        /// scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            Current();
            if (wheelScroll.Remove(id, out var wheeled)) scrollPosition = wheeled;
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            Vector2 off = Offset;
            var clip = new Rect(position.x + off.x, position.y + off.y, position.width, position.height);
            if (views.Count > 0) clip = Intersect(clip, views[views.Count - 1].clip);
            views.Add(new ScrollView { clip = clip, position = position, view = viewRect, scroll = scrollPosition, id = id,
                offset = off + new Vector2(position.x - viewRect.x - scrollPosition.x, position.y - viewRect.y - scrollPosition.y) });
            return scrollPosition;
        }

        // The mouse wheel over the view scrolls it by 20 pixels per delta unit; the next BeginScrollView returns the result.
        public static void EndScrollView()
        {
            if (views.Count == 0) { Debug.LogError("EndScrollView called without a matching BeginScrollView"); return; }
            ScrollView v = views[views.Count - 1];
            views.RemoveAt(views.Count - 1);
            Event e = Current();
            if (e.type != EventType.ScrollWheel || !v.position.Contains(e.mousePosition)) return;
            wheelScroll[v.id] = new Vector2(
                Mathf.Clamp(v.scroll.x + e.delta.x * 20f, 0f, Mathf.Max(0f, v.view.width - v.position.width)),
                Mathf.Clamp(v.scroll.y + e.delta.y * 20f, 0f, Mathf.Max(0f, v.view.height - v.position.height)));
            e.Use();
        }
    }

    public static class GUIUtility
    {
        internal static int nextId;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        // Ids restart with every GUI pass, so a control gets the same id in each pass while the GUI stays the same.
        public static int GetControlID(FocusType focus, Rect position) => ++nextId;
    }
}

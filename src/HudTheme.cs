/*
 * Draws a themed immediate-mode GUI: static colours and fill helpers paint plain rectangles, while
 * label and text field styles are cached per font size on each instance. Prepare should run before
 * drawing; it searches for an in-game font at most every five seconds until one is found, then
 * clears both style caches so later styles use it. Buttons and the slider paint their own visuals
 * and take input over the same rectangle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoReplay;

internal sealed class HudTheme
{
    internal static readonly Color Text = new Color32(226, 234, 218, 255);
    internal static readonly Color Muted = new Color32(135, 154, 133, 255);
    internal static readonly Color Green = new Color32(158, 244, 76, 255);
    internal static readonly Color Amber = new(1, 0.55f, 0, 1);
    internal static readonly Color Red = new Color32(255, 89, 74, 255);
    internal static readonly Color Panel = new Color32(6, 13, 9, 238);
    internal static readonly Color Edge = new Color32(53, 76, 46, 255);
    /// <summary>
    /// Null until Prepare succeeds; styles then fall back to the skin font.
    /// </summary>
    private Font font;
    private bool nativeFont;
    private float nextFontSearch;
    private readonly Dictionary<int, GUIStyle> fields = new();
    private readonly Dictionary<int, GUIStyle> styles = new();

    /// <summary>
    /// A font with the first-tested prefix ends the search at once; otherwise the exactly named
    /// pixel font is preferred over the last monospace match, and with none found the search
    /// retries later.
    /// </summary>
    internal void Prepare()
    {
        if (nativeFont || Time.realtimeSinceStartup < nextFontSearch) return;
        nextFontSearch = Time.realtimeSinceStartup + 5.0f;
        Font pixel = null, teko = null, robotoMono = null;
        var fonts = Resources.FindObjectsOfTypeAll<Font>();
        for (var i = 0; i < fonts.Length; i++)
        {
            var item = fonts[i]; if (item == null) continue;
            if (item.name.StartsWith("Teko", StringComparison.Ordinal))
            { teko = item; break; }
            if (item.name.StartsWith("RobotoMono", StringComparison.Ordinal)) robotoMono = item;
            if (item.name == "PerfectDOSVGA437") pixel = item;
        }
        if (teko == null) teko = pixel;
        if (teko == null) teko = robotoMono;
        if (teko == null) return;
        font = teko; nativeFont = true;
        // Styles built earlier used the fallback font and must be rebuilt.
        styles.Clear(); fields.Clear();
    }

    /// <summary>
    /// One style per size is shared by every label of that size; Label rewrites its alignment and
    /// colour on each call, so those settings do not persist.
    /// </summary>
    private GUIStyle Style(int size)
    {
        if (styles.TryGetValue(size, out var cached)) return cached;
        cached = new GUIStyle(GUI.skin.label) {
            font = font != null ? font : GUI.skin.font, fontSize = size,
            fontStyle = FontStyle.Bold, richText = false,
            alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
            padding = new RectOffset(), margin = new RectOffset() };
        styles[size] = cached;
        return cached;
    }

    internal static void Fill(Rect rect, Color color)
    {
        // GUI.color tints the white texture; restoring it stops the tint leaking into later
        // controls.
        var previous = GUI.color; GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    /// <summary>
    /// Each strip lies inside the rect's edges, so the outline never extends past it.
    /// </summary>
    internal static void Outline(Rect rect, Color color, float thickness = 1)
    {
        Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }

    internal void Label(Rect rect, string text, int size, Color color,
        TextAnchor align = TextAnchor.MiddleLeft)
    {
        // A dark copy offset one pixel down and right acts as a drop shadow beneath the real text.
        var style = Style(size); style.alignment = align;
        style.normal.textColor = new Color(0, 0, 0, 0.85f);
        GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text ?? "", style);
        style.normal.textColor = color;
        GUI.Label(rect, text ?? "", style);
    }

    /// <summary>
    /// Hover and selection only drive painting; an invisible GUI.Button over the rect supplies the
    /// click. Disabled text uses Muted scaled to 60 percent, alpha included.
    /// </summary>
    internal bool Button(Rect rect, string text, int size,
        bool selected = false, bool danger = false)
    {
        var hot = GUI.enabled && rect.Contains(Event.current.mousePosition);
        // Danger red takes precedence over selected green.
        var text_color = danger ? Red : selected ? Green : Text;
        Fill(rect, selected ? new Color32(38, 62, 25, 245)
            : hot ? new Color32(31, 44, 24, 255) : new Color32(11, 21, 13, 240));
        Outline(rect, GUI.enabled ? (hot ? Amber : selected ? Green : Edge) : (Color)new Color32(30, 38, 29, 255));
        Label(rect, text, size, GUI.enabled ? (hot ? Amber : text_color) : Muted * 0.6f, TextAnchor.MiddleCenter);
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Cached apart from label styles; backgrounds are removed so the filled box shows through.
    /// </summary>
    internal string TextField(Rect rect, string value, int size)
    {
        if (!fields.TryGetValue(size, out var style))
        {
            style = new GUIStyle(GUI.skin.textField) { font = Style(size).font,
                fontSize = size, richText = false, padding = new RectOffset(6, 6, 2, 2) };
            style.normal.background = null; style.focused.background = null;
            style.normal.textColor = Text; style.focused.textColor = Text;
            fields[size] = style;
        }
        Fill(rect, new Color32(11, 21, 13, 255)); Outline(rect, Edge);
        return GUI.TextField(rect, value ?? "", style);
    }

    /// <summary>
    /// Pressing inside the rect captures hotControl and jumps the value to the cursor; dragging
    /// updates it even outside the rect; releasing frees it. Example: min 0, max 10, a 200-wide
    /// rect at x 100 clicked at x 150 gives 2.5. A collapsed range draws at zero and the result is
    /// clamped.
    /// </summary>
    internal float Slider(Rect hit, float value, float min, float max, Color accent)
    {
        // The ID must be requested on every event in the same order so it matches between mouse
        // down and up.
        var id = GUIUtility.GetControlID(FocusType.Passive, hit);
        var ev = Event.current;
        if (GUI.enabled && ev.button == 0 && ev.type == EventType.MouseDown && hit.Contains(ev.mousePosition))
        { GUIUtility.hotControl = id; value = FromMouse(hit, ev.mousePosition.x, min, max); ev.Use(); }
        else if (GUIUtility.hotControl == id && ev.type == EventType.MouseDrag)
        { value = FromMouse(hit, ev.mousePosition.x, min, max); ev.Use(); }
        else if (GUIUtility.hotControl == id && ev.type == EventType.MouseUp)
        { GUIUtility.hotControl = 0; ev.Use(); }
        var ratio = max <= min ? 0 : Mathf.InverseLerp(min, max, value);
        var bar = new Rect(hit.x, hit.center.y - 2, hit.width, 4);
        Fill(bar, new Color32(42, 58, 39, 255)); Fill(new Rect(bar.x, bar.y, bar.width * ratio, bar.height), accent);
        Fill(new Rect(hit.x + hit.width * ratio - 3, hit.center.y - 8, 6, 16), accent);
        return Mathf.Clamp(value, min, max);
    }
    /// <summary>
    /// Width is floored at 1 so an empty rect cannot divide by zero.
    /// </summary>
    private static float FromMouse(Rect rect, float x, float min, float max)
        => Mathf.Lerp(min, max, Mathf.Clamp01((x - rect.x) / Mathf.Max(1, rect.width)));
}

/*
 * Maps replay actions to keyboard or mouse shortcuts stored as text in a BepInEx config file.
 * ReplayShortcut parses and prints the text form, such as "Ctrl+Shift+K". ReplayBindings binds one
 * entry per action and falls back to the default when the stored text does not parse. It answers
 * pressed and held queries against live Input. Rebinding runs as a capture: BeginCapture, then
 * IMGUI events go to HandleCapture and HandleModifierRelease until TryAssign accepts a shortcut or
 * Escape cancels.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoReplay;

/// <summary>
/// Each value's name is its config key, so renaming a value orphans its stored binding.
/// </summary>
internal enum ReplayAction { Record, Library, HideHud, PlayPause, Keyframe, Forward, Backward, Left, Right, Up, Down, Fast, Look, FovModifier }

[Flags]
internal enum ReplayModifiers { None = 0, Control = 1, Alt = 2, Shift = 4 }

internal struct ReplayShortcut
{
    internal KeyCode Key;
    internal ReplayModifiers Modifiers;

    internal ReplayShortcut(KeyCode key, ReplayModifiers modifiers = ReplayModifiers.None)
    {
        Key = key;
        Modifiers = modifiers;
    }

    /// <summary>
    /// Prints modifiers in fixed Ctrl, Alt, Shift order followed by the key name, the form TryParse
    /// reads back.
    /// </summary>
    public override string ToString()
        => (((Modifiers & ReplayModifiers.Control) != 0) ? "Ctrl+" : "") +
           (((Modifiers & ReplayModifiers.Alt) != 0) ? "Alt+" : "") +
           (((Modifiers & ReplayModifiers.Shift) != 0) ? "Shift+" : "") + Key;

    /// <summary>
    /// Every part before the last must be a distinct known modifier, matched case-insensitively and
    /// trimmed. The last part must name a defined key other than None or Escape. "Ctrl+" fails on
    /// its empty key part, and "Shift+Shift+K" fails on the repeated Shift.
    /// </summary>
    internal static bool TryParse(string text, out ReplayShortcut shortcut)
    {
        shortcut = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+');
        ReplayModifiers modifiers = ReplayModifiers.None;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var modifier = parts[i].Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => ReplayModifiers.Control,
                "alt" => ReplayModifiers.Alt,
                "shift" => ReplayModifiers.Shift,
                _ => ReplayModifiers.None
            };
            if (modifier == ReplayModifiers.None || (modifiers & modifier) != 0) return false;
            modifiers |= modifier;
        }
        // IsDefined rejects numeric text that Enum.TryParse accepts even for undefined values.
        if (!Enum.TryParse(parts[^1].Trim(), true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) ||
            key == KeyCode.None || key == KeyCode.Escape)
            return false;
        // A modifier naming the key itself is dropped: "Shift+LeftShift" becomes plain LeftShift,
        // matching how Pressed ignores the key's own modifier.
        modifiers &= ~ModifierFor(key);
        shortcut = new ReplayShortcut(key, modifiers);
        return true;
    }

    internal static ReplayModifiers ModifierFor(KeyCode key) => key switch
    {
        KeyCode.LeftControl or KeyCode.RightControl => ReplayModifiers.Control,
        KeyCode.LeftShift or KeyCode.RightShift => ReplayModifiers.Shift,
        KeyCode.LeftAlt or KeyCode.RightAlt => ReplayModifiers.Alt,
        _ => ReplayModifiers.None
    };
}

internal sealed class ReplayBindings
{
    internal static readonly ReplayAction[] Actions = (ReplayAction[])Enum.GetValues(typeof(ReplayAction));
    readonly ConfigFile config;
    readonly Dictionary<ReplayAction, ConfigEntry<string>> entries = new();
    readonly Dictionary<ReplayAction, ReplayShortcut> values = new();
    ReplayAction captureAction;
    /// <summary>
    /// Last frame on which input stays blocked after a capture begins or ends; -1 blocks nothing.
    /// </summary>
    int suppressUntil = -1;
    public string CaptureError { get; private set; } = "";
    public bool IsCapturing { get; private set; }
    public bool Modal { get; set; }
    /// <summary>
    /// A capture ending on frame 100 sets suppressUntil to 101, so the key or click that ended it
    /// cannot also fire an action on frames 100 or 101.
    /// </summary>
    public bool InputBlocked => IsCapturing || Modal || Time.frameCount <= suppressUntil;
    internal ReplayAction CapturingAction => captureAction;

    internal ReplayBindings(ConfigFile configuration)
    {
        config = configuration ?? throw new ArgumentNullException(nameof(configuration));
        foreach (var action in Actions)
        {
            // The default text is the default shortcut's ToString, so an untouched entry parses
            // back to the same shortcut.
            var entry = config.Bind("Shortcuts", action.ToString(), Default(action).ToString(),
                Title(action) + ". Ctrl/Alt/Shift modifiers supported; Escape cancels rebinding.");
            entries[action] = entry;
            Reload(action);
            var captured = action;
            // Re-parse whenever the entry changes, including edits made outside this class.
            entry.SettingChanged += (_, _) => Reload(captured);
        }
    }

    void Reload(ReplayAction action)
        => values[action] = ReplayShortcut.TryParse(entries[action].Value, out var shortcut)
            ? shortcut : Default(action);
    internal string Label(ReplayAction action) => values[action].ToString();

    /// <summary>
    /// IsDown needs a press this frame with exactly the bound modifiers. IsHeld needs the key held
    /// with at least them, so holding Shift for Fast does not stop W from flying forward.
    /// </summary>
    internal bool IsDown(ReplayAction action) => !InputBlocked && Application.isFocused &&
                                                 Pressed(values[action], true);
    internal bool IsHeld(ReplayAction action) => !InputBlocked && Application.isFocused &&
                                                 Pressed(values[action], false);
    /// <summary>
    /// Modifier keys count when either side is held; Mouse0–Mouse6 are read as mouse buttons 0–6.
    /// </summary>
    static bool KeyHeld(KeyCode key)
    {
        var modifier = ReplayShortcut.ModifierFor(key);
        if (modifier == ReplayModifiers.Control)
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (modifier == ReplayModifiers.Shift)
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (modifier == ReplayModifiers.Alt)
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        return key is >= KeyCode.Mouse0 and <= KeyCode.Mouse6
            ? Input.GetMouseButton((int)key - (int)KeyCode.Mouse0) : Input.GetKey(key);
    }
    static bool Pressed(ReplayShortcut shortcut, bool down)
    {
        // Only the held check treats left and right modifier keys as one; the down check tests the
        // exact key.
        bool input = down
            ? (shortcut.Key is >= KeyCode.Mouse0 and <= KeyCode.Mouse6
                ? Input.GetMouseButtonDown((int)shortcut.Key - (int)KeyCode.Mouse0)
                : Input.GetKeyDown(shortcut.Key))
            : KeyHeld(shortcut.Key);
        if (!input) return false;
        // The key's own modifier is removed from the live state, so a LeftShift binding with no
        // modifiers still matches while Shift is down.
        var current = CurrentModifiers() & ~ReplayShortcut.ModifierFor(shortcut.Key);
        return down ? current == shortcut.Modifiers : (current & shortcut.Modifiers) == shortcut.Modifiers;
    }

    static ReplayModifiers CurrentModifiers()
        => (KeyHeld(KeyCode.LeftControl) ? ReplayModifiers.Control : 0) |
           (KeyHeld(KeyCode.LeftAlt) ? ReplayModifiers.Alt : 0) |
           (KeyHeld(KeyCode.LeftShift) ? ReplayModifiers.Shift : 0);
    internal void BeginCapture(ReplayAction action)
    {
        captureAction = action;
        IsCapturing = true;
        CaptureError = "";
        suppressUntil = Time.frameCount + 1;
    }

    internal void CancelCapture()
    {
        IsCapturing = false;
        CaptureError = "";
        suppressUntil = Time.frameCount + 1;
    }

    /// <summary>
    /// Pressing a modifier alone is consumed and waits, so Ctrl then K gives Ctrl+K. A rejected
    /// shortcut keeps the capture open and sets CaptureError.
    /// </summary>
    internal void HandleCapture(Event input)
    {
        if (!IsCapturing || input == null) return;
        if (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape)
        {
            CancelCapture();
            input.Use();
            return;
        }
        KeyCode key = KeyCode.None;
        if (input.type == EventType.KeyDown) key = input.keyCode;
        else if (input.type == EventType.MouseDown && input.button is >= 0 and <= 6)
            key = (KeyCode)((int)KeyCode.Mouse0 + input.button);
        if (key == KeyCode.None) return;
        if (ReplayShortcut.ModifierFor(key) != ReplayModifiers.None)
        {
            input.Use();
            return;
        }
        var shortcut = new ReplayShortcut(key, EventModifiers(input));
        if (TryAssign(captureAction, shortcut, out string error)) CancelCapture();
        else CaptureError = error;
        input.Use();
    }

    /// <summary>
    /// Binds a lone modifier: releasing Ctrl while still capturing assigns Ctrl with any other
    /// modifiers still held. Once Ctrl+K has been assigned the capture is over and the release is
    /// ignored.
    /// </summary>
    internal void HandleModifierRelease(Event input)
    {
        if (!IsCapturing || input == null || input.type != EventType.KeyUp ||
            ReplayShortcut.ModifierFor(input.keyCode) == ReplayModifiers.None)
            return;
        var shortcut = new ReplayShortcut(input.keyCode,
            EventModifiers(input) & ~ReplayShortcut.ModifierFor(input.keyCode));
        if (TryAssign(captureAction, shortcut, out string error)) CancelCapture();
        else CaptureError = error;
        input.Use();
    }

    /// <summary>
    /// Validates the shortcut and rejects it if another conflicting action already has the same key
    /// and modifiers. Otherwise it writes the text form to config, re-parses it and saves.
    /// </summary>
    internal bool TryAssign(ReplayAction action, ReplayShortcut shortcut, out string error)
    {
        error = "";
        shortcut.Modifiers &= ~ReplayShortcut.ModifierFor(shortcut.Key);
        // Rejects flag bits outside the three known ones, which a cast can produce.
        if ((shortcut.Modifiers & ~(ReplayModifiers.Control | ReplayModifiers.Alt | ReplayModifiers.Shift)) != 0)
        {
            error = "Unsupported shortcut modifier.";
            return false;
        }
        if (shortcut.Key == KeyCode.None || shortcut.Key == KeyCode.Escape || !Enum.IsDefined(typeof(KeyCode), shortcut.Key))
        {
            error = "Choose a key; Escape is reserved for cancel.";
            return false;
        }
        foreach (var existing in Actions)
        {
            if (existing == action || !Conflicts(action, existing)) continue;
            var current = values[existing];
            // SameKey makes LeftShift and RightShift collide; modifiers must match exactly, so
            // Ctrl+W does not clash with W.
            if (SameKey(shortcut.Key, current.Key) && shortcut.Modifiers == current.Modifiers)
            {
                error = "Already assigned to " + Title(existing) + ".";
                return false;
            }
        }
        entries[action].Value = shortcut.ToString();
        Reload(action);
        config.Save();
        return true;
    }

    static ReplayModifiers EventModifiers(Event input)
        => (input.control ? ReplayModifiers.Control : 0) |
           (input.alt ? ReplayModifiers.Alt : 0) |
           (input.shift ? ReplayModifiers.Shift : 0);

    /// <summary>
    /// Writes every default, saves once, and ends any capture in progress.
    /// </summary>
    internal void ResetDefaults()
    {
        foreach (var action in Actions)
        {
            entries[action].Value = Default(action).ToString();
            Reload(action);
        }
        config.Save();
        CancelCapture();
    }

    /// <summary>
    /// True for identical keys or two modifier keys of the same kind, such as LeftAlt and RightAlt.
    /// </summary>
    internal static bool SameKey(KeyCode a, KeyCode b)
        => a == b || ReplayShortcut.ModifierFor(a) != ReplayModifiers.None &&
           ReplayShortcut.ModifierFor(a) == ReplayShortcut.ModifierFor(b);

    internal static bool Conflicts(ReplayAction a, ReplayAction b)
    {
        // These contexts intentionally do not overlap: normal HUD Space plays/pauses,
        // free-camera Space rises only while looking.
        if ((a == ReplayAction.Up && b == ReplayAction.PlayPause) ||
            (b == ReplayAction.Up && a == ReplayAction.PlayPause)) return false;
        return true;
    }

    /// <summary>
    /// The only unlisted action, FovModifier, gets LeftAlt.
    /// </summary>
    internal static ReplayShortcut Default(ReplayAction action) => action switch
    {
        ReplayAction.Record => new ReplayShortcut(KeyCode.F6),
        ReplayAction.Library => new ReplayShortcut(KeyCode.F8),
        ReplayAction.HideHud => new ReplayShortcut(KeyCode.H),
        ReplayAction.PlayPause => new ReplayShortcut(KeyCode.Space),
        ReplayAction.Keyframe => new ReplayShortcut(KeyCode.K),
        ReplayAction.Forward => new ReplayShortcut(KeyCode.W),
        ReplayAction.Backward => new ReplayShortcut(KeyCode.S),
        ReplayAction.Left => new ReplayShortcut(KeyCode.A),
        ReplayAction.Right => new ReplayShortcut(KeyCode.D),
        ReplayAction.Up => new ReplayShortcut(KeyCode.Space),
        ReplayAction.Down => new ReplayShortcut(KeyCode.LeftControl),
        ReplayAction.Fast => new ReplayShortcut(KeyCode.LeftShift),
        ReplayAction.Look => new ReplayShortcut(KeyCode.Mouse1),
        _ => new ReplayShortcut(KeyCode.LeftAlt)
    };

    /// <summary>
    /// Readable names used in config descriptions and in conflict errors.
    /// </summary>
    internal static string Title(ReplayAction action) => action switch
    {
        ReplayAction.Record => "Record / stop",
        ReplayAction.Library => "Open archive",
        ReplayAction.HideHud => "Hide Ralsanor's Replay HUD",
        ReplayAction.PlayPause => "Play / pause",
        ReplayAction.Keyframe => "Add camera keyframe",
        ReplayAction.Forward => "Fly forward",
        ReplayAction.Backward => "Fly backward",
        ReplayAction.Left => "Fly left",
        ReplayAction.Right => "Fly right",
        ReplayAction.Up => "Fly up (while looking)",
        ReplayAction.Down => "Fly down",
        ReplayAction.Fast => "Fly faster (hold)",
        ReplayAction.Look => "Look around (hold)",
        _ => "FOV + wheel (hold)"
    };
}

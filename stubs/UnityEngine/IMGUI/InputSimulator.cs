// Stand-in for the Unity engine, written for this project: scripted keyboard and mouse input, and the list of controls the last GUI repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class InputSimulator
    {
        public sealed class DrawnControl
        {
            public string Kind { get; }
            public Rect Rect { get; }
            public string Text { get; }
            public bool Enabled { get; }
            internal DrawnControl(string kind, Rect rect, string text, bool enabled) { Kind = kind; Rect = rect; Text = text; Enabled = enabled; }
        }

        enum Act { KeyDown, KeyUp, Move, Scroll, Type }
        readonly record struct Pending(Act act, KeyCode key, Vector2 value, char ch);

        static readonly object gate = new();
        static List<Pending> queue = new();
        internal static List<Event> frameEvents = new();

        public static IReadOnlyList<DrawnControl> LastDrawn { get; internal set; } = Array.Empty<DrawnControl>();

        static void Add(Pending p) { lock (gate) queue.Add(p); }
        public static void KeyDown(KeyCode key) => Add(new Pending(Act.KeyDown, key, default, '\0'));
        public static void KeyUp(KeyCode key) => Add(new Pending(Act.KeyUp, key, default, '\0'));
        public static void MouseDown(int button) => KeyDown(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => KeyUp(KeyCode.Mouse0 + button);
        // GUI coordinates: top-left origin on the 1920x1080 screen.
        public static void MouseMove(float x, float y) => Add(new Pending(Act.Move, KeyCode.None, new Vector2(x, y), '\0'));
        // Positive is the wheel turned away from the user (Input.mouseScrollDelta.y > 0).
        public static void Scroll(float delta) => Add(new Pending(Act.Scroll, KeyCode.None, new Vector2(0f, delta), '\0'));
        public static void TypeText(string text)
        {
            foreach (char c in text ?? "")
                Add(c == '\b' ? new Pending(Act.KeyDown, KeyCode.Backspace, default, '\0') : new Pending(Act.Type, KeyCode.None, default, c));
        }

        static EventModifiers Modifiers()
        {
            var held = Input.held;
            return (held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift) ? EventModifiers.Shift : 0)
                | (held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl) ? EventModifiers.Control : 0)
                | (held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt) ? EventModifiers.Alt : 0)
                | (held.Contains(KeyCode.LeftCommand) || held.Contains(KeyCode.RightCommand) ? EventModifiers.Command : 0);
        }

        static int HeldButton()
        {
            for (int b = 0; b < 7; b++) if (Input.held.Contains(KeyCode.Mouse0 + b)) return b;
            return -1;
        }

        internal static Event NewEvent(EventType type) =>
            new Event { type = type, screenMouse = Input.mouse, modifiers = Modifiers(), button = Math.Max(0, HeldButton()) };

        // Applies the input queued since the last frame to Input's state, and turns each press into an IMGUI event.
        internal static void BeginFrame()
        {
            List<Pending> taken;
            lock (gate) { taken = queue; queue = new List<Pending>(); }
            Input.NewFrame();
            frameEvents = new List<Event>();
            foreach (var p in taken)
            {
                bool mouseKey = p.key >= KeyCode.Mouse0 && p.key <= KeyCode.Mouse6;
                Event e = null;
                switch (p.act)
                {
                    case Act.KeyDown:
                        if (Input.held.Add(p.key)) Input.down.Add(p.key);
                        else if (mouseKey) break;
                        e = NewEvent(mouseKey ? EventType.MouseDown : EventType.KeyDown);
                        break;
                    case Act.KeyUp:
                        if (!Input.held.Remove(p.key)) break;
                        Input.up.Add(p.key);
                        e = NewEvent(mouseKey ? EventType.MouseUp : EventType.KeyUp);
                        break;
                    case Act.Move:
                        Vector2 moved = p.value - Input.mouse;
                        Input.mouse = p.value; Input.mouseMoved += moved;
                        e = NewEvent(HeldButton() >= 0 ? EventType.MouseDrag : EventType.MouseMove);
                        e.delta = moved;
                        break;
                    case Act.Scroll:
                        Input.scroll += p.value;
                        // IMGUI reports wheel steps as three lines, positive towards the user.
                        e = NewEvent(EventType.ScrollWheel);
                        e.delta = new Vector2(0f, -3f * p.value.y);
                        break;
                    case Act.Type:
                        // A typed character becomes a single KeyDown event that carries only the
                        // character, with keyCode None, and it leaves no key state in Input;
                        // Unity's keyboard typing also sends a KeyDown event carrying the key's
                        // code.
                        e = NewEvent(EventType.KeyDown);
                        e.character = p.ch;
                        break;
                }
                if (e == null) continue;
                if (mouseKey) e.button = p.key - KeyCode.Mouse0;
                else if (p.act != Act.Type) e.keyCode = p.key;
                frameEvents.Add(e);
            }
        }
    }
}

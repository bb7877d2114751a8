// Stand-in for the Unity engine, written for this project: IMGUI events (Event, EventType, EventModifiers, FocusType).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16
    }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }
        // Position in top-level GUI coordinates; the current event reports it in the coordinates of the open
        // scroll views and GUI.matrix, as IMGUI does.
        internal Vector2 screenMouse;
        public Vector2 mousePosition
        {
            get => this == current ? GUI.ToContent(screenMouse) : screenMouse;
            set => screenMouse = this == current ? GUI.FromContent(value) : value;
        }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;

        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout)
                Debug.LogError("Event.Use() should not be called for events of type " + type);
            else type = EventType.Used;
        }
    }
}

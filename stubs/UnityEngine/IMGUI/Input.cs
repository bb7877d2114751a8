// Stand-in for the Unity engine, written for this project: legacy input state (Input, Cursor, Screen) fed by InputSimulator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public sealed class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // Key and mouse-button state per frame; mouse buttons are the keys Mouse0..Mouse6, as in Unity.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        internal static Vector2 mouse, mouseMoved, scroll;

        internal static void NewFrame() { down.Clear(); up.Clear(); mouseMoved = Vector2.zero; scroll = Vector2.zero; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition => new Vector3(mouse.x, Screen.height - mouse.y, 0f);
        public static Vector2 mouseScrollDelta => scroll;

        // Mouse axes are the pixel movement of this frame times Unity's default sensitivity 0.1, y pointing up.
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Mouse X" => mouseMoved.x * 0.1f,
            "Mouse Y" => -mouseMoved.y * 0.1f,
            _ => throw new ArgumentException("Input Axis " + axisName + " is not setup.")
        };
    }
}

/*
 * Hooks the game's native menu, cursor and UI-click methods with Harmony prefixes that skip them
 * while the replay overlay or replay playback is active, and draws a generated arrow cursor in
 * their place. Only one gate is current: the constructor disposes the previous gate, and the
 * static prefixes consult the current one through BlocksNativeMenu. Tick must run every frame. It
 * saves the cursor state on activation, hides the native cursor visuals it finds, and calls
 * Release, which restores everything once the UI is gone and no mouse button is held. After
 * Dispose the patches stay installed but let native code run, because no gate is current.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay
{
    internal sealed class ReplayInputGate : IDisposable
    {
        internal int PatchedMethodCount { get; private set; }
        internal int SuppressedCallbackCount { get; private set; }
        /// <summary>
        /// Renderers and graphics currently tracked; after Release both maps are empty until the
        /// next scan.
        /// </summary>
        internal int HiddenNativeCursorRendererCount { get { return cursorRenderers.Count + cursorGraphics.Count; } }
        private static ReplayInputGate current;
        /// <summary>
        /// The toggle key is read at most once per frame and cached here together with the frame
        /// number.
        /// </summary>
        private static bool togglePressed;
        private static int toggleFrame = -1;
        internal const int OverlayDepth = -10000;
        /// <summary>
        /// In IMGUI lower depth draws on top, so the cursor at -20000 is drawn over the overlay at
        /// -10000.
        /// </summary>
        internal const int CursorDepth = -20000;
        private readonly Action<string> log;
        private readonly Type menuCursorType;
        private readonly ReplayBindings bindings;
        private bool active, visible, replay, disposed;

        internal bool Capturing { get { return active; } }
        internal static bool BlocksNativeMenu
        {
            get
            {
                // Besides the active state, this also blocks in a frame where the library toggle
                // was pressed and Tick has not yet run. That covers native code that runs before
                // Tick activates the gate.
                return current != null && !current.disposed && (current.active || current.lastTickFrame != Time.frameCount && TogglePressedThisFrame());
            }
        }

        /// <summary>
        /// Each value is the enabled state seen when the object was first found; Release writes it
        /// back.
        /// </summary>
        private readonly Dictionary<Renderer, bool> cursorRenderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Behaviour, bool> cursorGraphics = new Dictionary<Behaviour, bool>();
        private bool savedCursorVisible;
        private CursorLockMode savedCursorLock;
        /// <summary>
        /// -1 means no release is pending. Otherwise it holds the frame on or after which Tick
        /// releases.
        /// </summary>
        private int releaseFrame = -1;
        private int lastTickFrame = -1;
        private float nextCursorScan;
        private Texture2D cursorTexture;

        internal ReplayInputGate(Harmony harmony, Action<string> logger = null, ReplayBindings shortcuts = null)
        {
            if (current != null) current.Dispose();
            current = this;
            this.log = logger; this.bindings = shortcuts;
            // If the type is missing, this stays null and DiscoverCursorVisuals does nothing.
            menuCursorType = AccessTools.TypeByName("MenuCursor");
            if (harmony == null) throw new ArgumentNullException("harmony");
            Patch(harmony, "MenuManager", "SkipNative", "Update", "LateUpdate");
            Patch(harmony, "MenuCursor", "SkipNative", "Update", "Show", "OverridePosition");
            Patch(harmony, "CursorManager", "SkipNative", "Update", "Unlock", "PositionSet");
            Patch(harmony, "UnityEngine.EventSystems.EventSystem", "SkipNative", "Update");
            Patch(harmony, "MenuButton", "SkipNative", "RegisterHover", "ProcessHover", "HoverLogic", "OnSelect", "OnPointerClick");
            // These targets return bool and are forced to report false while blocked.
            Patch(harmony, "SemiFunc", "FalseNativeResult", "UIMouseHover", "InputUIClick");
            Patch(harmony, "InputManager", "FalseNativeResult", "IsUIClickFromMouseThisFrame", "IsUIClickFromKeyboardThisFrame");
            if (log != null)
                log("Replay input gate installed: " + PatchedMethodCount + " native menu/cursor hooks.");
        }

        /// <summary>
        /// Patches every overload on the named type whose name is listed, including static and
        /// non-public methods. A missing type is silently skipped. Priority.First makes this prefix
        /// run ahead of other prefixes. A failure on one method is logged and the loop continues,
        /// so PatchedMethodCount counts only successful patches.
        /// </summary>
        private void Patch(Harmony harmony, string typeName, string prefixName, params string[] names)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) return;
            HarmonyMethod prefix = new HarmonyMethod(typeof(ReplayInputGate), prefixName) { priority = Priority.First };
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (Array.IndexOf(names, method.Name) < 0 || method.IsAbstract || method.ContainsGenericParameters) continue;
                // FalseNativeResult takes ref bool __result, which only matches methods that
                // return bool.
                if (prefixName == "FalseNativeResult" && method.ReturnType != typeof(bool)) continue;
                try { harmony.Patch(method, prefix: prefix); PatchedMethodCount++; }
                catch (Exception e) { if (log != null) log("Optional replay input hook unavailable: " + typeName + "." + method.Name + " / " + e.Message); }
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method. It returns true when not
        /// blocking, so the original runs normally.
        /// </summary>
        private static bool SkipNative()
        {
            if (!BlocksNativeMenu) return true;
            if (current != null) current.SuppressedCallbackCount++;
            return false;
        }

        /// <summary>
        /// Also replaces the original's return value with false, so callers see no hover or click.
        /// </summary>
        private static bool FalseNativeResult(ref bool __result)
        {
            if (!BlocksNativeMenu) return true;
            if (current != null) current.SuppressedCallbackCount++;
            __result = false;
            return false;
        }

        /// <summary>
        /// Uses the Library binding when bindings exist, otherwise F8. Any exception, such as an
        /// input system that is unavailable, counts as not pressed.
        /// </summary>
        private static bool TogglePressedThisFrame()
        {
            try
            {
                int frame = Time.frameCount;
                if (toggleFrame != frame)
                {
                    toggleFrame = frame;
                    togglePressed = current != null && current.bindings != null
                        ? current.bindings.IsDown(ReplayAction.Library)
                        : Input.GetKeyDown(KeyCode.F8);
                }
                return togglePressed;
            }
            catch { return false; }
        }

        internal void Tick(bool uiVisible, bool isReplay)
        {
            if (disposed) return;
            lastTickFrame = Time.frameCount;
            // Switching between replay and non-replay forces an immediate rescan of the cursor
            // visuals.
            if (replay != isReplay) nextCursorScan = 0f;
            visible = uiVisible; replay = isReplay;
            if (visible || replay)
            {
                releaseFrame = -1;
                if (!active)
                {
                    // The cursor is saved only on the transition to active, so later ticks do not
                    // overwrite it with the hidden state this gate sets.
                    savedCursorVisible = Cursor.visible;
                    savedCursorLock = Cursor.lockState;
                    active = true;
                    nextCursorScan = 0f;
                }
            }
            else if (active)
            {
                // Release waits until no mouse button is held and then one more frame. For
                // example, if the UI hides on frame 100 with no button held, releaseFrame becomes
                // 101 and the tick on frame 101 releases. Holding a button resets the wait.
                if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2)) releaseFrame = -1;
                else if (releaseFrame < 0) releaseFrame = Time.frameCount + 1;
                else if (Time.frameCount >= releaseFrame) { Release(); return; }
            }
            if (!active) return;
            // Unscaled time keeps the 0.25 s rescan running even when the game's time scale is 0.
            if (Time.unscaledTime >= nextCursorScan)
            {
                nextCursorScan = Time.unscaledTime + 0.25f;
                DiscoverCursorVisuals();
            }
            // Visuals are disabled again on every tick in case game code re-enabled them.
            foreach (KeyValuePair<Renderer, bool> state in cursorRenderers)
                if (state.Key != null) state.Key.enabled = false;
            foreach (KeyValuePair<Behaviour, bool> state in cursorGraphics)
                if (state.Key != null) state.Key.enabled = false;
            Cursor.visible = false;
            // The cursor is unlocked only while the overlay is visible, and not while Look is held
            // during a replay, so camera look keeps its lock.
            if (visible && (!replay || !LookHeld())) Cursor.lockState = CursorLockMode.None;
        }

        private void DiscoverCursorVisuals()
        {
            if (menuCursorType == null) return;
            // Inactive objects are included. Objects outside a valid, loaded scene, such as assets
            // that are not in a scene, are skipped below.
            UnityEngine.Object[] cursors = UnityEngine.Object.FindObjectsByType(menuCursorType, FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cursors.Length; i++)
            {
                Component cursor = cursors[i] as Component;
                if (cursor == null || !cursor.gameObject.scene.IsValid() || !cursor.gameObject.scene.isLoaded) continue;
                Behaviour cursorBehaviour = cursor as Behaviour;
                if (cursorBehaviour != null && !cursorBehaviour.enabled) continue;
                // The original enabled state is recorded only the first time an object is seen,
                // because later scans would find it already disabled by Tick.
                Renderer[] renderers = cursor.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                    if (renderers[j] != null && !cursorRenderers.ContainsKey(renderers[j]))
                        cursorRenderers[renderers[j]] = renderers[j].enabled;
                Behaviour[] behaviours = cursor.GetComponentsInChildren<Behaviour>(true);
                for (int j = 0; j < behaviours.Length; j++)
                {
                    Behaviour behaviour = behaviours[j];
                    // Only Canvas and UnityEngine.UI.Graphic subclasses are tracked; other
                    // behaviours are left alone.
                    if (behaviour == null || !(behaviour is Canvas || IsGraphic(behaviour.GetType()))) continue;
                    if (!cursorGraphics.ContainsKey(behaviour)) cursorGraphics[behaviour] = behaviour.enabled;
                }
            }
        }

        private static bool IsGraphic(Type type)
        {
            // Walks the base type chain comparing full names, so no compile-time reference to the
            // UI types is needed.
            for (; type != null; type = type.BaseType) if (type.FullName == "UnityEngine.UI.Graphic") return true;
            return false;
        }

        internal void Release()
        {
            foreach (KeyValuePair<Renderer, bool> state in cursorRenderers)
                if (state.Key != null) state.Key.enabled = state.Value;
            foreach (KeyValuePair<Behaviour, bool> state in cursorGraphics)
                if (state.Key != null) state.Key.enabled = state.Value;
            // Clearing the maps means the next activation rediscovers and re-records the visuals.
            cursorRenderers.Clear();
            cursorGraphics.Clear();
            Cursor.lockState = savedCursorLock;
            Cursor.visible = savedCursorVisible;
            active = false;
            releaseFrame = -1;
        }

        internal void DrawCursor()
        {
            // Draws only on Repaint events, with focus, while the overlay is visible and while
            // Look is not held during a replay.
            if (disposed || !active || !visible || replay && LookHeld() || !Application.isFocused || Event.current == null || Event.current.type != EventType.Repaint) return;
            if (cursorTexture == null) cursorTexture = MakeCursor();
            Color previousColor = GUI.color; int previousDepth = GUI.depth; Matrix4x4 previousMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.depth = CursorDepth;
                Vector3 mouse = Input.mousePosition;
                // The cursor scales with screen height relative to 1080 and is clamped. For
                // example, 2160 gives 2.0, clamped to 1.75, and 720 gives 0.67, raised to 0.75.
                float scale = Mathf.Clamp(Screen.height / 1080f, .75f, 1.75f);
                // Input.mousePosition counts y from the bottom while GUI counts from the top,
                // hence the flip. The 2-pixel offset lines up the arrow tip near polygon point (2,
                // 1) with the pointer.
                GUI.DrawTexture(new Rect(mouse.x - 2 * scale, Screen.height - mouse.y - 2 * scale, 28 * scale, 40 * scale), cursorTexture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = previousColor; GUI.depth = previousDepth; GUI.matrix = previousMatrix; }
        }
        private bool LookHeld()
        {
            // Without bindings, Look means holding the right mouse button.
            return bindings == null ? Input.GetMouseButton(1) : bindings.IsHeld(ReplayAction.Look);
        }

        /// <summary>
        /// Rasterises a seven-point arrow polygon into a 28×40 texture by sampling pixel centres.
        /// Pixels inside are filled, pixels within 1.25 px of any edge get the dark outline, and
        /// the rest are transparent.
        /// </summary>
        private static Texture2D MakeCursor()
        {
            Vector2[] polygon = { new Vector2(2, 1), new Vector2(2, 31), new Vector2(10, 24), new Vector2(17, 37), new Vector2(22, 34), new Vector2(15, 21), new Vector2(26, 21) };
            Color32[] pixels = new Color32[28 * 40];
            for (int y = 0; y < 40; y++) for (int x = 0; x < 28; x++)
            {
                Vector2 point = new Vector2(x + .5f, y + .5f);
                bool inside = Contains(polygon, point);
                float edge = float.MaxValue;
                for (int i = 0; i < polygon.Length; i++) edge = Mathf.Min(edge, SegmentDistance(point, polygon[i], polygon[(i + 1) % polygon.Length]));
                Color32 color = inside ? new Color32(237, 248, 226, 255) : new Color32(0, 0, 0, 0);
                if (edge < 1.25f) color = new Color32(4, 12, 6, 255);
                // The polygon uses y downward while texture rows start at the bottom, so each row
                // is written at 39 - y.
                pixels[(39 - y) * 28 + x] = color;
            }
            Texture2D texture = new Texture2D(28, 40, TextureFormat.RGBA32, false) { name = "RepoReplay.OverlayCursor", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Apply with makeNoLongerReadable true releases the CPU-side copy of the pixels.
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
        private static bool Contains(Vector2[] polygon, Vector2 point)
        {
            bool inside = false; int j = polygon.Length - 1;
            // Even-odd ray casting. The division runs only when the edge straddles point.y, so its
            // two y values differ and the denominator is never zero.
            for (int i = 0; i < polygon.Length; j = i++)
                if (polygon[i].y > point.y != polygon[j].y > point.y &&
                    point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x) inside = !inside;
            return inside;
        }
        private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
        {
            // Projects the point onto the segment and clamps t to [0, 1]. A zero-length segment
            // measures the distance to a.
            Vector2 ab = b - a; float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude) : 0;
            return Vector2.Distance(point, a + ab * t);
        }

        public void Dispose()
        {
            // Dispose can be called more than once.
            if (disposed) return;
            if (active) Release();
            disposed = true;
            // The static reference is cleared only if it is still this gate, so a newer gate stays
            // current.
            if (ReferenceEquals(current, this)) current = null;
            if (cursorTexture != null) UnityEngine.Object.Destroy(cursorTexture);
            cursorTexture = null;
        }
    }
}

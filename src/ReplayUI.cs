/*
 * Draws an immediate-mode GUI overlay for a replay plugin on every GUI pass. While a replay loads
 * it shows a full-screen loading screen. Otherwise it shows a centered archive panel when no
 * replay is playing, or a bottom timeline panel with playback, follow-camera, keyframe and audio
 * controls. At most one modal (controls, quality, follow picker, or delete/empty confirmation) is
 * drawn over the main panel, and the main panel is disabled while it is open. Draw copies the
 * modal state into the bindings object and ends by consuming the events the overlay should keep
 * from the game. File actions go through Run so that exceptions are logged instead of escaping the
 * GUI pass, and the file list and trash snapshot change only in RefreshFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace RepoReplay
{
    internal sealed class ReplayUI
    {
        /// <summary>
        /// Plugin that supplies the player, recorder, bindings, settings and status text. Draw
        /// returns early when it is null, and every other member dereferences it without a check.
        /// </summary>
        private readonly Plugin owner;
        /// <summary>
        /// Theme used for every label, button, slider and text field. Prepare is called before each
        /// drawing branch in Draw.
        /// </summary>
        private readonly HudTheme hud = new HudTheme();
        /// <summary>
        /// Scroll offsets kept between frames for the archive list, the keyframe list and the
        /// controls list.
        /// </summary>
        private Vector2 fileScroll;
        private Vector2 keyScroll;
        private Vector2 bindingsScroll;
        /// <summary>
        /// Recording paths shown in the archive, at most 100. RefreshFiles fills it in descending
        /// case-insensitive name order.
        /// </summary>
        private readonly List<string> files = new List<string>();
        /// <summary>
        /// Size text keyed by recording path. A file whose inspection throws maps to the unfinished
        /// marker instead of a size.
        /// </summary>
        private readonly Dictionary<string, string> fileSizes =
            new Dictionary<string, string>();
        /// <summary>
        /// Follow picker search text. Changing it resets followScroll to the top.
        /// </summary>
        private string followSearch = "";
        /// <summary>
        /// Index of the selected follow filter button. 0 shows all targets; any other value n keeps
        /// only targets whose Kind, cast to byte, equals n - 1.
        /// </summary>
        private int followFilter;
        private Vector2 followScroll;
        /// <summary>
        /// Follow targets that pass the filter and search. FollowPanel clears and refills it on
        /// every pass.
        /// </summary>
        private readonly List<ReplayFollowTarget> filteredFollow =
            new List<ReplayFollowTarget>();
        /// <summary>
        /// When non-null, opens the move-to-trash confirmation for this bundle. The DELETE row
        /// button sets it from ReplayLibrary.Inspect.
        /// </summary>
        private ReplayBundle pendingDelete;
        /// <summary>
        /// When non-null, opens the empty-trash confirmation. It holds the trash listing taken when
        /// EMPTY TRASH was pressed, and exactly these entries are passed to EmptyTrash.
        /// </summary>
        private ReplayTrashEntry[] pendingEmpty;
        /// <summary>
        /// Trash listing from the last successful RefreshFiles. RESTORE LAST restores element 0,
        /// and both trash buttons are disabled while it is empty.
        /// </summary>
        private ReplayTrashEntry[] trash = Array.Empty<ReplayTrashEntry>();
        private bool visible = true;
        /// <summary>
        /// Frame number of the last Escape-driven toggle or consumed Escape. It starts at -1 so it
        /// cannot match a real frame before the first toggle.
        /// </summary>
        private int escapeFrame = -1;
        /// <summary>
        /// Stays false until RefreshFiles first runs, so the archive lists files lazily the first
        /// time Library draws.
        /// </summary>
        private bool listed;
        private bool details;
        private bool keysExpanded;
        private bool audioExpanded;
        private bool help;
        private bool showBindings;
        private bool showQuality;
        private bool showFollow;
        /// <summary>
        /// Set when the follow picker opens or closes. The next Draw then drops keyboard and hot
        /// control so the search field does not keep focus.
        /// </summary>
        private bool clearFollowFocus;
        /// <summary>
        /// UI scale and font sizes, recomputed at the start of each visible or loading Draw from
        /// the screen height.
        /// </summary>
        private float scale;
        private int small;
        private int body;
        private int heading;
        public ReplayUI(Plugin owner)
        {
            this.owner = owner;
        }
        /// <summary>
        /// Hiding the HUD also closes the follow picker, which cancels any key capture and
        /// refreshes the bindings' modal flag.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (!value && showFollow) CloseFollowPicker();
            }
        }
        /// <summary>
        /// Clears the picker flag and requests a focus reset. It cancels an in-progress key capture
        /// and then sets Modal from whatever modals remain open.
        /// </summary>
        private void CloseFollowPicker()
        {
            showFollow = false;
            clearFollowFocus = true;
            if (owner.Bindings != null)
            {
                owner.Bindings.CancelCapture();
            }
            if (owner.Bindings != null)
            {
                owner.Bindings.Modal = HasModal;
            }
        }
        /// <summary>
        /// Lets other code know that a modal dialog currently owns the overlay's input.
        /// </summary>
        internal bool BlockingModal
        {
            get { return HasModal; }
        }
        /// <summary>
        /// Records the current frame so that Draw swallows this same Escape KeyDown when it reaches
        /// the GUI pass.
        /// </summary>
        internal void ToggleHudFromEscape()
        {
            Visible = !Visible;
            escapeFrame = Time.frameCount;
        }
        /// <summary>
        /// Marks the current frame's Escape as already handled, for the cancel path described in
        /// Draw.
        /// </summary>
        internal void ConsumeEscapeThisFrame() { escapeFrame = Time.frameCount; }
        /// <summary>
        /// Rectangle of the last panel drawn, set by Panel and LoadingScreen. ConsumeOverlayEvent
        /// tests the mouse position against it, so a modal drawn after the main panel replaces it.
        /// </summary>
        internal Rect InputRect { get; private set; }
        /// <summary>
        /// Runs once per GUI event. The order matters: consume a duplicate Escape, handle loading,
        /// reset focus, sync the modal flag, draw either the main panel or the recording indicator,
        /// draw at most one modal, and finally consume events.
        /// </summary>
        public void Draw()
        {
            if (owner == null) return;
            // ToggleHudFromEscape and an Escape load cancel record the frame they ran on. The same
            // Escape KeyDown then arrives here in that frame's GUI pass and is consumed. Otherwise
            // ConsumeOverlayEvent would treat it as a second Escape and undo the toggle, or hide the
            // archive that a cancelled load has just returned to.
            if (escapeFrame == Time.frameCount &&
                Event.current.type == EventType.KeyDown &&
                Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
            }
            // Present immediately while the mission/map remain loading. This
            // consumes game input instead of letting clicks enter the scene.
            if (owner.Player.IsLoading)
            {
                hud.Prepare();
                // Scale follows 1080p. A 720-pixel-high screen gives 0.667, a 480-pixel one is
                // clamped up to 0.65, and 2160 is clamped down to 1.75. The loading heading uses
                // 28 points here rather than the 24 used by the normal panels.
                scale = Mathf.Clamp(Screen.height / 1080f, 0.65f, 1.75f);
                small = Mathf.RoundToInt(16f * scale);
                body = Mathf.RoundToInt(20f * scale);
                heading = Mathf.RoundToInt(28f * scale);
                // The loading screen counts as modal for the bindings, so replay shortcuts stay
                // inactive while it covers the screen.
                if (owner.Bindings != null) owner.Bindings.Modal = true;
                LoadingScreen();
                return;
            }
            // Closes the picker if playback ended while it was open, because FollowPanel needs an
            // active player and camera.
            if (showFollow && !owner.Player.IsActive) CloseFollowPicker();
            if (clearFollowFocus)
            {
                // Clearing the focused control, keyboard control and hot control together stops a
                // text field or a pressed button from carrying over into the next frame.
                GUI.FocusControl(null);
                GUIUtility.keyboardControl = 0;
                GUIUtility.hotControl = 0;
                clearFollowFocus = false;
            }
            // Synced before drawing so that the main panel sees the modal state from the previous
            // pass.
            if (owner.Bindings != null)
            {
                owner.Bindings.Modal = HasModal;
            }
            // While hidden, only the recording indicator is drawn and no events are consumed, so
            // the game receives all input.
            if (!Visible)
            {
                if (owner.Recorder.IsRecording)
                {
                    hud.Prepare();
                    // The indicator is drawn at the overlay depth, and the previous depth is
                    // restored right after.
                    int previousDepth = GUI.depth;
                    GUI.depth = ReplayInputGate.OverlayDepth;
                    Rect indicator = new Rect(18f, 18f, 250f, 30f);
                    HudTheme.Fill(indicator, HudTheme.Panel);
                    hud.Label(indicator, "  REC / MIC " +
                        (owner.MicrophoneEnabled ? "ON" : "OFF"), 18,
                        HudTheme.Red, TextAnchor.MiddleLeft);
                    GUI.depth = previousDepth;
                }
                return;
            }
            hud.Prepare();
            scale = Mathf.Clamp(Screen.height / 1080f, 0.65f, 1.75f);
            small = Mathf.RoundToInt(16f * scale);
            body = Mathf.RoundToInt(20f * scale);
            heading = Mathf.RoundToInt(24f * scale);
            // Colour and depth are saved here and restored in the finally block, even if a drawing
            // method throws.
            Color previousColor = GUI.color;
            int depth = GUI.depth;
            GUI.color = Color.white;
            GUI.depth = ReplayInputGate.OverlayDepth;
            try
            {
                // Chooses the timeline when a replay is active and the archive otherwise.
                bool timeline = owner.Player != null && owner.Player.IsActive;
                bool enabled = GUI.enabled;
                // Disables the main panel under a modal. The inner finally restores GUI.enabled
                // before the modal is drawn, so the modal's own controls stay usable.
                if (HasModal) GUI.enabled = false;
                try
                {
                    if (timeline) Timeline();
                    else Library();
                }
                finally { GUI.enabled = enabled; }
                // Only one modal is drawn, in priority order: controls, quality, follow picker,
                // then delete or empty confirmation.
                if (showBindings) BindingsPanel();
                else if (showQuality) QualityPanel();
                else if (showFollow) FollowPanel();
                else if (pendingDelete != null || pendingEmpty != null)
                    DeletePanel();
                // Synced again because the panels above may have opened or closed a modal during
                // this pass.
                if (owner.Bindings != null)
                {
                    owner.Bindings.Modal = HasModal;
                }
                // The archive consumes every pointer and key event. The timeline consumes only
                // pointer events over its panel unless a modal is open, so camera and keyboard
                // input outside the panel still reach the game.
                ConsumeOverlayEvent(!timeline || HasModal);
            }
            finally
            {
                GUI.color = previousColor;
                GUI.depth = depth;
            }
        }
        /// <summary>
        /// True while any of the five modal states is active. Both pending fields count even when
        /// DeletePanel has not drawn yet.
        /// </summary>
        private bool HasModal
        {
            get
            {
                return showBindings || showQuality || showFollow ||
                    pendingDelete != null || pendingEmpty != null;
            }
        }
        /// <summary>
        /// Deleting, restoring and emptying trash are allowed only when nothing is loading, armed,
        /// recording, finalizing or playing back.
        /// </summary>
        private bool CanManageFiles
        {
            get
            {
                return !owner.Player.IsLoading && !owner.RecordingArmed &&
                    !owner.Recorder.IsRecording &&
                    !owner.Recorder.IsFinalizing && !owner.Player.IsActive;
            }
        }
        /// <summary>
        /// Returns the user's binding label, or the default binding's ToString when bindings are
        /// missing or return no label.
        /// </summary>
        private string Key(ReplayAction action)
        {
            string label = owner.Bindings?.Label(action);
            if (label == null) label = ReplayBindings.Default(action).ToString();
            return label;
        }
        private Rect R(float x, float y, float w, float h)
        {
            return new Rect(x, y, w, h);
        }
        private void Text(Rect rect, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleLeft)
        {
            hud.Label(rect, text, size, color, align);
        }
        private bool Button(Rect rect, string text, bool selected = false,
            bool danger = false)
        {
            // Every button uses the body font size computed for the current scale.
            return hud.Button(rect, text, body, selected, danger);
        }
        /// <summary>
        /// Registers the area for input consumption, then draws the fill, a one-pixel outline and a
        /// green stripe 3 scaled pixels wide along the left edge.
        /// </summary>
        private void Panel(Rect area)
        {
            InputRect = area;
            HudTheme.Fill(area, HudTheme.Panel);
            HudTheme.Outline(area, HudTheme.Edge, 1f);
            HudTheme.Fill(new Rect(area.x, area.y, 3f * scale, area.height), HudTheme.Green);
        }
        /// <summary>
        /// Layout, Repaint and already-used events are left alone. Escape is always consumed. Other
        /// events are consumed according to the modal flag and whether the pointer is over
        /// InputRect.
        /// </summary>
        private void ConsumeOverlayEvent(bool modal)
        {
            Event input = Event.current;
            if (input == null || input.type == EventType.Repaint ||
                input.type == EventType.Layout ||
                input.type == EventType.Used) return;
            if (input.type == EventType.KeyDown &&
                input.keyCode == KeyCode.Escape)
            {
                // A single Escape closes every modal at once and clears key capture, instead of
                // closing them one by one. With no modal open, Escape hides the HUD.
                if (HasModal)
                {
                    if (showFollow) CloseFollowPicker();
                    showBindings = false;
                    showQuality = false;
                    pendingDelete = null;
                    pendingEmpty = null;
                    if (owner.Bindings != null)
                    {
                        owner.Bindings.CancelCapture();
                        owner.Bindings.Modal = false;
                    }
                }
                else Visible = false;
                input.Use();
                return;
            }
            // InputRect and the event's mouse position are both in GUI coordinates, so no
            // conversion is needed.
            bool pointerOverOverlay =
                InputRect.Contains(input.mousePosition);
            bool pointerEvent = input.type == EventType.MouseDown ||
                input.type == EventType.MouseUp ||
                input.type == EventType.MouseDrag ||
                input.type == EventType.ScrollWheel;
            bool keyEvent = input.type == EventType.KeyDown ||
                input.type == EventType.KeyUp;
            // Example: on the timeline with no modal, a click outside the panel and a W key press
            // both pass through; with a modal open, both are consumed.
            if ((pointerEvent && (modal || pointerOverOverlay)) ||
                (modal && keyEvent)) input.Use();
        }
        /// <summary>
        /// Covers the whole screen with black and forces GUI.enabled to true so the cancel button
        /// works regardless of outer state. Depth, colour and enabled are restored in the finally
        /// block.
        /// </summary>
        private void LoadingScreen()
        {
            int depth = GUI.depth;
            Color color = GUI.color;
            bool enabled = GUI.enabled;
            GUI.depth = ReplayInputGate.OverlayDepth;
            GUI.color = Color.white;
            GUI.enabled = true;
            try {
                Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
                // InputRect becomes the whole screen, so ConsumeOverlayEvent(true) at the end
                // swallows all pointer and key input while loading.
                InputRect = full;
                HudTheme.Fill(full, Color.black);
                // At 1920×1080 the scale is 1, so the content is 620 pixels wide starting at x =
                // 650. On narrow screens it shrinks to leave a 32-scaled-pixel margin on each
                // side.
                float width = Mathf.Min(620f * scale, Screen.width - 64f * scale);
                float x = (Screen.width - width) / 2f;
                float y = Screen.height * 0.45f;
                Text(R(x, y, width, 44f * scale), owner.Player.LoadCancellationRequested ? "CANCELLING..." : "LOADING REPLAY", heading, HudTheme.Green, TextAnchor.MiddleCenter);
                y += 54f * scale;
                Text(R(x, y, width, 27f * scale), owner.Player.LoadingStage, body, HudTheme.Muted, TextAnchor.MiddleCenter);
                y += 40f * scale;
                Rect bar = R(x, y, width, 13f * scale);
                HudTheme.Fill(bar, HudTheme.Edge);
                // The fill width is the bar width times LoadingProgress. For example, 0.4 on a
                // 620-pixel bar fills 248 pixels.
                HudTheme.Fill(R(x, y, width * owner.Player.LoadingProgress, bar.height), HudTheme.Green);
                // The percentage is floored, so a progress of 0.999 reads as 99% rather than 100%.
                Text(R(x, y + 21f * scale, width, 27f * scale), Mathf.FloorToInt(owner.Player.LoadingProgress * 100f) + "%", body, HudTheme.Text, TextAnchor.MiddleCenter);
                if (Button(R((Screen.width - 180f*scale)/2f, y + 66f*scale, 180f*scale, 34f*scale), "CANCEL / ESC", false, false))
                    owner.Player.CancelLoad();
                // An Escape already consumed by Draw has type Used here, so it does not reach this
                // check.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                { owner.Player.CancelLoad(); Event.current.Use(); }
                ConsumeOverlayEvent(true);
            } finally { GUI.depth = depth; GUI.color = color; GUI.enabled = enabled; }
        }
        /// <summary>
        /// Shows a centered archive: title and close button, recording state and toggle, microphone
        /// switch, a scrolling file list, tool buttons, trash controls and a status line.
        /// </summary>
        private void Library()
        {
            // The list is built on first display and after each refresh or file action, not every
            // frame.
            if (!listed) RefreshFiles();
            float margin = 24f * scale;
            // The panel is at most 860×560 scaled pixels, shrinks to leave a 24-scaled-pixel
            // margin, and is centered on screen.
            float width = Mathf.Min(860f * scale, Screen.width - 2f * margin);
            float height = Mathf.Min(560f * scale, Screen.height - 2f * margin);
            Rect panel = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            Panel(panel);
            float x = panel.x + 24f * scale;
            float y = panel.y + 14f * scale;
            float innerWidth = panel.width - 48f * scale;
            Text(R(x, y, innerWidth - 90f * scale, 30f * scale), "RALSANOR'S REPLAY / ARCHIVE", heading, HudTheme.Green);
            // Returns right away after CLOSE, so nothing below is drawn in this pass.
            if (Button(R(panel.xMax - 98f * scale, y, 74f * scale, 28f * scale), "CLOSE")) { Visible = false; return; }
            y += 38f * scale;
            bool recording = owner.Recorder != null && owner.Recorder.IsRecording;
            HudTheme.Fill(R(x, y + 10f * scale, 7f * scale, 7f * scale), recording ? HudTheme.Red : HudTheme.Muted);
            Text(R(x + 18f * scale, y, innerWidth - 180f * scale, 28f * scale), recording ? "REC / RECORDING MISSION" : owner.RecordingArmed ? "ARMED / WAITING FOR MISSION" : "SELECT A RECORDING", body, recording ? HudTheme.Red : HudTheme.Text);
            // Width grows by 10 per character of the key label and is clamped to 180–310 before
            // scaling. A two-character label gives 110, which is clamped to 180.
            float recordWidth = Mathf.Clamp(90 + Key(ReplayAction.Record).Length * 10, 180, 310) * scale;
            if (Button(R(panel.xMax - 24f * scale - recordWidth, y, recordWidth, 28f * scale), (recording ? "STOP [" : owner.RecordingArmed ? "CANCEL [" : "RECORD [") + Key(ReplayAction.Record) + "]", recording)) Run(owner.ToggleRecording);
            y += 35f * scale;
            if (Button(R(x, y, 150f * scale, 26f * scale), owner.MicrophoneEnabled ? "MIC / ON" : "MIC / OFF", owner.MicrophoneEnabled)) owner.MicrophoneEnabled = !owner.MicrophoneEnabled;
            // While recording, shows the voice status cut to 95 characters; otherwise shows a
            // fixed description of the mic mode.
            Text(R(x + 164f * scale, y, innerWidth - 164f * scale, 26f * scale), recording ? Status(owner.Voice?.Status, 95) : "INDEPENDENT MIC / INCLUDES SOLO / IGNORES GAME PTT", small, HudTheme.Muted);
            y += 35f*scale;
            HudTheme.Fill(R(x, y, innerWidth, 1f), HudTheme.Edge);
            y += 12f*scale;
            // OPEN is enabled only at the main menu, and only when not recording or finalizing.
            bool ready = !recording && !owner.Recorder.IsFinalizing && GameIntegration.IsMainMenu();
            // Space reserved below the list for the controls. DETAILS adds 32 scaled pixels for
            // the directory line.
            float controlHeight = details ? 156f*scale : 124f*scale;
            // The list viewport keeps at least 60 scaled pixels of height even in a very small
            // panel.
            Rect viewport = new Rect(x, y, innerWidth, Mathf.Max(60f*scale, panel.yMax - y - controlHeight));
            float rowHeight = 47f*scale;
            // Content height is at least the viewport height. Native scrollbars are hidden, and
            // Scrollbar draws a thin indicator after the view ends.
            fileScroll = GUI.BeginScrollView(viewport, fileScroll, new Rect(0f, 0f, Mathf.Max(0f, innerWidth - 18f*scale), Mathf.Max(viewport.height, files.Count * rowHeight)), GUIStyle.none, GUIStyle.none);
            float rowWidth = innerWidth - 22f*scale;
            if (files.Count == 0)
            {
                Text(R(4f*scale, 12f*scale, rowWidth - 8f*scale, 30f*scale), "NO RECORDINGS YET", heading, HudTheme.Muted);
                Text(R(4f*scale, 48f*scale, rowWidth - 8f*scale, 28f*scale), "ENTER A MISSION TO START RECORDING.", small, HudTheme.Text);
            }
            for (int index = 0; index < files.Count; index++)
            {
                string file = files[index];
                float rowY = index * rowHeight;
                Rect row = R(0f, rowY, rowWidth, rowHeight - 4f*scale);
                // Highlights the row under the mouse. The position is in scroll-content
                // coordinates inside the view.
                if (row.Contains(Event.current.mousePosition)) HudTheme.Fill(row, new Color32(18, 32, 17, 220));
                Text(R(8f*scale, rowY + 2f*scale, rowWidth - 208f*scale, 25f*scale), DisplayName(file), body, HudTheme.Text);
                fileSizes.TryGetValue(file, out var size);
                Text(R(8f*scale, rowY + 25f*scale, rowWidth - 208f*scale, 16f*scale), size, small, HudTheme.Muted);
                // OPEN and DELETE are gated separately, and the surrounding enabled state is
                // restored after each row.
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && ready;
                bool open = Button(R(rowWidth - 190f*scale, rowY + 6f*scale, 82f*scale, 30f*scale), "OPEN");
                GUI.enabled = enabled && CanManageFiles;
                bool delete = Button(R(rowWidth - 100f*scale, rowY + 6f*scale, 94f*scale, 30f*scale), "DELETE", false, true);
                GUI.enabled = enabled;
                // The scroll view is ended before returning so Begin and End stay paired. The
                // later rows and the bottom controls are skipped for this pass.
                if (open) { GUI.EndScrollView(); Run(delegate { owner.LoadReplay(file); }); return; }
                // Inspect runs inside Run, so if it throws, the error is logged and pendingDelete
                // stays null, meaning no dialog opens.
                if (delete) { GUI.EndScrollView(); Run(delegate { pendingDelete = ReplayLibrary.Inspect(owner.ReplayDirectory, file); }); return; }
                HudTheme.Fill(R(8f*scale, rowY + rowHeight - 3f*scale, rowWidth - 16f*scale, 1f), HudTheme.Edge * 0.7f);
            }
            GUI.EndScrollView();
            Scrollbar(viewport, fileScroll.y, Mathf.Max(viewport.height, files.Count * rowHeight));
            float bottom = panel.yMax - controlHeight + 8f*scale;
            if (Button(R(x, bottom, 120f*scale, 28f*scale), "REFRESH")) RefreshFiles();
            if (Button(R(x + 130f*scale, bottom, 120f*scale, 28f*scale), "DETAILS", details)) details = !details;
            if (Button(R(x + 260f*scale, bottom, 130f*scale, 28f*scale), "CONTROLS")) showBindings = true;
            if (Button(R(x + 400f * scale, bottom, 110f * scale, 28f * scale), "QUALITY"))
                showQuality = true;
            Text(R(x + 520f*scale, bottom, Mathf.Max(0f, innerWidth - 520f*scale), 28f*scale), ready ? Key(ReplayAction.Library) + " / HIDE" : "MAIN MENU TO OPEN", small, ready ? HudTheme.Muted : HudTheme.Amber, TextAnchor.MiddleRight);
            // Trash buttons are disabled while file management is blocked or the cached trash is
            // empty.
            bool toolEnabled = GUI.enabled;
            GUI.enabled = toolEnabled && CanManageFiles &&
                trash.Length > 0;
            if (Button(R(x, bottom + 33f*scale, 180f*scale, 27f*scale),
                "RESTORE LAST"))
            {
                // Restores the first cached trash entry. RefreshFiles then rebuilds both the file
                // list and the trash array.
                Run(delegate
                {
                    ReplayLibrary.Restore(owner.ReplayDirectory, trash[0]);
                    owner.Status = "Recording restored from replay trash.";
                    RefreshFiles();
                });
            }
            if (Button(R(x + 190f * scale, bottom + 33f * scale,
                150f * scale, 27f * scale), "EMPTY TRASH", false, true))
            {
                // Takes a fresh trash listing at the moment of the click and uses it as the
                // confirmation subject.
                pendingEmpty = ReplayLibrary.Trash(owner.ReplayDirectory);
            }
            GUI.enabled = toolEnabled;
            Text(R(x + 352f * scale, bottom + 33f * scale,
                innerWidth - 352f * scale, 27f * scale),
                "TRASH: " + trash.Length + " / SPACE KEPT UNTIL EMPTIED",
                small, HudTheme.Muted);
            Text(R(x, bottom + 68f*scale, innerWidth - 90f*scale, 25f*scale), Status(owner.Status, 105), small, HudTheme.Muted);
            Text(R(panel.xMax-100f*scale, bottom + 68f*scale, 76f*scale, 25f*scale), "0.4.1", small, HudTheme.Muted, TextAnchor.MiddleRight);
            // With DETAILS on, shows the full replay directory under the status line.
            if (details) Text(R(x, bottom + 96f*scale, innerWidth, 35f*scale), owner.ReplayDirectory, small, HudTheme.Muted);
        }
        /// <summary>
        /// Bottom-anchored timeline panel. Its height is 192 scaled pixels, plus 205 for the key
        /// list, 209 for the audio section and 33 for the help line, so with everything expanded at
        /// scale 1 it is 639 pixels tall.
        /// </summary>
        private void Timeline()
        {
            ReplayPlayer player = owner.Player;
            ReplayCamera camera = player.Camera;
            float margin = 22f * scale;
            float width = Screen.width - 2f*margin;
            // Compact mode, below 930 scaled pixels of width, hides the file name or warning
            // beside the title and the speed slider.
            bool compact = width < 930f*scale;
            float expandedHeight = (keysExpanded ? 205f*scale : 0f) + (audioExpanded ? 209f*scale : 0f);
            float height = 192f*scale + expandedHeight + (help ? 33f * scale : 0f);
            Rect panel = new Rect(margin, Screen.height - margin - height, width, height);
            Panel(panel);
            float x = panel.x + 16f*scale;
            float y = panel.y + 10f*scale;
            float innerWidth = panel.width - 32f*scale;
            string warning = ReplayWarning();
            // The header state follows the same precedence as ReplayWarning: legacy, then missing
            // assets, then no audio, then playing or paused.
            Text(R(x, y, compact ? 150f*scale : 185f*scale, 26f*scale),
                player.IsLegacy ? "REPLAY / LEGACY"
                    : player.VisualMissingAssets > 0
                        ? "REPLAY / INCOMPLETE"
                        : !owner.Player.HasAudio ? "REPLAY / NO AUDIO"
                            : player.Playing ? "REPLAY / PLAYING"
                                : "REPLAY / PAUSED", body,
                warning != null ? HudTheme.Amber
                    : player.Playing ? HudTheme.Green : HudTheme.Amber);
            // The file name, or a warning when present, takes the space left after reserving 620
            // scaled pixels for the right-hand buttons.
            if (!compact) Text(R(x + 190f*scale, y, Mathf.Max(0f, innerWidth - 620f*scale), 26f*scale), warning ?? DisplayName(player.CurrentFile), small, warning != null ? HudTheme.Amber : HudTheme.Muted);
            float right = panel.xMax-16f*scale;
            // After EXIT or HIDE the method returns, so the rest of the timeline is not drawn in
            // this pass.
            if (Button(R(right-75f*scale, y, 75f*scale, 26f*scale), "EXIT", false, true)) { Run(owner.StopReplay); return; }
            if (Button(R(right-150f*scale, y, 66f*scale, 26f*scale), "HIDE")) { Visible = false; return; }
            if (Button(R(right-260f*scale, y, 101f*scale, 26f*scale), "CAM KEYS", keysExpanded)) keysExpanded = !keysExpanded;
            if (Button(R(right-365f*scale, y, 96f*scale, 26f*scale), "AUDIO", audioExpanded)) audioExpanded = !audioExpanded;
            if (Button(R(right-417f*scale, y, 43f*scale, 26f*scale), "?", help)) help = !help;
            if (Button(R(right-500f*scale, y, 75f*scale, 26f*scale), "KEYS")) showBindings = true;
            y += 38f * scale;
            // Opens the picker and marks the bindings modal at once. Draw's later sync confirms
            // the flag.
            if (Button(R(x, y, 110f*scale, 27f*scale), "FOLLOW", camera != null && camera.IsFollowing))
            {
                showFollow = true;
                clearFollowFocus = true;
                if (owner.Bindings != null) owner.Bindings.Modal = true;
            }
            bool followEnabled = GUI.enabled;
            // ROTATE and UNFOLLOW are enabled only while the camera is following a target.
            GUI.enabled = followEnabled && camera != null && camera.IsFollowing;
            if (Button(R(x + 120f*scale, y, 140f*scale, 27f*scale), camera != null && camera.FollowRotation ? "ROTATE / ON" : "ROTATE / OFF", camera != null && camera.FollowRotation)) camera.FollowRotation = !camera.FollowRotation;
            if (Button(R(x + 270f*scale, y, 110f*scale, 27f*scale), "UNFOLLOW")) camera.StopFollowing();
            GUI.enabled = followEnabled;
            // Example: following entity 12 while it exists shows "FOLLOWING / name #12"; when it
            // is absent, "WAITING / name #12".
            string followState = camera == null || !camera.IsFollowing ? "FREE CAMERA" : (camera.FollowAvailable ? "FOLLOWING / " : "WAITING / ") + camera.FollowName + " #" + camera.FollowEntityId;
            Text(R(x + 395f*scale, y, Mathf.Max(0f, innerWidth - 395f*scale), 27f*scale), Status(followState, 90), small, camera != null && camera.IsFollowing ? HudTheme.Green : HudTheme.Muted);
            y += 35f*scale;
            if (Button(R(x, y, 88f*scale, 36f*scale), player.Playing ? "PAUSE" : "PLAY", player.Playing)) player.Playing = !player.Playing;
            // At durations of 6000 s or more the minutes field reaches three digits, so the clock
            // font drops from 24 to 20 scaled points.
            Text(R(x + 103f*scale, y - 2f*scale, 250f*scale, 39f*scale), FormatTime(player.Time) + " / " + FormatTime(player.Duration), Mathf.RoundToInt((player.Duration >= 6000f ? 20f : 24f) * scale), HudTheme.Text);
            float speedX = x + 365f*scale;
            // The buttons step speed by 0.1 within 0.1–4, the same range as the slider below.
            if (Button(R(speedX, y + 2f*scale, 31f*scale, 30f*scale), "-")) player.Speed = Mathf.Max(0.1f, player.Speed - 0.1f);
            Text(R(speedX + 36f*scale, y + 2f*scale, 74f*scale, 30f*scale), player.Speed.ToString("0.0") + "X", body, HudTheme.Green, TextAnchor.MiddleCenter);
            if (Button(R(speedX + 116f*scale, y + 2f*scale, 31f*scale, 30f*scale), "+")) player.Speed = Mathf.Min(4f, player.Speed + 0.1f);
            if (Button(R(speedX + 155f*scale, y + 2f*scale, 43f*scale, 30f*scale), "1X")) player.Speed = 1f;
            if (!compact)
            {
                player.Speed = hud.Slider(R(speedX + 214f*scale, y + 4f*scale, 142f*scale, 26f*scale), player.Speed, .1f, 4f, HudTheme.Green);
            }
            // The camera speed and FOV readout appear only on panels wider than 1170 scaled
            // pixels.
            if (camera != null && width > 1170f*scale) Text(R(panel.xMax-380f*scale, y, 360f*scale, 36f*scale), "FREECAM " + camera.Speed.ToString("0.0") + " / FOV " + camera.Fov.ToString("0"), small, HudTheme.Muted, TextAnchor.MiddleRight);
            y += 48f * scale;
            Rect seek = R(x + 1f, y, innerWidth - 2f, 22f*scale);
            // A floor of 0.001 prevents division by zero in the marker and keyframe positions when
            // the duration is zero.
            float duration = Mathf.Max(.001f, player.Duration);
            float seekTarget = hud.Slider(seek, player.Time, 0f, duration, HudTheme.Green);
            // Seeks only when the slider moved by more than 0.0001, so an unchanged slider does
            // not seek on every pass.
            if (Mathf.Abs(seekTarget - player.Time) > .0001f)
                Run(delegate { player.Seek(seekTarget); });
            // Five ticks at 0, 25, 50, 75 and 100 percent. For a 600 s replay they read 00:00.0,
            // 02:30.0, 05:00.0, 07:30.0 and 10:00.0, with the last label right-aligned so it ends
            // at the edge.
            for (int mark = 0; mark <= 4; mark++)
            {
                float markX = seek.x + seek.width * mark / 4f;
                HudTheme.Fill(R(markX, seek.center.y + 5f*scale, 1f, 5f*scale), HudTheme.Muted);
                Text(R(markX-(mark==4?75f*scale:0f), y+21f*scale, 75f*scale, 18f*scale), FormatTime(duration*mark/4f), small, HudTheme.Muted, mark==4?TextAnchor.MiddleRight:TextAnchor.MiddleLeft);
            }
            // Each non-null keyframe is drawn as an amber square at its time as a fraction of the
            // duration. Times beyond the duration are clamped to the end.
            if (camera != null) foreach (var keyframe in camera.Keyframes)
                {
                    if (keyframe != null)
                    {
                        float keyframeX = seek.x + seek.width *
                            Mathf.Clamp01(keyframe.Time / duration);
                        HudTheme.Fill(R(keyframeX - 3f * scale, seek.y - 4f * scale,
                            6f * scale, 6f * scale), HudTheme.Amber);
                    }
                }
            y += 50f*scale;
            if (keysExpanded && camera != null)
            {
                HudTheme.Fill(R(x, y-3f*scale, innerWidth,1f), HudTheme.Edge);
                if (Button(R(x,y+8f*scale,175f*scale,29f*scale),"ADD KEY [" + Key(ReplayAction.Keyframe) + "]")) camera.AddKeyframe(player.Time);
                // Turning the path on evaluates it at the current time right away, so the camera
                // snaps to the path without waiting for playback.
                if (Button(R(x+185f*scale,y+8f*scale,180f*scale,29f*scale),camera.PathEnabled?"PATH / ON":"PATH / OFF",camera.PathEnabled)) { camera.PathEnabled=!camera.PathEnabled; if(camera.PathEnabled)camera.EvaluatePath(player.Time); }
                if (Button(R(x+375f*scale,y+8f*scale,110f*scale,29f*scale),"SAVE PATH")) Run(player.SaveCameraPath);
                if (Button(R(x+495f*scale,y+8f*scale,110f*scale,29f*scale),"LOAD PATH")) Run(player.LoadCameraPath);
                Rect keyView = R(x, y+45f*scale, innerWidth, 123f*scale);
                // Rows are 31 scaled pixels high. Content height is at least the viewport height.
                keyScroll = GUI.BeginScrollView(keyView, keyScroll, R(0f,0f,Mathf.Max(0f,innerWidth-20f*scale),Mathf.Max(keyView.height,camera.Keyframes.Count*31f*scale)), GUIStyle.none, GUIStyle.none);
                // Removal is deferred until after the loop and EndScrollView, so the keyframe list
                // is not changed while it is being iterated.
                int keyRemove = -1;
                if (camera.Keyframes.Count == 0)
                    Text(R(6f * scale, 8f * scale, innerWidth - 30f * scale, 30f * scale),
                        "FLY TO A VIEW. ADD A CAMERA KEY AT THIS TIME.", small,
                        HudTheme.Muted);
                for (int index = 0; index < camera.Keyframes.Count; index++)
                {
                    CameraKeyframe key = camera.Keyframes[index];
                    if (key == null) continue;
                    float keyY = index*31f*scale;
                    Text(R(6f*scale,keyY,330f*scale,27f*scale),(index+1).ToString("00") + "  " + FormatTime(key.Time) + "  FOV " + key.Fov.ToString("0"),body,HudTheme.Text);
                    // Seeks inside Run, then evaluates the camera path at the key's time directly.
                    if (Button(R(350f*scale,keyY,95f*scale,26f*scale),"JUMP")) { Run(delegate { player.Seek(key.Time); }); camera.EvaluatePath(key.Time); }
                    if (Button(R(455f*scale,keyY,95f*scale,26f*scale),"REMOVE",false,true)) keyRemove=index;
                }
                GUI.EndScrollView();
                Scrollbar(keyView,keyScroll.y,Mathf.Max(keyView.height,camera.Keyframes.Count*31f*scale));
                if (keyRemove >= 0) camera.RemoveKeyframe(keyRemove);
                y += 190f*scale;
            }
            if (audioExpanded)
            {
                HudTheme.Fill(R(x, y - 3f*scale, innerWidth, 1f), HudTheme.Edge);
                ReplayPlayer recorded = owner.Player;
                // Each volume slider is disabled when its track is absent, and its value is
                // written back only when the track exists.
                bool game = recorded != null && recorded.HasGameAudio;
                bool voice = recorded != null && recorded.HasVoiceAudio;
                float labelWidth = 165f*scale;
                float sliderWidth = Mathf.Clamp(innerWidth - 420f*scale, 100f*scale, 400f*scale);
                float rowY = y + 7f*scale;
                Text(R(x, rowY, labelWidth, 26f*scale), "GAME SOUND", body,game?HudTheme.Text:HudTheme.Muted);
                Text(R(x, rowY+32f*scale, labelWidth, 26f*scale), "PLAYER VOICES", body,voice?HudTheme.Text:HudTheme.Muted);
                bool audioEnabled = GUI.enabled;
                GUI.enabled = audioEnabled && game;
                float gameVolume = recorded==null?1f:recorded.GameVolume;
                // The 0–2 range is displayed as 0–200%.
                float nextGameVolume = hud.Slider(R(x+labelWidth, rowY, sliderWidth, 26f*scale), gameVolume, 0f, 2f, game?HudTheme.Green:HudTheme.Muted);
                if (recorded!=null&&game) recorded.GameVolume = nextGameVolume;
                GUI.enabled = audioEnabled && voice;
                float voiceVolume = recorded==null?1f:recorded.VoiceVolume;
                float nextVoiceVolume = hud.Slider(R(x+labelWidth, rowY+32f*scale, sliderWidth, 26f*scale), voiceVolume, 0f, 2f, voice?HudTheme.Green:HudTheme.Muted);
                if (recorded!=null&&voice) recorded.VoiceVolume = nextVoiceVolume;
                GUI.enabled = audioEnabled;
                float valueX = x+labelWidth+sliderWidth+16f*scale;
                float valueWidth = Mathf.Max(0f,innerWidth-labelWidth-sliderWidth-16f*scale);
                Text(R(valueX, rowY, valueWidth, 26f*scale), game ? Mathf.RoundToInt(nextGameVolume*100f) + "%" : "NOT RECORDED", small,game?HudTheme.Green:HudTheme.Amber);
                Text(R(valueX, rowY+32f*scale, valueWidth, 26f*scale), voice ? Mathf.RoundToInt(nextVoiceVolume*100f) + "%" : "NO ACTIVE MIC TRACK", small,voice?HudTheme.Green:HudTheme.Amber);
                string audioHelp = recorded == null || !recorded.HasAudio
                    ? "AUDIO WAS NOT RECORDED. CREATE A NEW RECORDING."
                    : "3D VOICES / GAME SOUND AS HEARD DURING RECORDING.";
                Text(R(x, rowY+64f*scale, labelWidth, 26f*scale), "MY MIC BOOST", body, HudTheme.Text);
                Text(R(x, rowY+96f*scale, labelWidth, 26f*scale), "OTHERS BOOST", body, HudTheme.Text);
                // Microphone boosts range from 0 to 36 dB and are shown rounded to whole decibels.
                owner.LocalVoiceBoostDb = hud.Slider(R(x+labelWidth, rowY+64f*scale, sliderWidth, 26f*scale), owner.LocalVoiceBoostDb, 0f, 36f, HudTheme.Green);
                owner.RemoteVoiceBoostDb = hud.Slider(R(x+labelWidth, rowY+96f*scale, sliderWidth, 26f*scale), owner.RemoteVoiceBoostDb, 0f, 36f, HudTheme.Green);
                Text(R(valueX, rowY+64f*scale, valueWidth, 26f*scale), "+" + owner.LocalVoiceBoostDb.ToString("0") + " dB", small, HudTheme.Green);
                Text(R(valueX, rowY+96f*scale, valueWidth, 26f*scale), "+" + owner.RemoteVoiceBoostDb.ToString("0") + " dB", small, HudTheme.Green);
                Text(R(x, rowY+128f*scale, labelWidth, 26f*scale), "MY MOUTH", body, HudTheme.Text);
                float nextMouth = hud.Slider(R(x+labelWidth, rowY+128f*scale, sliderWidth, 26f*scale), owner.MouthSensitivity, 0f, 4f, HudTheme.Green);
                // Rounds to two decimals, so 1.237 becomes 1.24. A value of 0 is shown as OFF.
                owner.MouthSensitivity = Mathf.Round(nextMouth * 100f) * 0.01f;
                Text(R(valueX, rowY+128f*scale, 76f*scale, 26f*scale), owner.MouthSensitivity <= 0f ? "OFF" : owner.MouthSensitivity.ToString("0.00") + "X", small, HudTheme.Green);
                if (Button(R(valueX + 86f * scale,rowY+128f*scale,100f*scale,26f*scale),"DEFAULT"))
                    owner.MouthSensitivity = ReplayMouth.DefaultSensitivity;
                Text(R(x, rowY+162f*scale, innerWidth, 25f*scale), audioHelp, small, recorded == null || !recorded.HasAudio ? HudTheme.Amber : HudTheme.Muted);
                y += 209f*scale;
            }
            // The help line lists the current labels for look, the four movement keys, up, down,
            // fast and the FOV modifier.
            if (help) Text(R(x, y, innerWidth, 28f*scale), Key(ReplayAction.Look) + " / LOOK   " + Key(ReplayAction.Forward) + Key(ReplayAction.Left) + Key(ReplayAction.Backward) + Key(ReplayAction.Right) + " / FLY   " + Key(ReplayAction.Up) + " / UP WHILE LOOKING   " + Key(ReplayAction.Down) + " / DOWN   " + Key(ReplayAction.Fast) + " / FAST   WHEEL / SPEED   " + Key(ReplayAction.FovModifier) + "+WHEEL / FOV", small, HudTheme.Muted);
        }

        /// <summary>
        /// Draws a thin track and a proportional thumb. Example: a 300-pixel viewport over 900
        /// pixels of content gives a 100-pixel thumb, and an offset of 300 gives ratio 0.5, placing
        /// the thumb 100 pixels down.
        /// </summary>
        private void Scrollbar(Rect viewport, float offset, float contentHeight)
        {
            // Nothing is drawn when the content fits within one pixel of the viewport.
            if (contentHeight <= viewport.height + 1f) return;
            float track = viewport.height;
            // The thumb is never shorter than 18 scaled pixels, so it stays visible on very long
            // lists.
            float thumb = Mathf.Max(18f * scale,
                track * viewport.height / contentHeight);
            // Max(1) guards the division when the content is barely taller than the viewport.
            float ratio = Mathf.Clamp01(offset / Mathf.Max(1f,
                contentHeight - viewport.height));
            HudTheme.Fill(R(viewport.xMax - 5f * scale, viewport.y,
                3f * scale, track), HudTheme.Edge);
            HudTheme.Fill(R(viewport.xMax - 5f * scale,
                viewport.y + (track - thumb) * ratio, 3f * scale, thumb),
                HudTheme.Green);
        }

        /// <summary>
        /// Dims the whole screen and clamps the scaled size to the screen minus 32 scaled pixels.
        /// It centers the area and calls Panel, so InputRect becomes the modal area.
        /// </summary>
        private Rect ModalArea(float width, float height)
        {
            HudTheme.Fill(new Rect(0f, 0f, Screen.width, Screen.height),
                new Color32(0, 5, 0, 205));
            width = Mathf.Min(width * scale, Screen.width - 32f * scale);
            height = Mathf.Min(height * scale, Screen.height - 32f * scale);
            Rect area = new Rect((Screen.width - width) / 2f,
                (Screen.height - height) / 2f, width, height);
            Panel(area);
            return area;
        }

        /// <summary>
        /// Selects the capture quality for future recordings and shows the rates and sizes that
        /// follow from it and the tick rate.
        /// </summary>
        private void QualityPanel()
        {
            Rect area = ModalArea(760f, 360f);
            float x = area.x + 24f * scale;
            float y = area.y + 16f * scale;
            float width = area.width - 48f * scale;
            Text(R(x, y, width, 34f * scale),
                "FUTURE REPLAY QUALITY", heading, HudTheme.Green);
            y += 46f * scale;
            Text(R(x, y, width, 28f * scale),
                "Applies to the next recording. Existing replays stay unchanged.",
                body, HudTheme.Text);
            y += 39f * scale;
            bool enabled = GUI.enabled;
            // Level buttons are disabled while a recording is active or finalizing.
            GUI.enabled = enabled && !owner.Recorder.IsRecording &&
                !owner.Recorder.IsFinalizing;
            ReplayQuality[] levels = { ReplayQuality.Low,
                ReplayQuality.Medium, ReplayQuality.High };
            for (int index = 0; index < 3; index++)
            {
                // Each slot is (width + 12) / 3 and each button is (width − 24) / 3, which leaves
                // a 12-scaled-pixel gap. For a width of 712 that gives slots of 241.3 and buttons
                // of 229.3.
                float slot = (width + 12f * scale) / 3f;
                if (Button(R(x + index * slot, y,
                    (width - 24f * scale) / 3f,
                    34f * scale), levels[index].ToString().ToUpperInvariant(),
                    owner.RecordingQuality == levels[index]))
                {
                    owner.RecordingQuality = levels[index];
                }
            }
            GUI.enabled = enabled;
            y += 48f * scale;
            // Built fresh on every pass from the selected level and the plugin's tick rate to fill
            // the figures below.
            ReplayCaptureQuality quality =
                new ReplayCaptureQuality(owner.RecordingQuality, owner.TickRate);
            Text(R(x, y, width, 28f * scale), "MOTION " +
                quality.MotionRate + " Hz / EFFECTS " + quality.EffectRate +
                " Hz", body, HudTheme.Text);
            y += 30f * scale;
            Text(R(x, y, width, 28f * scale), "TEXTURES " +
                quality.SurfaceSize + " px / ATLASES " + quality.AtlasSize +
                " px", body, HudTheme.Text);
            y += 30f * scale;
            Text(R(x, y, width, 28f * scale),
                "Audio quality is unchanged. HIGH is the default.", small,
                HudTheme.Muted);
            if (Button(R(area.xMax - 164f * scale, area.yMax - 52f * scale,
                140f * scale, 30f * scale), "DONE")) showQuality = false;
        }

        /// <summary>
        /// Follow target picker. It filters the player's recorded targets by kind and search text,
        /// lists them in a scroll view, and on a click follows the target and closes.
        /// </summary>
        private void FollowPanel()
        {
            ReplayCamera camera = owner.Player.Camera;
            // Without a camera there is nothing to follow, so the picker closes itself.
            if (camera == null) { CloseFollowPicker(); return; }
            Event input = Event.current;
            // Escape is handled here before ConsumeOverlayEvent, so it closes only the picker.
            if (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape)
            {
                CloseFollowPicker();
                input.Use();
                return;
            }
            Rect area = ModalArea(880f, 620f);
            float x = area.x + 22f * scale;
            float y = area.y + 14f * scale;
            float width = area.width - 44f * scale;
            Text(R(x, y, width - 110f * scale, 30f * scale), "FOLLOW / SELECT A TARGET",
                heading, HudTheme.Green);
            if (Button(R(area.xMax - 112f * scale, y, 90f * scale, 28f * scale), "CLOSE"))
            { CloseFollowPicker(); return; }
            y += 40f * scale;
            Text(R(x, y, 75f * scale, 28f * scale), "SEARCH", body, HudTheme.Muted);
            string nextSearch = hud.TextField(
                R(x + 82f * scale, y, width - 82f * scale, 28f * scale),
                followSearch, body);
            if (nextSearch != followSearch)
            {
                followSearch = nextSearch;
                followScroll = Vector2.zero;
            }
            y += 38f * scale;
            string[] filters = { "ALL", "PLAYERS", "ENEMIES", "ITEMS", "DOORS", "OTHER" };
            // Six buttons with five 6-pixel gaps: 6 × (width − 30) / 6 + 5 × 6 equals the full
            // width.
            float filterWidth = (width - 30f * scale) / 6f;
            for (int index = 0; index < filters.Length; index++)
            {
                if (Button(R(x + index * (filterWidth + 6f * scale), y,
                    filterWidth, 27f * scale), filters[index], followFilter == index))
                { followFilter = index; followScroll = Vector2.zero; }
            }
            y += 37f * scale;
            filteredFollow.Clear();
            foreach (ReplayFollowTarget target in owner.Player.FollowTargets)
            {
                // Filter index 1 keeps Kind value 0, index 2 keeps 1, and so on. This relies on
                // the button order matching the Kind values.
                if (followFilter > 0 && (byte)target.Kind != followFilter - 1) continue;
                // A blank search keeps everything. Otherwise a target stays if its name, id or
                // kind name contains the text, ignoring case.
                if (!string.IsNullOrWhiteSpace(followSearch) &&
                    target.Name.IndexOf(followSearch, StringComparison.OrdinalIgnoreCase) < 0 &&
                    target.Id.ToString().IndexOf(followSearch, StringComparison.OrdinalIgnoreCase) < 0 &&
                    target.Kind.ToString().IndexOf(followSearch, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                filteredFollow.Add(target);
            }
            float footer = area.yMax - 104f * scale;
            Rect viewport = R(x, y, width, Mathf.Max(60f * scale, footer - y - 10f * scale));
            float rowHeight = 48f * scale;
            followScroll = GUI.BeginScrollView(viewport, followScroll,
                R(0f, 0f, width - 20f * scale, Mathf.Max(viewport.height,
                filteredFollow.Count * rowHeight)), GUIStyle.none, GUIStyle.none);
            if (filteredFollow.Count == 0)
                Text(R(5f * scale, 12f * scale, width - 30f * scale, 30f * scale),
                    "NO MATCHING RECORDED TARGETS", body, HudTheme.Muted);
            for (int index = 0; index < filteredFollow.Count; index++)
            {
                ReplayFollowTarget target = filteredFollow[index];
                float rowY = index * rowHeight;
                float rowWidth = width - 25f * scale;
                // The row whose id matches the camera's current target is highlighted and labelled
                // SELECTED.
                bool selected = camera.FollowEntityId == target.Id;
                if (selected) HudTheme.Fill(R(0f, rowY, rowWidth, rowHeight - 3f * scale),
                    new Color32(27, 47, 23, 245));
                Text(R(8f * scale, rowY, rowWidth - 130f * scale, 25f * scale),
                    Status(target.Name, 75), body,
                    selected ? HudTheme.Green : HudTheme.Text);
                Text(R(8f * scale, rowY + 24f * scale, rowWidth - 130f * scale, 19f * scale),
                    "#" + target.Id + " / " + target.Kind.ToString().ToUpperInvariant() +
                    " / " + (target.Available ? "ACTIVE" : "INACTIVE AT THIS TIME"),
                    small, target.Available ? HudTheme.Muted : HudTheme.Amber);
                if (Button(R(rowWidth - 113f * scale, rowY + 6f * scale,
                    105f * scale, 30f * scale), selected ? "SELECTED" : "FOLLOW", selected))
                {
                    // Ends the scroll view before leaving. The follow runs inside Run, so a
                    // failure is logged and the picker still closes.
                    GUI.EndScrollView();
                    Run(delegate { owner.Player.FollowEntity(target.Id); });
                    CloseFollowPicker();
                    return;
                }
            }
            GUI.EndScrollView();
            Scrollbar(viewport, followScroll.y, Mathf.Max(viewport.height, filteredFollow.Count * rowHeight));
            Text(R(x, footer, width, 25f * scale), filteredFollow.Count +
                " TARGETS / CHOOSING PRESERVES YOUR CURRENT VIEW", small, HudTheme.Muted);
            Text(R(x, footer + 27f * scale, width, 25f * scale),
                "WASD + MOUSE: ADJUST OFFSET / ROTATE: FOLLOW TARGET ORIENTATION",
                small, HudTheme.Text);
            Text(R(x, footer + 54f * scale, width, 25f * scale),
                "Inactive targets resume when present. ESC closes this window.",
                small, HudTheme.Muted);
        }

        /// <summary>
        /// Confirms either moving one bundle to trash or permanently emptying the trash snapshot.
        /// If both pending fields are set, the trash snapshot wins.
        /// </summary>
        private void DeletePanel()
        {
            bool emptying = pendingEmpty != null;
            Rect area = ModalArea(700f, 300f);
            float x = area.x + 24f * scale;
            float y = area.y + 15f * scale;
            float width = area.width - 48f * scale;
            Text(R(x, y, width, 32f * scale),
                emptying ? "EMPTY REPLAY TRASH?" : "DELETE THIS RECORDING?",
                heading, emptying ? HudTheme.Red : HudTheme.Amber);
            y += 43f * scale;
            // Totals are summed over every snapshot entry. The local files shadows the field of
            // the same name.
            long bytes = 0;
            int files = 0;
            if (emptying)
            {
                foreach (ReplayTrashEntry entry in pendingEmpty)
                {
                    bytes += entry.TotalBytes;
                    files += entry.FileCount;
                }
                Text(R(x, y, width, 28f * scale), pendingEmpty.Length +
                    " recordings / " + files + " files / " + Size(bytes), body,
                    HudTheme.Text);
            }
            else
            {
                bytes = pendingDelete.TotalBytes;
                files = pendingDelete.FileCount;
                Text(R(x, y, width, 28f * scale),
                    Status(DisplayName(pendingDelete.FullPath), 60), body,
                    HudTheme.Text);
            }
            y += 34f * scale;
            Text(R(x, y, width, 28f * scale), emptying
                ? "PERMANENT DELETE. RESTORE WILL NO LONGER BE AVAILABLE."
                : files + " files / " + Size(bytes) + " will move to replay trash.",
                body, emptying ? HudTheme.Red : HudTheme.Text);
            y += 32f * scale;
            Text(R(x, y, width, 30f * scale), emptying
                ? "Only the confirmed replay bundles in .ReplayTrash are removed."
                : "Space stays occupied until EMPTY TRASH. RESTORE LAST can undo this.",
                small, HudTheme.Muted);
            // The warning is shown when file management is blocked, and the confirm button below
            // is disabled in the same case.
            if (!CanManageFiles)
                Text(R(x, y + 32f * scale, width, 25f * scale),
                    "Stop recording/finalization/playback before managing files.",
                    small, HudTheme.Amber);
            float footer = area.yMax - 54f * scale;
            if (Button(R(x, footer, 150f * scale, 30f * scale), "CANCEL"))
            { pendingDelete = null; pendingEmpty = null; return; }
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && CanManageFiles;
            if (Button(R(area.xMax - 244f * scale, footer, 220f * scale,
                30f * scale), emptying ? "DELETE PERMANENTLY" : "MOVE TO TRASH",
                false, true))
            {
                Run(delegate {
                    // The condition is checked again when the action runs. A throw here is logged
                    // by Run, and the pending fields stay set, so the dialog remains open.
                    if (!CanManageFiles) {
                        throw new InvalidOperationException("A recording is in use.");
                    }
                    if (emptying)
                    {
                        ReplayLibrary.EmptyTrash(owner.ReplayDirectory, pendingEmpty);
                        owner.Status = "Replay trash permanently emptied.";
                    }
                    else
                    {
                        ReplayLibrary.MoveToTrash(owner.ReplayDirectory, pendingDelete);
                        owner.Status = "Moved recording to replay trash. Space stays occupied until trash is emptied.";
                    }
                    // Pending fields are cleared and the list refreshed only after the library
                    // call returned without throwing.
                    pendingDelete = null;
                    pendingEmpty = null;
                    RefreshFiles();
                });
            }
            GUI.enabled = enabled;
        }
        /// <summary>
        /// Lists every action with its current shortcut. Clicking a shortcut starts capture, and
        /// incoming events are fed to the capture logic before the rows are drawn.
        /// </summary>
        private void BindingsPanel()
        {
            ReplayBindings bindings = owner.Bindings;
            if (bindings == null) { showBindings = false; return; }
            Rect area = ModalArea(760f, 650f);
            float x = area.x + 24f * scale;
            float y = area.y + 12f * scale;
            float width = area.width - 48f * scale;
            Text(R(x, y, width, 32f * scale), "RALSANOR'S REPLAY / CONTROLS", heading, HudTheme.Green);
            y += 37f * scale;
            string hint = bindings.IsCapturing
                ? "PRESS KEY OR MOUSE / MODIFIERS OK / ESC CANCELS"
                : "Select a shortcut to change it. Settings are saved automatically.";
            Text(R(x, y, width, 28f * scale), hint, small, bindings.IsCapturing ? HudTheme.Amber : HudTheme.Muted);
            y += 33f * scale;
            float footer = area.yMax - 53f * scale;
            // Do not let mouse/keyboard events intended for the button reach
            // the capture state in the same frame. It must be pressed again.
            Rect cancelRect = R(area.xMax - 194f * scale, footer,
                170f * scale, 30f * scale);
            Event current = Event.current;
            // Any event except a mouse press on the cancel/done button goes to capture and
            // modifier-release handling.
            if (current.type != EventType.MouseDown ||
                !cancelRect.Contains(current.mousePosition))
            {
                bindings.HandleCapture(current);
                bindings.HandleModifierRelease(current);
            }
            bool enabled = GUI.enabled;
            // Rows and RESET DEFAULTS are disabled while capturing. The cancel button is drawn
            // after enabled is restored, so it stays usable.
            GUI.enabled = enabled && !bindings.IsCapturing;
            Rect viewport = R(x, y, width, Mathf.Max(60f*scale, footer - y - 38f*scale));
            float rowHeight = 32f * scale;
            // The content height is exactly one row per action.
            bindingsScroll = GUI.BeginScrollView(viewport, bindingsScroll, R(0f, 0f, width - 22f * scale, ReplayBindings.Actions.Length * rowHeight), GUIStyle.none, GUIStyle.none);
            for (int index = 0; index < ReplayBindings.Actions.Length; index++)
            {
                ReplayAction action = ReplayBindings.Actions[index];
                float rowY = index * rowHeight;
                Text(R(5f * scale, rowY, width - 260f * scale, 27f * scale), ReplayBindings.Title(action), body, HudTheme.Text);
                bool capturing = bindings.IsCapturing && bindings.CapturingAction == action;
                if (Button(R(width - 258f * scale, rowY, 230f * scale, 27f * scale), capturing ? "PRESS SHORTCUT..." : bindings.Label(action), capturing))
                    bindings.BeginCapture(action);
            }
            GUI.EndScrollView();
            Scrollbar(viewport, bindingsScroll.y, ReplayBindings.Actions.Length * rowHeight);
            // Shows the last capture error cut to 90 characters.
            Text(R(x, footer - 33f*scale, width, 27f*scale), Status(bindings.CaptureError, 90), small, HudTheme.Amber);
            if (Button(R(x, footer, 180f*scale, 30f*scale), "RESET DEFAULTS")) bindings.ResetDefaults();
            GUI.enabled = enabled;
            // The same button cancels an active capture, or closes the panel when not capturing.
            if (Button(cancelRect, bindings.IsCapturing ? "CANCEL CAPTURE" : "DONE"))
            {
                if (bindings.IsCapturing) bindings.CancelCapture();
                else showBindings = false;
            }
        }
        /// <summary>
        /// Uses binary units. 1536 bytes gives "1.5 KB", 3 MiB gives "3.0 MB", and anything under 1
        /// KiB, including 0, is shown in KB.
        /// </summary>
        private static string Size(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.00") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0.0") + " KB";
        }
        /// <summary>
        /// Strips the directory and extension and a leading "replay_" prefix, then turns
        /// underscores into spaces. "replay_my_run.repo_rep" becomes "my run", and null becomes an
        /// empty string.
        /// </summary>
        private static string DisplayName(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file ?? "");
            if (name.StartsWith("replay_", StringComparison.Ordinal)) name = name.Substring(7);
            return name.Replace('_', ' ');
        }
        /// <summary>
        /// Returns the first applicable warning, or null when there is none. Player flags come
        /// first, then substrings of the status text.
        /// </summary>
        private string ReplayWarning()
        {
            if (owner.Player.IsLegacy) return "LEGACY VISUALS / NEW RECORDING REQUIRED";
            if (owner.Player.VisualMissingAssets > 0)
                return "MISSING VISUAL ASSETS / INCOMPLETE REPLAY";
            if (!owner.Player.HasAudio)
                return "NO RECORDED AUDIO / NEW RECORDING REQUIRED";
            string status = owner.Status ?? "";
            // A status that contains "missing visuals:" counts as incomplete unless the count is
            // 0.
            if (status.IndexOf("missing visuals:", StringComparison.OrdinalIgnoreCase) >= 0 &&
                status.IndexOf("missing visuals: 0", StringComparison.OrdinalIgnoreCase) < 0)
                return "MISSING VISUAL ASSETS / INCOMPLETE REPLAY";
            // A status that mentions an exception or a failure is shown, cut to 70 characters.
            if (status.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0 ||
                status.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                return Status(status, 70);
            return null;
        }
        /// <summary>
        /// Flattens line breaks into spaces and truncates with an ellipsis. With a limit of 10, a
        /// 12-character value becomes its first 7 characters plus "...". A null value gives an
        /// empty string.
        /// </summary>
        private static string Status(string value, int limit)
        {
            value = (value ?? "").Replace('\n', ' ').Replace('\r', ' ');
            // Startup and loader notices are historical data inside the
            // replay. They are not current status and must not be repeated
            // as warnings.
            if (value.StartsWith("F6:", StringComparison.Ordinal))
                return "RALSANOR'S REPLAY / 0.4.1";
            // Values within the limit are returned unchanged.
            return value.Length <= limit ? value : value.Substring(0, limit - 3) + "...";
        }
        /// <summary>
        /// Rebuilds the file list, the size labels and the trash snapshot. Failures are logged
        /// instead of thrown.
        /// </summary>
        private void RefreshFiles()
        {
            // Set before the work, so a failing listing is not retried on every frame.
            listed = true;
            files.Clear();
            fileSizes.Clear();
            try
            {
                // A missing directory leaves the list empty and returns before the trash is read
                // again, so trash keeps its previous contents.
                if (!Directory.Exists(owner.ReplayDirectory)) return;
                string[] paths = Directory.GetFiles(owner.ReplayDirectory, "*.repo_rep", SearchOption.TopDirectoryOnly);
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                // The paths are sorted ascending and walked backwards, so the last 100 names in
                // sort order are kept, starting from the highest.
                for (int index = paths.Length - 1; index >= 0 && files.Count < 100; index--)
                {
                    files.Add(paths[index]);
                    // Each file is inspected on its own, so one unreadable bundle does not stop
                    // the rest of the list.
                    try
                    {
                        ReplayBundle bundle = ReplayLibrary.Inspect(owner.ReplayDirectory, paths[index]);
                        fileSizes[paths[index]] = Size(bundle.TotalBytes) + " / " + bundle.FileCount + " files";
                    }
                    catch { fileSizes[paths[index]] = "WRITING / UNFINISHED"; }
                }
                trash = ReplayLibrary.Trash(owner.ReplayDirectory);
            }
            catch (Exception error) { owner.LogFailure(error); }
        }
        /// <summary>
        /// Runs an action and logs any exception through the plugin, so a failing button never
        /// breaks the GUI pass.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception error) { owner.LogFailure(error); }
        }
        /// <summary>
        /// Formats seconds as mm:ss.t, truncating rather than rounding. 125.37 gives "02:05.3", and
        /// 6000 gives "100:00.0". NaN, infinite or negative values show "00:00.0".
        /// </summary>
        private static string FormatTime(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time) || time < 0f) time = 0f;
            int minutes = (int)time / 60;
            int seconds = (int)time % 60;
            int tenths = (int)(time * 10) % 10;
            return minutes.ToString("00") + ":" + seconds.ToString("00") + "." + tenths.ToString();
        }
    }
}

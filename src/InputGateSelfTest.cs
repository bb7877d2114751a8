/*
 * Runs a live self-test of the replay input gate against the game's real main menu and writes a
 * pass or fail report next to the plugin. Run wraps the Execute coroutine so that any exception
 * becomes a report line and the overlay is restored afterwards. The static current field ties the
 * Harmony hooks to the active TestCase. Execute records an unblocked baseline Update and the
 * native cursor visuals, then shows the overlay and checks suppression and hiding. It then closes
 * the overlay, checks the closing-frame barrier, the Release restoration and the resumed native
 * Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay
{
    // No input is synthesized: this uses REPO's actual title/main-menu Update
    // object. It exercises the Harmony prefix, native class/instance click queries,
    // overlay software-cursor drawing, and native input release without self-
    // focusing the OS window or launching hosting, lobbies, or replay playback.
    internal static class InputGateSelfTest
    {
        /// <summary>
        /// Points the static Harmony hooks at the running fixture; Execute sets it before patching
        /// and clears it in its finally only if it still refers to the same test.
        /// </summary>
        private static TestCase current;

        /// <summary>
        /// Holds the state shared by the coroutines, the reflection probes and the Harmony hooks
        /// for one run.
        /// </summary>
        private sealed class TestCase
        {
            internal Plugin Owner;
            internal ReplayUI Ui;
            internal ReplayInputGate Gate;
            internal Harmony Harmony;
            /// <summary>
            /// Overlay visibility before the test; Run puts it back whether the test passed or
            /// failed.
            /// </summary>
            internal bool PreviousVisible;
            /// <summary>
            /// Only while this is true does ObserveRelease count calls, so releases outside the
            /// overlay-closing phase are ignored.
            /// </summary>
            internal bool WatchRelease;
            /// <summary>
            /// Cursor.visible and lockState, recorded after the baseline Update and before the
            /// overlay opens; ObserveRelease requires both to match exactly.
            /// </summary>
            internal bool CursorVisible;
            internal CursorLockMode CursorLock;
            internal Component Menu;
            internal MethodInfo MenuUpdate;
            /// <summary>
            /// Counted by ObserveNativeUpdate: OriginalUpdates when Harmony would run the native
            /// body, SkippedUpdates when an earlier prefix cancelled it.
            /// </summary>
            internal int OriginalUpdates;
            internal int SkippedUpdates;
            /// <summary>
            /// Must be exactly 1 by the end, so a missing or repeated Release fails the test.
            /// </summary>
            internal int ReleaseObserved;
            /// <summary>
            /// Each mismatch overwrites this field, so only the last one found in ObserveRelease is
            /// reported.
            /// </summary>
            internal string ReleaseError;
            /// <summary>
            /// Maps each native cursor renderer to its enabled flag at baseline.
            /// </summary>
            internal readonly Dictionary<Renderer,bool> Renderers = new Dictionary<Renderer,bool>();
            /// <summary>
            /// Canvas and UnityEngine.UI.Graphic components under the native cursor, also mapped to
            /// their baseline enabled flag.
            /// </summary>
            internal readonly Dictionary<Behaviour,bool> Graphics = new Dictionary<Behaviour,bool>();
            internal string Report;
            internal string Screenshot;
        }

        internal static IEnumerator Run(Plugin owner)
        {
            var test = new TestCase
            {
                Owner = owner,
                Report = Path.Combine(Paths.PluginPath, "inputgate-selftest.txt"),
                Screenshot = Path.Combine(Paths.PluginPath, "inputgate-selftest.png")
            };
            // Overwrites any earlier report; every later step appends to it.
            File.WriteAllText(test.Report, "RUNNING: native menu/cursor exclusivity; no synthesized OS input.\n");
            var error = (Exception)null;
            // C# forbids yield return inside a try with a catch, so the inner iterator is stepped
            // by hand and only MoveNext is guarded.
            var e = Execute(test);
            while (true)
            {
                try { if (!e.MoveNext()) break; }
                catch (Exception exception) { error = exception; break; }
                // Passes Execute's yield instructions, such as WaitForEndOfFrame, through to Unity
                // unchanged.
                yield return e.Current;
            }
            (e as IDisposable)?.Dispose();
            try
            {
                // Turned off first so that restoring the overlay cannot be counted as the release
                // under test.
                test.WatchRelease = false;
                if (test.Ui != null)
                {
                    test.Ui.Visible = test.PreviousVisible;
                    // Ticks the gate with the restored visibility so its capture state matches the
                    // overlay again.
                    test.Gate?.Tick(test.PreviousVisible, false);
                }
            }
            catch (Exception restoreError)
            {
                // ??= keeps the first failure, so a restore error is reported only when the test
                // itself succeeded.
                error ??= restoreError;
            }
            // Gives the gate three frames to settle before the verdict is written.
            for (var i = 0; i < 3; i++) yield return null;
            if (error != null)
            {
                File.AppendAllText(test.Report, "FAIL: " + error + "\n");
                owner.LogFailure(error);
            }
            else
            {
                File.AppendAllText(test.Report, "PASS: real native menu/click suppression; hidden native pointer; exact release restoration and resumed native Update; software cursor and screenshot observations above. Held-click OS input was not synthesized.\n");
                owner.LogInfo("INPUT GATE SELFTEST PASS " + test.Report);
            }
        }

        private static IEnumerator Execute(TestCase test)
        {
            // The test only runs on an idle main menu, with no replay playing and no recording.
            Require(test.Owner != null && GameIntegration.IsMainMenu() && !test.Owner.Player.IsActive && !test.Owner.Recorder.IsRecording, "Idle main menu required");
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            // Reads the plugin's private fields so the test drives the real UI and gate instances
            // rather than new ones.
            test.Ui = typeof(Plugin).GetField("ui", instance)?.GetValue(test.Owner) as ReplayUI;
            test.Gate = typeof(Plugin).GetField("inputGate", instance)?.GetValue(test.Owner) as ReplayInputGate;
            Require(test.Ui != null && test.Gate != null, "Existing replay UI/input gate unavailable");
            test.PreviousVisible = test.Ui.Visible;
            test.Ui.Visible = false;
            // Hides the overlay and ticks for up to 6 frames, one per frame, so that any capture
            // still active from earlier can release.
            for (var settle = 0; settle < 6 && test.Gate.Capturing; settle++) { test.Gate.Tick(false, false); yield return null; }
            Require(!test.Gate.Capturing, "Release physical mouse buttons before running the fixture");
            Require(NoButtonsHeld() && !Input.anyKeyDown, "Fixture requires an idle pointer/keyboard");
            var menuType = AccessTools.TypeByName("MenuManager");
            Require(menuType != null, "Native MenuManager type unavailable");
            // Picks the first active MenuManager in a valid scene; a component that is not a
            // Behaviour counts as enabled through ?? true.
            foreach (var value in UnityEngine.Object.FindObjectsByType(menuType, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (value is Component component && component.gameObject.scene.IsValid() && ((value as Behaviour)?.enabled ?? true))
                {
                    test.Menu = component;
                    break;
                }
            }
            test.MenuUpdate = AccessTools.Method(menuType, "Update", Type.EmptyTypes);
            Require(test.Menu != null && test.MenuUpdate != null, "Active native MenuManager.Update unavailable");
            // Set before patching so the hooks already see this test on the first patched call.
            current = test;
            // A random Harmony id lets UnpatchSelf remove only these two patches and leave every
            // other patch in place.
            test.Harmony = new Harmony("RepoReplay.InputGateSelfTest." + Guid.NewGuid().ToString("N"));
            try
            {
                // Priority.Last makes this prefix run after the other prefixes, so __runOriginal
                // shows whether any of them, the gate included, cancelled the native Update.
                test.Harmony.Patch(test.MenuUpdate,
                    prefix: new HarmonyMethod(typeof(InputGateSelfTest), nameof(ObserveNativeUpdate)) { priority = Priority.Last });
                test.Harmony.Patch(AccessTools.Method(typeof(ReplayInputGate), nameof(ReplayInputGate.Release)),
                    postfix: new HarmonyMethod(typeof(InputGateSelfTest), nameof(ObserveRelease)));
                // Calling through reflection still goes through the patched method; with the
                // overlay hidden, this baseline call must reach the original.
                test.MenuUpdate.Invoke(test.Menu, null);
                Require(test.OriginalUpdates > 0, "Native Update probe could not observe the unblocked baseline");
                // The baseline is taken while the gate is released, so these are the states
                // Release must put back later.
                CaptureCursorBaseline(test);
                test.CursorVisible = Cursor.visible;
                test.CursorLock = Cursor.lockState;
                Require(test.Renderers.Count + test.Graphics.Count > 0, "No native MenuCursor visual found");
                File.AppendAllText(test.Report, $"Baseline: native cursor renderers={test.Renderers.Count}, graphics/canvas={test.Graphics.Count}, Cursor.visible={test.CursorVisible}, lock={test.CursorLock}; native Update probe active.\n");

                // Snapshots the counters so that each later check measures only the calls made
                // after this point.
                var originalBefore = test.OriginalUpdates;
                var skipBefore = test.SkippedUpdates;
                var suppressedBefore = test.Gate.SuppressedCallbackCount;
                test.Ui.Visible = true;
                test.Gate.Tick(true, false);
                Require(test.Gate.Capturing && ReplayInputGate.BlocksNativeMenu, "Overlay did not capture native menu input");
                AssertHidden(test);
                Require(!Cursor.visible && Cursor.lockState == CursorLockMode.None, "OS cursor not hidden/unlocked while overlay is visible");
                test.MenuUpdate.Invoke(test.Menu, null);
                // One direct call must add exactly one skip, no original run, and at least one
                // callback to the gate's suppression counter.
                Require(test.OriginalUpdates == originalBefore && test.SkippedUpdates == skipBefore + 1 && test.Gate.SuppressedCallbackCount > suppressedBefore,
                    "MenuManager.Update was not suppressed by the real gate prefix (__runOriginal=" + (test.OriginalUpdates != originalBefore) + ", skipped=" + (test.SkippedUpdates - skipBefore) + ", suppressed=" + (test.Gate.SuppressedCallbackCount - suppressedBefore) + ")");
                var guarded = AssertNativeClickQueriesFalse(test);
                Require(guarded > 0, "No native click query could be verified");
                File.AppendAllText(test.Report, $"Captured: MenuManager.Update postfix observed __runOriginal=false ({test.SkippedUpdates} skipped); {guarded} native bool hover/click query paths returned false; all native cursor visuals disabled.\n");

                // Verify the software pointer texture created by the real OnGUI path.
                yield return null;   // OnGUI can run during this frame.
                yield return null;
                yield return new WaitForEndOfFrame();
                // The native Update must not have run during these frames while the overlay was
                // open.
                Require(test.OriginalUpdates == originalBefore, "Native menu Update escaped while the overlay was visible");
                AssertHidden(test);
                // Reads the gate's private texture to confirm that the software cursor was
                // actually created.
                var cursorTexture = typeof(ReplayInputGate).GetField("cursorTexture", instance)?.GetValue(test.Gate) as Texture2D;
                // The texture is required only when the window has focus; without focus its
                // absence is reported but accepted.
                if (Application.isFocused)
                {
                    Require(cursorTexture != null, "Software pointer was not drawn by the real OnGUI repaint path");
                }
                File.AppendAllText(test.Report, $"Software cursor: texture-created={cursorTexture != null}, focused={Application.isFocused}, mouse={Input.mousePosition}, screen={Screen.width}x{Screen.height}, GUI depths={ReplayInputGate.CursorDepth} / {ReplayInputGate.OverlayDepth}.\n");

                // Removes any earlier screenshot so that File.Exists below only reflects this
                // run's capture.
                File.Delete(test.Screenshot);
                ScreenCapture.CaptureScreenshot(test.Screenshot);
                // The screenshot is written asynchronously, so up to four frames are waited; a
                // file that is still pending is reported rather than treated as a failure.
                for (var waitFrame = 0; waitFrame < 4; waitFrame++)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                }
                File.AppendAllText(test.Report, File.Exists(test.Screenshot) ? $"Overlay screenshot: {test.Screenshot}\n" : "Overlay screenshot requested; native write was still pending.\n");

                // The frame that closes the overlay is still captured; native
                // input resumes on the frames after it.
                Require(NoButtonsHeld(), "Release physical mouse buttons before the restoration check");
                // Enables release observation just before closing, so that exactly this close's
                // Release call is counted.
                test.WatchRelease = true;
                test.Ui.Visible = false;
                test.Gate.Tick(false, false);
                // The closing frame must still be captured, so the native menu does not see the
                // click that closed the overlay.
                Require(test.Gate.Capturing && ReplayInputGate.BlocksNativeMenu, "Overlay close skipped the released-frame input barrier");
                suppressedBefore = test.Gate.SuppressedCallbackCount;
                skipBefore = test.SkippedUpdates;
                test.MenuUpdate.Invoke(test.Menu, null);
                Require(test.OriginalUpdates == originalBefore && test.SkippedUpdates == skipBefore + 1 && test.Gate.SuppressedCallbackCount > suppressedBefore,
                    "Native menu received the overlay-closing frame");
                Require(AssertNativeClickQueriesFalse(test) > 0, "Closing-frame native click guard missing");
                // Ticks once after each yielded frame, for at most 8 frames, until the gate stops
                // capturing.
                for (var release = 0; release < 8 && test.Gate.Capturing; release++)
                {
                    yield return null;
                    test.Gate.Tick(false, false);
                }
                Require(!test.Gate.Capturing && !ReplayInputGate.BlocksNativeMenu, "Native input did not resume after the released-frame barrier");
                // Falls back to a generic message when Release ran a wrong number of times without
                // recording a state mismatch.
                Require(test.ReleaseObserved == 1 && test.ReleaseError == null, test.ReleaseError ?? "Exact Release state was not observed");
                var originalBeforeCall = test.OriginalUpdates;
                test.MenuUpdate.Invoke(test.Menu, null);
                // After release, a single direct call must run the native body exactly once.
                Require(test.OriginalUpdates == originalBeforeCall + 1, "Native MenuManager.Update did not resume after gate release");
                File.AppendAllText(test.Report, $"Released: closing-frame Update/click queries blocked; Release postfix observed exact renderer/Graphic enabled and Cursor visible/lock baseline; native Update resumed. Suppressed callbacks={test.Gate.SuppressedCallbackCount}.\n");
            }
            finally
            {
                // Runs on success or on exception, so the patches never outlive the test.
                test.WatchRelease = false;
                test.Harmony?.UnpatchSelf();
                if (current == test) current = null;
            }
        }

        /// <summary>
        /// Returns void, so as a prefix it only observes and never changes whether the original
        /// runs.
        /// </summary>
        private static void ObserveNativeUpdate(bool __runOriginal)
        {
            if (current == null) return;
            if (__runOriginal) current.OriginalUpdates++;
            else current.SkippedUpdates++;
        }

        /// <summary>
        /// Postfix on Release that checks the renderer, Graphic and Cursor state against the
        /// baseline right after the gate restores it.
        /// </summary>
        private static void ObserveRelease()
        {
            var test = current;
            if (test == null || !test.WatchRelease) return;
            test.ReleaseObserved++;
            // Null keys, which are objects destroyed since the baseline, are skipped.
            foreach (var item in test.Renderers)
                if (item.Key != null && item.Key.enabled != item.Value)
                    test.ReleaseError = "Native cursor renderer baseline mismatch: " + item.Key.name;
            foreach (var item in test.Graphics)
                if (item.Key != null && item.Key.enabled != item.Value)
                    test.ReleaseError = "Native cursor Graphic/Canvas baseline mismatch: " + item.Key.name;
            if (Cursor.visible != test.CursorVisible || Cursor.lockState != test.CursorLock)
                test.ReleaseError = "Cursor.visible/lock baseline was not restored exactly";
        }

        /// <summary>
        /// Searches inactive objects too, but skips MenuCursor roots in unloaded scenes and roots
        /// whose own Behaviour is disabled.
        /// </summary>
        private static void CaptureCursorBaseline(TestCase test)
        {
            var cursorType = AccessTools.TypeByName("MenuCursor");
            Require(cursorType != null, "Native MenuCursor type unavailable");
            foreach (var value in UnityEngine.Object.FindObjectsByType(cursorType, FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (value is not Component root || root == null || !root.gameObject.scene.IsValid() ||
                    !root.gameObject.scene.isLoaded || (value as Behaviour)?.enabled == false) continue;
                // The indexer overwrites an entry instead of throwing when two cursor roots share
                // a child.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null) test.Renderers[renderer] = renderer.enabled;
                foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true))
                {
                    // Canvas, or any type whose base chain reaches UnityEngine.UI.Graphic, counts
                    // as a cursor visual.
                    if (behaviour != null && (behaviour is Canvas || IsGraphic(behaviour.GetType())))
                        test.Graphics[behaviour] = behaviour.enabled;
                }
            }
        }

        /// <summary>
        /// Requires every recorded visual to be disabled or destroyed, and the gate's hidden count
        /// to cover all of them.
        /// </summary>
        private static void AssertHidden(TestCase test)
        {
            foreach (var item in test.Renderers)
                Require(item.Key == null || !item.Key.enabled, "Native cursor renderer remained visible: " + (item.Key != null ? item.Key.name : null));
            foreach (var item in test.Graphics)
                Require(item.Key == null || !item.Key.enabled, "Native cursor Graphic/Canvas remained visible: " + (item.Key != null ? item.Key.name : null));
            Require(test.Gate.HiddenNativeCursorRendererCount >= test.Renderers.Count + test.Graphics.Count,
                "Gate did not register every native cursor visual");
        }

        /// <summary>
        /// Returns how many candidate queries were actually invoked; a missing type, a missing
        /// method, a non-bool return or an instance method without a scene instance is skipped, not
        /// failed.
        /// </summary>
        private static int AssertNativeClickQueriesFalse(TestCase test)
        {
            (string Type, string Method)[] candidates =
            {
                ("SemiFunc", "InputUIClick"),
                ("SemiFunc", "UIMouseHover"),
                ("InputManager", "IsUIClickFromMouseThisFrame"),
                ("InputManager", "IsUIClickFromKeyboardThisFrame")
            };
            var checkedCount = 0;
            foreach (var candidate in candidates)
            {
                var type = AccessTools.TypeByName(candidate.Type);
                if (type == null) continue;
                var method = AccessTools.Method(type, candidate.Method, Type.EmptyTypes);
                if (method == null || method.ReturnType != typeof(bool)) continue;
                object instance = null;
                if (!method.IsStatic)
                {
                    foreach (var value in UnityEngine.Object.FindObjectsByType(type, FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (value is Component component && component.gameObject.scene.IsValid())
                        {
                            instance = value;
                            break;
                        }
                    }
                    if (instance == null) continue;   // Do not instantiate game-owned singletons.
                }
                var suppressedBefore = test.Gate.SuppressedCallbackCount;
                // Each query must return false and raise the gate's suppression counter, which
                // shows the gate intercepted it rather than the query simply being idle.
                Require(!(bool)method.Invoke(instance, null) && test.Gate.SuppressedCallbackCount > suppressedBefore,
                    "Native click query escaped input gate: " + candidate.Type + "." + candidate.Method);
                checkedCount++;
            }
            return checkedCount;
        }

        /// <summary>
        /// Checks the left, right and middle mouse buttons.
        /// </summary>
        private static bool NoButtonsHeld() => !Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2);

        /// <summary>
        /// Walks up the base types, so Image, through MaskableGraphic to Graphic, returns true.
        /// </summary>
        private static bool IsGraphic(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.FullName == "UnityEngine.UI.Graphic") return true;
            }
            return false;
        }

        /// <summary>
        /// Failures throw, and Run catches them and writes them to the report as FAIL.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}

/*
 * Runs an isolated self-test of shortcut bindings, replay-library trash handling and the settings
 * and delete panels, all on files and a config created for this run under a random token. Execute
 * holds the checks; Run steps it by hand so an exception ends the run without skipping the
 * cleanup, which resets the UI fields it changed, restores or deletes fixture files and removes
 * the private directory only when empty. The result is written as PASS or FAIL to a report file in
 * the plugin folder, and any cleanup error is reported only if no test check failed first.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoReplay;

// Isolated fixture for persistence, capture, shortcut conflicts and modal UI.
internal static class BindingsSelfTest
{
    /// <summary>
    /// Visible and Settings hold the UI state as found, Trashed and PrivateTrash hold trash entries
    /// still to undo, and the path fields name every fixture file cleanup may remove.
    /// </summary>
    private sealed class TestCase
    {
        internal Plugin Owner;
        internal ReplayUI Ui;
        internal bool Visible, Settings;
        internal string Report, Config, Path, Other, PrivateRoot, SettingsScreenshot, DeleteScreenshot;
        internal ReplayTrashEntry Trashed;
        internal ReplayTrashEntry PrivateTrash;
    }
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

    internal static IEnumerator Run(Plugin owner)
    {
        string token = Guid.NewGuid().ToString("N");
        var test = new TestCase {
            Owner = owner,
            Report = Path.Combine(Paths.PluginPath, "controls-selftest.txt"),
            Config = Path.Combine(Paths.PluginPath, "controls-fixture-" + token + ".cfg"),
            Path = Path.Combine(owner.ReplayDirectory, "controlsfixture_" + token + ".repo_rep"),
            PrivateRoot = Path.Combine(owner.ReplayDirectory, ".ControlsFixture_" + token),
            SettingsScreenshot = Path.Combine(Paths.PluginPath, "controls-settings-selftest.png"),
            DeleteScreenshot = Path.Combine(Paths.PluginPath, "controls-delete-selftest.png")
        };
        // The name shares the replay's full path as a prefix but is not one of its sidecars, so it
        // must stay outside the bundle and untouched by trash operations.
        test.Other = test.Path + "2.effects";
        File.WriteAllText(test.Report, "RUNNING: owned config, shortcut capture, replay-trash bundle and real modal panels; no OS input.\n");
        var run = Execute(test);
        Exception failure = null;
        while (true)
        {
            bool moved;
            // An exception stops the loop at once; the enumerator is then disposed and cleanup
            // below still runs.
            try { moved = run.MoveNext(); }
            catch (Exception exception) { failure = exception; break; }
            if (!moved) break;
            yield return run.Current;
        }
        (run as IDisposable)?.Dispose();
        try
        {
            // The UI fields are put back to their saved values even after a failure, and
            // RefreshFiles re-reads the replay list after the fixture files change.
            if (test.Ui != null)
            {
                Set(test.Ui, "showBindings", test.Settings);
                Set(test.Ui, "pendingDelete", null);
                Set(test.Ui, "pendingEmpty", null);
                test.Ui.Visible = test.Visible;
                owner.Bindings.Modal = test.Settings;
                typeof(ReplayUI).GetMethod("RefreshFiles", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(test.Ui, null);
            }
            // Restore is attempted only while the bundle is still in the trash and the original
            // replay is missing, that is, when a failure came between MoveToTrash and Restore.
            if (test.Trashed != null && Directory.Exists(test.Trashed.DirectoryPath) && !File.Exists(test.Path))
                ReplayLibrary.Restore(owner.ReplayDirectory, test.Trashed);
            foreach (string path in new[] { test.Path, test.Path + ".effects", test.Path + ".v000.wav", test.Other, test.Config })
                if (File.Exists(path)) File.Delete(path);
            CleanupPrivateFixture(test);
        }
        catch (Exception cleanup)
        {
            // A cleanup error never replaces an earlier test failure.
            if (failure == null) failure = cleanup;
        }
        if (failure != null)
        {
            File.AppendAllText(test.Report, "FAIL: " + failure + "\n");
            owner.LogFailure(failure);
        }
        else
        {
            File.AppendAllText(test.Report, "PASS: config persistence; duplicate rejection; Event-based rebind/cancel and frame fence; exact replay bundle trash/restore/permanent empty; unrelated prefix retained; SETTINGS and DELETE panels captured.\n");
            owner.LogInfo("CONTROLS SELFTEST PASS " + test.Report);
        }
    }

    private static IEnumerator Execute(TestCase test)
    {
        Plugin owner = test.Owner;
        Require(GameIntegration.IsMainMenu() && !owner.Player.IsActive && !owner.Recorder.IsRecording && !owner.Recorder.IsFinalizing,
            "Idle main menu required");
        // The fixture config file is separate from the plugin's own bindings, and a second
        // ConfigFile on the same path is created to show that Ctrl+F10 was written to disk.
        var bindings = new ReplayBindings(new ConfigFile(test.Config, false));
        Require(bindings.TryAssign(ReplayAction.Record, new ReplayShortcut(KeyCode.F10, ReplayModifiers.Control), out _), "Direct assignment failed");
        Require(new ReplayBindings(new ConfigFile(test.Config, false)).Label(ReplayAction.Record) == "Ctrl+F10", "Shortcut config did not persist");
        // F8 is assigned to another action (Library, checked below), so reusing it for Record must
        // fail and return a non-empty conflict text.
        Require(!bindings.TryAssign(ReplayAction.Record, new ReplayShortcut(KeyCode.F8, ReplayModifiers.None), out string conflict) && conflict.Length > 0, "Duplicate shortcut was accepted");
        bindings.BeginCapture(ReplayAction.Keyframe);
        Require(bindings.InputBlocked && !bindings.IsDown(ReplayAction.Record), "Rebind did not suppress global actions");
        var chord = new Event { type = EventType.KeyDown, keyCode = KeyCode.F11, modifiers = EventModifiers.Shift };
        bindings.HandleCapture(chord);
        // After the Shift+F11 chord is taken, capture ends but InputBlocked stays true, so the
        // same key press cannot also fire a global action in that frame.
        Require(!bindings.IsCapturing && bindings.Label(ReplayAction.Keyframe) == "Shift+F11" && bindings.InputBlocked, "Event chord capture/frame fence failed");
        bindings.BeginCapture(ReplayAction.Library);
        var escape = new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape };
        bindings.HandleCapture(escape);
        Require(!bindings.IsCapturing && bindings.Label(ReplayAction.Library) == "F8", "Capture cancel changed its shortcut");
        bindings.BeginCapture(ReplayAction.Fast);
        // Releasing a modifier with no other key pressed during capture binds the modifier on its
        // own, here RightShift.
        bindings.HandleModifierRelease(new Event { type = EventType.KeyUp, keyCode = KeyCode.RightShift });
        Require(!bindings.IsCapturing && bindings.Label(ReplayAction.Fast) == "RightShift", "Modifier-only binding failed");
        File.AppendAllText(test.Report, "Shortcuts: config reload, conflicting F8 rejection, Shift+F11 Event capture, Escape cancel, RightShift modifier-only, global-input frame fence PASS.\n");

        File.WriteAllText(test.Path, "owned fixture, never opened as a replay");
        File.WriteAllText(test.Path + ".effects", "owned effects");
        File.WriteAllText(test.Path + ".v000.wav", "owned audio");
        File.WriteAllText(test.Other, "unrelated exact-prefix collision");
        ReplayBundle bundle = ReplayLibrary.Inspect(owner.ReplayDirectory, test.Path);
        // Three files are expected, the replay and its two sidecars; the exact-prefix file must
        // not be counted.
        Require(bundle.FileCount == 3, "Bundle whitelist selected wrong files");
        test.Ui = typeof(Plugin).GetField("ui", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(owner) as ReplayUI;
        Require(test.Ui != null, "Existing replay UI unavailable");
        test.Visible = test.Ui.Visible;
        test.Settings = (bool)typeof(ReplayUI).GetField("showBindings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(test.Ui);
        test.Ui.Visible = true;
        Set(test.Ui, "showBindings", true);
        owner.Bindings.Modal = true;
        // One frame plus the end of the next lets the panel draw before the screenshot is
        // requested, and the second pair lets the capture finish before the panel changes.
        yield return null;
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(test.SettingsScreenshot);
        yield return null;
        yield return new WaitForEndOfFrame();
        Set(test.Ui, "showBindings", false);
        Set(test.Ui, "pendingDelete", bundle);
        yield return null;
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(test.DeleteScreenshot);
        yield return null;
        yield return new WaitForEndOfFrame();
        Set(test.Ui, "pendingDelete", null);
        owner.Bindings.Modal = false;

        // The entry is stored in the test case so cleanup can restore it if the checks below fail.
        test.Trashed = ReplayLibrary.MoveToTrash(owner.ReplayDirectory, bundle);
        Require(!File.Exists(test.Path) && File.Exists(test.Other) && test.Trashed.FileCount == 3, "Trash move escaped exact bundle");
        ReplayLibrary.Restore(owner.ReplayDirectory, test.Trashed);
        test.Trashed = null;
        Require(File.Exists(test.Path) && File.Exists(test.Path + ".effects") && File.Exists(test.Path + ".v000.wav"), "Restore missed a sidecar");

        // Permanent emptying runs only in a private directory made for this run, so no real
        // trashed replays can be erased; the check that the prefix file still exists shows nothing
        // outside it was touched.
        Directory.CreateDirectory(test.PrivateRoot);
        string privateReplay = Path.Combine(test.PrivateRoot, "owned.repo_rep");
        File.WriteAllText(privateReplay, "owned private trash test");
        test.PrivateTrash = ReplayLibrary.MoveToTrash(test.PrivateRoot, ReplayLibrary.Inspect(test.PrivateRoot, privateReplay));
        ReplayLibrary.EmptyTrash(test.PrivateRoot, ReplayLibrary.Trash(test.PrivateRoot));
        Require(!File.Exists(privateReplay) && ReplayLibrary.Trash(test.PrivateRoot).Length == 0 && File.Exists(test.Other), "Private permanent trash empty failed");
        File.AppendAllText(test.Report, "Library: 3-file owned bundle moved/restored; unrelated prefix untouched; permanent empty confined to owned private fixture directory. Screenshots: " + test.SettingsScreenshot + " / " + test.DeleteScreenshot + "\n");
    }

    private static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// Only files this run created and the bundle.info file are deleted; directories are removed
    /// only once empty, and anything left behind is noted in the report.
    /// </summary>
    private static void CleanupPrivateFixture(TestCase test)
    {
        try
        {
            if (test.PrivateTrash != null && Directory.Exists(test.PrivateTrash.DirectoryPath))
            {
                foreach (ReplayBundleFile file in test.PrivateTrash.Files)
                    if (File.Exists(file.FullPath)) File.Delete(file.FullPath);
                var info = Path.Combine(test.PrivateTrash.DirectoryPath, "bundle.info");
                if (File.Exists(info)) File.Delete(info);
                RemoveEmptyDirectory(test.PrivateTrash.DirectoryPath);
            }
            var privateReplay = Path.Combine(test.PrivateRoot, "owned.repo_rep");
            if (File.Exists(privateReplay)) File.Delete(privateReplay);
            RemoveEmptyDirectory(Path.Combine(test.PrivateRoot, ".ReplayTrash"));
            RemoveEmptyDirectory(test.PrivateRoot);
            if (Directory.Exists(test.PrivateRoot))
                File.AppendAllText(test.Report, "Cleanup retained fixture evidence directory: " + test.PrivateRoot + "\n");
        }
        catch (Exception exception)
        {
            File.AppendAllText(test.Report, "Cleanup retained fixture evidence directory: " + test.PrivateRoot + " / " + exception.Message + "\n");
        }
    }

    /// <summary>
    /// Reading a single entry is enough to tell whether the directory is empty, and the
    /// non-recursive delete never removes contents.
    /// </summary>
    private static void RemoveEmptyDirectory(string path)
    {
        if (!Directory.Exists(path)) return;
        using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
            if (entries.MoveNext()) return;
        Directory.Delete(path, false);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}

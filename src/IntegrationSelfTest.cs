/*
 * Runs an end-to-end check of the replay plugin against the live game. Run advances the Steps
 * iterator by hand: any exception while advancing it stops recording and playback, appends a FAIL
 * line naming the current stage to the report, and ends the coroutine. Steps checks for an idle
 * menu, creates a fresh save, generates and records a mission, returns to the menu, loads and
 * inspects the replay scene, then tests seeking, a camera-path roundtrip and a screenshot. Game
 * types are reached only by reflection through TypeNamed, Singleton, Read, Invoke and EnumValue.
 * Context carries the stage label and recorded counts into the report.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay;

// Opt-in native mission integration test. It creates a unique throwaway single-player save,
// generates a real mission offline, records it, returns to the main menu and replays the
// recording in an isolated scene. It never enters a lobby while Photon is connected.
internal static class IntegrationSelfTest
{
    /// <summary>
    /// Mutable state shared by Run and Steps; Stage is set before each phase so a failure report
    /// names the phase that was in progress.
    /// </summary>
    private sealed class Context
    {
        public string SaveName, ReplayFile, Report, Screenshot;
        public string Stage = "initializing";
        public int Rooms, Entities, Frames;
        public float Duration;
    }

    /// <summary>
    /// Advancing Steps by hand lets MoveNext sit inside try/catch, since C# does not allow yield
    /// return inside a try block that has a catch clause; the yielded value is passed on outside
    /// the try.
    /// </summary>
    internal static IEnumerator Run(Plugin owner)
    {
        // The name joins a UTC timestamp to the second with the first eight hex digits of a new
        // GUID, so two runs in the same second still get different saves.
        var context = new Context
        {
            SaveName = "REPLAY_TEST_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8],
            Report = Path.Combine(Paths.PluginPath, "integration-selftest.txt"),
            Screenshot = Path.Combine(Paths.PluginPath, "integration-selftest.png"),
        };
        // WriteAllText replaces any report from an earlier run; every later write appends.
        File.WriteAllText(context.Report, "RUNNING: opt-in native mission integration test.\nSave=" + context.SaveName + "\n");
        var steps = Steps(owner, context);
        while (true)
        {
            object current = null;
            bool moved = false;
            Exception error = null;
            try
            {
                // Errors from reflective game calls arrive wrapped in TargetInvocationException,
                // so Unwrap digs out the real cause for the report.
                moved = steps.MoveNext();
                if (moved) current = steps.Current;
            }
            catch (Exception caught) { error = Unwrap(caught); }
            if (error != null)
            {
                // Cleanup is best effort: a failure here is only logged, so the original error is
                // still the one reported.
                try
                {
                    owner.Recorder.Stop();
                    if (owner.Player.IsActive) owner.StopReplay();
                }
                catch (Exception cleanup) { owner.LogFailure(cleanup); }
                File.AppendAllText(context.Report, "FAIL at " + context.Stage + ": " + error + "\n");
                owner.LogFailure(error);
                owner.LogInfo("INTEGRATION SELFTEST FAIL stage=" + context.Stage + " report=" + context.Report);
                yield break;
            }
            // No error and no further step means Steps completed and the PASS lines are already
            // written.
            if (!moved) break;
            yield return current;
        }
    }

    private static IEnumerator Steps(Plugin owner, Context context)
    {
        Stage(owner, context, "waiting for initialized main menu");
        // Realtime waits and deadlines use unscaled time, so they still advance if the game
        // changes timeScale.
        yield return new WaitForSecondsRealtime(3f);
        Require(GameIntegration.IsMainMenu() && !owner.Player.IsActive && !owner.Recorder.IsRecording,
            "Integration test requires an idle main menu.");
        Require(!PhotonFlag("InRoom") && !PhotonFlag("IsConnected"),
            "Photon must be disconnected before the offline test.");
        string saves = Path.Combine(Application.persistentDataPath, "saves");
        string saveFolder = Path.Combine(saves, context.SaveName);
        // A file with the same path also blocks the run, not only an existing folder.
        Require(!Directory.Exists(saveFolder) && !File.Exists(saveFolder), "Throwaway save name unexpectedly exists.");

        Stage(owner, context, "initializing unique throwaway single-player run");
        var gameManager = Singleton("GameManager", "instance");
        var runManager = Singleton("RunManager", "instance");
        var stats = Singleton("StatsManager", "instance");
        Require(gameManager != null && runManager != null && stats != null, "Game manager singletons are unavailable.");
        Invoke(gameManager, "SetGameMode", 0);
        Invoke(runManager, "ResetProgress");
        Invoke(gameManager, "SetConnectRandom", false);
        Invoke(gameManager, "SetLobbyType", EnumValue("GameManager+LobbyTypes", "Private"));
        // Game mode, progress reset and lobby settings are applied before the save is created, and
        // the selection is then read back from the StatsManager field.
        Invoke(stats, "SaveFileCreate", context.SaveName, false);
        Require(SelectedSave() == context.SaveName, "Native save selection is not the unique test run.");
        File.AppendAllText(context.Report, "SaveFolder=" + saveFolder + "\n");

        Stage(owner, context, "entering native mission");
        // The menu's generator is kept so the loop below can tell when ChangeLevel has replaced it
        // with the mission's generator.
        var menuGenerator = Singleton("LevelGenerator", "Instance");
        Invoke(runManager, "ChangeLevel", true, false, EnumValue("RunManager+ChangeLevelType", "RunLevel"));
        float deadline = Time.realtimeSinceStartup + 120f;
        // Each frame checks the 120-second deadline and that the save selection has not changed;
        // either failure throws into Run.
        while (Singleton("LevelGenerator", "Instance") == menuGenerator || !GameIntegration.IsMatchReady())
        {
            Require(Time.realtimeSinceStartup < deadline, "Native level generation timed out after 120 seconds.");
            Require(SelectedSave() == context.SaveName, "Save selection changed during level generation.");
            yield return null;
        }
        Require(SelectedSave() == context.SaveName && !PhotonFlag("InRoom"), "Mission is not owned by the offline test save.");

        Stage(owner, context, "sampling real generated mission for 12 seconds");
        // If recording is already running when the mission becomes ready, that session is reused;
        // otherwise it starts at the plugin's tick rate.
        if (!owner.Recorder.IsRecording) owner.Recorder.Start(owner.TickRate);
        Require(owner.Recorder.IsRecording, "Recorder did not start in the generated mission.");
        context.ReplayFile = owner.Recorder.CurrentFile;
        float sampleUntil = Time.realtimeSinceStartup + 12f;
        while (Time.realtimeSinceStartup < sampleUntil)
        {
            Require(SelectedSave() == context.SaveName, "Save selection changed while recording.");
            Require(owner.Recorder.IsRecording, "Recorder stopped before the 12-second sample completed.");
            yield return null;
        }
        owner.Recorder.Stop();
        // Stop can leave the file still being finalized, so finalization is polled each frame
        // before the file is read.
        while (owner.Recorder.IsFinalizing) { owner.Recorder.PollFinalizations(false); yield return null; }
        Require(File.Exists(context.ReplayFile), "Recorder did not publish a completed binary replay.");
        var recording = ReplayFile.Read(context.ReplayFile);
        context.Rooms = recording.Header.Rooms.Count;
        context.Entities = recording.Entities.Count;
        context.Frames = recording.Frames.Count;
        context.Duration = recording.Duration;
        // More than 20 frames and at least 10 seconds leave margin below the 12-second sample
        // window.
        Require(context.Rooms > 0 && context.Entities > 0 && context.Frames > 20 && context.Duration >= 10f,
            "Real recording is missing rooms, entities, duration, or frames.");
        Require(recording.Entities.Values.Any(entity => entity.Kind == EntityKind.Player),
            "Real player avatar was not tracked.");
        // More than 20 nodes on a player entity shows the body, head and arm children were
        // recorded, not just one root transform.
        Require(recording.Entities.Values.Any(entity => entity.Kind == EntityKind.Player && entity.Nodes.Count > 20),
            "Player body/head/arm hierarchy was not tracked.");
        Stage(owner, context, "validated real binary: rooms=" + context.Rooms + " entities=" + context.Entities +
            " frames=" + context.Frames);

        Require(SelectedSave() == context.SaveName, "Refusing to return with a different save selected.");
        var missionGenerator = Singleton("LevelGenerator", "Instance");
        Invoke(Singleton("RunManager", "instance"), "ChangeLevel", true, false,
            EnumValue("RunManager+ChangeLevelType", "MainMenu"));
        Stage(owner, context, "returning through native main-menu transition");
        deadline = Time.realtimeSinceStartup + 90f;
        // All four must hold: a new generator, the main menu, a non-null generator, and its
        // Generated field true; "as bool?" gives null when the field is missing or not a bool, so
        // the loop keeps waiting until the 90-second deadline.
        while (Singleton("LevelGenerator", "Instance") == missionGenerator || !GameIntegration.IsMainMenu() ||
            Singleton("LevelGenerator", "Instance") == null || Read(Singleton("LevelGenerator", "Instance"), "Generated") as bool? != true)
        {
            Require(Time.realtimeSinceStartup < deadline, "Native return to main menu timed out after 90 seconds.");
            yield return null;
        }
        yield return new WaitForSecondsRealtime(3f);
        Require(!owner.Recorder.IsRecording && GameIntegration.IsMainMenu(), "Main menu did not settle after returning.");

        Stage(owner, context, "loading recorded mission in isolated replay scene");
        owner.Player.Load(context.ReplayFile);
        Require(owner.Player.IsActive && owner.Player.Camera != null, "Actual recorded replay failed to open.");
        var replayScene = SceneManager.GetActiveScene();
        Require(replayScene.name.StartsWith("RepoReplay_", StringComparison.Ordinal),
            "Playback did not create its isolated visual scene.");
        var roots = replayScene.GetRootGameObjects();
        // The scene needs at least one root per recorded entity plus two more.
        Require(roots.Length >= context.Entities + 2, "Reconstructed environment or entity roots are missing.");
        foreach (var root in roots)
        {
            Require(root.GetComponentsInChildren<Rigidbody>(true).Length == 0 &&
                root.GetComponentsInChildren<Collider>(true).Length == 0,
                "Replay scene contains physics or trigger components.");
            // Only ReplayCamera and the two post-processing components are allowed; any other
            // MonoBehaviour fails the run.
            foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
                Require(script is ReplayCamera || script.GetType().FullName is "UnityEngine.Rendering.PostProcessing.PostProcessLayer" or "UnityEngine.Rendering.PostProcessing.PostProcessVolume",
                    "Replay scene contains gameplay MonoBehaviour: " + script.GetType().FullName);
        }
        Require(roots.Any(root => root.activeInHierarchy && root.GetComponentsInChildren<Renderer>(true).Length > 0),
            "No reconstructed visuals are active.");
        Require(!owner.Player.IsLegacy && owner.Player.VisualMissingAssets == 0,
            "Some real recorded visuals are missing or archive was not used: " + owner.Status);
        // Materials are checked after the mission scene has unloaded, so each renderer must still
        // have a material whose shader is non-null and supported.
        foreach (var root in roots)
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    Require(material != null && material.shader != null && material.shader.isSupported,
                        "Destroyed or unsupported material after original level unload: " + renderer.name);

        // The out-of-order fractions test both forward and backward seeks; with a 12-second
        // recording, .17 targets 2.04 s and the playhead must land within 0.002 s.
        foreach (float progress in new[] { 0f, .17f, .83f, .4f, 1f, .5f })
        {
            float target = recording.Duration * progress;
            owner.Player.Seek(target);
            Require(Mathf.Abs(owner.Player.Time - target) < 0.002f, "Recorded mission seek assertion failed.");
        }
        var player = recording.Entities.Values.First(entity => entity.Kind == EntityKind.Player);
        // The first frame holding a state with nodes for that player supplies a fallback position
        // for when PlayerAnchor returns null.
        var sample = recording.Frames.First(frame => frame.States.Any(state => state.Id == player.Id && state.Nodes.Count > 0))
            .States.First(state => state.Id == player.Id && state.Nodes.Count > 0);
        var anchor = owner.Player.PlayerAnchor();
        var center = (anchor != null ? anchor.position : VisualFactory.V(sample.Nodes[0].Position)) + Vector3.up;
        var cam = owner.Player.Camera;
        // Both keyframes sit about 5.4 units from center (offsets 0,2,-5 and 3,2,-4), so a seek to
        // the midpoint should keep the camera well inside the 10-unit bound.
        cam.transform.position = center + new Vector3(0f, 2f, -5f);
        cam.transform.LookAt(center);
        cam.AddKeyframe(0f);
        cam.transform.position = center + new Vector3(3f, 2f, -4f);
        cam.transform.LookAt(center);
        cam.AddKeyframe(recording.Duration);
        // Saving, clearing the keyframes, then loading shows the path came back from storage
        // rather than from memory.
        owner.Player.SaveCameraPath();
        cam.Keyframes.Clear();
        owner.Player.LoadCameraPath();
        Require(cam.Keyframes.Count == 2, "Real replay camera-path roundtrip failed.");
        cam.PathEnabled = true;
        owner.Player.Seek(recording.Duration * .5f);
        Require(Vector3.Distance(cam.transform.position, center) < 10f, "Camera path interpolation produced an implausible position.");

        Stage(owner, context, "capturing actual replay screenshot");
        // Waiting for end of frame captures a fully rendered frame; the file is written later,
        // hence the 3-second wait and the check for more than 1000 bytes.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(context.Screenshot);
        yield return new WaitForSecondsRealtime(3f);
        Require(File.Exists(context.Screenshot) && new FileInfo(context.Screenshot).Length > 1000, "Screenshot was not written.");
        owner.StopReplay();
        // One frame passes after StopReplay before checking that the main menu is back.
        yield return null;
        Require(!owner.Player.IsActive && GameIntegration.IsMainMenu(), "Replay exit did not restore the main menu.");
        File.AppendAllText(context.Report,
            "PASS: native offline mission generation, 12s real recording, compressed replay read, recorded rooms and player entities, isolated geometry/proxies, no gameplay scripts or physics, timeline seek, camera path roundtrip, screenshot, replay exit.\n" +
            "Replay=" + context.ReplayFile + "\nRooms=" + context.Rooms + "\nEntities=" + context.Entities + "\nFrames=" + context.Frames +
            "\nDuration=" + context.Duration + "\nScreenshot=" + context.Screenshot + "\nLimit: no multiplayer or six-client test.\n");
        owner.LogInfo("INTEGRATION SELFTEST PASS report=" + context.Report + " replay=" + context.ReplayFile);
    }

    /// <summary>
    /// Each stage is logged and appended to the report with an ISO 8601 round-trip timestamp.
    /// </summary>
    private static void Stage(Plugin owner, Context context, string stage)
    {
        context.Stage = stage;
        owner.LogInfo("INTEGRATION SELFTEST " + stage);
        File.AppendAllText(context.Report, DateTime.UtcNow.ToString("O") + " " + stage + "\n");
    }

    /// <summary>
    /// Each failed check throws InvalidOperationException, which Run catches and reports with the
    /// current stage.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Searches every loaded assembly; nested types use the "+" form, as in
    /// "GameManager+LobbyTypes".
    /// </summary>
    private static Type TypeNamed(string name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(name, false);
            if (type != null) return type;
        }
        throw new MissingMemberException("Game type not found: " + name);
    }

    private static object Singleton(string name, string field)
    {
        // Returns null when the static field is absent, but throws when the type itself is not
        // found.
        return TypeNamed(name).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
    }

    private static object Read(object target, string field)
    {
        // A null target or a missing instance field yields null instead of throwing.
        return target?.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(target);
    }

    private static object EnumValue(string typeName, string name)
    {
        return Enum.Parse(TypeNamed(typeName), name);
    }

    private static string SelectedSave()
    {
        return Read(Singleton("StatsManager", "instance"), "saveFileCurrent") as string;
    }

    private static bool PhotonFlag(string property)
    {
        // A missing property makes GetValue fail on null, and that exception surfaces in Run as a
        // failure.
        return (bool)TypeNamed("Photon.Pun.PhotonNetwork").GetProperty(property,
            BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
    }

    /// <summary>
    /// Picks the first method with the given name and argument count whose parameters each accept
    /// the argument's runtime type, with null accepted for any parameter; a boxed 0 matches an int
    /// parameter.
    /// </summary>
    private static object Invoke(object target, string methodName, params object[] args)
    {
        if (target == null) throw new NullReferenceException("Missing target for " + methodName);
        var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(candidate => candidate.Name == methodName && candidate.GetParameters().Length == args.Length &&
                candidate.GetParameters().Select((parameter, index) => args[index] == null || parameter.ParameterType.IsInstanceOfType(args[index])).All(match => match));
        if (method == null) throw new MissingMethodException(target.GetType().FullName, methodName);
        return method.Invoke(target, args);
    }

    private static Exception Unwrap(Exception error)
    {
        while (error is TargetInvocationException wrapped && wrapped.InnerException != null) error = wrapped.InnerException;
        return error;
    }
}

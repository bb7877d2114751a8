/*
 * Loads a recorded session from disk and plays it back in a separate Unity scene, moving rebuilt
 * "ghost" objects to poses interpolated between recorded frames. Loading has two phases: a
 * background task reads the recording, visual archive, effects, appearance and target map, and
 * then a frame-stepped coroutine builds the scene. While building, it disables the live game's
 * cameras, lights, canvases, listeners, renderers and menu behaviours, keeping lists so Stop can
 * restore them. Tick advances time by Stopwatch wall-clock delta scaled by Speed, and ApplyTime
 * drives poses, effects, appearance, camera path and audio to that time. Stop must run before
 * another load can start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoReplay;

/// <summary>
/// The owning Plugin supplies every subsystem used here (Audio, SpatialAudio, Voice, Effects,
/// Appearance, Recorder), plus Status and logging, and hosts the coroutines.
/// </summary>
public sealed class ReplayPlayer(Plugin plugin)
{
    /// <summary>
    /// One rebuilt entity: the visual root plus one Transform per recorded node, indexed like the
    /// entity's node list so ApplyTime can write state.Nodes[i] into Nodes[i].
    /// </summary>
    private sealed class Ghost
    {
        public GameObject Root = null!;
        public Transform[] Nodes = [];
    }

    private readonly Plugin owner = plugin;
    private ReplayRecording? recording;
    private ReplayVisualArchive? visuals;
    /// <summary>
    /// Set in BuildScene when a ".spatial" or ".voices" sidecar exists; it picks between the
    /// SpatialAudio/Voice players and the single legacy Audio player in every audio property and in
    /// Tick, seek and start.
    /// </summary>
    private bool multitrack;
    internal IReadOnlyList<ReplayFollowTarget> FollowTargets => followTargets;
    /// <summary>
    /// True for a loaded replay without a visual archive, whose visuals were rebuilt through
    /// VisualFactory from resource paths.
    /// </summary>
    public bool IsLegacy => IsActive && visuals == null;
    public int VisualMissingAssets => visuals?.MissingAssets ?? 0;
    public bool HasGameAudio => multitrack ? owner.SpatialAudio.HasTracks : owner.Audio.HasGameAudio;
    public bool HasVoiceAudio => multitrack ? owner.Voice.HasTracks : owner.Audio.HasMicrophoneAudio;
    public bool HasAudio => HasGameAudio || HasVoiceAudio;
    public float GameVolume
    {
        get => multitrack ? owner.SpatialAudio.Volume : owner.Audio.GameVolume;
        // Writes both backends, while the getter reads only the active one, so the chosen volume
        // holds whichever audio path the replay uses.
        set
        {
            owner.SpatialAudio.Volume = value;
            owner.Audio.GameVolume = value;
        }
    }
    public float VoiceVolume
    {
        get => multitrack ? owner.Voice.Volume : owner.Audio.VoiceVolume;
        // Same pattern as GameVolume: the setter writes both voice backends and the getter reads
        // the active one.
        set
        {
            owner.Voice.Volume = value;
            owner.Audio.VoiceVolume = value;
        }
    }
    /// <summary>
    /// The replay scene created by BuildScene; Stop deactivates its roots and unloads it.
    /// </summary>
    private Scene scene;
    private readonly List<ReplayFollowTarget> followTargets = [];
    private readonly Dictionary<int, Ghost> ghosts = [];
    /// <summary>
    /// Active scene and ambient settings captured before BuildScene changes them, and put back by
    /// Stop.
    /// </summary>
    private Scene previousScene;
    private Color previousAmbient;
    private AmbientMode previousAmbientMode;
    /// <summary>
    /// Only components that were enabled when BuildScene ran are added, so Stop re-enables exactly
    /// those and leaves already-disabled ones off.
    /// </summary>
    private readonly List<Behaviour> hidden = [];
    /// <summary>
    /// Reused by every ApplyTime call and cleared at its start, instead of being allocated per
    /// frame.
    /// </summary>
    private readonly Dictionary<int, EntityState> nextStates = [];
    private readonly HashSet<int> activeIds = [];
    private readonly List<AudioSource> pausedAudio = [];
    private readonly List<Renderer> hiddenRenderers = [];
    public bool IsActive => recording != null;
    public bool Playing
    {
        get => playing;
        // Resetting playbackTimestamp on every change makes the first Tick after resuming measure
        // from the resume moment. Without it, the paused interval would be added to Time.
        set
        {
            if (playing == value) return;
            playing = value;
            playbackTimestamp = Stopwatch.GetTimestamp();
        }
    }
    public float Time { get; private set; }
    public float Speed { get; set; } = 1f;
    public float Duration => recording?.Duration ?? 0f;
    public ReplayCamera? Camera { get; private set; }
    public string? CurrentFile { get; private set; }
    private bool playing;
    private long playbackTimestamp;
    /// <summary>
    /// Volatile because the worker thread writes progress through SetLoadProgress while the main
    /// thread reads IsLoading and LoadingProgress.
    /// </summary>
    private volatile bool isLoading;
    private volatile float loadProgress;
    private string loadStage = "";
    private CancellationTokenSource? loadCancellation;
    private Task<PreparedReplay>? loadingWorker;
    private Camera? loadingCamera;
    /// <summary>
    /// Culling mask 0 draws no objects, so the camera only clears to black. Depth short.MaxValue
    /// puts it after every other camera, which covers the screen during a load. BuildScene skips it
    /// when disabling cameras.
    /// </summary>
    private void CreateLoadingCamera()
    {
        var go = new GameObject("RepoReplay.LoadingCamera", typeof(Camera));
        go.transform.SetParent(owner.transform, false);
        loadingCamera = go.GetComponent<Camera>();
        loadingCamera.clearFlags = CameraClearFlags.SolidColor;
        loadingCamera.backgroundColor = Color.black;
        loadingCamera.cullingMask = 0;
        loadingCamera.depth = short.MaxValue;
        loadingCamera.enabled = true;
    }

    private void RemoveLoadingCamera()
    {
        if (loadingCamera == null) return;
        loadingCamera.enabled = false;
        UnityEngine.Object.Destroy(loadingCamera.gameObject);
        loadingCamera = null;
    }

    /// <summary>
    /// Cancels and waits up to five seconds for the worker; exceptions from Wait (faulted or
    /// cancelled task) are swallowed. A result that finished but was never adopted by a running
    /// replay is disposed so its readers are released.
    /// </summary>
    internal void ShutdownLoading()
    {
        CancelLoad();
        try
        {
            loadingWorker?.Wait(5000);
        }
        catch
        {
        }
        if (loadingWorker != null && loadingWorker.Status == TaskStatus.RanToCompletion && !IsActive)
        {
            loadingWorker.Result.Dispose();
        }
        RemoveLoadingCamera();
    }

    public bool IsLoading => isLoading;
    public bool LoadCancellationRequested => loadCancellation?.IsCancellationRequested == true;
    public float LoadingProgress => loadProgress;
    public string LoadingStage => loadStage;
    /// <summary>
    /// Keeps progress monotonic and at most 1. For example, with current 0.50, a report of 0.40
    /// leaves 0.50, and a report of 1.3 gives 1.
    /// </summary>
    private void SetLoadProgress(float value)
    {
        loadProgress = Math.Max(loadProgress, Math.Min(1f, value));
    }

    public void CancelLoad()
    {
        loadCancellation?.Cancel();
    }

    /// <summary>
    /// A load may start only from the main menu, with no load or replay in progress and the
    /// recorder neither recording nor finalizing.
    /// </summary>
    private void CheckLoadStart()
    {
        if (isLoading || IsActive || owner.Recorder.IsRecording || owner.Recorder.IsFinalizing || !GameIntegration.IsMainMenu())
            throw new InvalidOperationException("Open replays from the main menu after recording finishes.");
    }

    /// <summary>
    /// Snapshot of which optional sidecar files exist, taken on the calling thread before
    /// ReadPrepared runs.
    /// </summary>
    private sealed class LoadFiles
    {
        internal readonly bool Visuals;
        internal readonly bool Effects;
        internal readonly bool Appearance;
        internal readonly bool Targets;
        internal LoadFiles(string file)
        {
            Visuals = ReplayVisualArchive.Exists(file);
            Effects = ReplayEffects.Exists(file);
            Appearance = ReplayAppearance.Exists(file);
            Targets = File.Exists(file + ".targets");
        }
    }

    /// <summary>
    /// Holds the read recording and archive until BuildScene copies them into the player's fields;
    /// on a failed load, Dispose releases whatever was read.
    /// </summary>
    private sealed class PreparedReplay : IDisposable
    {
        internal ReplayRecording Recording = null!;
        internal ReplayVisualArchive? Visuals;
        internal Dictionary<int, ReplayTargetMap.Entry> TargetMap = null!;
        public void Dispose()
        {
            Recording?.Dispose();
            Visuals?.Dispose();
        }
    }

    /// <summary>
    /// Runs on a worker thread from LoadRoutine, or inline from Load. Each stage installs a
    /// ReplayLoadContext with the token and a callback mapping that stage's 0..1 progress into its
    /// band: movement 0–0.30, map 0.30–0.42, effects 0.42–0.51, appearance 0.51–0.55. For example,
    /// the map stage at p = 0.5 reports 0.30 + 0.12 × 0.5 = 0.36.
    /// </summary>
    private PreparedReplay ReadPrepared(string file, CancellationToken token, LoadFiles files)
    {
        var prepared = new PreparedReplay();
        try
        {
            loadStage = "Reading movement";
            ReplayLoadContext.Current = new ReplayLoadContext(token, p => SetLoadProgress(0.30f * p));
            prepared.Recording = ReplayFile.Read(file);
            loadStage = "Reading map";
            ReplayLoadContext.Current = new ReplayLoadContext(token, p => SetLoadProgress(0.30f + 0.12f * p));
            if (files.Visuals) prepared.Visuals = ReplayVisualArchive.Load(file);
            loadStage = "Reading effects";
            ReplayLoadContext.Current = new ReplayLoadContext(token, p => SetLoadProgress(0.42f + 0.09f * p));
            if (files.Effects) owner.Effects.PreparePlaybackFile(file);
            loadStage = "Reading appearance";
            ReplayLoadContext.Current = new ReplayLoadContext(token, p => SetLoadProgress(0.51f + 0.04f * p));
            if (files.Appearance) owner.Appearance.PreparePlaybackFile(file);
            prepared.TargetMap = ReplayTargetMap.Read(file, files.Targets);
            // A cancellation that arrives during the last stage still ends in an exception, so a
            // cancelled load never yields a result.
            token.ThrowIfCancellationRequested();
            return prepared;
        }
        catch
        {
            // Partially read objects are released before the exception propagates; the finally
            // clause then clears the load context on every path.
            prepared.Dispose();
            throw;
        }
        finally
        {
            ReplayLoadContext.Current = null;
        }
    }

    /// <summary>
    /// Asynchronous entry point. Its state is set before the coroutine starts, so IsLoading is
    /// already true when this returns.
    /// </summary>
    public void BeginLoad(string file)
    {
        CheckLoadStart();
        isLoading = true;
        loadProgress = 0;
        loadStage = "Starting";
        loadCancellation = new CancellationTokenSource();
        CreateLoadingCamera();
        owner.StartCoroutine(LoadRoutine(file));
    }

    /// <summary>
    /// Lets two frames pass after the loading camera is created, then starts the worker and polls
    /// it once per frame until it completes.
    /// </summary>
    private IEnumerator LoadRoutine(string file)
    {
        try
        {
            yield return null;
            yield return null;
            owner.Effects.StopPlayback();
            owner.Appearance.StopPlayback();
            // Effects and appearance playback are stopped before ReadPrepared prepares new data
            // for them.
            var token = loadCancellation!.Token;
            var files = new LoadFiles(file);
            // Stored in loadingWorker so that ShutdownLoading and CompleteLoad can see a worker
            // that is still running.
            var worker = loadingWorker = Task.Run(() => ReadPrepared(file, token, files));
            while (!worker.IsCompleted)
            {
                yield return null;
            }

            PreparedReplay? prepared = null;
            Exception? failure = null;
            var cancelled = loadCancellation.IsCancellationRequested;
            // A faulted task gives a failure, a cancelled task gives neither a failure nor a
            // result, and otherwise the prepared replay is taken.
            if (worker.IsFaulted)
            {
                failure = worker.Exception!.GetBaseException();
            }
            else if (!worker.IsCanceled)
            {
                prepared = worker.Result;
            }

            // BuildScene yields child IEnumerators. They are pushed on this stack and run to
            // completion before their parent resumes. Stepping by hand lets MoveNext sit inside
            // try/catch, because C# forbids yield return in a try block with a catch clause; the
            // yieldFrame flag moves the frame wait outside it.
            var stack = new Stack<IEnumerator>();
            if (prepared != null && !cancelled) stack.Push(BuildScene(file, prepared));
            while (stack.Count > 0 && failure == null)
            {
                // Cancellation is checked before each step; breaking out leaves the remaining
                // enumerators to the dispose loop below.
                if (cancelled = loadCancellation.IsCancellationRequested) break;
                var yieldFrame = false;
                try
                {
                    var current = stack.Peek();
                    // A finished enumerator is popped and disposed, which runs its finally blocks;
                    // its parent continues on the next iteration without waiting a frame.
                    if (!current.MoveNext())
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                    else if (current.Current is IEnumerator child)
                    {
                        stack.Push(child);
                    }
                    else
                    {
                        // Any yielded value that is not an IEnumerator, such as null, means wait
                        // one frame.
                        yieldFrame = true;
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                    break;
                }

                if (yieldFrame) yield return null;
            }
            while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();

            // If BuildScene got far enough to set recording, Stop tears the whole scene down.
            // Otherwise only the effect and appearance data prepared by ReadPrepared is dropped.
            if (cancelled || failure != null)
            {
                if (IsActive) Stop();
                else
                {
                    owner.Effects.StopPlayback();
                    owner.Appearance.StopPlayback();
                }
                prepared?.Dispose();
                // An OperationCanceledException, such as one from ThrowIfCancellationRequested, is
                // reported as a cancellation and not logged as a failure.
                if (cancelled || failure is OperationCanceledException)
                    owner.Status = "Replay loading cancelled.";
                else owner.LogFailure(failure!);
            }
            else
            {
                // Forces the bar to full, because the last reported band ends below 1.
                loadProgress = 1;
                owner.LogInfo("REPLAY LOAD COMPLETE");
            }
        }
        finally
        {
            // CompleteLoad runs on every exit from this try, including early breaks and failures,
            // which clears IsLoading and removes the black camera.
            CompleteLoad();
        }
    }

    /// <summary>
    /// A worker that is still running keeps its token source, which is cancelled instead of
    /// disposed; loadingWorker stays set so ShutdownLoading can later wait for it.
    /// </summary>
    private void CompleteLoad()
    {
        RemoveLoadingCamera();
        isLoading = false;
        if (loadingWorker == null || loadingWorker.IsCompleted)
        {
            loadingWorker = null;
            loadCancellation?.Dispose();
            loadCancellation = null;
        }
        else
        {
            loadCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Synchronous version of the same load: the prepared data is read inline, and frame-wait
    /// values from BuildScene are skipped, so the whole build finishes within this call. It has no
    /// cancellation.
    /// </summary>
    public void Load(string file)
    {
        CheckLoadStart();
        owner.Effects.StopPlayback();
        owner.Appearance.StopPlayback();
        var prepared = ReadPrepared(file, CancellationToken.None, new LoadFiles(file));
        var stack = new Stack<IEnumerator>();
        stack.Push(BuildScene(file, prepared));
        try
        {
            while (stack.Count > 0)
            {
                var current = stack.Peek();
                if (!current.MoveNext())
                {
                    (stack.Pop() as IDisposable)?.Dispose();
                    continue;
                }

                if (current.Current is IEnumerator child) stack.Push(child);
            }
        }
        catch
        {
            // If recording was already adopted, Stop disposes it and restores the game scene;
            // prepared is then disposed as well.
            if (IsActive) Stop();
            prepared.Dispose();
            throw;
        }
        finally
        {
            while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Adopts the prepared data into the player's fields first, so IsActive is true from here on
    /// and any failure is cleaned up through Stop. It then saves the scene and ambient state,
    /// creates the replay scene, disables live components and switches the active scene. After that
    /// it builds the environment, entity ghosts, free camera, audio, effects, appearance and follow
    /// targets, yielding frames or child enumerators along the way.
    /// </summary>
    private IEnumerator BuildScene(string file, PreparedReplay prepared)
    {
        var slice = new ReplayLoadSlice();
        var loaded = prepared.Recording;
        recording = loaded;
        visuals = prepared.Visuals;
        CurrentFile = file;
        var sourceCamera = UnityEngine.Camera.main;
        previousScene = SceneManager.GetActiveScene();
        previousAmbient = RenderSettings.ambientLight;
        previousAmbientMode = RenderSettings.ambientMode;
        scene = SceneManager.CreateScene("RepoReplay_" + loaded.Header.SceneName);
        foreach (var camera in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
        {
            // The loading camera is left enabled so the screen stays black while the replay is
            // built.
            if (camera.enabled && camera != loadingCamera)
            {
                hidden.Add(camera);
                camera.enabled = false;
            }
        }

        foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (light.enabled)
            {
                hidden.Add(light);
                light.enabled = false;
            }
        }
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            if (canvas.enabled)
            {
                hidden.Add(canvas);
                canvas.enabled = false;
            }
        }
        foreach (var listener in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
        {
            if (listener.enabled)
            {
                hidden.Add(listener);
                listener.enabled = false;
            }
        }
        foreach (var rendererComponent in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!rendererComponent.enabled) continue;
            hiddenRenderers.Add(rendererComponent);
            rendererComponent.enabled = false;
        }
        // The plugin's own component is never disabled. Other enabled MonoBehaviours are disabled
        // only if they are in the game scene that was active, come from UnityEngine.EventSystems,
        // or have a type name starting with "Menu"; behaviours in other scenes keep running.
        foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (behaviour == owner || !behaviour.enabled) continue;
            var typeName = behaviour.GetType().FullName ?? "";
            if (behaviour.gameObject.scene != previousScene &&
                !typeName.StartsWith("UnityEngine.EventSystems.", StringComparison.Ordinal) &&
                !behaviour.GetType().Name.StartsWith("Menu", StringComparison.Ordinal))
                continue;
            hidden.Add(behaviour);
            behaviour.enabled = false;
        }
        // Making the replay scene active means GameObjects created without an explicit scene land
        // in it.
        SceneManager.SetActiveScene(scene);
        // With every live light disabled, a flat grey-blue ambient keeps the rebuilt objects
        // visible.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.5f);

        var missing = 0;
        if (visuals != null)
        {
            loadStage = "Preparing textures and meshes";
            // Asset preparation reports progress in the 0.55–0.73 band; both archive steps are
            // child enumerators run by the caller's stack.
            yield return visuals.PrepareAssets(value => SetLoadProgress(0.55f + 0.18f * value));
            loadStage = "Building level";
            yield return visuals.BuildEnvironmentIncremental(scene);
        }
        else foreach (var room in loaded.Header.Rooms)
        {
            // Legacy path: each room is built from its resource path, counts toward missing when
            // its asset is absent, and takes one frame.
            var visual = VisualFactory.Create(VisualFactory.RoomKey(room), room.Name, room.ResourcePath, scene, out var absent);
            if (absent) missing++;
            visual.transform.SetPositionAndRotation(VisualFactory.V(room.Position), VisualFactory.Q(room.Rotation));
            visual.transform.localScale = VisualFactory.V(room.Scale);
            visual.SetActive(true);
            yield return null;
        }

        var builtEntities = 0;
        foreach (var entity in loaded.Entities.Values)
        {
            var absent = false;
            GameObject? visual = null;
            if (visuals != null)
            {
                // The built object comes back through the callback, because an iterator cannot
                // return a value.
                yield return visuals.BuildEntityIncremental(entity.Id, scene, value => visual = value);
            }
            else visual = VisualFactory.Create("entity:" + entity.ResourcePath + ":" + entity.Name, entity.Name, entity.ResourcePath, scene, out absent);
            // Both paths must produce a GameObject; a null aborts the whole load through the
            // caller's failure handling.
            if (visual == null) throw new InvalidDataException("Visual archive is missing entity ID " + entity.Id);
            if (absent) missing++;
            var targets = new Transform[entity.Nodes.Count];
            // Starts at the number of transforms already under the visual, so the 1024 cap in
            // EnsurePath covers existing and created nodes together.
            var materializedNodes = visual.GetComponentsInChildren<Transform>(true).Length;
            for (var n = 0; n < targets.Length; n++)
            {
                var node = entity.Nodes[n];
                var target = VisualFactory.Find(visual.transform, node.Path);
                // A recorded node path the visual lacks is filled with placeholder children, so
                // every recorded node gets a transform to drive.
                target ??= EnsurePath(visual.transform, node.Path, ref materializedNodes);
                targets[n] = target;
                // At n = 63, 127, 191 and so on, a frame is yielded if the load slice has expired,
                // and the slice is then reset.
                if ((n & 63) == 63 && slice.Expired) { yield return null; slice.Reset(); }
            }
            ghosts[entity.Id] = new Ghost { Root = visual, Nodes = targets };
            // Fills the 0.75–0.91 band. With 10 entities, the 5th gives 0.75 + 0.16 × 5 / 10 =
            // 0.83; Math.Max avoids dividing by zero when there are no entities.
            SetLoadProgress(.75f + .16f * ++builtEntities / Math.Max(1, loaded.Entities.Count));
            yield return null;
        }

        // The free camera carries its own AudioListener because every live listener was disabled
        // above.
        var cameraObject = new GameObject("RepoReplay.FreeCam", typeof(Camera), typeof(AudioListener));
        SceneManager.MoveGameObjectToScene(cameraObject, scene);
        Camera = cameraObject.AddComponent<ReplayCamera>();
        Camera.Initialize(sourceCamera);
        visuals?.AttachCameraLighting(Camera.Camera, sourceCamera);
        Camera.Camera.enabled = true;
        Camera.Camera.cullingMask = ~0;
        // First guess: 2 up and 5 back from the first node of the first state in the first frame.
        // The player anchor below replaces it when one exists.
        if (loaded.Frames.Count > 0 && loaded.Frames[0].States.Count > 0)
        {
            var spawn = loaded.Frames[0].States[0];
            if (spawn.Nodes.Count > 0)
                cameraObject.transform.position = VisualFactory.V(spawn.Nodes[0].Position) + new Vector3(0, 2, -5);
        }
        Playing = false;
        Speed = 1f;
        // Seek(0) poses the ghosts at the start time before PlayerAnchor reads their transforms.
        Seek(0);
        var anchor = PlayerAnchor();
        if (anchor != null)
        {
            // Places the camera 1.5 above and 3 behind the anchor, facing the way it faces.
            cameraObject.transform.position = anchor.position + Vector3.up * 1.5f - anchor.forward * 3f;
            cameraObject.transform.rotation = anchor.rotation;
        }
        Camera.Fov = 70f;
        // Includes inactive objects; every source still playing is paused and remembered so Stop
        // can resume it.
        foreach (var source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (source != null && source.enabled && source.isPlaying)
            {
                source.Pause();
                pausedAudio.Add(source);
            }
        multitrack = File.Exists(file + ".spatial") || File.Exists(file + ".voices");
        if (multitrack)
        {
            loadStage = "Preparing audio";
            // Both players receive GhostRoot to resolve entity ids to transforms, plus the free
            // camera's transform.
            yield return owner.SpatialAudio.StartPlaybackIncremental(file, GhostRoot, cameraObject.transform);
            yield return owner.Voice.StartPlaybackIncremental(file, GhostRoot, cameraObject.transform);
        }
        else owner.Audio?.StartPlayback(file, 0, Speed);
        SetLoadProgress(.95f);
        loadStage = "Preparing effects";
        if (visuals != null)
            yield return owner.Effects.FinishPreparedPlayback(scene, visuals, ResolveEffect);
        owner.Appearance.FinishPreparedPlayback(ResolveAppearance, visuals);
        ApplyAppearance(Time);
        loadStage = "Indexing follow targets";
        yield return BuildFollowTargets(prepared.TargetMap);
        owner.Status = visuals == null
            ? "LEGACY REPLAY: approximate visuals; audio was not recorded."
            : "REPLAY READY / exact visual snapshot / " + (HasAudio ? (multitrack ? "SPATIAL AUDIO" : "LEGACY AUDIO") : "NO AUDIO");
        owner.LogInfo("PLAYBACK READY file=" + file + " frames=" + loaded.Frames.Count +
                      " entities=" + ghosts.Count + " rooms=" + loaded.Header.Rooms.Count +
                      " missing=" + missing + " exactVisualArchive=" + (visuals != null) +
                      " archiveMissing=" + (visuals?.MissingAssets ?? -1));
        // A saved camera path next to the replay is loaded if present; an error there is logged
        // but does not fail the load.
        if (File.Exists(file + ".camera"))
        {
            try { LoadCameraPath(); } catch (Exception e) { owner.LogFailure(e); }
        }
    }

    /// <summary>
    /// The path is a list of child indices separated by "/". For example, "2/0" means child 2 of
    /// root, then that object's child 0. Missing children up to an index are created as empty
    /// "Recorded node" objects. Each index must parse and lie in 0..1023, the running node total
    /// may not pass 1024, and an empty path returns root.
    /// </summary>
    private static Transform EnsurePath(Transform root, string path, ref int materializedNodes)
    {
        var current = root;
        if (string.IsNullOrEmpty(path)) return current;
        foreach (var part in path.Split('/'))
        {
            if (!int.TryParse(part, out var index) || index < 0 || index >= 1024)
                throw new InvalidDataException("Invalid node path");
            while (current.childCount <= index)
            {
                if (++materializedNodes > 1024) throw new InvalidDataException("Proxy hierarchy exceeds node limit");
                new GameObject("Recorded node").transform.SetParent(current, false);
            }
            current = current.GetChild(index);
        }
        return current;
    }

    /// <summary>
    /// Uses the first player entity that has a ghost, in dictionary order. It returns its "Player
    /// Avatar Controller" descendant if found, or else the ghost root, and null when there is no
    /// recording or no player ghost.
    /// </summary>
    internal Transform? PlayerAnchor()
    {
        if (recording == null) return null;
        foreach (var definition in recording.Entities.Values)
        {
            if (definition.Kind != EntityKind.Player || !ghosts.TryGetValue(definition.Id, out var ghost)) continue;
            foreach (var transform in ghost.Root.GetComponentsInChildren<Transform>(true))
                if (transform.name == "Player Avatar Controller") return transform;
            return ghost.Root.transform;
        }
        return null;
    }

    /// <summary>
    /// Yields null for ghosts that are missing or inactive in the hierarchy; audio playback and
    /// ResolveEffect use it to bind to entities.
    /// </summary>
    private Transform? GhostRoot(int id) =>
        ghosts.TryGetValue(id, out var ghost) && ghost.Root != null && ghost.Root.activeInHierarchy
            ? ghost.Root.transform
            : null;

    private Transform? ResolveEffect(ReplayEffectBinding binding) =>
        VisualFactory.Find(GhostRoot(binding.EntityId), binding.Path);
    /// <summary>
    /// Unlike ResolveEffect, this does not require the ghost to be active, so appearance can bind
    /// to hidden ghosts.
    /// </summary>
    private Transform? ResolveAppearance(ReplayEffectBinding binding) =>
        ghosts.TryGetValue(binding.EntityId, out var ghost) && ghost.Root != null
            ? VisualFactory.Find(ghost.Root.transform, binding.Path)
            : null;

    /// <summary>
    /// Computes a node's world position from recorded data alone, without reading scene transforms.
    /// It walks parent paths from the node upward, accepting a parent only when its index is
    /// smaller, and stops at index 0. It then composes root TRS × each local TRS from the top down.
    /// Example: node 5 at "1/0", whose parent "1" is node 2, gives chain [5, 2] and root × T2 × T5
    /// applied to the origin.
    /// </summary>
    private static Vector3 RecordedAnchorPosition(EntityDefinition definition, EntityState? pose, int node)
    {
        if (pose == null || pose.Nodes.Count == 0) return Vector3.zero;
        var paths = new Dictionary<string, int>();
        for (var i = 0; i < definition.Nodes.Count; i++) paths[definition.Nodes[i].Path] = i;
        var chain = new List<int>();
        for (var i = node; i > 0 && i < definition.Nodes.Count && i < pose.Nodes.Count;)
        {
            chain.Add(i);
            var path = definition.Nodes[i].Path;
            var slash = path.LastIndexOf('/');
            var parent = slash < 0 ? "" : path.Substring(0, slash);
            if (!paths.TryGetValue(parent, out var next) || next >= i) break;
            i = next;
        }
        var root = pose.Nodes[0];
        var matrix = Matrix4x4.TRS(VisualFactory.V(root.Position), VisualFactory.Q(root.Rotation), VisualFactory.V(root.Scale));
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var n = pose.Nodes[chain[i]];
            matrix *= Matrix4x4.TRS(VisualFactory.V(n.Position), VisualFactory.Q(n.Rotation), VisualFactory.V(n.Scale));
        }
        return matrix.MultiplyPoint3x4(Vector3.zero);
    }

    /// <summary>
    /// Builds the list the camera can follow: one target per key, each holding a segment per entity
    /// lifetime. Players count as solo when, after sorting by first appearance, no observation
    /// starts more than 0.01s before the previous one ends. For example, A from 0 to 10 and B from
    /// 9.5 to 20 overlap (9.5 &lt; 9.99), so the recording is not solo.
    /// </summary>
    private IEnumerator BuildFollowTargets(Dictionary<int, ReplayTargetMap.Entry> targetMap)
    {
        followTargets.Clear();
        var groups = new Dictionary<string, ReplayFollowTarget>();
        var singlePlayer = true;
        var observations = new List<ReplayObservation>();
        foreach (var definition in recording!.Entities.Values)
            if (definition.Kind == EntityKind.Player && recording.Observations.TryGetValue(definition.Id, out var observation) && observation.FirstFrame >= 0)
                observations.Add(observation);
        observations.Sort((a, b) => a.FirstTime.CompareTo(b.FirstTime));
        for (var i = 1; i < observations.Count; i++)
            if (observations[i].FirstTime < observations[i - 1].LastTime - .01f) singlePlayer = false;
        var indexed = 0;
        foreach (var definition in recording.Entities.Values)
        {
            if (!ghosts.TryGetValue(definition.Id, out var ghost) || ghost.Root == null || !recording.Observations.TryGetValue(definition.Id, out var observation)) continue;
            // Entities never observed in any frame get no follow target.
            if (observation.FirstFrame < 0) continue;
            targetMap.TryGetValue(definition.Id, out var target);
            var anchor = target == null ? null : VisualFactory.Find(ghost.Root.transform, target.Anchor);
            Transform? deathHead = null;
            Transform? playerVisuals = null;
            var semanticAnchor = false;
            if (definition.Kind == EntityKind.Player)
            {
                foreach (var transform in ghost.Nodes)
                {
                    if (transform == null) continue;
                    // For players, named nodes override the target map: the avatar controller
                    // becomes the anchor, and the visuals and death-head nodes are kept for the
                    // segment.
                    if (transform.name == "Player Avatar Controller") { anchor = transform; semanticAnchor = true; }
                    if (transform.name == "Player Visuals") playerVisuals = transform;
                    if (transform.name.StartsWith("Player Death Head", StringComparison.Ordinal)) deathHead = transform;
                }
            }
            anchor ??= ghost.Root.transform;
            // When the root barely moves (travel under 0.0025, turn under 0.0006) and no anchor
            // was given, a moving node is chosen instead. The first pass uses travel ≥ 0.0025 and
            // the second turn ≥ 0.0006, skipping private-view nodes. The shallowest path wins, and
            // ties go to the larger motion; depth is 0 for "", 1 for "3" and 2 for "3/1".
            if (!semanticAnchor && (target == null || string.IsNullOrEmpty(target.Anchor)) &&
                observation.First.Length > 0 && observation.Travel[0] < .0025f && observation.Turn[0] < .0006f)
            {
                var best = -1;
                var bestDepth = int.MaxValue;
                var bestTravel = -1f;
                for (var threshold = 0; threshold < 2 && best < 0; threshold++)
                {
                    var min = threshold == 0 ? .0025f : .0006f;
                    for (var i = 1; i < ghost.Nodes.Length && i < definition.Nodes.Count && i < observation.First.Length; i++)
                    {
                        var travel = threshold == 0 ? observation.Travel[i] : observation.Turn[i];
                        if (ghost.Nodes[i] == null || ReplayPresentation.PrivateView(ghost.Nodes[i]) || travel < min) continue;
                        var path = definition.Nodes[i].Path ?? "";
                        var depth = path.Length == 0 ? 0 : 1;
                        foreach (var ch in path) if (ch == '/') depth++;
                        if (depth < bestDepth || (depth == bestDepth && travel > bestTravel)) { best = i; bestDepth = depth; bestTravel = travel; }
                    }
                }
                if (best >= 0) anchor = ghost.Nodes[best];
            }
            var playerKey = definition.Kind == EntityKind.Player ? owner.Voice.RecordedPlayerKey(definition.Id) : null;
            var name = target?.Name;
            if (string.IsNullOrWhiteSpace(name) && definition.Kind == EntityKind.Player)
                name = owner.Voice.RecordedPlayerName(definition.Id);
            if (string.IsNullOrWhiteSpace(name)) name = definition.Name;
            // Name falls back from the target map, to the recorded voice name for players, to the
            // entity name, then "Object"; "(Clone)" is removed and line breaks become spaces.
            name = (name ?? "Object").Replace("(Clone)", "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            var key = target?.Key;
            // The key decides merging: in a solo recording every player entity shares
            // "player:solo", so respawns form one target. Otherwise players group by voice key,
            // and anything else is keyed by its own id.
            if (string.IsNullOrWhiteSpace(key)) key = definition.Kind == EntityKind.Player && singlePlayer ? "player:solo" :
                definition.Kind == EntityKind.Player && !string.IsNullOrWhiteSpace(playerKey) ? "player:" + playerKey : "entity:" + definition.Id;
            // An anchor outside the ghost's node list, such as the root, falls back to node 0 for
            // the recorded position.
            var anchorIndex = Array.IndexOf(ghost.Nodes, anchor);
            if (anchorIndex < 0) anchorIndex = 0;
            var segment = new ReplayFollowSegment
            {
                Id = definition.Id,
                StartTime = observation.FirstTime,
                EndTime = observation.LastTime,
                StartPoint = RecordedAnchorPosition(definition, observation.FirstPose, anchorIndex),
                EndPoint = RecordedAnchorPosition(definition, observation.LastPose, anchorIndex),
                Root = ghost.Root.transform,
                Anchor = anchor,
                BodyVisuals = playerVisuals,
                DeathHead = deathHead,
                DisabledPhysicsPosition = GameIntegration.PhysicsDisabledPosition()
            };
            groups.TryGetValue(key, out var group);
            // A non-player without a target-map entry joins an existing target with the same kind,
            // name and resource whose last segment ended 0 to 0.25s earlier and within 0.2 units
            // (squared 0.04). If two candidates qualify, none is used.
            if (group == null && target == null && definition.Kind != EntityKind.Player)
            {
                ReplayFollowTarget? contiguous = null;
                var ambiguous = false;
                foreach (var candidate in followTargets)
                {
                    if (candidate.Kind != definition.Kind || candidate.Name != name || candidate.Resource != definition.ResourcePath)
                        continue;
                    var previous = candidate.Segments[candidate.Segments.Count - 1];
                    var gap = segment.StartTime - previous.EndTime;
                    if (gap < 0 || gap >= .25f || (segment.StartPoint - previous.EndPoint).sqrMagnitude >= .04f) continue;
                    if (contiguous != null)
                    {
                        ambiguous = true;
                        break;
                    }
                    contiguous = candidate;
                }
                if (!ambiguous) group = contiguous;
            }
            if (group == null)
            {
                group = new ReplayFollowTarget { Id = definition.Id, Name = name, Kind = definition.Kind, Key = key, Resource = definition.ResourcePath };
                followTargets.Add(group);
            }
            // Registering the key even for a group found by contiguity makes later entities with
            // that key join the same target.
            groups[key] = group;
            group.Segments.Add(segment);
            SetLoadProgress(.97f + .02f * ++indexed / Math.Max(1, recording.Entities.Count));
            yield return null;
        }
        // Orders the list by kind, then by the id of each target's first entity.
        followTargets.Sort((a, b) =>
        {
            var kind = a.Kind.CompareTo(b.Kind);
            return kind != 0 ? kind : a.Id.CompareTo(b.Id);
        });
    }

    /// <summary>
    /// Matches on the target's Id, which is the first entity of its group, and falls back to the
    /// first segment's anchor when the target reports none.
    /// </summary>
    internal void FollowEntity(int id)
    {
        if (Camera == null) return;
        foreach (var target in followTargets)
        {
            if (target.Id != id) continue;
            var fallback = target.Anchor ?? target.Segments[0].Anchor;
            Camera.SetFollowTarget(fallback, target.Name, id);
            Camera.RetargetFollow(target.Anchor);
            return;
        }
    }

    /// <summary>
    /// Called before and after poses move in Tick, so the camera is re-pointed at the followed
    /// target's current anchor.
    /// </summary>
    private void RefreshFollowTarget()
    {
        if (Camera == null || Camera.FollowEntityId == 0) return;
        foreach (var target in followTargets)
            if (target.Id == Camera.FollowEntityId) { Camera.RetargetFollow(target.Anchor); return; }
    }

    private sealed class FollowMotion
    {
        internal NodeState[] First;
        internal float[] Travel;
        internal float[] Turn;

        /// <summary>
        /// EnsureMemory is called with a size derived from n before the three arrays of length n
        /// are allocated.
        /// </summary>
        internal FollowMotion(int n)
        {
            ReplayResources.EnsureMemory(n * 24L);
            First = new NodeState[n];
            Travel = new float[n];
            Turn = new float[n];
        }
    }

    /// <summary>
    /// Does nothing while inactive or loading. The delta comes from the Stopwatch, not Unity time;
    /// negatives are clamped to 0 and Speed to 0.1–4. For example, 0.02s at speed 2 advances Time
    /// by 0.04. Reaching Duration stops playback, and audio only ticks here because explicitSeek is
    /// false.
    /// </summary>
    public void Tick(bool uiVisible)
    {
        if (!IsActive || IsLoading) return;
        RefreshFollowTarget();
        if (Playing)
        {
            var timestamp = Stopwatch.GetTimestamp();
            var delta = (float)((timestamp - playbackTimestamp) / (double)Stopwatch.Frequency);
            playbackTimestamp = timestamp;
            ApplyTime(Time + Mathf.Max(0, delta) * Mathf.Clamp(Speed, .1f, 4f), false);
            if (Time >= Duration) Playing = false;
        }
        RefreshFollowTarget();
        Camera?.Tick(Time, uiVisible, Playing);
        if (multitrack)
        {
            owner.SpatialAudio.TickPlayback(Time, Playing, Speed);
            owner.Voice.TickPlayback(Time, Playing, Speed);
        }
        else owner.Audio?.TickPlayback(Time, Playing, Speed);
    }

    public void Seek(float time) => ApplyTime(time, true);

    /// <summary>
    /// Clamps time, then finds by binary search the last frame whose FrameTime is at most Time. For
    /// frames at 0, 0.1 and 0.2 with Time 0.15, the search lands on index 1 and span = (0.15 − 0.1)
    /// / 0.1 = 0.5. The mid value rounds up so index always moves forward.
    /// </summary>
    private void ApplyTime(float time, bool explicitSeek)
    {
        if (recording == null || recording.Frames.Count == 0) return;
        Time = Mathf.Clamp(time, 0, Duration);
        var frames = recording.Frames;
        var index = 0;
        var hi = frames.Count - 1;
        while (index < hi)
        {
            var mid = (index + hi + 1) / 2;
            if (recording.FrameTime(mid) <= Time) index = mid;
            else hi = mid - 1;
        }
        var left = frames[index];
        var right = frames[Math.Min(index + 1, frames.Count - 1)];
        var span = right.Time > left.Time ? Mathf.Clamp01((Time - left.Time) / (right.Time - left.Time)) : 0;
        var next = nextStates;
        next.Clear();
        foreach (var state in right.States) next[state.Id] = state;
        activeIds.Clear();
        // Visibility follows the left frame: ghosts absent from it, or inactive there, are hidden.
        foreach (var state in left.States) if (state.Active) activeIds.Add(state.Id);
        foreach (var pair in ghosts) if (pair.Value.Root.activeSelf != activeIds.Contains(pair.Key)) pair.Value.Root.SetActive(activeIds.Contains(pair.Key));
        foreach (var state in left.States)
        {
            if (!ghosts.TryGetValue(state.Id, out var ghost)) continue;
            if (ghost.Root.activeSelf != state.Active) ghost.Root.SetActive(state.Active);
            next.TryGetValue(state.Id, out var rightState);
            // A missing or inactive right state makes the node hold its left pose instead of
            // blending toward a state being removed.
            if (rightState == null || !rightState.Active) rightState = state;
            for (var i = 0; i < ghost.Nodes.Length && i < state.Nodes.Count; i++)
            {
                var transform = ghost.Nodes[i];
                if (transform == null) continue;
                var node = state.Nodes[i];
                var rightNode = i < rightState.Nodes.Count ? rightState.Nodes[i] : node;
                if (i > 0 && transform.gameObject.activeSelf != node.Active) transform.gameObject.SetActive(node.Active);
                var position = Vector3.Lerp(VisualFactory.V(node.Position), VisualFactory.V(rightNode.Position), span);
                var rotation = Quaternion.Slerp(VisualFactory.Q(node.Rotation), VisualFactory.Q(rightNode.Rotation), span);
                // Node 0 is placed in world space and every other node in its parent's local
                // space, matching how the frames are applied here.
                if (i == 0) transform.SetPositionAndRotation(position, rotation);
                else
                {
                    transform.localPosition = position;
                    transform.localRotation = rotation;
                }
                transform.localScale = Vector3.Lerp(VisualFactory.V(node.Scale), VisualFactory.V(rightNode.Scale), span);
            }
        }
        // After poses are set, the voice player is notified, then the camera path, effects and
        // appearance are moved to the same Time.
        owner.Voice?.NotifyPlaybackPoseApplied();
        if (Camera != null && Camera.PathEnabled) Camera.EvaluatePath(Time);
        owner.Effects.Seek(Time);
        ApplyAppearance(Time);
        // Only explicit seeks clear camera history, restart the wall clock and reposition audio;
        // regular ticks leave audio to its own tick.
        if (explicitSeek)
        {
            visuals?.ResetCameraHistory();
            playbackTimestamp = Stopwatch.GetTimestamp();
            if (multitrack)
            {
                owner.SpatialAudio.SeekPlayback(Time);
                owner.Voice.SeekPlayback(Time);
            }
            else owner.Audio?.SeekPlayback(Time);
        }
    }

    /// <summary>
    /// An appearance error is logged and appearance playback is turned off, so the exception does
    /// not escape into ApplyTime or the load.
    /// </summary>
    private void ApplyAppearance(float time)
    {
        try { owner.Appearance.Seek(time); }
        catch (Exception e)
        {
            owner.LogFailure(e);
            owner.Appearance.StopPlayback();
        }
    }

    /// <summary>
    /// Writes the free camera's keyframes next to the replay file with a ".camera" suffix.
    /// </summary>
    public void SaveCameraPath()
    {
        if (Camera != null)
        {
            ReplayFile.SaveCameraPath(CurrentFile + ".camera", Camera.Keyframes);
            owner.Status = "Camera path saved.";
        }
    }

    public void LoadCameraPath()
    {
        if (Camera != null)
        {
            Camera.SetKeyframes(ReplayFile.LoadCameraPath(CurrentFile + ".camera"));
            owner.Status = "Camera path loaded.";
        }
    }

    /// <summary>
    /// Reverses BuildScene. It stops all playback, disables the free camera and its listener, and
    /// hides replay roots. It restores lighting and the previous active scene, re-enables hidden
    /// components (skipping destroyed ones), resumes paused audio whose source is still enabled and
    /// active, clears collections, unloads the scene, and disposes the archive and recording.
    /// Clearing recording makes IsActive false.
    /// </summary>
    public void Stop()
    {
        Playing = false;
        owner.Audio?.StopPlayback();
        owner.SpatialAudio?.StopPlayback();
        owner.Voice?.StopPlayback();
        owner.Effects.StopPlayback();
        owner.Appearance.StopPlayback();
        if (Camera != null)
        {
            Camera.StopFollowing();
            Camera.Camera.enabled = false;
            var listener = Camera.GetComponent<AudioListener>();
            if (listener != null) listener.enabled = false;
        }
        // Roots are hidden at once because UnloadSceneAsync completes over later frames.
        if (scene.IsValid() && scene.isLoaded)
            foreach (var root in scene.GetRootGameObjects()) if (root != null) root.SetActive(false);
        visuals?.RestoreLighting();
        if (previousScene.IsValid() && previousScene.isLoaded) SceneManager.SetActiveScene(previousScene);
        foreach (var behaviour in hidden) if (behaviour != null) behaviour.enabled = true;
        foreach (var renderer in hiddenRenderers) if (renderer != null) renderer.enabled = true;
        // Resume only sources that were actually playing.
        foreach (var source in pausedAudio) if (source != null && source.enabled && source.gameObject.activeInHierarchy) source.UnPause();
        pausedAudio.Clear();
        hidden.Clear();
        hiddenRenderers.Clear();
        ghosts.Clear();
        followTargets.Clear();
        multitrack = false;
        if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        visuals?.Dispose();
        visuals = null;
        // Ambient settings are restored after the archive's RestoreLighting has run.
        RenderSettings.ambientMode = previousAmbientMode;
        RenderSettings.ambientLight = previousAmbient;
        recording?.Dispose();
        recording = null;
        Camera = null;
        owner.Status = "Replay closed.";
    }
}

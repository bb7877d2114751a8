/*
 * Entry point of a BepInEx plugin that records and replays game sessions: Awake binds the
 * configuration, builds the recorder, player, UI, audio and input parts around one Harmony
 * instance, and hooks level start and exit methods found by name. Static hook methods reach the
 * live component through Instance and arm or cancel automatic recording through pendingStart, an
 * unscaled start time where -1 means not armed, which Update, ToggleRecording and RecordingArmed
 * also use. Update, LateUpdate and OnGUI drive the other parts each frame and turn exceptions into
 * log entries and a Status line. Command-line flags queue developer self-tests that start once at
 * the main menu, and OnDestroy tears everything down in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay
{
    [BepInPlugin(Guid, "Ralsanor's Replay", "0.4.1")]
    [BepInProcess("REPO.exe")]
    [DefaultExecutionOrder(32000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "evlavo.repo.replay";
        private ConfigEntry<float> localVoiceBoost, remoteVoiceBoost;
        private ConfigEntry<float> mouthSensitivity;  // 0..4, 0 closes the talking jaw; 0.30 default
        private ReplayInputGate inputGate;
        /// <summary>
        /// The setter stores on Voice first and then persists what Voice reports back, so the
        /// configuration holds the value Voice actually kept; RemoteVoiceBoostDb works the same
        /// way.
        /// </summary>
        public float LocalVoiceBoostDb
        {
            get { return Voice.LocalBoostDb; }
            set
            {
                Voice.LocalBoostDb = value;
                localVoiceBoost.Value = Voice.LocalBoostDb;
            }
        }
        public float RemoteVoiceBoostDb
        {
            get { return Voice.RemoteBoostDb; }
            set
            {
                Voice.RemoteBoostDb = value;
                remoteVoiceBoost.Value = Voice.RemoteBoostDb;
            }
        }
        // Local replay talking sensitivity. Safe before the voice object
        // exists: the config value is updated now and applied on Initialize.
        public float MouthSensitivity
        {
            // Falls back to the configuration entry, then to the built-in default, while Voice or
            // the entry does not exist yet.
            get { return Voice != null ? Voice.MouthSensitivity : (mouthSensitivity != null ? mouthSensitivity.Value : ReplayMouth.DefaultSensitivity); }
            set
            {
                // Non-finite input becomes the default and anything else is clamped, so 5.2
                // becomes 4 and -0.5 becomes 0. The configuration is written only when the value
                // differs.
                var v = float.IsNaN(value) || float.IsInfinity(value) ? ReplayMouth.DefaultSensitivity : Mathf.Clamp(value, 0f, 4f);
                if (Voice != null) Voice.MouthSensitivity = v;
                if (mouthSensitivity != null && mouthSensitivity.Value != v) mouthSensitivity.Value = v;
            }
        }
        /// <summary>
        /// Any value other than -1 is the unscaled time at which Update next tries to start
        /// recording.
        /// </summary>
        public bool RecordingArmed { get { return pendingStart >= 0f; } }
        private ConfigEntry<bool> independentMic;
        private ConfigEntry<int> tickRate, maxMinutes;
        private ConfigEntry<bool> autoRecord;
        private ConfigEntry<ReplayQuality> recordingQuality;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still refers to that object; the static
        /// Harmony hook methods use it to reach the running component.
        /// </summary>
        internal static Plugin Instance;
        private ReplayCaptureQuality captureQuality;
        private Harmony harmony;
        private ReplayUI ui;
        private bool lightingTestRequested;
        private bool controlsTestRequested;
        private bool workerTestRequested;
        private bool inputTestRequested;
        private bool effectsTestRequested;
        private bool spatialTestRequested, micTestRequested;
        private bool selfTestRequested;
        private bool integrationTestRequested;
        private bool visualTestRequested;
        private bool audioTestRequested, reopenTestRequested;
        private bool selfTestStarted;
        public ReplayRecorder Recorder { get; private set; }
        public ReplayPlayer Player { get; private set; }
        public ReplayAudio Audio { get; private set; }
        public ReplayVoice Voice { get; private set; }
        public ReplaySpatialAudio SpatialAudio { get; private set; }
        // Setting it also configures the live voice engine.
        public bool MicrophoneEnabled
        {
            get { return independentMic.Value; }
            set { independentMic.Value = value; Voice.IndependentMicrophone = value; }
        }
        internal ReplayEffects Effects { get; private set; }
        internal ReplayAppearance Appearance { get; private set; }
        internal ReplayBindings Bindings { get; private set; }
        public string ReplayDirectory { get; private set; }
        public int TickRate
        {
            get
            {
                // While recording, reports the rate frozen in CaptureQuality; otherwise derives it
                // from the current settings with the configured rate clamped to 10..30, so a
                // configured 50 counts as 30.
                return Recorder != null && Recorder.IsRecording
                    ? CaptureQuality.MotionRate
                    : new ReplayCaptureQuality(recordingQuality.Value,
                        Mathf.Clamp(tickRate.Value, 10, 30)).MotionRate;
            }
        }
        public int MaxRecordingMinutes { get { return 0; } }
        // Future recordings only. A configuration change never affects an
        // active or finalizing segment or an existing bundle.
        public ReplayQuality RecordingQuality
        {
            get { return recordingQuality.Value;}
            set { if (!Recorder.IsRecording && !Recorder.IsFinalizing) recordingQuality.Value = value; }
        }
        public ReplayCaptureQuality CaptureQuality
        {
            // Used until FreezeCaptureQuality has taken a snapshot.
            get { return captureQuality ?? new ReplayCaptureQuality(ReplayQuality.High, 20); }
        }
        internal void FreezeCaptureQuality()
        {
            // Snapshots quality and the clamped tick rate so later configuration edits do not
            // change what CaptureQuality reports.
            captureQuality = new ReplayCaptureQuality(recordingQuality.Value,
                Mathf.Clamp(tickRate.Value, 10, 30));
        }
        public string Status { get; set; } = "F6: recording | F8: replay library";
        private float pendingStart = -1f;
        private void Awake()
        {
            // Checked before anything is set up, and the component is disabled before it throws
            // out of Awake, so an isolated test run with the normal persistent-data path never
            // gets to run tests.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-isolated") >= 0 &&
                Application.persistentDataPath.IndexOf("test-userdata-0.2", StringComparison.Ordinal) < 0)
            { enabled = false; throw new InvalidOperationException("Refusing isolated tests without the isolated persistent-data path."); }
            // SystemInfo reports megabytes; casting to long before multiplying turns 16384 MB into
            // 17,179,869,184 bytes instead of overflowing int.
            Instance = this; ReplayResources.Configure((long)SystemInfo.systemMemorySize * 1024L * 1024L);
            Bindings = new ReplayBindings(Config);
            Status = "RALSANOR'S REPLAY / 0.4.1";
            tickRate = Config.Bind("Recording", "TickRate", 20, "Samples per second (10..30). Missed samples after stalls are skipped.");
            recordingQuality = Config.Bind("Recording", "Quality", ReplayQuality.High,
                "Future recordings only: High preserves current detail (20 Hz motion/10 Hz effects, 512px surfaces/2048px atlases); Medium and Low reduce detail and disk use. Audio is unchanged.");
            // Needs tickRate and recordingQuality, bound just above, and runs before the recorder
            // exists.
            FreezeCaptureQuality();
            maxMinutes = Config.Bind("Recording", "MaxMinutes", 0, "Legacy setting; resource-managed recording has no duration quota.");
            autoRecord = Config.Bind("Recording", "AutoRecord", true, "Record generated mission levels automatically. The configured Record shortcut manually starts/stops.");
            localVoiceBoost = Config.Bind("Playback", "LocalVoiceBoostDb", 24f, "Playback gain for raw independent local microphone, in dB (0..36), with peak limiting. Original recordings stay unchanged.");
            remoteVoiceBoost = Config.Bind("Playback", "RemoteVoiceBoostDb", 0f, "Playback gain for received game voice chat, in dB (0..36).");
            mouthSensitivity = Config.Bind("Playback", "MouthSensitivity", ReplayMouth.DefaultSensitivity,
                new ConfigDescription("Local replay talking sensitivity (0..4). 0 closes the talking jaw; 0.30 is the default. Independent of voice volume. Adjustable in AUDIO / MY MOUTH, including while paused.",
                    new AcceptableValueRange<float>(0f, 4f)));
            independentMic = Config.Bind("Recording", "IndependentMicrophone", true, "Record your microphone independently of game mute/PTT, including solo. Toggle MIC in the archive. Does not transmit voice to peers.");
            // Recordings live in a Replays folder under the BepInEx plugin path, created if
            // missing.
            ReplayDirectory = Path.Combine(Paths.PluginPath, "Replays");
            Directory.CreateDirectory(ReplayDirectory);
            Recorder = new ReplayRecorder(this);
            Player = new ReplayPlayer(this);
            ui = new ReplayUI(this) { Visible = false };
            // Created before the audio, voice, spatial audio and input gate parts, each of which
            // receives it, and before the Patch calls use it.
            harmony = new Harmony(Guid);
            Audio = gameObject.AddComponent<ReplayAudio>(); Audio.Initialize(harmony);
            Voice = gameObject.AddComponent<ReplayVoice>();
            Voice.Initialize(harmony);
            Voice.IndependentMicrophone = independentMic.Value;
            Voice.LocalBoostDb = localVoiceBoost.Value;
            Voice.RemoteBoostDb = remoteVoiceBoost.Value;
            // Goes through the property setter, so a stored value that is non-finite or outside
            // 0..4 is corrected before it reaches Voice.
            MouthSensitivity = mouthSensitivity.Value;
            SpatialAudio = gameObject.AddComponent<ReplaySpatialAudio>(); SpatialAudio.Initialize(harmony);
            Effects = new ReplayEffects();
            Appearance = new ReplayAppearance();
            inputGate = new ReplayInputGate(harmony, LogInfo, Bindings);
            // Two level-ready hooks and three level-exit hooks; a type that cannot be found is
            // only logged by Patch.
            Patch("LevelGenerator", "GenerateDoneApply", null, "LevelReady");
            Patch("GameDirector", "SetStart", null, "LevelReady");
            Patch("RunManager", "ChangeLevel", "LevelLeaving", null);
            Patch("SemiFunc", "OnSceneSwitch", "LevelLeaving", null);
            Patch("SemiFunc", "OnSessionLeave", "LevelLeaving", null);
            SceneManager.sceneUnloaded += SceneUnloaded;
            // Each flag is a plain presence test on the command-line arguments and takes no value.
            lightingTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-lightingtest") >= 0;
            controlsTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-controlstest") >= 0;
            workerTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-workertest") >= 0;
            inputTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-inputtest") >= 0;
            effectsTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-effectstest") >= 0;
            spatialTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-spatialtest") >= 0;
            micTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-mictest") >= 0;
            selfTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-selftest") >= 0;
            integrationTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-integrationtest") >= 0;
            visualTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-visualtest") >= 0;
            audioTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-audiotest") >= 0;
            reopenTestRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "--repo-replay-reopentest") >= 0;
            Logger.LogInfo("Ralsanor's Replay 0.4.1 loaded; Unity=" + Application.unityVersion + " game=" + Application.version + " folder=" + ReplayDirectory);
        }
        /// <summary>
        /// Patches every method with that name, public or not, static or instance, so all overloads
        /// get the same prefix or postfix, given as names of private static methods on Plugin. A
        /// missing type is a warning, and a logged count of 0 shows the name matched nothing.
        /// </summary>
        private void Patch(string typeName, string methodName, string prefix, string postfix)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) { Logger.LogWarning("Optional hook type not found: " + typeName); return; }
            int count = 0;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                if (method.Name == methodName)
                {
                    harmony.Patch(method,
                        prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                        postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
                    ++count;
                }
            Logger.LogInfo("Harmony hook " + typeName + "." + methodName + " count=" + count);
        }
        /// <summary>
        /// Postfix on level-ready methods. Arms a start half a second later instead of starting
        /// now, and only with auto-record on, outside the main menu, and with no replay or
        /// recording running. If both hooked methods fire, the later call just moves the start
        /// time.
        /// </summary>
        private static void LevelReady()
        {
            if (Instance != null && Instance.autoRecord.Value && !GameIntegration.IsMainMenu() && !Instance.Player.IsActive && !Instance.Recorder.IsRecording)
                Instance.pendingStart = Time.unscaledTime + 0.5f;
        }
        /// <summary>
        /// Prefix on level-exit methods: disarms any pending start and stops an active recording
        /// before the level goes away.
        /// </summary>
        private static void LevelLeaving()
        {
            if (Instance != null) { Instance.pendingStart = -1f; Instance.Recorder?.Stop(); }
        }
        private void SceneUnloaded(Scene scene)
        {
            // Stops only when the unloaded scene is the one the recorder reports owning.
            if (Recorder.OwnsScene(scene)) Recorder.Stop();
        }
        private void Update()
        {
            // The whole frame's work sits in one try, so an exception is logged and shown as
            // Status instead of leaving Update.
            try
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Cancel an in-flight load (ESC "back" path). The frame is recorded so this
                    // Escape cannot also hide the archive when the load ends in the same frame.
                    if (Player.IsLoading) { Player.CancelLoad(); ui.ConsumeEscapeThisFrame(); }
                    else if (Player.IsActive && !ui.BlockingModal)
                        ui.ToggleHudFromEscape();
                }
                if (Bindings.IsDown(ReplayAction.Library)) ui.Visible = !ui.Visible;
                if (Bindings.IsDown(ReplayAction.Record)) ToggleRecording();
                if (Player.IsActive)
                {
                    if (Bindings.IsDown(ReplayAction.HideHud)) ui.Visible = !ui.Visible;
                    if (Bindings.IsDown(ReplayAction.PlayPause) && !Bindings.IsHeld(ReplayAction.Look)) Player.Playing = !Player.Playing;
                    if (Bindings.IsDown(ReplayAction.Keyframe)) Player.Camera.AddKeyframe(Player.Time);
                }
                // An armed start is due. Example: armed at 10.0 gives 10.5; if the match is not
                // ready then, the check repeats at 11.0 and every half second after, until it
                // starts or is disarmed.
                if (pendingStart >= 0f && Time.unscaledTime >= pendingStart)
                {
                    // Re-check: the player may have replaced the world during the
                    // delay, or recording may have been started some other way.
                    if (Recorder.IsRecording || Player.IsActive) pendingStart = -1f;
                    else if (GameIntegration.IsMatchReady()) { pendingStart = -1f; Recorder.Start(TickRate); }
                    else pendingStart = Time.unscaledTime + 0.5f;
                }
                // Called every frame with false; only OnApplicationQuit and OnDestroy pass true.
                Recorder.PollFinalizations(false);
                Player.Tick(ui.Visible);
                // The gate is told whether the UI or a load wants the pointer and whether a replay
                // is active or loading; LateUpdate repeats the call with the same arguments.
                inputGate?.Tick(ui.Visible || Player.IsLoading, Player.IsActive || Player.IsLoading);
                Voice?.TickRecording(); SpatialAudio?.TickRecording();
                // Any test flag starts the test sequence, only once, and not until the main menu
                // is showing.
                if ((selfTestRequested || integrationTestRequested || visualTestRequested || audioTestRequested || reopenTestRequested ||
                    lightingTestRequested || controlsTestRequested || workerTestRequested ||
                    inputTestRequested || effectsTestRequested || spatialTestRequested || micTestRequested) &&
                    !selfTestStarted && GameIntegration.IsMainMenu())
                {
                    selfTestStarted = true;
                    StartCoroutine(DeveloperTests());
                }
            }
            catch (Exception error) { LogFailure(error); }
        }
        private void LateUpdate()
        {
            // Unlike Update, a failure here also stops the recording.
            try { Recorder?.LateTick(); inputGate?.Tick(ui.Visible || Player.IsLoading, Player.IsActive || Player.IsLoading); }
            catch (Exception error) { LogFailure(error); Recorder?.Stop(); }
        }
        private void OnGUI()
        {
            // The cursor is drawn in finally so it still appears when the UI throws.
            try { ui?.Draw(); } catch (Exception error) { LogFailure(error); } finally { inputGate?.DrawCursor(); }
        }
        /// <summary>
        /// Tests run one after another, since each yield return waits for the started coroutine to
        /// finish. A failing NativeWorkerSelfTest ends its coroutine normally, so later tests still
        /// run. The transform sampler check runs whenever this sequence starts.
        /// </summary>
        private IEnumerator DeveloperTests()
        {
            if (workerTestRequested) yield return StartCoroutine(NativeWorkerSelfTest.Run(this));
            TransformSamplerSelfTest.Assert();
            if (controlsTestRequested) yield return StartCoroutine(BindingsSelfTest.Run(this));
            if (lightingTestRequested) yield return StartCoroutine(LightingSelfTest.Run(this));
            if (inputTestRequested) yield return StartCoroutine(InputGateSelfTest.Run(this));
            if (effectsTestRequested) yield return StartCoroutine(EffectsSelfTest.Run(this));
            if (spatialTestRequested || micTestRequested) yield return StartCoroutine(SpatialAudioSelfTest.Run(this, micTestRequested));
            if (reopenTestRequested) yield return StartCoroutine(ReopenSelfTest.Run(this));
            if (visualTestRequested) yield return StartCoroutine(VisualSelfTest.Run(this));
            if (audioTestRequested) yield return StartCoroutine(AudioSelfTest.Run(this));
            if (integrationTestRequested) yield return StartCoroutine(IntegrationSelfTest.Run(this));
            if (selfTestRequested) yield return StartCoroutine(RuntimeSelfTest.Run(this));
        }
        /// <summary>
        /// Stops recording, then polls finalizations with true, as OnDestroy also does.
        /// </summary>
        private void OnApplicationQuit() { Recorder?.Stop(); Recorder?.PollFinalizations(true); }
        /// <summary>
        /// Order: cancel any load, unhook scene events, stop recording and the replay, poll
        /// finalizations with true, then dispose the parts and remove this Harmony instance's
        /// patches. Instance is cleared only if it still points here, so a newer plugin object
        /// keeps it.
        /// </summary>
        private void OnDestroy()
        {
            Player?.ShutdownLoading();
            SceneManager.sceneUnloaded -= SceneUnloaded;
            Recorder?.Stop();
            if (Player != null && Player.IsActive) Player.Stop();
            Recorder?.PollFinalizations(true);
            inputGate?.Dispose(); Effects?.Dispose(); Appearance?.Dispose(); harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
            VisualFactory.Clear();
        }
        /// <summary>
        /// Branch order sets precedence: while a load is in flight the request is ignored;
        /// otherwise it stops a recording, cancels an armed start, does nothing during a replay,
        /// starts at once when the match is ready, or else arms a start.
        /// </summary>
        public void ToggleRecording()
        {
            // Do not start capture or disturb loaded state while a load is in flight.
            if (Player.IsLoading) return;
            if (Recorder.IsRecording) Recorder.Stop();
            else if (RecordingArmed) { pendingStart = -1f; Status = "Recording cancelled."; }
            else if (Player.IsActive) { /* replay owns the visuals */ }
            else if (GameIntegration.IsMatchReady()) Recorder.Start(TickRate);
            else
            {
                // No generated map is loaded (main menu etc.): arm it and start
                // automatically as soon as the match is ready. The Record shortcut cancels.
                pendingStart = Time.unscaledTime + 0.5f;
                Status = "ARMED / recording starts when the mission is ready. " + Bindings.Label(ReplayAction.Record) + " cancels.";
            }
        }
        public void LoadReplay(string path)
        {
            ui.Visible = true;
            // The modal must own the pointer before this frame renders it.
            inputGate?.Tick(true, false);
            Player.BeginLoad(path);
        }
        public void StopReplay()
        {
            // STOP while loading cancels the load.
            if (Player.IsLoading) { Player.CancelLoad(); return; }
            // After a normal stop the UI is made visible again.
            Player.Stop(); ui.Visible = true;
        }
        /// <summary>
        /// Status shows the exception type and message in the UI line, while the full exception
        /// goes to the log.
        /// </summary>
        public void LogFailure(Exception error) { Status = error.GetType().Name + ": " + error.Message; Logger.LogError(error); }
        public void LogInfo(string value) { Logger.LogInfo(value); }
    }
}

/*
 * Records what the game plays (through an AudioTap component attached to a live AudioListener) and
 * the local microphone frames (through Harmony prefixes on the voice-chat playback processor) into
 * two 16-bit PCM WAV sidecars next to a replay path, then plays those sidecars back through a
 * private AudioSource and listener while the scene's own audio is paused. Each PcmWriter takes
 * blocks into a bounded ring without blocking and writes them on its own thread. Each PcmReader
 * decodes blocks near the requested position on its own thread. Render and CaptureMix take
 * interleaved sample buffers and share state with the main-thread methods only through volatile
 * fields and Interlocked calls, with seekVersion telling Render when to jump its clock. The
 * expected order is: Initialize once, then StartRecording, TickRecording each frame and
 * StopRecording, or StartPlayback, TickPlayback and SeekPlayback, then StopPlayback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay;

public sealed class ReplayAudio : MonoBehaviour
{
    /// <summary>
    /// Static so the static Harmony prefixes can reach the component that is recording;
    /// StopRecording clears it only if it still points at this instance.
    /// </summary>
    private static ReplayAudio? recordingInstance;

    public string Status { get; private set; } = "Audio idle";

    /// <summary>
    /// Scene sources that StartPlayback paused and listeners it disabled, kept so StopPlayback can
    /// restore exactly those.
    /// </summary>
    private readonly List<AudioSource> pausedSources = new();
    private readonly List<AudioListener> suspendedListeners = new();
    private AudioTap? tap;
    private AudioSource? playbackSource;
    private AudioListener? playbackListener;
    private GameObject? playbackObject;
    private AudioClip? silenceClip;
    private PcmWriter? mixWriter;
    private PcmWriter? voiceWriter;
    private PcmReader? mixReader;
    private PcmReader? voiceReader;
    /// <summary>
    /// Volatile because the hook prefixes and the audio callbacks read these flags off the main
    /// thread.
    /// </summary>
    private volatile bool recording, playback, playing, micInMix;
    private object? microphoneProcessor;
    /// <summary>
    /// Stopwatch timestamp taken when recording starts; both writers place every block relative to
    /// it, which keeps game and voice aligned in time.
    /// </summary>
    private long originTicks;
    private float captureRate, outputRate;
    /// <summary>
    /// requestedTime is the timeline position set by the main thread; audioTime is the clock that
    /// Render advances as it produces samples.
    /// </summary>
    private double requestedTime, audioTime;
    /// <summary>
    /// The main thread increments seekVersion when Render must jump; only Render touches
    /// appliedSeekVersion, and when the two differ it snaps its clock to requestedTime.
    /// </summary>
    private int seekVersion, appliedSeekVersion;
    private float nextListenerScan;
    private float playbackSpeed = 1f, gameVolume = 1f, voiceVolume = 0.8f;
    private string? lastPath;
    /// <summary>
    /// Snapshots taken in StopRecording, so the Captured* properties still report after the writers
    /// have been released.
    /// </summary>
    private long lastGameFrames, lastVoiceFrames;
    private float lastGamePeak, lastVoicePeak;
    private double lastGameRms, lastVoiceRms;
    private bool hooksInitialized;
    private int microphoneHookCount;
    private long renderedPlaybackFrames, renderedPlaybackSamples;
    private float renderedPlaybackPeak;
    private double renderedPlaybackSquares;
    public bool MicrophoneHookConfigured => microphoneHookCount > 0;
    public long RecordingOriginTicks => originTicks;
    public bool HasAudio { get; private set; }
    public bool HasGameAudio => mixReader is not null;
    public bool HasMicrophoneAudio => voiceReader is not null;
    /// <summary>
    /// These read the live writer while recording and fall back to the last snapshot once the
    /// writer is null.
    /// </summary>
    public long CapturedGameSamples => mixWriter?.CapturedFrames ?? lastGameFrames;
    public float CapturedGamePeak => mixWriter?.Peak ?? lastGamePeak;
    public float CapturedVoicePeak => voiceWriter?.Peak ?? lastVoicePeak;
    public double CapturedGameRms => mixWriter?.Rms ?? lastGameRms;
    public double CapturedVoiceRms => voiceWriter?.Rms ?? lastVoiceRms;
    public long CapturedVoiceSamples => voiceWriter?.CapturedFrames ?? lastVoiceFrames;
    public long RenderedPlaybackFrames => Interlocked.Read(ref renderedPlaybackFrames);
    public float RenderedPlaybackPeak => Volatile.Read(ref renderedPlaybackPeak);
    /// <summary>
    /// RMS over every sample Render has produced since StartPlayback; it stays 0 until at least one
    /// sample exists.
    /// </summary>
    public double RenderedPlaybackRms =>
        Interlocked.Read(ref renderedPlaybackSamples) is > 0 and var count
            ? Math.Sqrt(Volatile.Read(ref renderedPlaybackSquares) / count)
            : 0;
    internal int PlaybackSeekVersion => Volatile.Read(ref seekVersion);
    internal double PlaybackClock => Volatile.Read(ref audioTime);
    public float GameVolume { get => gameVolume; set => gameVolume = SafeVolume(value); }
    public float VoiceVolume { get => voiceVolume; set => voiceVolume = SafeVolume(value); }
    /// <summary>
    /// NaN or infinity becomes 1; anything else is clamped to 0..2, so 3 gives 2 and -0.5 gives 0.
    /// </summary>
    private static float SafeVolume(float value) =>
        float.IsNaN(value) || float.IsInfinity(value)
            ? 1
            : Math.Max(0, Math.Min(2, value));

    /// <summary>
    /// Runs only once: hooksInitialized is set before the type lookup, so a build without the voice
    /// processor is not retried later. Each ProcessedFrame overload that exists gets a prefix, and
    /// the count drives MicrophoneHookConfigured.
    /// </summary>
    public void Initialize(Harmony harmony)
    {
        if (hooksInitialized || harmony is null) return;
        hooksInitialized = true;
        var voice = AccessTools.TypeByName("PlayerVoiceChat+LocalVoicePlaybackProcessor");
        if (voice is null)
        {
            Status = "Game audio supported; microphone hook unavailable for this build";
            return;
        }
        var shortFrame = AccessTools.Method(voice, "ProcessedFrame", [typeof(short[]), typeof(bool)]);
        var floatFrame = AccessTools.Method(voice, "ProcessedFrame", [typeof(float[]), typeof(bool)]);
        if (shortFrame is not null) { harmony.Patch(shortFrame, prefix: new HarmonyMethod(typeof(ReplayAudio), nameof(MicrophoneShort))); microphoneHookCount++; }
        if (floatFrame is not null) { harmony.Patch(floatFrame, prefix: new HarmonyMethod(typeof(ReplayAudio), nameof(MicrophoneFloat))); microphoneHookCount++; }
    }

    /// <summary>
    /// Harmony prefix returning void, so the original method always runs; the triple-underscore
    /// parameters are private fields of the patched processor that Harmony injects.
    /// </summary>
    private static void MicrophoneShort(object __instance, short[] _samples, bool _active,
        int ___samplingRate, int ___channels, bool ___captureEnabled, bool ___disposed)
    {
        var audio = recordingInstance;
        if (audio is null || !ShouldCaptureVoice(audio.recording, audio.micInMix, _active,
            ___captureEnabled, ___disposed, audio.microphoneProcessor, __instance)) return;
        // The timestamp marks when the frame arrived; the writer uses it to work out where the
        // block belongs in the file.
        audio.voiceWriter?.Enqueue(_samples, ___channels, ___samplingRate, Stopwatch.GetTimestamp());
    }

    private static void MicrophoneFloat(object __instance, float[] _samples, bool _active,
        int ___samplingRate, int ___channels, bool ___captureEnabled, bool ___disposed)
    {
        var audio = recordingInstance;
        if (audio is null || !ShouldCaptureVoice(audio.recording, audio.micInMix, _active,
            ___captureEnabled, ___disposed, audio.microphoneProcessor, __instance)) return;
        audio.voiceWriter?.Enqueue(_samples, ___channels, ___samplingRate, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Voice is captured only while recording, only when the mic is not already audible in the game
    /// mix (which would record it twice), and only from the active, enabled, undisposed processor
    /// instance found by the last TickRecording scan.
    /// </summary>
    internal static bool ShouldCaptureVoice(bool isRecording, bool monitoredInMix, bool active, bool captureEnabled,
        bool disposed, object? expected, object? actual)
        => isRecording && !monitoredInMix && active && captureEnabled && !disposed && expected is not null && ReferenceEquals(expected, actual);

    /// <summary>
    /// Stops any earlier session first. The writer constructors throw if a sidecar or .partial
    /// already exists for the path, and if the second writer fails, the first is finished so its
    /// thread ends. A failing first tick rolls the whole start back through StopRecording.
    /// </summary>
    public void StartRecording(string replayPath)
    {
        StopRecording(); StopPlayback();
        if (string.IsNullOrEmpty(replayPath)) throw new ArgumentException("A replay path is required.", nameof(replayPath));
        lastPath = replayPath; HasAudio = false; originTicks = Stopwatch.GetTimestamp();
        lastGameFrames = lastVoiceFrames = 0; lastGamePeak = lastVoicePeak = 0; lastGameRms = lastVoiceRms = 0;
        try { mixWriter = new(replayPath + ".audio.wav", originTicks); voiceWriter = new(replayPath + ".voice.wav", originTicks); }
        catch { mixWriter?.Finish(); voiceWriter?.Finish(); mixWriter = null; voiceWriter = null; throw; }
        // recording becomes true only after both writers exist, which is why TickRecording can
        // dereference them without checks.
        captureRate = AudioSettings.outputSampleRate; recording = true; recordingInstance = this; nextListenerScan = 0;
        Status = "Recording game audio; microphone follows game mute/PTT";
        try { TickRecording(); }
        catch { StopRecording(); throw; }
    }

    /// <summary>
    /// Throttled to one pass every 0.25 s of unscaled time. It replaces the tap if its listener is
    /// gone, disabled or inactive, attaches a new tap to the first usable listener that is not the
    /// playback object, and re-reads the voice-chat manager through reflection for the current
    /// processor and the hear-self and echo flags.
    /// </summary>
    public void TickRecording()
    {
        if (!recording || Time.unscaledTime < nextListenerScan) return;
        nextListenerScan = Time.unscaledTime + 0.25f;
        captureRate = AudioSettings.outputSampleRate;
        if (tap != null && (tap.Listener == null || !tap.Listener!.enabled || !tap.Listener.gameObject.activeInHierarchy))
        {
            // Owner is cleared before Destroy, because Unity destroys the component later in the
            // frame.
            tap.Owner = null;
            Destroy(tap);
            tap = null;
        }
        if (tap == null)
        {
            foreach (var candidate in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (candidate.enabled && candidate.gameObject.activeInHierarchy &&
                    candidate.gameObject != playbackObject)
                {
                    tap = candidate.gameObject.AddComponent<AudioTap>();
                    tap.Owner = this;
                    tap.Listener = candidate;
                    break;
                }
        }
        var voiceType = AccessTools.TypeByName("PlayerVoiceChat");
        var manager = voiceType is null ? null : AccessTools.Field(voiceType, "instance")?.GetValue(null);
        microphoneProcessor = manager is null ? null : AccessTools.Field(voiceType!, "localVoicePlaybackProcessor")?.GetValue(manager);
        bool overrideHear = manager is not null && ReadBool(manager, "overrideHearSelf");
        bool debugEcho = manager is not null && ReadBool(manager, "localVoiceDebugEchoMode");
        // When either flag is set, the microphone is already part of the game mix, so
        // ShouldCaptureVoice stops writing the voice sidecar.
        micInMix = overrideHear || debugEcho;
        string micState = microphoneProcessor is null ? "mic stream unavailable" : micInMix ? "mic already monitored in mix" : "mic follows mute/PTT";
        Status = "Audio rec: game " + (mixWriter!.CapturedFrames > 0 ? "capturing" : "waiting") + "; " + micState +
            "; dropped " + (mixWriter.DroppedBlocks + voiceWriter!.DroppedBlocks);
        // A writer error replaces the whole status line; the game writer's error is reported
        // first.
        if (mixWriter.Error is not null || voiceWriter!.Error is not null) Status = "Audio writer: " + (mixWriter.Error ?? voiceWriter!.Error);
    }

    private static bool ReadBool(object instance, string field)
        => AccessTools.Field(instance.GetType(), field)?.GetValue(instance) is bool value && value;

    /// <summary>
    /// Uses the rate cached by the last tick and stamps the block when it arrives; blocks that come
    /// in while not recording are ignored.
    /// </summary>
    internal void CaptureMix(float[] samples, int channels)
    {
        if (recording) mixWriter?.Enqueue(samples, channels, (int)captureRate, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Can be called repeatedly: the guard returns once recording is off and both writers are
    /// released. Recording and the static instance are cleared before Finish so the hooks stop
    /// queuing, and Finish can block up to 5 s per writer while it drains and publishes.
    /// </summary>
    public void StopRecording()
    {
        if (!recording && mixWriter is null && voiceWriter is null) return;
        recording = false;
        if (ReferenceEquals(recordingInstance, this)) recordingInstance = null;
        microphoneProcessor = null;
        if (tap != null) { tap.Owner = null; Destroy(tap); tap = null; }
        var game = mixWriter; var voice = voiceWriter;
        game?.Finish(); voice?.Finish();
        HasAudio = game?.Published == true || voice?.Published == true;
        Status = "Audio saved: game " + (game?.Published == true ? "yes" : "not captured") +
            ", microphone " + (voice?.Published == true ? "yes" : "not captured") + "; dropped " +
            ((game?.DroppedBlocks ?? 0) + (voice?.DroppedBlocks ?? 0));
        if (game?.Error is not null || voice?.Error is not null) Status += "; " + (game?.Error ?? voice!.Error);
        lastGameFrames = game?.CapturedFrames ?? 0; lastVoiceFrames = voice?.CapturedFrames ?? 0;
        lastGamePeak = game?.Peak ?? 0; lastVoicePeak = voice?.Peak ?? 0;
        lastGameRms = game?.Rms ?? 0; lastVoiceRms = voice?.Rms ?? 0;
        try
        {
            // Writes a small key=value metadata file with invariant-culture numbers; if this write
            // fails, the message is only appended to Status.
            File.WriteAllText(lastPath + ".audio.info", "MicrophoneHookConfigured=" + MicrophoneHookConfigured +
                "\nGameFrames=" + lastGameFrames + "\nGamePeak=" + lastGamePeak.ToString(CultureInfo.InvariantCulture) +
                "\nGameRms=" + lastGameRms.ToString(CultureInfo.InvariantCulture) +
                "\nVoiceFrames=" + lastVoiceFrames + "\nVoicePeak=" + lastVoicePeak.ToString(CultureInfo.InvariantCulture) +
                "\nVoiceRms=" + lastVoiceRms.ToString(CultureInfo.InvariantCulture) + "\n" + Status + "\n");
        }
        catch (Exception error) { Status += "; metadata: " + error.Message; }
        mixWriter = null; voiceWriter = null;
    }

    /// <summary>
    /// Opens each sidecar that exists, and one that fails to open does not stop the other. With
    /// neither present, it returns before touching the scene. Otherwise it pauses playing sources,
    /// disables every enabled listener and builds its own source and child listener, so only the
    /// replay is heard.
    /// </summary>
    public void StartPlayback(string replayPath, float time, float speed)
    {
        StopRecording(); StopPlayback(); lastPath = replayPath;
        try
        {
            string mixError = "";
            if (File.Exists(replayPath + ".audio.wav"))
                try { mixReader = new(replayPath + ".audio.wav"); }
                catch (Exception error) { mixError = "Game audio: " + error.Message; }
            if (File.Exists(replayPath + ".voice.wav"))
                try { voiceReader = new(replayPath + ".voice.wav"); }
                catch (Exception error) { mixError += "; Microphone audio: " + error.Message; }
            HasAudio = mixReader is not null || voiceReader is not null;
            // This return happens before anything in the scene is paused, so StopPlayback has
            // nothing to restore.
            if (!HasAudio) { Status = mixError.Length > 0 ? mixError : "No recorded audio in this replay (new recording required)"; return; }
            foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (source.enabled && source.isPlaying) { pausedSources.Add(source); source.Pause(); }
            foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (listener.enabled) { suspendedListeners.Add(listener); listener.enabled = false; }
            outputRate = AudioSettings.outputSampleRate;
            playbackObject = new("RepoReplay.Audio", typeof(AudioSource));
            playbackObject.transform.SetParent(transform, false);
            var listenerObject = new GameObject("RepoReplay.AudioListener", typeof(AudioListener));
            listenerObject.transform.SetParent(playbackObject.transform, false);
            playbackListener = listenerObject.GetComponent<AudioListener>();
            playbackSource = playbackObject.GetComponent<AudioSource>();
            playbackSource.playOnAwake = false; playbackSource.loop = true; playbackSource.spatialBlend = 0;
            playbackSource.volume = 1; playbackSource.pitch = 1;
            // A 1024-frame stereo silent clip, looped, gives the private source something to keep
            // playing; the AudioOutput component on the same object gets this instance as Owner.
            silenceClip = AudioClip.Create("RepoReplay.Silence", 1024, 2, (int)outputRate, false);
            playbackSource.clip = silenceClip;
            playbackObject.AddComponent<AudioOutput>().Owner = this;
            requestedTime = Math.Max(0, time); audioTime = requestedTime; playbackSpeed = ClampSpeed(speed);
            renderedPlaybackFrames = renderedPlaybackSamples = 0; renderedPlaybackPeak = 0;
            renderedPlaybackSquares = 0;
            // playing stays false, so Render outputs silence until a TickPlayback call passes
            // shouldPlay.
            playing = false; playback = true;
            // Makes the first Render call adopt requestedTime instead of whatever audioTime held.
            seekVersion++;
            mixReader?.Request(requestedTime); voiceReader?.Request(requestedTime);
            playbackSource.Play();
            Status = "Recorded audio: game " + (mixReader is null ? "unavailable" : "on") + ", microphone " + (voiceReader is null ? "unavailable" : "on") + (mixError.Length > 0 ? "; " + mixError : "");
        }
        catch { StopPlayback(); throw; }
    }

    /// <summary>
    /// Called each frame with the replay clock. A seek is signalled only if the play state flips,
    /// the speed changes, or the timeline is more than 0.18 s from Render's clock. With audioTime
    /// 10.00, a time of 10.10 lets audio keep running, while 10.25 forces Render to snap.
    /// </summary>
    public void TickPlayback(float time, bool shouldPlay, float speed)
    {
        if (!playback) return;
        var next = Math.Max(0, time);
        float nextSpeed = ClampSpeed(speed);
        bool changed = shouldPlay != playing || Math.Abs(next - Volatile.Read(ref audioTime)) > 0.18 || Math.Abs(nextSpeed - playbackSpeed) > 0.0001f;
        Volatile.Write(ref requestedTime, next); playbackSpeed = nextSpeed;
        if (changed) Interlocked.Increment(ref seekVersion);
        playing = shouldPlay;
        mixReader?.Request(next); voiceReader?.Request(next);
    }

    /// <summary>
    /// Unlike TickPlayback, this always resets both clocks and bumps the version; NaN and infinite
    /// times are ignored.
    /// </summary>
    public void SeekPlayback(float time)
    {
        if (!playback || float.IsNaN(time) || float.IsInfinity(time)) return;
        var next = Math.Max(0, time);
        Volatile.Write(ref requestedTime, next);
        Volatile.Write(ref audioTime, next);
        Interlocked.Increment(ref seekVersion);
        mixReader?.Request(next); voiceReader?.Request(next);
    }

    /// <summary>
    /// Can be called when no playback is running, which StartRecording and StartPlayback rely on.
    /// The private listener is disabled at once because Destroy is deferred, and only sources that
    /// are still enabled are unpaused.
    /// </summary>
    public void StopPlayback()
    {
        playing = false; playback = false;
        if (playbackListener != null) playbackListener.enabled = false;
        if (playbackSource != null) playbackSource.Stop();
        if (playbackObject != null) Destroy(playbackObject);
        if (silenceClip != null) Destroy(silenceClip);
        playbackObject = null; playbackSource = null; playbackListener = null; silenceClip = null;
        mixReader?.Dispose(); voiceReader?.Dispose(); mixReader = null; voiceReader = null;
        foreach (var listener in suspendedListeners) if (listener != null) listener.enabled = true;
        foreach (var source in pausedSources) if (source != null && source.enabled) source.UnPause();
        suspendedListeners.Clear(); pausedSources.Clear();
    }

    /// <summary>
    /// NaN or infinity gives normal speed; otherwise the value is clamped to 0.1..4, so 8 becomes
    /// 4.
    /// </summary>
    private static float ClampSpeed(float speed)
        => float.IsNaN(speed) || float.IsInfinity(speed) ? 1 : Math.Max(0.1f, Math.Min(4, speed));

    /// <summary>
    /// Fills an interleaved buffer. It clears first, so every early return yields silence. Each
    /// output frame samples both readers at the current clock, which converts the recorded rate to
    /// the output rate, and then advances the clock by speed/outputRate. At speed 2 and 48000 Hz, a
    /// 1024-frame buffer moves the clock 1024*2/48000 ≈ 0.0427 s.
    /// </summary>
    internal void Render(float[] data, int channels)
    {
        Array.Clear(data, 0, data.Length);
        if (!playback || !playing || channels <= 0 || outputRate <= 0) return;
        int localSeek = Volatile.Read(ref seekVersion);
        var now = Volatile.Read(ref audioTime);
        // Adopts the main thread's position once per new seek version, then keeps running from its
        // own clock.
        if (localSeek != appliedSeekVersion) { now = Volatile.Read(ref requestedTime); appliedSeekVersion = localSeek; }
        var game = mixReader; var voice = voiceReader;
        double step = playbackSpeed / outputRate; double squares = 0; float peak = 0;
        // A trailing partial frame is left at the silence written by Array.Clear.
        for (int index = 0; index + channels <= data.Length; index += channels)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                float value = (game?.Sample(now, channel) ?? 0) * gameVolume + (voice?.Sample(now, channel) ?? 0) * voiceVolume;
                // Game and voice are summed with their volumes and hard-clipped to ±1, so at
                // volume 2 a loud passage clips.
                data[index + channel] = Math.Max(-1, Math.Min(1, value));
                float sample = data[index + channel]; peak = Math.Max(peak, Math.Abs(sample)); squares += (double)sample * sample;
            }
            now += step;
        }
        Volatile.Write(ref audioTime, now);
        Interlocked.Add(ref renderedPlaybackFrames, data.Length / channels);
        Interlocked.Add(ref renderedPlaybackSamples, data.Length);
        Volatile.Write(ref renderedPlaybackPeak, Math.Max(renderedPlaybackPeak, peak));
        Volatile.Write(ref renderedPlaybackSquares, renderedPlaybackSquares + squares);
        // Asks the prefetch threads to move their window to where the next buffer will start.
        game?.Request(now);
        voice?.Request(now);
    }

    /// <summary>
    /// Ends both modes so the writer and reader threads stop and the scene's paused audio comes
    /// back.
    /// </summary>
    private void OnDestroy()
    {
        StopRecording();
        StopPlayback();
    }

    /// <summary>
    /// Keeps 48 preallocated slots of up to 16384 float samples. Producers copy into a slot under a
    /// lock and never wait; a full ring or a malformed block counts as a dropped block. The worker
    /// thread drains the ring, converts to 16-bit, fills timing gaps with silence and writes a
    /// .partial file. Only after a clean finish does it patch the header and rename the file to the
    /// final path.
    /// </summary>
    internal sealed class PcmWriter
    {
        private const int Capacity = 48;
        private const int MaxSamples = 16384;
        private sealed class Slot
        {
            internal int Count, Channels, Rate;
            internal long Stamp;
            internal readonly float[] Samples = new float[MaxSamples];
        }

        private readonly Slot[] ring;
        private readonly object gate = new();
        private readonly AutoResetEvent signal = new(false);
        private readonly Thread worker;
        private readonly string path;
        private readonly long origin;
        private int read, write, count;
        private volatile bool stopping;
        private long dropped, captured, totalSamples;
        private float peak;
        private double squares;
        internal string? Error { get; private set; }
        internal bool Published { get; private set; }
        internal long CapturedFrames => Interlocked.Read(ref captured);
        internal float Peak => Volatile.Read(ref peak);
        internal double Rms => Interlocked.Read(ref totalSamples) is > 0 and var count
            ? Math.Sqrt(Volatile.Read(ref squares) / count) : 0;
        internal long DroppedBlocks => Interlocked.Read(ref dropped);

        internal PcmWriter(string target, long start)
        {
            path = target;
            origin = start;
            ring = new Slot[Capacity];
            for (int index = 0; index < ring.Length; index++) ring[index] = new();
            // Refuses to overwrite an earlier sidecar or a leftover .partial from an interrupted
            // write.
            if (File.Exists(path) || File.Exists(path + ".partial"))
                throw new IOException("Audio sidecar already exists: " + path);
            worker = new(WriteLoop) { IsBackground = true, Name = "RepoReplay PCM writer" };
            worker.Start();
        }

        /// <summary>
        /// Null, empty and post-stop blocks are ignored without counting as dropped. Oversized
        /// blocks, 1..8 channels violated, partial frames and rates outside 8000..192000 are
        /// counted as dropped.
        /// </summary>
        internal void Enqueue(float[] samples, int channels, int rate, long stamp)
        {
            if (samples is null || samples.Length == 0 || stopping) return;
            if (samples.Length > MaxSamples || channels is < 1 or > 8 || samples.Length % channels != 0 ||
                rate is < 8000 or > 192000)
            { Interlocked.Increment(ref dropped); return; }
            lock (gate)
            {
                // When the ring is full, the newest block is dropped rather than blocking the
                // audio or hook thread.
                if (stopping || count == Capacity) { Interlocked.Increment(ref dropped); return; }
                var slot = ring[write];
                Array.Copy(samples, slot.Samples, samples.Length);
                slot.Count = samples.Length; slot.Channels = channels; slot.Rate = rate; slot.Stamp = stamp;
                write = (write + 1) % Capacity; count++;
            }
            Signal();
        }

        internal void Enqueue(short[] samples, int channels, int rate, long stamp)
        {
            if (samples is null || samples.Length == 0 || stopping) return;
            if (samples.Length > MaxSamples || channels is < 1 or > 8 || samples.Length % channels != 0 ||
                rate is < 8000 or > 192000)
            { Interlocked.Increment(ref dropped); return; }
            lock (gate)
            {
                if (stopping || count == Capacity) { Interlocked.Increment(ref dropped); return; }
                var slot = ring[write];
                // Scales short samples by 1/32768 into -1..1, the same range as the float
                // overload.
                for (int index = 0; index < samples.Length; index++) slot.Samples[index] = samples[index] / 32768f;
                slot.Count = samples.Length; slot.Channels = channels; slot.Rate = rate; slot.Stamp = stamp;
                write = (write + 1) % Capacity; count++;
            }
            Signal();
        }

        /// <summary>
        /// Setting stopping stops new blocks, and the worker exits once the ring is empty. On a 5 s
        /// timeout the event is left undisposed, because the worker still uses it.
        /// </summary>
        internal void Finish()
        {
            stopping = true; Signal();
            if (!worker.Join(5000)) { Error = "Audio writer is still finishing; incomplete .partial retained"; return; }
            signal.Dispose();
        }

        /// <summary>
        /// Swallows ObjectDisposedException so a late signal after Finish has disposed the event is
        /// harmless.
        /// </summary>
        private void Signal() { try { signal.Set(); } catch (ObjectDisposedException) { } }

        private void WriteLoop()
        {
            var conversion = new float[MaxSamples]; var bytes = new byte[MaxSamples * 2]; var silence = new byte[4096 * 2];
            // written counts frames already in the file, including silence padding, so it is the
            // file position in frames.
            FileStream? output = null; int activeRate = 0, activeChannels = 0; long written = 0; bool completed = false;
            try
            {
                while (true)
                {
                    int samples = 0, channels = 0, rate = 0; long stamp = 0;
                    lock (gate)
                    {
                        if (count > 0)
                        {
                            var slot = ring[read]; samples = slot.Count; channels = slot.Channels; rate = slot.Rate; stamp = slot.Stamp;
                            Array.Copy(slot.Samples, conversion, samples); read = (read + 1) % Capacity; count--;
                        }
                        else if (stopping) break;
                    }
                    // With nothing queued, waits up to 50 ms for a signal; this timeout also lets
                    // the loop notice stopping.
                    if (samples == 0) { signal.WaitOne(50); continue; }
                    if (output is null)
                    {
                        // The first block fixes the file's rate and channel count; later blocks in
                        // another format are dropped, because a WAV file has a single format.
                        activeRate = rate; activeChannels = channels;
                        output = new(path + ".partial", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 65536);
                        // The header is written with a zero payload and then patched at the end.
                        WriteHeader(output, rate, channels, 0); output.Position = 44;
                    }
                    if (rate != activeRate || channels != activeChannels) { Interlocked.Increment(ref dropped); continue; }
                    int frames = samples / channels;
                    double relative = (double)(stamp - origin) / Stopwatch.Frequency;
                    // The stamp is taken when a block arrives, so the block's start is the stamp
                    // minus its duration. At 48000 Hz, a 1024-frame block stamped 2.0 s after the
                    // origin starts at frame 96000 - 1024 = 94976.
                    long target = Math.Max(0, (long)Math.Round((relative - (double)frames / rate) * rate));
                    // Gaps of up to 10 ms (rate/100 frames) are ignored. With written at 90000 in
                    // the example above, 4976 frames are missing, so 4976*2*2 = 19904 silent bytes
                    // are written for stereo. Blocks that arrive early are simply appended.
                    if (target - written > rate / 100)
                    {
                        long gap = (target - written) * channels * 2L;
                        // A single gap longer than 7200 seconds of audio aborts the writer with an
                        // error.
                        if (gap > (long)rate * channels * 2 * 7200) throw new InvalidDataException("Audio gap exceeds session bound");
                        while (gap > 0) { int pad = (int)Math.Min(gap, silence.Length); output.Write(silence, 0, pad); gap -= pad; }
                        written = target;
                    }
                    double blockSquares = 0; float blockPeak = 0;
                    for (int index = 0; index < samples; index++)
                    {
                        float value = conversion[index];
                        // NaN and infinite samples become 0, and values are clamped to ±1 before
                        // scaling, so 1.5 is stored as 32767. Bytes are little-endian, as WAV
                        // requires.
                        if (float.IsNaN(value) || float.IsInfinity(value)) value = 0;
                        blockPeak = Math.Max(blockPeak, Math.Abs(value));
                        blockSquares += (double)value * value;
                        int pcm = (int)Math.Round(Math.Max(-1f, Math.Min(1f, value)) * 32767f);
                        bytes[index * 2] = (byte)pcm; bytes[index * 2 + 1] = (byte)(pcm >> 8);
                    }
                    // The header stores 32-bit sizes and PcmReader rejects files over
                    // int.MaxValue, so the writer stops before crossing that size.
                    if (output.Position + samples * 2L > int.MaxValue) throw new InvalidDataException("Audio WAV exceeds 2 GiB limit");
                    output.Write(bytes, 0, samples * 2);
                    written += frames;
                    Interlocked.Add(ref captured, frames);
                    // Only this thread writes these statistics; the properties read them with
                    // Volatile and Interlocked.
                    Volatile.Write(ref peak, Math.Max(peak, blockPeak));
                    Volatile.Write(ref squares, squares + blockSquares);
                    Interlocked.Add(ref totalSamples, samples);
                }
                // If no block ever arrived, no file is created and Published stays false, which
                // StopRecording reports as not captured.
                if (output is not null)
                {
                    long payload = output.Length - 44;
                    output.Position = 0; WriteHeader(output, activeRate, activeChannels, payload);
                    output.Flush(); output.Dispose(); output = null;
                    File.Move(path + ".partial", path); Published = true;
                }
                completed = true;
            }
            catch (Exception error) { Error = error.GetType().Name + ": " + error.Message; }
            finally { output?.Dispose(); if (!completed) stopping = true; }
        }

        /// <summary>
        /// Writes the 44-byte PCM header: the RIFF size is payload + 36, then a 16-byte fmt chunk
        /// with format 1, the byte rate, block align and 16 bits, then the data size.
        /// </summary>
        private static void WriteHeader(Stream output, int rate, int channels, long payload)
        {
            using var writer = new BinaryWriter(output, Encoding.ASCII, true);
            writer.Write("RIFF"u8.ToArray()); writer.Write((uint)(payload + 36));
            writer.Write("WAVEfmt "u8.ToArray()); writer.Write(16); writer.Write((ushort)1); writer.Write((ushort)channels);
            writer.Write(rate); writer.Write(rate * channels * 2); writer.Write((ushort)(channels * 2)); writer.Write((ushort)16);
            writer.Write("data"u8.ToArray()); writer.Write((uint)payload); writer.Flush();
        }
    }

    /// <summary>
    /// Reads sidecars in the exact layout PcmWriter produces. It keeps a dictionary of decoded
    /// 4096-frame blocks that the prefetch thread replaces as a whole, never editing one already
    /// published, so Sample reads a snapshot without locks. A block not yet loaded plays as
    /// silence.
    /// </summary>
    internal sealed class PcmReader : IDisposable
    {
        private sealed class Block { internal long Index; internal float[] Samples = []; }

        private readonly FileStream input;
        private readonly Thread worker;
        private volatile bool disposed;
        private long requestedFrame;
        private const int BlockFrames = 4096;
        private readonly AutoResetEvent signal = new(false);
        private readonly int rate, channels;
        private readonly long frames;
        private Dictionary<long, Block> blocks = [];

        internal PcmReader(string path)
        {
            input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            try
            {
                using var reader = new BinaryReader(input, Encoding.ASCII, true);
                if (reader.ReadUInt32() != 0x46464952)
                    throw new InvalidDataException("Invalid PCM RIFF signature");
                // The RIFF size must match the file length exactly, so a truncated file or an
                // unpatched .partial (size field 36) is rejected, as is anything over 2 GiB.
                if (reader.ReadUInt32() + 8 != input.Length || input.Length > int.MaxValue)
                    throw new InvalidDataException("Invalid PCM WAV length");
                // Checks, in order, the tags and fixed fields WriteHeader emits.
                if (reader.ReadUInt32() != 0x45564157 || reader.ReadUInt32() != 0x20746d66 || reader.ReadInt32() != 16 || reader.ReadUInt16() != 1)
                    throw new InvalidDataException("Unsupported PCM WAV header");
                channels = reader.ReadUInt16(); rate = reader.ReadInt32(); int bytesPerSecond = reader.ReadInt32();
                int blockAlign = reader.ReadUInt16(); int bits = reader.ReadUInt16();
                if (channels is < 1 or > 8 || rate is < 8000 or > 192000 || bits != 16 || blockAlign != channels * 2 ||
                    bytesPerSecond != rate * channels * 2 || reader.ReadUInt32() != 0x61746164)
                    throw new InvalidDataException("Unsupported PCM WAV format");
                uint payload = reader.ReadUInt32();
                // The payload must be the rest of the file and a whole number of frames.
                if (payload != input.Length - 44 || payload % (channels * 2) != 0) throw new InvalidDataException("Invalid PCM payload");
                frames = payload / (channels * 2);
                // Decodes up to six blocks in the constructor, so playback from the start has data
                // at once; 10000 frames give blocks 0, 1 and 2.
                for (long index = 0; index < 6 && index * BlockFrames < frames; index++) blocks[index] = ReadBlock(index);
                worker = new(ReadLoop) { IsBackground = true, Name = "RepoReplay PCM prefetch" };
                worker.Start();
            }
            catch { input.Dispose(); throw; }
        }

        private void Signal() { try { signal.Set(); } catch (ObjectDisposedException) { } }

        /// <summary>
        /// Clamps the frame to 0..frames. The worker is woken only when the requested block
        /// changes, and its 20 ms poll covers the rest. At 48000 Hz, 1.0 s is frame 48000 in block
        /// 11, and 1.05 s is frame 50400 in block 12, which signals.
        /// </summary>
        internal void Request(double seconds)
        {
            if (disposed) return;
            long frame = Math.Max(0, Math.Min(frames, (long)(seconds * rate)));
            if (Interlocked.Exchange(ref requestedFrame, frame) / BlockFrames != frame / BlockFrames)
                Signal();
        }

        /// <summary>
        /// Interpolates linearly between a frame and the next one, so position 100.25 returns 0.75
        /// of frame 100 plus 0.25 of frame 101. Mono feeds every output channel; otherwise channels
        /// repeat modulo the source count. A missing block gives 0, and the last frame, or a next
        /// frame whose block is missing, returns the first sample unblended.
        /// </summary>
        internal float Sample(double seconds, int outputChannel)
        {
            if (disposed || seconds < 0) return 0;
            double position = seconds * rate;
            long frame = (long)position;
            if (frame >= frames) return 0;
            int source = channels == 1 ? 0 : outputChannel % channels;
            var cache = Volatile.Read(ref blocks);
            if (!cache.TryGetValue(frame / BlockFrames, out var left)) return 0;
            int offset = (int)(frame % BlockFrames) * channels + source;
            if (offset >= left.Samples.Length) return 0;
            float first = left.Samples[offset];
            long nextFrame = frame + 1;
            if (nextFrame >= frames) return first;
            if (!cache.TryGetValue(nextFrame / BlockFrames, out var right)) return first;
            int nextOffset = (int)(nextFrame % BlockFrames) * channels + source;
            if (nextOffset >= right.Samples.Length) return first;
            return first + (right.Samples[nextOffset] - first) * (float)(position - frame);
        }

        /// <summary>
        /// The last block may be shorter than 4096 frames. Partial reads are looped, and a
        /// zero-byte read means the file shrank. Only the constructor and the prefetch thread call
        /// this, so the file position is never shared with the audio thread.
        /// </summary>
        private Block ReadBlock(long index)
        {
            int count = (int)Math.Min(BlockFrames, frames - index * BlockFrames) * channels * 2;
            var bytes = new byte[count];
            input.Position = 44 + index * BlockFrames * channels * 2;
            for (int read = 0; read < count;)
            {
                int actual = input.Read(bytes, read, count - read);
                if (actual == 0) throw new EndOfStreamException("PCM block truncated");
                read += actual;
            }
            var samples = new float[count/2];
            for (int sample = 0; sample < samples.Length; sample++)
                samples[sample] = unchecked((short)(bytes[sample * 2] | bytes[sample * 2 + 1] << 8)) / 32768f;
            return new() { Index = index, Samples = samples };
        }

        /// <summary>
        /// Keeps the window from one block behind the request to seven ahead, nine blocks at most
        /// (about 0.77 s at 48000 Hz), reusing blocks already decoded and dropping the rest. Any
        /// failure marks the reader disposed, so Sample returns silence, and finally closes the
        /// file and event, which is why Signal tolerates a disposed event.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                while (!disposed)
                {
                    long center = Interlocked.Read(ref requestedFrame) / BlockFrames;
                    var current = Volatile.Read(ref blocks);
                    var next = new Dictionary<long, Block>();
                    for (long index = Math.Max(0, center - 1); index <= center + 7 && index * BlockFrames < frames; index++)
                        next[index] = current.TryGetValue(index, out var reusable) ? reusable : ReadBlock(index);
                    Volatile.Write(ref blocks, next);
                    signal.WaitOne(20);
                }
            }
            catch { disposed = true; }
            finally { input.Dispose(); signal.Dispose(); }
        }
        /// <summary>
        /// Sets the flag, wakes the worker and waits up to 2 s; the worker, not Dispose, closes the
        /// file.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; Signal();
            worker.Join(2000);
        }
    }
}

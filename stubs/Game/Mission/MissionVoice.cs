// Stand-in for the game, written for this project: voice chat (PlayerVoiceChat with its microphone, SessionManager, Photon Speaker) and reading the WAV files its settings name.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public string micDeviceCurrent = "";
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public Speaker speaker;
    public object microphoneSource;
    public string currentDeviceName = "";
    public LocalVoicePlaybackProcessor localVoicePlaybackProcessor;
    public bool overrideHearSelf;
    public bool localVoiceDebugEchoMode;
    public float clipLoudness;

    void Start()
    {
        if (playerAvatar && playerAvatar.isLocal)
        {
            instance = this;
            localVoicePlaybackProcessor = new LocalVoicePlaybackProcessor { samplingRate = 48000, channels = 1, captureEnabled = true, audioSource = audioSource };
            if (SessionManager.instance) currentDeviceName = SessionManager.instance.micDeviceCurrent;
            microphoneSource = MissionMicrophone.Open(currentDeviceName, audioSource);
        }
    }

    // The local player's loudness follows processed microphone frames; a remote player's is set as its frames arrive.
    void Update()
    {
        (microphoneSource as MissionMicrophone)?.Read(localVoicePlaybackProcessor);
        if (localVoicePlaybackProcessor != null) clipLoudness = localVoicePlaybackProcessor.loudness;
    }

    void OnDestroy()
    {
        (microphoneSource as MissionMicrophone)?.Close();
        if (localVoicePlaybackProcessor != null) localVoicePlaybackProcessor.disposed = true;
        if (instance == this) instance = null;
    }

    public class LocalVoicePlaybackProcessor
    {
        public int samplingRate;
        public int channels;
        public bool captureEnabled;
        public bool disposed;
        public AudioSource audioSource;
        public float loudness;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(short[] _samples, bool _active)
        {
            if (disposed || _samples == null) return;
            float peak = 0f;
            foreach (short sample in _samples) peak = Math.Max(peak, Math.Abs(sample / 32768f));
            Count(_active ? peak : 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(float[] _samples, bool _active)
        {
            if (disposed || _samples == null) return;
            float peak = 0f;
            foreach (float sample in _samples) peak = Math.Max(peak, Math.Abs(sample));
            Count(_active ? peak : 0f);
        }

        void Count(float peak) { loudness = peak; }
    }
}

// The game's capture of the local voice: the microphone in a looping 1 s ring at 48 kHz, processed in 20 ms frames while the player is in a level.
public class MissionMicrophone
{
    public AudioClip mic;
    public string device, Error;
    public AudioSource audioSource;
    readonly float[] frame = new float[960];
    int read;

    internal static MissionMicrophone Open(string name, AudioSource output)
    {
        var devices = Microphone.devices;
        var source = new MissionMicrophone { audioSource = output, device = Array.IndexOf(devices, name) >= 0 ? name : devices.Length > 0 ? devices[0] : null };
        if (source.device != null) source.mic = Microphone.Start(source.device, true, 1, 48000);
        if (!source.mic) source.Error = "No microphone";
        return source;
    }

    internal void Read(PlayerVoiceChat.LocalVoicePlaybackProcessor processor)
    {
        if (!mic || processor == null || !Microphone.IsRecording(device)) return;
        int length = mic.samples, written = Microphone.GetPosition(device);
        for (; (written - read + length) % length >= frame.Length; read = (read + frame.Length) % length)
        {
            mic.GetData(frame, read);
            processor.ProcessedFrame(frame, true);
        }
    }

    internal void Close()
    {
        if (mic && Microphone.IsRecording(device)) Microphone.End(device);
        mic = null;
    }
}

// Feeds a remote player's Speaker from the voice WAV in 20 ms frames at real-time pace, looping with an end of stream between passes.
public class MissionVoiceFeed : MonoBehaviour
{
    public Speaker speaker;
    public PlayerVoiceChat voiceChat;
    public float[] samples;
    public int channels = 1, rate = 48000;
    readonly System.Diagnostics.Stopwatch clock = new();
    long sentFrames;

    void Update()
    {
        if (!speaker || samples == null || samples.Length < channels) return;
        if (!clock.IsRunning) clock.Start();
        int chunk = Math.Max(1, rate / 50), total = samples.Length / channels;
        long due = (long)(clock.Elapsed.TotalSeconds * rate);
        while (sentFrames + chunk <= due)
        {
            int offset = (int)(sentFrames % total), count = Math.Min(chunk, total - offset);
            var buf = new float[count * channels];
            Array.Copy(samples, offset * channels, buf, 0, buf.Length);
            speaker.OnAudioFrame(new FrameOut<float>(buf, false));
            sentFrames += count;
            float peak = 0f;
            foreach (float sample in buf) peak = Math.Max(peak, Math.Abs(sample));
            if (voiceChat) voiceChat.clipLoudness = peak;
            if (offset + count < total) continue;
            speaker.OnAudioFrame(new FrameOut<float>(Array.Empty<float>(), true));
            if (voiceChat) voiceChat.clipLoudness = 0f;
        }
    }
}

internal static class MissionWav
{
    // Reads the WAV a setting names with the engine's reader (interleaved floats); false when none is set or it cannot be used.
    internal static bool TryRead(string path, out float[] data, out int channels, out int rate)
    {
        data = null; channels = rate = 0;
        if (string.IsNullOrEmpty(path)) return false;
        try { data = UnityEngine.Audio.WavFile.Read(path, out channels, out rate); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { Debug.LogError("Game could not read " + path + ": " + e.Message); return false; }
        return data.Length >= channels && rate >= 8000 && rate <= 192000 && channels <= 8;
    }

    internal static AudioClip LoadClip(string path)
    {
        if (!TryRead(path, out var data, out var channels, out var rate)) return null;
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}

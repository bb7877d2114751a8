// Stand-in for the game, written for this project: voice chat (PlayerVoiceChat, SessionManager, Photon Speaker) and a WAV reader.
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
        }
    }

    // The local player's loudness follows processed microphone frames; a remote player's is set as its frames arrive.
    void Update()
    {
        if (localVoicePlaybackProcessor != null) clipLoudness = localVoicePlaybackProcessor.loudness;
    }

    void OnDestroy()
    {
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
        public long framesProcessed;
        public float loudness;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(short[] _samples, bool _active)
        {
            if (disposed || _samples == null) return;
            float peak = 0f;
            foreach (short sample in _samples) peak = Math.Max(peak, Math.Abs(sample / 32768f));
            Count(_samples.Length, _active ? peak : 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessedFrame(float[] _samples, bool _active)
        {
            if (disposed || _samples == null) return;
            float peak = 0f;
            foreach (float sample in _samples) peak = Math.Max(peak, Math.Abs(sample));
            Count(_samples.Length, _active ? peak : 0f);
        }

        void Count(int samples, float peak) { framesProcessed += samples / Math.Max(1, channels); loudness = peak; }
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
    // Reads a RIFF/WAVE file (PCM 8/16/24/32-bit or 32-bit float) into interleaved floats.
    internal static bool TryRead(string path, out float[] data, out int channels, out int rate)
    {
        data = null; channels = 0; rate = 0;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 12 || BitConverter.ToUInt32(file, 0) != 0x46464952 || BitConverter.ToUInt32(file, 8) != 0x45564157) return false;
        int format = 0, bits = 0;
        for (int at = 12; at + 8 <= file.Length;)
        {
            string id = System.Text.Encoding.ASCII.GetString(file, at, 4);
            int size = BitConverter.ToInt32(file, at + 4), body = at + 8;
            if (size < 0 || body + size > file.Length) size = file.Length - body;
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToUInt16(file, body); channels = BitConverter.ToUInt16(file, body + 2);
                rate = BitConverter.ToInt32(file, body + 4); bits = BitConverter.ToUInt16(file, body + 14);
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(file, body + 24);
            }
            else if (id == "data" && channels > 0 && bits > 0)
            {
                int width = bits / 8, count = size / width;
                data = new float[count - count % channels];
                for (int i = 0; i < data.Length; i++)
                {
                    int p = body + i * width;
                    data[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(file, p)
                        : bits == 8 ? (file[p] - 128) / 128f
                        : bits == 16 ? BitConverter.ToInt16(file, p) / 32768f
                        : bits == 24 ? ((file[p] | file[p + 1] << 8 | (sbyte)file[p + 2] << 16) / 8388608f)
                        : BitConverter.ToInt32(file, p) / 2147483648f;
                }
                return rate >= 8000 && rate <= 192000 && channels <= 8 && (format == 1 || format == 3);
            }
            at = body + size + (size & 1);
        }
        return false;
    }

    internal static AudioClip LoadClip(string path)
    {
        if (!TryRead(path, out var data, out var channels, out var rate) || data.Length == 0) return null;
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}

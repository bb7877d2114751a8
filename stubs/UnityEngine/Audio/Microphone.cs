// Stand-in for the Unity engine, written for this project: Microphone, a device that plays a WAV file in real time into its looping clip.
using System;
using System.Diagnostics;
using UnityEngine.Audio;

namespace UnityEngine
{
    public static class Microphone
    {
        const string DeviceName = "Stand-in microphone";
        static readonly object gate = new object();
        static string sourcePath;
        static AudioClip clip;
        static bool looping;
        static float[] source; // the WAV mixed to mono
        static int sourceRate;
        static long started, written;

        // Stand-in setting: the WAV file the device hears. No device exists while it is null or empty.
        public static string SourceWavPath { get { lock (gate) return sourcePath; } set { lock (gate) sourcePath = value; } }

        /// <summary>
        /// Unity lists the machine's recording devices, but this array is either empty or holds
        /// only the one fixed name. Only SourceWavPath decides which.
        /// </summary>
        public static string[] devices => string.IsNullOrEmpty(SourceWavPath) ? new string[0] : new[] { DeviceName };

        static bool Known(string deviceName) => !string.IsNullOrEmpty(SourceWavPath) && (string.IsNullOrEmpty(deviceName) || deviceName == DeviceName);

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName)) { Debug.LogError("Starting Microphone failed. Unknown device: " + deviceName); return null; }
            if (lengthSec <= 0 || frequency <= 0) { Debug.LogError("Microphone.Start needs a positive length and frequency."); return null; }
            float[] wav; int wavChannels, wavRate;
            try { wav = WavFile.Read(SourceWavPath, out wavChannels, out wavRate); }
            catch (Exception e) { Debug.LogError("Starting Microphone failed: " + e.Message); return null; }
            var mono = new float[wav.Length / wavChannels];
            for (int i = 0; i < mono.Length; i++)
            {
                float sum = 0f; for (int c = 0; c < wavChannels; c++) sum += wav[i * wavChannels + c];
                mono[i] = sum / wavChannels;
            }
            var created = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            lock (gate) { clip = created; looping = loop; source = mono; sourceRate = wavRate; started = Stopwatch.GetTimestamp(); written = 0; }
            return created;
        }

        public static void End(string deviceName) { if (Known(deviceName)) lock (gate) clip = null; }

        public static bool IsRecording(string deviceName)
        {
            if (!Known(deviceName)) return false;
            Pump();
            lock (gate) return !ReferenceEquals(clip, null) && clip != null;
        }

        public static int GetPosition(string deviceName)
        {
            if (!Known(deviceName)) return 0;
            Pump();
            lock (gate) return ReferenceEquals(clip, null) ? 0 : (int)(written % clip.samples);
        }

        // Writes the frames that wall time has reached since Start (also called by the mixer thread).
        internal static void Pump()
        {
            lock (gate)
            {
                if (ReferenceEquals(clip, null)) return;
                if (clip == null) { clip = null; return; }
                int rate = clip.frequency, length = clip.samples;
                long due = (long)((Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency * rate);
                if (!looping) due = Math.Min(due, length);
                if (due - written > length) written = due - length;
                if (due <= written) return;
                var block = new float[due - written];
                double step = sourceRate / (double)rate;
                for (int i = 0; i < block.Length; i++)
                {
                    double at = (written + i) * step; long k = (long)at; float frac = (float)(at - k);
                    float a = k < source.Length ? source[k] : 0f, b = k + 1 < source.Length ? source[k + 1] : 0f;
                    block[i] = a + (b - a) * frac;
                }
                clip.SetData(block, (int)(written % length));
                written = due;
                if (!looping && written >= length) clip = null;
            }
        }
    }
}

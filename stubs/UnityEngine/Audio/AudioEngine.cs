// Stand-in for the Unity engine, written for this project: the audio mixer thread (sources -> filters -> listener -> speakers WAV), paced in real time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine.Audio
{
    internal static class AudioEngine
    {
        internal const int OutputRate = 48000, Channels = 2, BlockFrames = 1024, DeviceBuffers = 4;
        internal static readonly object Gate = new object();
        static long dspFrames;
        static volatile string outputPath;
        static volatile bool running, shutDown;
        static Thread thread;
        static Frame latest;
        static readonly Dictionary<Type, MethodInfo> filterMethods = new Dictionary<Type, MethodInfo>();

        internal static long DspFrames => Interlocked.Read(ref dspFrames);
        internal static string OutputPath { get => outputPath; set => outputPath = value; }

        sealed class Stage { internal Object Owner; internal Action<float[], int> Run; }
        sealed class Voice
        {
            internal AudioSource Source; internal float Volume, Pitch, Spatial, Min, Max; internal AudioRolloffMode Rolloff;
            internal bool Loop, IgnorePause; internal Vector3 Position; internal Stage[] Filters;
        }
        sealed class Frame
        {
            internal Voice[] Voices; internal bool HasListener, Pause; internal float Volume;
            internal Vector3 ListenerPosition, ListenerRight; internal Stage[] ListenerFilters = new Stage[0];
        }

        // Main thread, after LateUpdate: latch what the mixer uses until the next frame.
        internal static void Sync()
        {
            if (shutDown) return;
            var frame = new Frame { Volume = AudioListener.volume, Pause = AudioListener.pause };
            foreach (var listener in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
            {
                if (listener == null || !listener.enabled || !listener.gameObject.activeInHierarchy) continue;
                frame.HasListener = true; frame.ListenerPosition = listener.transform.position; frame.ListenerRight = listener.transform.right;
                frame.ListenerFilters = Stages(listener.gameObject);
                break;
            }
            var voices = new List<Voice>();
            foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (source == null || !source.enabled || !source.gameObject.activeInHierarchy) continue;
                voices.Add(new Voice
                {
                    Source = source, Volume = source.mute ? 0f : source.volume, Pitch = source.pitch, Spatial = source.spatialBlend,
                    Min = source.minDistance, Max = source.maxDistance, Rolloff = source.rolloffMode, Loop = source.loop,
                    IgnorePause = source.ignoreListenerPause, Position = source.transform.position, Filters = Stages(source.gameObject)
                });
            }
            frame.Voices = voices.ToArray();
            Volatile.Write(ref latest, frame);
            if (thread != null) return;
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "Audio mixer (engine stand-in)", Priority = ThreadPriority.AboveNormal };
            thread.Start();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
        }

        internal static void Shutdown()
        {
            shutDown = true; running = false;
            var mixer = thread;
            if (mixer != null && mixer != Thread.CurrentThread) mixer.Join(3000);
        }

        // Enabled filters of a GameObject in component order: OnAudioFilterRead behaviours and AudioReverbFilter.
        static Stage[] Stages(GameObject go)
        {
            var stages = new List<Stage>();
            foreach (var component in go.GetComponents<Component>())
            {
                if (component is AudioReverbFilter reverb)
                {
                    if (!reverb.enabled) continue;
                    var settings = reverb.Latch(OutputRate);
                    stages.Add(new Stage { Owner = reverb, Run = (data, channels) => reverb.Process(data, channels, settings) });
                }
                else if (component is MonoBehaviour behaviour && behaviour.enabled && FilterMethod(behaviour.GetType()) is MethodInfo method)
                    stages.Add(new Stage { Owner = behaviour, Run = (Action<float[], int>)method.CreateDelegate(typeof(Action<float[], int>), behaviour) });
            }
            return stages.ToArray();
        }

        static MethodInfo FilterMethod(Type type)
        {
            if (filterMethods.TryGetValue(type, out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            return filterMethods[type] = found;
        }

        static void Run()
        {
            var clock = Stopwatch.StartNew();
            long produced = 0; string failedPath = null;
            var mix = new float[BlockFrames * Channels]; var buffer = new float[BlockFrames * Channels];
            WavWriter speakers = null;
            try
            {
                while (running)
                {
                    long due = (long)(clock.Elapsed.TotalSeconds * OutputRate);
                    // After a stall the device has underrun: the missed time is lost, and only its queue of DSP buffers is refilled at once.
                    if (due - produced > DeviceBuffers * BlockFrames) produced = due - DeviceBuffers * BlockFrames;
                    if (due < produced) { Thread.Sleep(Math.Max(1, (int)((produced - due) * 1000 / OutputRate))); continue; }
                    Microphone.Pump();
                    Render(mix, buffer);
                    string path = outputPath;
                    if (speakers?.Path != path && path != failedPath)
                    {
                        speakers?.Dispose(); speakers = null;
                        if (!string.IsNullOrEmpty(path))
                            try { speakers = new WavWriter(path, Channels, OutputRate); }
                            catch (Exception e) { failedPath = path; Debug.LogError("Speakers could not open " + path + ": " + e.Message); }
                    }
                    speakers?.Write(mix, mix.Length);
                    produced += BlockFrames; Interlocked.Add(ref dspFrames, BlockFrames);
                }
            }
            finally { speakers?.Dispose(); }
        }

        static void Render(float[] mix, float[] buffer)
        {
            Array.Clear(mix, 0, mix.Length);
            var frame = Volatile.Read(ref latest);
            if (frame == null) return;
            long blockStart = DspFrames;
            foreach (var voice in frame.Voices)
            {
                Array.Clear(buffer, 0, buffer.Length);
                if (voice.Source == null || !Sound(voice, frame, buffer, blockStart)) continue;
                Filter(voice.Filters, buffer);
                for (int i = 0; i < mix.Length; i++) mix[i] += buffer[i];
            }
            if (!frame.HasListener) { Array.Clear(mix, 0, mix.Length); return; }
            for (int i = 0; i < mix.Length; i++) mix[i] *= frame.Volume;
            Filter(frame.ListenerFilters, mix);
        }

        static void Filter(Stage[] stages, float[] data)
        {
            foreach (var stage in stages)
            {
                if (stage.Owner == null) continue;
                try { stage.Run(data, Channels); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Adds the source's clip (and one-shots) at its play position into buffer; false when it is not sounding.
        static bool Sound(Voice v, Frame frame, float[] buffer, long blockStart)
        {
            float left = v.Volume, right = v.Volume;
            if (v.Spatial > 0f && frame.HasListener)
            {
                Vector3 offset = v.Position - frame.ListenerPosition; float distance = offset.magnitude;
                float min = Math.Max(v.Min, 1e-6f), max = Math.Max(v.Max, min), gain;
                // Only Linear gets its own curve: AudioRolloffMode.Custom falls to the logarithmic
                // branch below, whereas Unity follows the source's custom rolloff curve.
                if (v.Rolloff == AudioRolloffMode.Linear) gain = distance <= min ? 1f : distance >= max ? 0f : (max - distance) / (max - min);
                else gain = min / Mathf.Clamp(distance, min, max);
                float pan = distance > 1e-4f ? Mathf.Clamp(Vector3.Dot(offset / distance, frame.ListenerRight), -1f, 1f) : 0f;
                left *= 1f - v.Spatial + v.Spatial * gain * (pan > 0f ? 1f - pan : 1f);
                right *= 1f - v.Spatial + v.Spatial * gain * (pan < 0f ? 1f + pan : 1f);
            }
            // No Doppler shift is applied here; the pitch comes only from the source's pitch
            // setting, while Unity also shifts it by a moving source's dopplerLevel.
            var s = v.Source;
            lock (Gate)
            {
                if (s.Paused || (frame.Pause && !v.IgnorePause)) return false;
                bool sounding = false;
                var clip = s.clip;
                if (s.Playing && clip != null)
                {
                    int first = (int)Math.Clamp(s.StartFrame - blockStart, 0, BlockFrames);
                    if (first < BlockFrames)
                    {
                        sounding = true;
                        if (Read(clip, ref s.Position, v.Pitch, v.Loop, buffer, first, left, right)) { s.Playing = false; s.Position = 0; }
                    }
                }
                for (int i = s.OneShots.Count - 1; i >= 0; i--)
                {
                    var shot = s.OneShots[i]; sounding = true;
                    if (shot.Clip == null || Read(shot.Clip, ref shot.Position, v.Pitch, false, buffer, 0, left * shot.Scale, right * shot.Scale)) s.OneShots.RemoveAt(i);
                }
                return sounding;
            }
        }

        // Resamples clip frames (linear interpolation, pitch) into stereo; true when a non-looping clip has ended.
        static bool Read(AudioClip clip, ref double position, float pitch, bool loop, float[] buffer, int first, float left, float right)
        {
            lock (clip.Sync)
            {
                float[] data = clip.Data; int channels = clip.channels; long length = clip.samples;
                double step = clip.frequency * (double)pitch / OutputRate;
                for (int i = first; i < BlockFrames; i++)
                {
                    if (position >= length || position < 0)
                    {
                        if (!loop) return true;
                        position %= length; if (position < 0) position += length;
                    }
                    long k = (long)position, next = k + 1 < length ? k + 1 : loop ? 0 : -1; float frac = (float)(position - k);
                    for (int c = 0; c < Channels; c++)
                    {
                        int from = Math.Min(c, channels - 1);
                        float a = data[k * channels + from], b = next < 0 ? 0f : data[next * channels + from];
                        buffer[i * Channels + c] += (a + (b - a) * frac) * (c == 0 ? left : right);
                    }
                    position += step;
                }
                if (loop && (position >= length || position < 0)) { position %= length; if (position < 0) position += length; }
                return !loop && (position >= length || position < 0);
            }
        }
    }
}

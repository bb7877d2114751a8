// Stand-in for the Unity engine, written for this project: AudioSource (play state shared with the mixer thread) and AudioRolloffMode.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioSource : Behaviour
    {
        internal sealed class OneShot { internal AudioClip Clip; internal double Position; internal float Scale; }

        // Play state below is guarded by AudioEngine.Gate: the mixer thread advances it.
        AudioClip current;
        internal bool Playing, Paused;
        internal double Position;
        internal long StartFrame;
        internal List<OneShot> OneShots = new List<OneShot>();

        float vol = 1f, blend, tone = 1f;
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public float pitch { get => tone; set => tone = Mathf.Clamp(value, -3f, 3f); }
        public float dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute, ignoreListenerPause, playOnAwake = true;
        public int priority = 128;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        public AudioClip clip
        {
            get => current;
            set { lock (AudioEngine.Gate) { if (ReferenceEquals(current, value)) return; current = value; Playing = Paused = false; Position = 0; } }
        }

        /// <summary>
        /// This is always false in this stub. In Unity it is true while the source is playing but
        /// the engine has culled it so it is not heard, for instance when there are more sources
        /// than real voices.
        /// </summary>
        public bool isVirtual => false;

        public bool isPlaying { get { lock (AudioEngine.Gate) return (Playing && !Paused && !ReferenceEquals(current, null)) || OneShots.Count > 0; } }

        public int timeSamples
        {
            get { lock (AudioEngine.Gate) return (int)Position; }
            set
            {
                lock (AudioEngine.Gate)
                {
                    int length = current == null ? 0 : current.samples;
                    Position = length == 0 ? 0 : Math.Clamp(value, 0, length - 1);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() => Begin(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDelayed(float delay) => Begin(AudioEngine.DspFrames + (long)(Math.Max(0f, delay) * AudioEngine.OutputRate));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayScheduled(double time) => Begin((long)(Math.Max(0.0, time) * AudioEngine.OutputRate));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) => Shot(clip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) => Shot(clip, volumeScale);

        bool Playable()
        {
            if (enabled && gameObject.activeInHierarchy) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        void Shot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (Playable()) lock (AudioEngine.Gate) OneShots.Add(new OneShot { Clip = clip, Scale = volumeScale });
        }

        void Begin(long startFrame)
        {
            if (!Playable()) return;
            lock (AudioEngine.Gate)
            {
                if (ReferenceEquals(current, null)) return;
                if (Playing && !Paused) Position = 0;
                Playing = true; Paused = false; StartFrame = startFrame;
            }
        }

        public void Stop() { lock (AudioEngine.Gate) { Playing = Paused = false; Position = 0; OneShots.Clear(); } }
        public void Pause() { lock (AudioEngine.Gate) Paused = Playing || OneShots.Count > 0; }
        public void UnPause() { lock (AudioEngine.Gate) Paused = false; }

        // As in the engine: enabling plays when playOnAwake, disabling or destroying stops, a copy starts silent.
        internal override void OnEngineEnabled() { if (playOnAwake && !ReferenceEquals(current, null)) Play(); }
        internal override void OnEngineDisabled() => Stop();
        internal override void OnEngineDestroyed() => Stop();
        internal override void OnEngineAdded() { lock (AudioEngine.Gate) { OneShots = new List<OneShot>(); Playing = Paused = false; Position = 0; } }
    }
}

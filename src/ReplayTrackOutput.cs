/*
 * Feeds decoded PCM from a reader into a looping one-second AudioClip held for an AudioSource,
 * keeping it aligned with replay time. Synchronize is called repeatedly: it maps replay time
 * through TimeOffset and Speed and unwraps the source's playhead across ring loops. It restarts on
 * a state, speed or drift change, then tops up about half a second ahead in 1024-frame chunks
 * through an optional voice gain. CreateClip sets up the buffers and clip that Synchronize needs.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace RepoReplay
{
    public sealed class ReplayTrackOutput : MonoBehaviour
    {
        internal ReplayPcmReadBank.Reader Reader;
        internal AudioClip StreamClip;
        internal volatile bool Playing;
        internal float Speed = 1f;
        internal double TimeOffset;
        /// <summary>
        /// Source time, in seconds, that ring frame zero of the current run maps to; set on each
        /// restart.
        /// </summary>
        private double anchor;
        private double cursor;
        internal int OutputRate;
        private int sourceChannels, ringFrames, lastHead;
        /// <summary>
        /// epoch counts frames from ring wraps already played, and written counts frames filled
        /// since the last restart, both on the unwrapped timeline.
        /// </summary>
        private long epoch, written;
        private bool primed;
        private AudioSource source;
        private float[] chunk, clear;
        private ReplayVoiceGain voiceGain;
        private bool gainDirty;
        private long renderedFrames;
        private float peak;

        internal long RenderedFrames { get { return Interlocked.Read(ref renderedFrames); } }
        internal float Peak { get { return Volatile.Read(ref peak); } }
        internal float AppliedVoiceGainDb { get { return voiceGain == null ? 0 : voiceGain.AppliedGainDb; } }
        internal void ConfigureVoiceGain(float boostDb, float extraGain = 1)
        {
            if (voiceGain == null)
            {
                voiceGain = new ReplayVoiceGain();
                voiceGain.Configure(boostDb, extraGain);
                voiceGain.Reset();
                gainDirty = true;
                return;
            }
            var old = voiceGain.RequestedGain;
            voiceGain.Configure(boostDb, extraGain);
            // A change under 0.0001 in linear gain does not force already written audio to be
            // redone.
            if (Math.Abs(old - voiceGain.RequestedGain) > .0001f) gainDirty = true;
        }
        internal bool Synchronize(double time, bool playing, float speed, bool force = false)
        {
            time = Math.Max(0, time);
            var nextSpeed = Mathf.Clamp(speed, .1f, 4);
            var offsetTime = time - TimeOffset;
            if (Reader != null) Reader.Request(Math.Max(0, offsetTime));
            var speedChanged = Math.Abs(Speed - nextSpeed) > .0001f;
            var restart = force || Playing != playing || speedChanged;
            Speed = nextSpeed;
            Playing = playing;
            if (StreamClip == null || source == null || Reader == null) return false;
            if (!playing)
            {
                source.Stop();
                primed = false;
                cursor = offsetTime;
                return false;
            }

            long read = 0;
            if (primed && source.isPlaying)
            {
                // timeSamples loops within the one-second clip, so a drop in it means one wrap and
                // adds a ring length to the epoch.
                var head = source.timeSamples; if (head < lastHead) epoch += ringFrames; lastHead = head;
                read = epoch + head;
                cursor = anchor + read / (double)OutputRate * Speed;
                // More than 0.18 s of drift between the requested time and the audible position
                // forces a restart.
                restart = restart || Math.Abs(offsetTime - cursor) > .18;
            }
            else restart = true;
            if (restart)
            {
                source.Stop(); primed = false; anchor = offsetTime; cursor = offsetTime; epoch = written = lastHead = 0; read = 0;
                if (voiceGain != null) voiceGain.Reset();
                gainDirty = false;
                // A restart needs a bit over half a second of source audio, scaled by Speed, to be
                // ready; until then the source stays stopped.
                if (!Reader.Covers(anchor, anchor + .52 * Speed)) return false;
                Array.Clear(clear, 0, clear.Length); StreamClip.SetData(clear, 0); source.timeSamples = 0;
            }
            // Keeps half a second of output ahead of the playhead; at 48000 Hz with read 0 the
            // loop stops at 24576 frames, after 24 chunks.
            var target = read + OutputRate / 2;
            if (gainDirty && primed)
            {
                // Rewrite only the unplayed future; committed audio keeps its original entry gain.
                written = Math.Min(written, read + 1024);
                gainDirty = false;
            }
            // When the needed data is not ready, the call writes nothing and reports whether an
            // earlier fill already primed the buffer.
            if (!Reader.Covers(anchor + written / (double)OutputRate * Speed, anchor + (double)(target + 1024) / OutputRate * Speed)) return primed;
            while (written < target)
            {
                var frame = anchor + written / (double)OutputRate * Speed; Reader.Copy(frame, Speed, OutputRate, chunk);
                if (voiceGain != null) voiceGain.Process(chunk, sourceChannels, OutputRate);
                // Frames land at written modulo the ring length, so the clip works as a circular
                // buffer.
                if (!StreamClip.SetData(chunk, (int)(written % ringFrames))) return false;
                var chunkPeak = 0f; for (var i = 0; i < chunk.Length; i++) chunkPeak = Math.Max(chunkPeak, Math.Abs(chunk[i]));
                // peak is only ever raised here.
                peak = Math.Max(peak, chunkPeak); renderedFrames += 1024; written += 1024;
            }
            primed = true;
            return true;
        }
        internal void CreateClip(string name)
        {
            sourceChannels = Reader == null ? 1 : Reader.Channels;
            // The ring holds exactly one second of output frames.
            ringFrames = OutputRate;
            source = GetComponent<AudioSource>();
            chunk = new float[1024 * sourceChannels]; clear = new float[ringFrames * sourceChannels];
            StreamClip = AudioClip.Create(name, ringFrames, sourceChannels, OutputRate, false);
        }
        internal void ReleaseClip()
        {
            if (StreamClip == null) return;
            if (source != null) { source.Stop(); source.clip = null; }
            if (StreamClip != null) Destroy(StreamClip);
            StreamClip = null; primed = false; chunk = clear = null;
        }
        private void OnDestroy() { ReleaseClip(); }
    }
}

/*
 * Records the game's non-voice audio sources during a session and plays them back as positioned,
 * streamed tracks alongside a replay. Recording hooks the managed AudioSource play methods and
 * also scans the scene twice a second. Each source's GameObject becomes a Track, with a tap
 * component that feeds PCM into a shared archive sink and a list of sampled poses (position,
 * volume, pitch, distances). StopRecording closes the archive and writes a binary ".spatial"
 * manifest beside the replay. StartPlaybackIncremental reads that manifest back, building one
 * streaming AudioSource per track that has a WAV file. TickPlayback and SeekPlayback then drive
 * those sources from the replay clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay
{
    public sealed class ReplaySpatialAudio : MonoBehaviour
    {
        /// <summary>
        /// Instance that the static Harmony prefix forwards to; written with Volatile.Write and
        /// read with Volatile.Read, and cleared only by the instance that set it.
        /// </summary>
        private static ReplaySpatialAudio active;
        /// <summary>
        /// Tracks keyed by GameObject instance id, so all AudioSources on one object share one
        /// track.
        /// </summary>
        private readonly Dictionary<int, Track> byObject = new Dictionary<int, Track>();
        private readonly List<Track> tracks = new List<Track>();
        /// <summary>
        /// Instance ids of voice-chat source objects, rebuilt on every discovery pass; Attach and
        /// IsVoice consult it to keep voice out of the recording.
        /// </summary>
        private readonly HashSet<int> voiceObjects = new HashSet<int>();
        /// <summary>
        /// Ids of source objects that also carry an AudioListener; only their count is stored in
        /// the manifest.
        /// </summary>
        private readonly HashSet<int> skippedListenerObjects = new HashSet<int>();
        /// <summary>
        /// Scene sources paused when playback starts, so that StopPlayback can resume them.
        /// </summary>
        private readonly List<AudioSource> pausedSources = new List<AudioSource>();
        private readonly ReplayRoomAcoustics acoustics = new ReplayRoomAcoustics();
        private ReplayPcmArchive archive;
        private ReplayPcmReadBank readers;
        private Transform cameraTransform;
        private string path;
        private long origin;
        /// <summary>
        /// Unscaled-time deadlines: nextScan throttles TickRecording to one pass every 0.05 s, and
        /// nextDiscovery gates the scene-wide scan to one every 0.5 s.
        /// </summary>
        private float nextScan, nextDiscovery;
        private double maxTickMs;
        private int outputRate, managedHooks, groupedTracks;
        private bool initialized, playback, sourceLimitReached;
        private Type nativeVoiceType, nativeSpeakerType;
        /// <summary>
        /// Volatile because the Harmony prefix and Capture read it outside the methods that set it.
        /// </summary>
        private volatile bool recording;
        private float volume = 1f;
        public bool HasTracks { get; private set; }
        public string Status { get; private set; } = "Spatial game audio idle";
        public int TrackCount { get { return tracks.Count; } }
        internal string RecordingIssue { get { return sourceLimitReached ? "Too many concurrent audio sources" : archive?.Error; } }
        public int ManagedPlaybackHooks { get { return managedHooks; } }
        public double MaxRecordingTickMilliseconds { get { return maxTickMs; } }
        /// <summary>
        /// Sums every sink's frame counter through Interlocked.Read, because the counter is 64-bit
        /// and is updated by writers outside this loop.
        /// </summary>
        public long CapturedFrames { get { long v = 0; foreach (Track t in tracks) if (t.Sink != null) v += Interlocked.Read(ref t.Sink.Frames); return v; } }
        public float CapturedPeak { get { float v = 0f; foreach (Track t in tracks) v = Math.Max(v, t.Sink?.Peak ?? 0f); return v; } }
        public long RenderedFrames { get { long v = 0; foreach (Track t in tracks) v += t.Output?.RenderedFrames ?? 0L; return v; } }
        public float RenderedPeak { get { float v = 0f; foreach (Track t in tracks) v = Math.Max(v, t.Output?.Peak ?? 0f); return v; } }
        public float Volume
        {
            get { return volume; }
            // NaN falls back to full volume, then the value is clamped to 0..2; for example 3.5
            // becomes 2 and -1 becomes 0.
            set { volume = Mathf.Clamp(float.IsNaN(value) ? 1f : value, 0f, 2f); }
        }
        /// <summary>
        /// This and the next three lookups find the track by the source's GameObject id; a null
        /// source or an unknown object returns 0, 0, null or 0 seconds.
        /// </summary>
        internal float CapturePeakFor(AudioSource source)
        {
            Track track;
            return source != null && byObject.TryGetValue(source.gameObject.GetInstanceID(), out track) ? track.Sink.Peak : 0f;
        }
        internal long CaptureFramesFor(AudioSource source)
        {
            Track track;
            return source != null && byObject.TryGetValue(source.gameObject.GetInstanceID(), out track) ? Interlocked.Read(ref track.Sink.Frames) : 0L;
        }
        internal string CapturePathFor(AudioSource source)
        {
            Track track;
            return source != null && byObject.TryGetValue(source.gameObject.GetInstanceID(), out track) ? track.Sink.Path : null;
        }
        internal double CaptureStartFor(AudioSource source)
        {
            Track track;
            return source != null && byObject.TryGetValue(source.gameObject.GetInstanceID(), out track) ? track.Sink.StartSeconds : 0;
        }

        /// <summary>
        /// Runs once per instance; later calls and a null Harmony instance do nothing.
        /// </summary>
        public void Initialize(Harmony harmony)
        {
            if (initialized || harmony == null) return;
            initialized = true;
            nativeVoiceType = AccessTools.TypeByName("PlayerVoiceChat");
            nativeSpeakerType = AccessTools.TypeByName("Photon.Voice.Unity.Speaker");
            // Only public instance methods declared on AudioSource itself and named Play,
            // PlayOneShot, PlayDelayed or PlayScheduled are patched, including every overload of
            // each. Methods with no method body are skipped. A failed patch only updates Status,
            // and managedHooks counts the patches that succeeded.
            foreach (MethodInfo method in typeof(AudioSource).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (method.Name != "Play" && method.Name != "PlayOneShot" && method.Name != "PlayDelayed" && method.Name != "PlayScheduled") continue;
                MethodBody body;
                try { body = method.GetMethodBody(); } catch { continue; }
                if (body == null) continue;
                try
                {
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(ReplaySpatialAudio), nameof(BeforePlay)));
                    managedHooks++;
                }
                catch (Exception e) { Status = "Managed source hook: " + e.Message; }
            }
        }

        /// <summary>
        /// Harmony prefix, so it runs before the game's play call goes through. While recording it
        /// attaches the source and forces a pose, so a sound gets a starting pose even if it is
        /// short-lived and finishes between scans.
        /// </summary>
        private static void BeforePlay(AudioSource __instance)
        {
            ReplaySpatialAudio owner = Volatile.Read(ref active);
            if (owner == null || !owner.recording || __instance == null) return;
            owner.Attach(__instance, true);
        }

        /// <summary>
        /// Stops any recording or playback first, then resets all per-session state. A non-positive
        /// originTicks falls back to the current Stopwatch timestamp, and every pose and PCM stamp
        /// is measured from this origin.
        /// </summary>
        public void StartRecording(string replayPath, long originTicks)
        {
            StopRecording();
            StopPlayback();
            if (string.IsNullOrEmpty(replayPath)) throw new ArgumentException("Replay path required");
            path = replayPath;
            origin = originTicks > 0 ? originTicks : Stopwatch.GetTimestamp();
            outputRate = AudioSettings.outputSampleRate;
            sourceLimitReached = false;
            tracks.Clear(); byObject.Clear(); voiceObjects.Clear(); skippedListenerObjects.Clear();
            groupedTracks = 0;
            archive = new ReplayPcmArchive(origin);
            recording = true;
            // Publishes this instance to the play-method prefix only after the archive and the
            // cleared collections are ready.
            Volatile.Write(ref active, this);
            nextScan = nextDiscovery = 0f; maxTickMs = 0; HasTracks = false;
            acoustics.Capture();
            // Runs an immediate first pass; nextDiscovery is 0, so this pass also scans the scene.
            TickRecording();
        }

        public void TickRecording()
        {
            if (!recording || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.05f;
            long before = Stopwatch.GetTimestamp();
            outputRate = AudioSettings.outputSampleRate;
            // On discovery passes, voice objects are recomputed and every enabled, active and
            // currently playing source in the scene is attached. Inactive objects are included in
            // the search but are then filtered out by activeInHierarchy.
            bool discovery = Time.unscaledTime >= nextDiscovery;
            if (discovery)
            {
                nextDiscovery = Time.unscaledTime + 0.5f;
                RefreshVoiceObjects();
                foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (source != null && source.enabled && source.gameObject.activeInHierarchy && source.isPlaying) Attach(source, false);
            }
            // Seconds since origin; for example, 1.5 × Frequency ticks after origin gives 1.5.
            float time = (float)((Stopwatch.GetTimestamp() - origin) / (double)Stopwatch.Frequency);
            foreach (Track track in tracks)
            {
                // Tracks whose GameObject is destroyed are not sampled; Attach can later hand
                // their slot to a new object.
                if (track.Native == null) continue;
                // A source that has become voice since it was attached is marked Excluded and
                // loses its tap. Excluded tracks are left out of the manifest and are never reused
                // as slots.
                if (discovery && IsVoice(track.Native))
                {
                    track.Excluded = true;
                    if (track.Tap != null) { track.Tap.Owner = null; UnityEngine.Object.Destroy(track.Tap); track.Tap = null; }
                    continue;
                }
                Snapshot(track, time, false);
            }
            // The local "active" shadows the static field and counts tracks that have captured any
            // frames.
            long dropped = 0; int active = 0;
            foreach (Track track in tracks)
            { dropped += Interlocked.Read(ref track.Sink.Dropped); if (Interlocked.Read(ref track.Sink.Frames) > 0) active++; }
            Status = "Game source audio: " + active + " tracks; grouped " + groupedTracks + "; skipped listener groups " + skippedListenerObjects.Count + "; dropped " + dropped;
            if (archive.Error != null) Status += "; " + archive.Error;
            // Keeps the slowest pass seen, in milliseconds, which MaxRecordingTickMilliseconds
            // exposes.
            maxTickMs = Math.Max(maxTickMs, (Stopwatch.GetTimestamp() - before) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Collects the AudioSources referenced by each voice-chat component directly, and through
        /// its "localVoicePlaybackProcessor" and "microphoneSource" members, by their object ids.
        /// </summary>
        private void RefreshVoiceObjects()
        {
            voiceObjects.Clear();
            Type voice = nativeVoiceType;
            if (voice == null) return;
            foreach (UnityEngine.Object instance in UnityEngine.Object.FindObjectsByType(voice, FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Component component = instance as Component;
                if (component == null) continue;
                AudioSource source = ReplayVoice.Read(component, "audioSource") as AudioSource;
                if (source != null) voiceObjects.Add(source.gameObject.GetInstanceID());
                source = ReplayVoice.Read(ReplayVoice.Read(component, "localVoicePlaybackProcessor"), "audioSource") as AudioSource;
                if (source != null) voiceObjects.Add(source.gameObject.GetInstanceID());
                source = ReplayVoice.Read(ReplayVoice.Read(component, "microphoneSource"), "audioSource") as AudioSource;
                if (source != null) voiceObjects.Add(source.gameObject.GetInstanceID());
            }
        }

        /// <summary>
        /// An object counts as voice if it is in the refreshed set or if it carries the speaker or
        /// voice-chat component itself.
        /// </summary>
        private bool IsVoice(GameObject go)
        {
            if (voiceObjects.Contains(go.GetInstanceID())) return true;
            return nativeSpeakerType != null && go.GetComponent(nativeSpeakerType) != null ||
                   nativeVoiceType != null && go.GetComponent(nativeVoiceType) != null;
        }

        private void Attach(AudioSource source, bool beforePlay)
        {
            // Objects named with the "RepoReplay." prefix are this system's own playback objects
            // and are never recorded.
            if (source == null || source.gameObject.name.StartsWith("RepoReplay.", StringComparison.Ordinal)) return;
            GameObject go = source.gameObject;
            int id = go.GetInstanceID();
            if (IsVoice(go)) return;
            if (go.GetComponent<AudioListener>() != null) { skippedListenerObjects.Add(id); return; }
            Track track;
            // A new track is needed when the id is unknown or when the stored track's object no
            // longer matches this live object.
            if (!byObject.TryGetValue(id, out track) || track.Native != go)
            {
                Track replacement = null;
                // Reuses the first slot whose object is destroyed, which is not excluded and whose
                // sink has no error. The new track inherits that slot's Id, WAV file, sink and
                // pose list, so one sink can hold audio from several objects in sequence.
                foreach (Track old in tracks)
                    if (old.Native == null && !old.Excluded && old.Sink.Error == null) { replacement = old; break; }
                // When no slot is free and the list has reached int.MaxValue entries, the source
                // is not recorded and RecordingIssue reports the limit.
                if (replacement == null && tracks.Count >= int.MaxValue)
                {
                    sourceLimitReached = true;
                    Status = "Spatial audio concurrent source limit reached";
                    return;
                }
                ReplayResources.EnsureMemory(65536L);
                // Every AudioSource on the object is grouped under one track; the source passed in
                // becomes the representative for pose data.
                AudioSource[] sources = go.GetComponents<AudioSource>();
                bool grouped = sources.Length > 1;
                // File names number by the current track count; for example "game.rep" with three
                // tracks gives "game.rep.s0003.wav".
                track = new Track
                {
                    Id = replacement != null ? replacement.Id : tracks.Count,
                    SourceId = id,
                    Native = go,
                    Representative = source,
                    GroupSources = sources,
                    Name = go.name,
                    File = Path.GetFileName(path) + ".s" + tracks.Count.ToString("D4") + ".wav",
                    Grouped = grouped,
                    Loop = source.loop,
                    Rolloff = (int)source.rolloffMode
                };
                if (replacement != null)
                {
                    // The old track stops accepting PCM, its tap is detached and destroyed, and
                    // its id mapping is dropped before the new track takes over its index.
                    replacement.AcceptPCM = false;
                    if (replacement.Tap != null) { replacement.Tap.Owner = null; UnityEngine.Object.Destroy(replacement.Tap); }
                    byObject.Remove(replacement.SourceId);
                    track.File = replacement.File;
                    track.Sink = replacement.Sink; track.Poses = replacement.Poses;
                }
                else track.Sink = archive.Add(Path.Combine(Path.GetDirectoryName(path) ?? "", track.File), true);
                track.Tap = go.AddComponent<SpatialAudioTap>();
                track.Tap.Owner = this; track.Tap.Track = track;
                // A reused slot keeps its list position because Id equals the index it was first
                // added at.
                if (replacement == null) tracks.Add(track); else tracks[track.Id] = track;
                byObject.Add(id, track);
                if (grouped) groupedTracks++;
            }
            // Calls from the play hook force a pose and mark the track playing even though
            // isPlaying is not yet true; scans record only real state.
            if (beforePlay) Snapshot(track, (float)((Stopwatch.GetTimestamp() - origin) / (double)Stopwatch.Frequency), true);
            else Snapshot(track, (float)((Stopwatch.GetTimestamp() - origin) / (double)Stopwatch.Frequency), false);
        }

        /// <summary>
        /// Builds one pose from the representative source. For grouped tracks, any playing member
        /// marks the track playing, and the loudest unmuted member sets the volume. The playing
        /// state also gates PCM capture through AcceptPCM.
        /// </summary>
        private void Snapshot(Track track, float time, bool force)
        {
            AudioSource source = track.Representative;
            if (source == null) return;
            bool playing = force || source.isPlaying;
            float volume = source.mute ? 0f : source.volume;
            if (track.Grouped)
                foreach (AudioSource other in track.GroupSources)
                    if (other != null && other.isPlaying)
                    {
                        playing = true;
                        if (!other.mute) volume = Math.Max(volume, other.volume);
                    }
            track.AcceptPCM = playing;
            ReplaySoundPose pose = new ReplaySoundPose
            {
                Time = time,
                Position = source.transform.position,
                Volume = playing ? volume : 0f, Pitch = source.pitch, Spatial = source.spatialBlend,
                Min = source.minDistance, Max = source.maxDistance
            };
            // Emit key changes only.
            if (!force && track.Poses.Count > 0)
            {
                ReplaySoundPose last = track.Poses[track.Poses.Count - 1];
                if (time - last.Time < 1f && (pose.Position - last.Position).sqrMagnitude < 0.0001f &&
                    Math.Abs(pose.Volume - last.Volume) < 0.002f && Math.Abs(pose.Pitch - last.Pitch) < 0.002f &&
                    Math.Abs(pose.Spatial - last.Spatial) < 0.002f && Math.Abs(pose.Min - last.Min) < 0.01f &&
                    Math.Abs(pose.Max - last.Max) < 0.01f) return;
            }
            track.Poses.Add(pose);
            track.LastSnapshot = time;
        }

        /// <summary>
        /// Receives PCM for a track from its tap. Nothing is stored while recording is off, while
        /// the track is not accepting PCM, or when the output rate is below 8000 Hz. The stamp
        /// covers samples.Length / channels frames; for example, 2048 interleaved stereo samples
        /// give 1024 frames.
        /// </summary>
        internal void Capture(Track track, float[] samples, int channels)
        {
            if (!recording || track == null || !track.AcceptPCM) return;
            int rate = outputRate;
            if (rate < 8000) return;
            long stamp = track.Clock.Stamp(samples.Length / channels, rate, Stopwatch.GetTimestamp(), track.Grouped);
            archive?.Push(track.Sink, samples, channels, rate, stamp);
        }

        /// <summary>
        /// Does nothing when recording is off and no archive exists. Otherwise it re-checks voice
        /// status, destroys all taps and disposes the archive before deciding whether any track is
        /// worth saving.
        /// </summary>
        public void StopRecording()
        {
            if (!recording && archive == null) return;
            recording = false;
            if (ReferenceEquals(active, this)) Volatile.Write(ref active, null);
            foreach (Track track in tracks)
            {
                if (track.Native != null && IsVoice(track.Native)) track.Excluded = true;
                if (track.Tap != null) { track.Tap.Owner = null; UnityEngine.Object.Destroy(track.Tap); track.Tap = null; }
            }
            archive?.Dispose();
            HasTracks = false;
            // Only tracks whose sink was published and which are not excluded make the recording
            // worth a manifest.
            foreach (Track t in tracks) if (t.Sink.Published && !t.Excluded) HasTracks = true;
            if (HasTracks)
            {
                // A failed manifest write is reported in Status and clears HasTracks rather than
                // throwing.
                try { Save(); Status = "Spatial game audio saved; " + tracks.Count + " source groups"; }
                catch (Exception e) { HasTracks = false; Status = "Spatial audio manifest: " + e.Message; }
            }
            else Status = "No nonvoice source PCM captured";
            if (archive?.Error != null) Status += "; " + archive.Error;
            archive = null;
        }

        /// <summary>
        /// Writes to a ".partial" file and renames it only when complete; an existing manifest or
        /// partial file is refused. The layout is magic, version 3, track count, then per track the
        /// name, file, grouped, loop, rolloff, start seconds and poses, then acoustics,
        /// skipped-listener count and grouped count. StartPlaybackIncremental reads it in that
        /// order.
        /// </summary>
        private void Save()
        {
            string manifest = path + ".spatial";
            if (File.Exists(manifest) || File.Exists(manifest + ".partial")) throw new IOException("Spatial manifest already exists");
            using (FileStream stream = new FileStream(manifest + ".partial", FileMode.CreateNew, FileAccess.Write))
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(0x33534F52); w.Write(3);
                int count = 0;
                // The count is computed with the same filter the loop below uses, so the header
                // matches the records written.
                foreach (Track t in tracks) if (t.Sink.Published && !t.Excluded) count++;
                w.Write(count);
                foreach (Track t in tracks)
                {
                    if (!t.Sink.Published || t.Excluded) continue;
                    w.Write(t.Name ?? ""); w.Write(t.File); w.Write(t.Grouped); w.Write(t.Loop); w.Write(t.Rolloff);
                    w.Write(t.Sink.StartSeconds);
                    w.Write(t.Poses.Count); foreach (ReplaySoundPose pose in t.Poses) pose.Write(w);
                }
                acoustics.Write(w);
                w.Write(skippedListenerObjects.Count); w.Write(groupedTracks);
            }
            File.Move(manifest + ".partial", manifest);
        }

        public void StartPlayback(string replayPath, Func<int, Transform> ghostResolver, Transform camera)
        {
            // Drives the incremental loader to completion in one call; on any failure it tears
            // down the partial playback state and rethrows.
            IEnumerator step = StartPlaybackIncremental(replayPath, ghostResolver, camera);
            try { while (step.MoveNext()) {} }
            catch { StopPlayback(); throw; }
            finally { (step as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Yields once per track that has a WAV file, so a caller can spread loading over frames.
        /// Without a manifest, it leaves HasTracks false and sets a fallback status.
        /// </summary>
        public IEnumerator StartPlaybackIncremental(string replayPath, Func<int, Transform> ghostResolver, Transform camera)
        {
            StopRecording(); StopPlayback();
            path = replayPath; cameraTransform = camera; tracks.Clear(); HasTracks = false;
            string manifest = path + ".spatial";
            if (!File.Exists(manifest)) { Status = "No source audio: use legacy master fallback"; yield break; }
            readers = new ReplayPcmReadBank(); outputRate = AudioSettings.outputSampleRate;
            using (FileStream stream = File.OpenRead(manifest))
            using (BinaryReader r = new BinaryReader(stream))
            {
                if (r.ReadInt32() != 0x33534F52) throw new InvalidDataException("Invalid spatial audio manifest");
                // Version 2 and version 3 manifests share the same layout; only version 3 enables
                // volume-based activity gating through HasActivity.
                int version = r.ReadInt32(); if (version != 2 && version != 3) throw new InvalidDataException("Unsupported spatial audio manifest");
                int count = ReplaySoundPose.Count(r, int.MaxValue);
                for (int i = 0; i < count; i++)
                {
                    Track track = new Track { Id = i, Name = r.ReadString(), File = r.ReadString(), Grouped = r.ReadBoolean(), Loop = r.ReadBoolean(), Rolloff = r.ReadInt32() };
                    // The start offset must be finite, non-negative and within float range.
                    double storedStart = r.ReadDouble(); if (double.IsNaN(storedStart) || double.IsInfinity(storedStart) || storedStart < 0 || storedStart > float.MaxValue) throw new InvalidDataException("Invalid sound time offset");
                    track.StartSeconds = storedStart;
                    track.HasActivity = version >= 3;
                    int poseCount = ReplaySoundPose.Count(r, int.MaxValue);
                    for (int p = 0; p < poseCount; p++) track.Poses.Add(ReplaySoundPose.Read(r));
                    string wavPath = ReplaySoundPose.SafeSidecar(path, track.File);
                    // The track's record and poses are already read, so the stream stays aligned
                    // when its WAV is missing. The track is just left out, and later object names
                    // keep the manifest index i.
                    if (!File.Exists(wavPath)) continue;
                    ReplayPcmReadBank.Reader reader = readers.Add(wavPath);
                    GameObject go = new GameObject("RepoReplay.Source." + i, typeof(AudioSource));
                    go.transform.SetParent(transform, false);
                    // For example, a start of 12.5 s with 96000 frames at 48000 Hz gives an end of
                    // 14.5 s.
                    track.EndSeconds = storedStart + reader.Frames / (double)reader.Rate;
                    track.Playback = go.GetComponent<AudioSource>();
                    track.Playback.playOnAwake = false; track.Playback.loop = true;
                    track.Playback.dopplerLevel = 0f;
                    track.Playback.ignoreListenerPause = true; track.Playback.pitch = 1f;
                    // Stored rolloff values outside 0..2 fall back to Logarithmic.
                    track.Playback.rolloffMode = track.Rolloff < 0 || track.Rolloff > 2 ? AudioRolloffMode.Logarithmic : (AudioRolloffMode)track.Rolloff;
                    track.Output = go.AddComponent<ReplayTrackOutput>();
                    track.Output.Reader = reader; track.Output.OutputRate = outputRate;
                    track.Output.TimeOffset = storedStart;
                    track.Output.Synchronize(0, false, 1f, true);
                    track.Reverb = go.AddComponent<AudioReverbFilter>(); track.Reverb.enabled = false;
                    tracks.Add(track);
                    yield return null;
                }
                acoustics.Read(r);
                int skipped = r.ReadInt32(); groupedTracks = r.ReadInt32();
                // Any unread trailing bytes mark the manifest as invalid.
                if (skipped < 0 || groupedTracks < 0 || stream.Position != stream.Length) throw new InvalidDataException("Invalid spatial metadata");
                Status = "Spatial game audio: " + tracks.Count + " tracks; grouped " + groupedTracks + "; listener groups omitted " + skipped;
            }
            HasTracks = tracks.Count > 0; playback = HasTracks;
            if (HasTracks)
            {
                // Pauses every playing scene source except this system's own, so the replay audio
                // is heard alone; StopPlayback resumes them.
                AudioSource[] existing = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < existing.Length; i++)
                {
                    AudioSource source = existing[i];
                    if (source == null || source.gameObject.name.StartsWith("RepoReplay.", StringComparison.Ordinal)) continue;
                    if (!source.enabled || !source.isPlaying) continue;
                    source.Pause(); pausedSources.Add(source);
                }
            }
        }

        /// <summary>
        /// Places each track at the pose interpolated for the replay time and applies the global
        /// volume. A track is active while playing within 0.05 s of its start and end times; for
        /// example, a start of 12.5 makes it active from 12.45. Version 3 tracks also need a
        /// non-zero pose volume.
        /// </summary>
        public void TickPlayback(float time, bool playing, float speed)
        {
            if (!playback) return;
            foreach (Track track in tracks)
            {
                ReplaySoundPose pose = ReplaySoundPose.At(track.Poses, time);
                track.Playback.transform.position = pose.Position;
                track.Playback.volume = volume;
                track.Playback.spatialBlend = 0f;
                bool active = playing && time >= track.StartSeconds - 0.05 && time < track.EndSeconds + 0.05 && (!track.HasActivity || pose.Volume > 0.00001f);
                // Inactive tracks stop their output and source; once past the end by 0.1 s they
                // also release their stream clip, which is recreated on demand below.
                if (!active) { if (track.Output.Playing) track.Output.Synchronize(time, false, speed, false); if (track.Playback.isPlaying) track.Playback.Stop(); if (time > track.EndSeconds + 0.1) track.Output.ReleaseClip(); continue; }
                if (track.Output.StreamClip == null) { track.Output.CreateClip("RepoReplay.SourcePCM." + track.Id); track.Playback.clip = track.Output.StreamClip; }
                bool wasPlaying = track.Playback.isPlaying;
                // Playback is started only when Synchronize reports a start; the last argument is
                // true only if the source was not already playing.
                bool started = track.Output.Synchronize(time, true, speed, !wasPlaying);
                if (active && started && !track.Playback.isPlaying) track.Playback.Play();
                else if (!active && track.Playback.isPlaying) track.Playback.Stop();
                track.Reverb.enabled = false;
            }
            // Wakes the shared reader bank after outputs have synchronized.
            readers?.Wake();
        }

        /// <summary>
        /// Resynchronizes each output to the new time and keeps its current playing state and
        /// speed.
        /// </summary>
        public void SeekPlayback(float time)
        {
            foreach (Track track in tracks) track.Output?.Synchronize(time, track.Output.Playing, track.Output.Speed, true);
            readers?.Wake();
        }

        /// <summary>
        /// Destroys the playback objects and the reader bank. It resumes paused scene sources only
        /// if they are still enabled and active in the hierarchy, and forgets the rest.
        /// </summary>
        public void StopPlayback()
        {
            playback = false;
            foreach (Track t in tracks) if (t.Playback != null) { t.Output.Playing = false; t.Output.Reader = null; UnityEngine.Object.Destroy(t.Playback.gameObject); }
            readers?.Dispose(); readers = null;
            cameraTransform = null;
            foreach (AudioSource source in pausedSources) if (source != null && source.enabled && source.gameObject.activeInHierarchy) source.UnPause();
            pausedSources.Clear();
        }
        /// <summary>
        /// Ending the component ends both recording and playback, so taps, archive and reader bank
        /// are released.
        /// </summary>
        private void OnDestroy() { StopRecording(); StopPlayback(); }

        /// <summary>
        /// Shared by both modes: recording uses Native, Tap, Sink, Clock and AcceptPCM, while
        /// playback uses Playback, Output, Reverb, StartSeconds and EndSeconds.
        /// </summary>
        internal sealed class Track
        {
            internal int Id;
            internal int SourceId;
            internal string Name, File;
            internal GameObject Native;
            internal AudioSource Representative;
            internal AudioSource[] GroupSources;
            internal SpatialAudioTap Tap;
            internal ReplayPcmArchive.Sink Sink;
            internal bool Grouped, Loop, Excluded;
            /// <summary>
            /// Volatile because Capture reads it from the tap's callback while Snapshot updates it.
            /// </summary>
            internal volatile bool AcceptPCM;
            internal bool HasActivity;
            internal double StartSeconds, EndSeconds;
            internal int Rolloff;
            internal readonly ReplaySampleClock Clock = new ReplaySampleClock();
            internal List<ReplaySoundPose> Poses = new List<ReplaySoundPose>();
            internal float LastSnapshot = -1f;
            internal AudioSource Playback;
            internal ReplayTrackOutput Output;
            internal AudioReverbFilter Reverb;
        }
    }
}

/*
 * Records in-game voice into per-player PCM tracks while a replay is recorded, and plays those
 * tracks back as positioned 3D audio on replay ghosts. During recording, a Harmony prefix on the
 * remote speaker's frame method pushes decoded remote audio into the archive, and PollMicrophone
 * drains a Unity microphone ring for the local player. TickRecording rescans the voice components
 * every 0.1 s, refreshes anchors and appends position poses. StopRecording closes the archive and
 * writes a ".voices" manifest of published tracks, entity bindings, poses and room acoustics.
 * StartPlaybackIncremental reads that manifest back into one AudioSource and stream output per
 * track, which TickPlayback then moves, syncs and starts or stops each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay;

/// <summary>
/// Drives both recording and playback; it should never do both at once, because each start method
/// stops the other mode first.
/// </summary>
public sealed class ReplayVoice : MonoBehaviour {
   /// <summary>
   /// One entry per player key; the same player can collect several entity ids across
   /// registrations, and Bindings maps each id to that player's anchor path under the registered
   /// root.
   /// </summary>
   private sealed class Player {
      internal string Key;
      internal string Name;
      internal Transform Root;
      internal Transform Anchor;
      internal Component Avatar;
      /// <summary>
      /// Only the binding of this entity has its path refreshed on later ticks; bindings of older
      /// ids keep the path they were last given.
      /// </summary>
      internal int LatestEntity;
      internal bool Local;
      internal readonly List<int> Entities = new();
      internal readonly Dictionary<int, Binding> Bindings = new();
   }
   /// <summary>
   /// Path is a "/"-joined list of sibling indices from RecordRoot down to the anchor; Offset is a
   /// local offset applied with TransformPoint at playback; RecordRoot is used only while
   /// recording.
   /// </summary>
   private sealed class Binding { internal string Path; internal Vector3 Offset; internal Transform RecordRoot; }
   /// <summary>
   /// Holds the recording side (Sink, Clock, PlayoutDelay, Speaker, RecordAnchor) and the playback
   /// side (Output, Source, Reverb) of one audio stream; Rate and Channels start as 48000 mono
   /// until a scan or BeginMic sets them.
   /// </summary>
   private sealed class Track {
      internal string Key; internal string Name; internal string File;
      internal Player Player; internal ReplayPcmArchive.Sink Sink; internal long PlayoutDelay;
      internal readonly List<int> Entities = new();
      internal readonly Dictionary<int, Binding> Bindings = new();
      internal readonly List<ReplaySoundPose> Poses = new();
      internal readonly ReplaySampleClock Clock = new();
      internal bool Local; internal Component Native; internal Transform RecordAnchor;
      internal object Speaker; internal int Rate = 48000; internal int Channels = 1;
      internal ReplayTrackOutput Output; internal AudioSource Source; internal AudioReverbFilter Reverb;
      internal Vector3 Offset = new(0, 1.2f, 0);
   }
   /// <summary>
   /// Keys speaker objects by identity, so an overridden Equals or GetHashCode on Unity objects
   /// cannot merge two speakers or lose a lookup.
   /// </summary>
   private sealed class ReferenceComparer : IEqualityComparer<object> {
      internal static readonly ReferenceComparer Instance = new();
      public bool Equals(object a, object b) => ReferenceEquals(a, b);
      public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
   }
   /// <summary>
   /// Reflection cache per runtime type and member name; a null entry records a member that was not
   /// found, so the search is not repeated.
   /// </summary>
   private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> members = new();
   public bool HasTracks { get; private set; }
   public string Status { get; private set; } = "Voice idle";
   /// <summary>
   /// active is the instance the static hook feeds; it and remote are written with Volatile so the
   /// hook sees a fully built value.
   /// </summary>
   private static ReplayVoice active; private static Func<object, float[]> frameSamples; private static Func<object, bool> frameEnd;
   /// <summary>
   /// Replaced as a whole by each scan and never changed after it is published, so the hook reads a
   /// complete map.
   /// </summary>
   private Dictionary<object, Track> remote = new(ReferenceComparer.Instance);
   private readonly Dictionary<string, Player> players = new();
   private readonly List<Track> tracks = new();
   private ReplayPcmArchive archive; private ReplayPcmReadBank readers;
   private Func<int, Transform> resolve; private Transform cameraTransform; private AudioClip microphoneClip;
   private string microphoneDevice;
   private string path;
   private bool independentMicrophone = true, ownsMicrophone, playback, initialized;
   private volatile bool recording;
   /// <summary>
   /// origin, micStart and lastMicPoll are Stopwatch ticks; micFrames counts microphone frames
   /// pushed since micStart.
   /// </summary>
   private long origin, micStart, lastMicPoll, micFrames;
   private int micPosition, micRate, micChannels;
   private float[] micBuffer;
   private Track localTrack; private float nextScan, volume = 1f, remoteBoostDb, localBoostDb = 24f, mouthSensitivity = ReplayMouth.DefaultSensitivity;
   private string micStatus = "not started"; private static readonly string[] headFields = { "TTSTransform", "headLookAtTransform", "headUpTransform", "attachPointJawTop" };
   private readonly ReplayRoomAcoustics acoustics = new(); private readonly ReplayMouth mouths = new();
   /// <summary>
   /// Increased by NotifyPlaybackPoseApplied and handed to mouths.Apply with each playback tick.
   /// </summary>
   long playbackPoseRevision;
   private int hooks; private Type nativeVoiceType, sessionType;
   public bool IndependentMicrophone { get => independentMicrophone;
      // Turning the microphone off first drains what is pending in the ring, so audio captured so
      // far is kept before release.
      set { if (independentMicrophone == value) return; if (!value) { if (recording) PollMicrophone(); ReleaseMicrophone(); micStatus = "disabled by user"; } independentMicrophone = value; } }
   /// <summary>
   /// NaN becomes 1, then clamped to 0..2; at playback the part up to 1 goes to AudioSource.volume
   /// and anything above 1 goes to the gain stage, e.g. 1.5 gives source volume 1 and gain argument
   /// 1.5, while 0.5 gives 0.5 and 1.
   /// </summary>
   public float Volume { get => volume; set => volume = Mathf.Clamp(float.IsNaN(value) ? 1 : value, 0, 2); }
   public float LocalBoostDb { get => localBoostDb; set => localBoostDb = SafeBoost(value, 24); }
   public float RemoteBoostDb { get => remoteBoostDb; set => remoteBoostDb = SafeBoost(value, 0); }
   /// <summary>
   /// NaN or infinity falls back to the given default, other values clamp to 0..36 dB, e.g. 50
   /// becomes 36 and -3 becomes 0.
   /// </summary>
   private static float SafeBoost(float value, float fallback) => float.IsNaN(value) || float.IsInfinity(value)
      ? fallback : Mathf.Clamp(value, 0, 36);
   public float MouthSensitivity { get => mouthSensitivity;
      set => mouthSensitivity =
         float.IsNaN(value) || float.IsInfinity(value) ? ReplayMouth.DefaultSensitivity : Mathf.Clamp(value, 0f, 4f); }
   public long CapturedLocalFrames => localTrack?.Sink == null ? 0 : Interlocked.Read(ref localTrack.Sink.Frames);
   public float CapturedLocalPeak => localTrack?.Sink?.Peak ?? 0;
   public string MicrophoneStatus => micStatus;
   internal string RecordingIssue => archive?.Error;
   public int RemoteDecoderHooks => hooks;
   public long RenderedFrames { get { long n=0; foreach(Track t in tracks)n+=t.Output?.RenderedFrames??0; return n; } }
   public float RenderedPeak { get { float n=0; foreach(Track t in tracks)n=Math.Max(n,t.Output?.Peak??0); return n; } }
   /// <summary>
   /// Counts only remote tracks whose sink has received at least one frame, so speakers that were
   /// seen but stayed silent are left out.
   /// </summary>
   public int RemoteTrackCount { get { int n=0; foreach(Track t in tracks)if(!t.Local&&t.Sink!=null&&Interlocked.Read(ref t.Sink.Frames)>0)n++; return n; } }
   /// <summary>
   /// Runs once per instance; initialized is set before the lookups, so a missing speaker type or a
   /// method without an IL body is not retried. The frame's Buf and EndOfStream members are
   /// compiled into delegates, so the per-frame hook needs no reflection.
   /// </summary>
   public void Initialize(Harmony harmony) {
      if (initialized || harmony == null) return; initialized = true;
      nativeVoiceType = AccessTools.TypeByName("PlayerVoiceChat");
      sessionType = AccessTools.TypeByName("SessionManager");
      Type speaker = AccessTools.TypeByName("Photon.Voice.Unity.Speaker");
      MethodInfo method = speaker == null ? null : AccessTools.Method(speaker, "OnAudioFrame");
      if (method == null || method.GetMethodBody() == null) { Status = "Remote voice decoder hook unavailable"; return; }
      Type frameType = method.GetParameters()[0].ParameterType;
      ParameterExpression input = Expression.Parameter(typeof(object), "frame");
      UnaryExpression typed = Expression.Convert(input, frameType);
      frameSamples = Expression.Lambda<Func<object, float[]>>(Expression.PropertyOrField(typed, "Buf"), input).Compile();
      frameEnd = Expression.Lambda<Func<object, bool>>(Expression.PropertyOrField(typed, "EndOfStream"), input).Compile();
      harmony.Patch(method, prefix: new HarmonyMethod(typeof(ReplayVoice), nameof(RemoteFrame)));
      hooks++;
   }
   /// <summary>
   /// Harmony prefix returning void, so the original method always runs; __instance is the speaker
   /// and __0 the frame. Frames are ignored unless a recorder is active and the speaker is in the
   /// current remote map.
   /// </summary>
   private static void RemoteFrame(object __instance, object __0) {
      ReplayVoice voice = Volatile.Read(ref active);
      if (voice == null || !voice.recording || __0 == null) return;
      if (!Volatile.Read(ref voice.remote).TryGetValue(__instance, out Track track)) return;
      float[] samples = frameSamples(__0);
      if (samples != null && samples.Length > 0) {
         // Frames are samples divided by channels, e.g. 960 stereo samples are 480 frames; the
         // clock stamp is moved later by the speaker's play delay in ticks.
         long stamp = track.Clock.Stamp(samples.Length / track.Channels, track.Rate, System.Diagnostics.Stopwatch.GetTimestamp()) + track.PlayoutDelay;
         voice.archive?.Push(track.Sink, samples, track.Channels, track.Rate, stamp);
      }
      // End of stream resets the clock, so the next burst is stamped from fresh wall time rather
      // than continuing the old sample count.
      if (frameEnd(__0)) track.Clock.Reset();
   }
   /// <summary>
   /// Ignored unless recording. The avatar is looked up on, above or below root, and players are
   /// merged by key, so a later entity for the same player adds to one entry.
   /// </summary>
   public void RegisterPlayer(int entityId, Transform root) {
      if (!recording || root == null) return;
      Component avatar = FindComponent(root, "PlayerAvatar"); if (avatar == null) return;
      string key = PlayerKey(avatar);
      bool local = IsLocal(avatar);
      if (local) mouths.RegisterPlayer(entityId, root);
      if (!players.TryGetValue(key, out Player player)) {
         player = new Player { Key = key, Name = Read(avatar, "playerName") as string ?? avatar.name, Local = local };
         players.Add(key, player);
      }
      // Local is OR-ed, so once a player is seen as local it stays local.
      player.Root = root; player.Avatar = avatar; player.Local |= local; player.LatestEntity = entityId;
      if (!player.Entities.Contains(entityId)) player.Entities.Add(entityId);
      player.Anchor = MovingAnchor(avatar, root);
      // A binding is made only when the anchor lies inside root, because the stored path is
      // relative to that root.
      if (player.Anchor != null && (player.Anchor == root || player.Anchor.IsChildOf(root)))
         player.Bindings[entityId] = new Binding { Path = NodePath(player.Anchor, root), Offset = Vector3.zero,
            RecordRoot = root };
      foreach (Track track in tracks) {
         // The local track binds to whichever player is local; other tracks bind by matching key.
         if (track.Local && player.Local || track.Key == key) {
            track.Player = player; track.Key = key; track.Name = player.Name;
            if (!track.Entities.Contains(entityId)) track.Entities.Add(entityId);
            if (player.Bindings.TryGetValue(entityId, out Binding binding)) track.Bindings[entityId] = binding;
            if (player.Anchor != null)
               track.Poses.Add(new ReplaySoundPose { Time = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - origin) /
                  (double)System.Diagnostics.Stopwatch.Frequency), Position = player.Anchor.position, Volume = 1, Pitch = 1, Spatial = 1, Min = 2, Max = 50 });
         }
      }
   }
   /// <summary>
   /// Stops both modes first and needs a path; an origin of 0 or less means now. The archive and
   /// local track exist before recording is set and the instance is published to the hook.
   /// </summary>
   public void StartRecording(string replayPath, long originTicks) {
      StopRecording(); StopPlayback();
      if (string.IsNullOrEmpty(replayPath)) throw new ArgumentException("Replay path required");
      path = replayPath; origin = originTicks > 0 ? originTicks : System.Diagnostics.Stopwatch.GetTimestamp(); tracks.Clear(); players.Clear(); mouths.BeginRecording();
      archive = new(origin); localTrack = CreateTrack("local", "Local microphone", true);
      recording = true; Volatile.Write(ref active, this); nextScan = 0; HasTracks = false; acoustics.Capture();
      TickRecording();
   }
   /// <summary>
   /// The file name is the replay file name plus ".v", a three-digit track index and ".wav", e.g.
   /// "run.rep" with two existing tracks gives "run.rep.v002.wav" in the same directory. The
   /// archive must already exist.
   /// </summary>
   private Track CreateTrack(string key, string name, bool local) {
      if (tracks.Count >= int.MaxValue)
         throw new InvalidOperationException("Voice track limit reached");
      Track track = new() { Key = key, Name = name, Local = local,
         File = Path.GetFileName(path) + ".v" + tracks.Count.ToString("D3") + ".wav" };
      track.Sink = archive.Add(Path.Combine(Path.GetDirectoryName(path) ?? "", track.File));
      tracks.Add(track); return track;
   }
   /// <summary>
   /// The microphone is drained on every call, while scanning and pose sampling are throttled to
   /// every 0.1 s of unscaled time; exceptions only change Status.
   /// </summary>
   public void TickRecording() {
      if (!recording) return; PollMicrophone();
      if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + .1f;
      try {
         ScanVoices();
         if (IndependentMicrophone && microphoneClip == null) AcquireMicrophone();
         foreach (Player player in players.Values) if (player.Avatar != null && player.Root != null) player.Anchor = MovingAnchor(player.Avatar, player.Root);
         float time = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - origin) / (double)System.Diagnostics.Stopwatch.Frequency);
         foreach (Track track in tracks) if (track.Player != null) {
            foreach (int entityId in track.Player.Entities) if (!track.Entities.Contains(entityId)) track.Entities.Add(entityId);
            // Only the latest entity's path is rebuilt, and only while its root still contains the
            // moving anchor; every binding is then copied onto the track.
            foreach (KeyValuePair<int, Binding> source in track.Player.Bindings) {
               Transform root = source.Value.RecordRoot, node = track.Player.Anchor;
               if (source.Key == track.Player.LatestEntity && root != null && node != null
                  && (node == root || node.IsChildOf(root))) source.Value.Path = NodePath(node, root);
               track.Bindings[source.Key] = source.Value;
            }
            Transform anchorNode = track.Player.Anchor; if (anchorNode == null) continue;
            Vector3 anchor = anchorNode.position;
            // When the receiver's AudioSource is within 5 m of the anchor (squared distance under
            // 25) its position is used instead, e.g. 3 m apart gives 9 and uses the source.
            if (track.RecordAnchor != null && Vector3.SqrMagnitude(track.RecordAnchor.position - anchor) < 25)
               anchor = track.RecordAnchor.position;
            track.Poses.Add(new ReplaySoundPose { Time = time, Position = anchor, Volume = 1, Pitch = 1, Spatial = 1, Min = 2, Max = 50 });
         }
         Status = "Voice rec: mic " + micStatus + "; remote " + RemoteTrackCount + "; decoder " + (hooks > 0 ? "ready" : "unavailable");
         if (archive.Error != null) Status += "; " + archive.Error;
      } catch (Exception ex) { Status = "Voice recorder: " + ex.Message; }
   }
   /// <summary>
   /// Builds a fresh speaker-to-track map on each scan. The local voice only updates localTrack,
   /// while remote voices need a rate of 8000..192000 and 1..8 channels to be recorded.
   /// </summary>
   private void ScanVoices() {
      Type type = nativeVoiceType; if (type == null) return;
      Dictionary<object, Track> next = new(ReferenceComparer.Instance);
      foreach (UnityEngine.Object candidate in UnityEngine.Object.FindObjectsByType(type, FindObjectsInactive.Include, FindObjectsSortMode.None)) {
         Component voice = candidate as Component; if (voice == null) continue;
         Component avatar = Read(voice, "playerAvatar") as Component; if (avatar == null) continue;
         string key = PlayerKey(avatar); if (!players.TryGetValue(key, out Player player)) {
            player = new Player { Key = key, Name = Read(avatar, "playerName") as string ?? avatar.name, Root = avatar.transform,
               Avatar = avatar, Anchor = MovingAnchor(avatar, avatar.transform), Local = IsLocal(avatar) };
            players.Add(key, player);
         } player.Avatar = avatar; player.Local |= IsLocal(avatar); player.Anchor = MovingAnchor(avatar, player.Root != null ? player.Root : avatar.transform);
         if (player.Local) { localTrack.Player = player; localTrack.Key = key; localTrack.Name = player.Name; localTrack.Native = voice;
            localTrack.RecordAnchor = Read(voice, "audioSource") is AudioSource output ? output.transform : null;
            // If the game's voice now holds a different microphone clip than the one opened here,
            // ours is released so the next AcquireMicrophone adopts the game's ring.
            if (ownsMicrophone) {
               object source = Read(Read(voice, "microphoneSource"), "mic");
               if (source is AudioClip current && current != microphoneClip) {
                  ReleaseMicrophone(); micStatus = "native input changed; adopting game ring";
               }
            }
            continue; }
         Component speaker = Read(voice, "speaker") as Component; if (speaker == null) continue;
         object remoteVoice = Read(speaker, "RemoteVoice"), info = Read(remoteVoice, "VoiceInfo"); if (info == null) continue;
         int rate = Int(Read(info, "SamplingRate"), 0), channels = Int(Read(info, "Channels"), 0);
         if (rate < 8000 || rate > 192000 || channels < 1 || channels > 8) continue;
         // A track is reused only for the same speaker with the same rate and channels; any change
         // of format starts a new track file.
         Track track = null; foreach (Track existing in tracks)
            if (!existing.Local && ReferenceEquals(existing.Speaker, speaker) && existing.Rate == rate && existing.Channels == channels) track = existing;
         if (track == null) track = CreateTrack(key, player.Name, false);
         track.Player = player; track.Native = voice; track.Speaker = speaker; track.Rate = rate; track.Channels = channels;
         int delay = Int(Read(speaker, "PlayDelay"), 0);
         // The play delay in ms is clamped to 0..2000 and turned into ticks, e.g. 200 ms at a
         // frequency of 10,000,000 gives 2,000,000 ticks.
         track.PlayoutDelay = (long)(Math.Max(0, Math.Min(2000, delay)) / 1000.0 * System.Diagnostics.Stopwatch.Frequency);
         if (Read(voice, "audioSource") is AudioSource receiverOutput)
            track.RecordAnchor = receiverOutput.transform;
         next[speaker] = track;
      }
      Volatile.Write(ref remote, next);
   }
   /// <summary>
   /// Prefers reading the game's own microphone ring when it is recording; reports busy if the game
   /// input exists with no error but no readable ring; otherwise opens its own device, chosen from
   /// the voice's current device, then the session's device, then the first device.
   /// </summary>
   private void AcquireMicrophone() {
      if (!IndependentMicrophone) return;
      object owner = localTrack?.Native;
      if (owner == null) {
         Type type = nativeVoiceType;
         owner = type == null ? null : ReadStatic(type, "instance");
         if (localTrack != null) localTrack.Native = owner as Component;
      }
      object source = Read(owner, "microphoneSource");
      AudioClip clip = Read(source, "mic") as AudioClip;
      string device = Read(source, "device") as string;
      if (clip != null && Microphone.IsRecording(device)) {
         BeginMic(clip, device, owned: false); micStatus = "shared input, independent of PTT"; return;
      }
      if (source != null && string.IsNullOrEmpty(Read(source, "Error") as string)) {
         micStatus = "BUSY: native input has no accessible Unity microphone ring"; return;
      }
      device = Read(owner, "currentDeviceName") as string;
      if (string.IsNullOrEmpty(device)) {
         Type type = sessionType;
         device = Read(type == null ? null : ReadStatic(type, "instance"), "micDeviceCurrent") as string;
      }
      if (Microphone.devices == null || Microphone.devices.Length == 0) { micStatus = "no input device"; return; }
      if (string.IsNullOrEmpty(device) || Array.IndexOf(Microphone.devices, device) < 0) device = Microphone.devices[0];
      // Refuses to open a device that is already recording, or when the default device is.
      if (Microphone.IsRecording(device) || Microphone.IsRecording(null)) { micStatus = "BUSY: input recording but shared ring unavailable"; return; }
      // Looping 30-second ring at 48 kHz that PollMicrophone reads from.
      AudioClip own = Microphone.Start(device, true, 30, 48000);
      if (own == null) { micStatus = "input failed to start"; return; }
      BeginMic(own, device, owned: true); micStatus = "independent microphone";
   }
   /// <summary>
   /// A clip whose format differs from localTrack gets a new local track that copies its player
   /// links, entities and bindings; the old track stays in the list. Reading starts at the current
   /// ring position, so only new audio is captured.
   /// </summary>
   private void BeginMic(AudioClip clip, string device, bool owned) {
      if (localTrack.Rate != clip.frequency || localTrack.Channels != clip.channels) {
         Track old = localTrack; localTrack = CreateTrack(old.Key, old.Name, true); localTrack.Player = old.Player; localTrack.Native = old.Native;
         localTrack.Offset = old.Offset; localTrack.RecordAnchor = old.RecordAnchor; foreach (int id in old.Entities) localTrack.Entities.Add(id);
         foreach (KeyValuePair<int, Binding> item in old.Bindings) localTrack.Bindings[item.Key] = item.Value;
      }
      localTrack.Rate = clip.frequency; localTrack.Channels = clip.channels;
      microphoneClip = clip; microphoneDevice = device; ownsMicrophone = owned; micRate = clip.frequency; micChannels = clip.channels;
      micPosition = Math.Max(0, Microphone.GetPosition(device)); micFrames = 0;
      micStart = System.Diagnostics.Stopwatch.GetTimestamp(); lastMicPoll = micStart; micBuffer = new float[1024 * micChannels];
   }
   /// <summary>
   /// An owned device gets 2 seconds to begin recording before being released for retry. If more
   /// time passed since the last poll than the ring holds, e.g. over 30 s for a 1,440,000-sample
   /// ring at 48 kHz, the lost audio is not read and timing restarts, so the silence stays a real
   /// gap.
   /// </summary>
   private void PollMicrophone() {
      if (!IndependentMicrophone || microphoneClip == null) return;
      if (!Microphone.IsRecording(microphoneDevice)) {
         if (ownsMicrophone && System.Diagnostics.Stopwatch.GetTimestamp() - micStart <
            System.Diagnostics.Stopwatch.Frequency * 2) { micStatus = "waiting for microphone device"; return; }
         ReleaseMicrophone(); micStatus = "input stopped; retrying"; return;
      }
      int nextPosition = Microphone.GetPosition(microphoneDevice); if (nextPosition < 0) return;
      long now = System.Diagnostics.Stopwatch.GetTimestamp(); int ringSamples = microphoneClip.samples;
      if ((now - lastMicPoll) / (double)System.Diagnostics.Stopwatch.Frequency > ringSamples / (double)micRate) {
         micPosition = nextPosition; micStart = now; micFrames = 0; lastMicPoll = now;
         micStatus = "ring overrun: real gap preserved"; return;
      }
      // Distance around the ring, e.g. ring 1,440,000, position 1,439,500 and next 700 give 1200,
      // which is one 1024-frame block with 176 left for later.
      int available = (nextPosition - micPosition + ringSamples) % ringSamples;
      while (available >= 1024) {
         if (!microphoneClip.GetData(micBuffer, micPosition)) { micStatus = "input GetData failed"; break; }
         // The stamp comes from frames counted since micStart rather than the wall clock, so
         // blocks are evenly spaced; it marks the block's end, e.g. 1024/48000 ≈ 21.3 ms after
         // micStart for the first block.
         micFrames += 1024; long stamp = micStart + (long)Math.Round(micFrames / (double)micRate * System.Diagnostics.Stopwatch.Frequency);
         archive?.Push(localTrack.Sink, micBuffer, micChannels, micRate, stamp); micPosition = (micPosition + 1024) % ringSamples; available -= 1024;
      } lastMicPoll = now;
   }
   /// <summary>
   /// For an owned microphone, the device is ended only when the game has no clip or uses another
   /// device, and the clip is destroyed unless the game now holds it. Clip, buffer and ownership
   /// are cleared in every case.
   /// </summary>
   private void ReleaseMicrophone() {
      if (ownsMicrophone) {
         object source = Read(localTrack?.Native, "microphoneSource");
         AudioClip currentClip = Read(source, "mic") as AudioClip;
         string device = Read(source, "device") as string
            ?? Read(localTrack?.Native, "currentDeviceName") as string;
         if ((currentClip == null || !string.Equals(device, microphoneDevice, StringComparison.Ordinal))
            && Microphone.IsRecording(microphoneDevice)) Microphone.End(microphoneDevice);
         if (microphoneClip != null && currentClip != microphoneClip) UnityEngine.Object.Destroy(microphoneClip);
      } microphoneClip = null; micBuffer = null; ownsMicrophone = false;
   }
   /// <summary>
   /// Does nothing when idle. It drains the microphone, detaches the hook, empties the remote map
   /// and closes the archive before checking for published sinks. A manifest failure clears
   /// HasTracks, while a mouth metadata failure only adds to Status.
   /// </summary>
   public void StopRecording() {
      if (!recording && archive == null) return; if (recording) PollMicrophone();
      recording = false; if (ReferenceEquals(active, this)) Volatile.Write(ref active, null);
      Volatile.Write(ref remote, new Dictionary<object, Track>(ReferenceComparer.Instance)); ReleaseMicrophone();
      archive?.Dispose(); HasTracks = false;
      foreach (Track track in tracks) if (track.Sink != null && track.Sink.Published) HasTracks = true;
      if (HasTracks) {
         try {
            Save(); Status = "Voice saved: independent mic + " + RemoteTrackCount + " remote tracks";
            try { mouths.Save(path); } catch (Exception ex) { Status += "; mouth metadata: " + ex.Message; }
         }
         catch (Exception ex) { Status = "Voice manifest: " + ex.Message; HasTracks = false; }
      } else Status = "No voice captured; " + micStatus;
      if (archive?.Error != null) Status += "; " + archive.Error;
      archive = null;
   }
   /// <summary>
   /// Writes to a ".partial" file with CreateNew and renames it at the end, so an existing manifest
   /// is never overwritten. The field order here must match the reads in StartPlaybackIncremental:
   /// header number, version 3, track count, then per track key, name, file, local flag, start
   /// seconds, entities with optional binding, poses, and finally acoustics.
   /// </summary>
   private void Save() {
      string manifest = path + ".voices";
      if (File.Exists(manifest) || File.Exists(manifest + ".partial"))
         throw new IOException("Voice manifest already exists");
      using (FileStream stream = new(manifest + ".partial", FileMode.CreateNew, FileAccess.Write))
      using (BinaryWriter writer = new(stream)) {
         writer.Write(861294418); writer.Write(3);
         int publishedCount = 0; foreach (Track track in tracks) if (track.Sink.Published) publishedCount++;
         writer.Write(publishedCount);
         foreach (Track track in tracks) {
            if (!track.Sink.Published) continue;
            writer.Write(track.Key ?? ""); writer.Write(track.Name ?? ""); writer.Write(track.File);
            writer.Write(track.Local); writer.Write(track.Sink.StartSeconds);
            writer.Write(track.Entities.Count);
            foreach (int entityId in track.Entities) {
               writer.Write(entityId);
               bool bound = track.Bindings.TryGetValue(entityId, out Binding source);
               writer.Write(bound); if (bound) { writer.Write(source.Path ?? ""); ReplaySoundPose.WriteVector(writer, source.Offset); }
            }
            writer.Write(track.Poses.Count);
            foreach (ReplaySoundPose pose in track.Poses) pose.Write(writer);
         }
         acoustics.Write(writer);
      }
      File.Move(manifest + ".partial", manifest);
   }
   /// <summary>
   /// Runs the incremental loader to completion in one call; on any exception playback is torn down
   /// before rethrowing.
   /// </summary>
   public void StartPlayback(string replayPath, Func<int, Transform> ghostResolver, Transform camera) {
      IEnumerator state = StartPlaybackIncremental(replayPath, ghostResolver, camera);
      try { while (state.MoveNext()) { } } catch { StopPlayback(); throw; } finally { (state as IDisposable)?.Dispose(); }
   }
   /// <summary>
   /// Yields once after each track it creates, so a caller can spread setup over frames. A missing
   /// manifest only sets Status, and mouth metadata errors are only logged.
   /// </summary>
   public IEnumerator StartPlaybackIncremental(string replayPath, Func<int, Transform> ghostResolver, Transform camera) {
      StopRecording(); StopPlayback(); path = replayPath; resolve = ghostResolver; cameraTransform = camera;
      tracks.Clear(); HasTracks = false; playbackPoseRevision = 0;
      if (!File.Exists(path + ".voices")) { Status = "No separate voice tracks (new recording required)"; yield break; }
      readers = new(); try { mouths.BeginPlayback(replayPath); }
      catch (Exception error) {
         mouths.Clear();
         Debug.LogWarning("Ralsanor's Replay mouth metadata: "
            + error.Message);
      }
      using (FileStream stream = File.OpenRead(path + ".voices")) using (BinaryReader reader = new(stream)) {
         // Both the header number and the version must match what Save writes.
         if (reader.ReadInt32() != 861294418 || reader.ReadInt32() != 3) throw new InvalidDataException("Unsupported voice manifest");
         int count = ReplaySoundPose.Count(reader, int.MaxValue);
         for (int index = 0; index < count; index++) {
            Track track = new() { Key = reader.ReadString(), Name = reader.ReadString(), File = reader.ReadString(), Local = reader.ReadBoolean() };
            double offset = reader.ReadDouble();
            if (double.IsNaN(offset) || double.IsInfinity(offset) || offset < 0 || offset > float.MaxValue)
               throw new InvalidDataException("Invalid voice time offset");
            int entities = ReplaySoundPose.Count(reader, int.MaxValue);
            for (int i = 0; i < entities; i++) {
               int id = reader.ReadInt32(); track.Entities.Add(id);
               if (reader.ReadBoolean()) {
                  string source = reader.ReadString(); if (source.Length > 2048) throw new InvalidDataException("Voice binding path too long");
                  track.Bindings[id] = new Binding { Path = source, Offset = ReplaySoundPose.ReadVector(reader) };
               }
            }
            int poses = ReplaySoundPose.Count(reader, int.MaxValue); for (int i = 0; i < poses; i++) track.Poses.Add(ReplaySoundPose.Read(reader));
            // Entries whose audio file does not exist are read past and not added, so their
            // bindings and poses are dropped.
            string voicePath = ReplaySoundPose.SafeSidecar(path, track.File);
            if (File.Exists(voicePath)) {
               ReplayPcmReadBank.Reader audio = readers.Add(voicePath);
               // Fully 3D source with logarithmic rolloff over 2..50 m, no doppler and priority
               // 16, looping over the stream clip that the output fills.
               GameObject go = new("RepoReplay.Voice." + index, typeof(AudioSource)); go.transform.SetParent(transform, false);
               track.Source = go.GetComponent<AudioSource>(); track.Source.playOnAwake = false; track.Source.loop = true;
               track.Source.ignoreListenerPause = true; track.Source.spatialBlend = 1; track.Source.minDistance = 2;
               track.Source.maxDistance = 50; track.Source.rolloffMode = AudioRolloffMode.Logarithmic; track.Source.dopplerLevel = 0;
               track.Source.priority = 16;
               track.Output = go.AddComponent<ReplayTrackOutput>(); track.Output.Reader = audio;
               track.Output.OutputRate = AudioSettings.outputSampleRate; track.Output.TimeOffset = offset;
               // Places the output at replay time 0, paused, at speed 1.
               track.Output.Synchronize(0, false, 1, true);
               track.Output.ConfigureVoiceGain(track.Local ? localBoostDb : remoteBoostDb,
                  Math.Max(1f, volume));
               track.Output.CreateClip("RepoReplay.VoicePCM." + index);
               track.Source.clip = track.Output.StreamClip;
               // Created off; acoustics.Apply decides its settings each tick.
               track.Reverb = go.AddComponent<AudioReverbFilter>(); track.Reverb.enabled = false;
               tracks.Add(track); yield return null;
            }
         }
         // Any bytes left after acoustics mean the file layout does not match, so loading fails.
         acoustics.Read(reader); if (stream.Position != stream.Length) throw new InvalidDataException("Trailing voice manifest data");
      }
      HasTracks = tracks.Count > 0; playback = HasTracks;
      Status = HasTracks ? "Spatial voice: " + tracks.Count + " players" : "Voice files unavailable";
   }
   /// <summary>
   /// Searches entities newest-first for an active ghost whose binding path still resolves, and
   /// places the source at that node plus offset; otherwise it uses the recorded pose at this time.
   /// Start or stop follows playing, and only starts once the output reports ready.
   /// </summary>
   public void TickPlayback(float time, bool playing, float speed) {
      if (!playback) return;
      foreach (Track track in tracks) {
         Transform node = null, headRoot = null; int entityId = 0; Vector3 offset = Vector3.zero;
         for (int index = track.Entities.Count - 1; index >= 0; index--) {
            int id = track.Entities[index]; Transform root = resolve?.Invoke(id);
            if (root == null || !root.gameObject.activeInHierarchy
               || !track.Bindings.TryGetValue(id, out Binding binding)) continue;
            node = FindNode(root, binding.Path);
            if (node != null && node.gameObject.activeInHierarchy) { offset = binding.Offset; headRoot = root; entityId = id; break; }
            node = null;
         }
         if (node != null) track.Source.transform.position = node.TransformPoint(offset);
         else if (track.Poses.Count > 0) track.Source.transform.position = ReplaySoundPose.At(track.Poses, time).Position;
         track.Source.volume = Math.Min(1, volume);
         track.Output.ConfigureVoiceGain(track.Local ? localBoostDb : remoteBoostDb,
            Math.Max(1f, volume));
         bool ready = track.Output.Synchronize(time, playing, speed);
         if (playing && ready && !track.Source.isPlaying) track.Source.Play();
         else if (!playing && track.Source.isPlaying) track.Source.Stop();
         // Reverb is driven from the camera position when there is a camera, otherwise from the
         // source itself.
         acoustics.Apply(track.Reverb, cameraTransform == null ? track.Source.transform.position : cameraTransform.position);
         if (track.Local && headRoot != null) {
            // Only the local track moves a mouth, using time relative to the track's own start
            // offset.
            mouths.Apply(entityId, headRoot, track.Output.Reader, time - track.Output.TimeOffset,
               mouthSensitivity, playbackPoseRevision);
         }
      } readers?.Wake();
   }
   public void NotifyPlaybackPoseApplied() { playbackPoseRevision++; }
   /// <summary>
   /// Returns the first track listing the entity and works in either mode; RecordedPlayerName below
   /// answers only during playback and skips blank names.
   /// </summary>
   internal string RecordedPlayerKey(int entityId) {
      foreach (Track track in tracks) if (track.Entities.Contains(entityId)) return track.Key;
      return null;
   }
   internal string RecordedPlayerName(int entityId) {
      if (!playback) return null;
      foreach (Track track in tracks)
         if (track.Entities.Contains(entityId) && !string.IsNullOrWhiteSpace(track.Name))
            return track.Name;
      return null;
   }
   public void SeekPlayback(float time) {
      // Forces a resync at the new time while keeping each output's current play state and speed.
      foreach (Track track in tracks) track.Output?.Synchronize(time, track.Output.Playing, track.Output.Speed, true);
      readers?.Wake();
   }
   /// <summary>
   /// Detaches each reader from its output before destroying the source object; the tracks list is
   /// only cleared by the next start.
   /// </summary>
   public void StopPlayback() {
      playback = false;
      foreach (Track track in tracks) if (track.Source != null) { track.Output.Playing = false; track.Output.Reader = null; UnityEngine.Object.Destroy(track.Source.gameObject); }
      readers?.Dispose(); readers = null; resolve = null; cameraTransform = null;
      mouths.Clear();
   }
   private void OnDestroy() { StopRecording(); StopPlayback(); }
   /// <summary>
   /// Null-safe on its input, so a chain like Read(Read(x, "a"), "b") returns null at the first
   /// missing link.
   /// </summary>
   internal static object Read(object value, string name) {
      if (value == null) return null;
      return ReadMember(value.GetType(), value, name);
   }
   private static object ReadStatic(Type type, string name) =>
      ReadMember(type, null, name);
   /// <summary>
   /// Searches the type and each base type with DeclaredOnly, trying a field before a property at
   /// each level, so private members of base classes are found. Static members work with a null
   /// value, and both hits and misses are cached per type.
   /// </summary>
   private static object ReadMember(Type type, object value, string name) {
      if (!members.TryGetValue(type, out Dictionary<string, MemberInfo> byName)) {
         byName = new Dictionary<string, MemberInfo>();
         members.Add(type, byName);
      }
      if (byName.TryGetValue(name, out MemberInfo cached)) {
         if (cached is FieldInfo sourceField) return sourceField.GetValue(value);
         return cached is PropertyInfo sourceProperty
            ? sourceProperty.GetValue(value, null)
            : null;
      }
      for (Type current = type; current != null; current = current.BaseType) {
         FieldInfo field = current.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
         if (field != null) {
            byName.Add(name, field);
            return field.GetValue(value);
         }
         PropertyInfo property = current.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
         if (property != null) {
            byName.Add(name, property);
            return property.GetValue(value, null);
         }
      }
      byName.Add(name, null); return null;
   }
   /// <summary>
   /// Only a boxed int counts; a long, string or null gives the fallback.
   /// </summary>
   private static int Int(object value, int fallback) { return value is int number ? number : fallback; }
   /// <summary>
   /// Looks on root first, then its parents, then its children including inactive ones.
   /// </summary>
   internal static Component FindComponent(Transform root, string name) { Type type = AccessTools.TypeByName(name); return type == null || root == null ? null : root.GetComponent(type) ?? root.GetComponentInParent(type) ?? root.GetComponentInChildren(type, true); }
   /// <summary>
   /// Uses the network view id when there is one; a missing or zero id falls back to the object's
   /// instance id, which identifies only that object.
   /// </summary>
   internal static string PlayerKey(Component avatar) { int view = Int(Read(Read(avatar, "photonView"), "ViewID"), 0); return view == 0 ? "local:" + avatar.GetInstanceID() : "view:" + view; }
   private static bool IsLocal(Component avatar) { return Read(avatar, "isLocal") is true || Read(Read(avatar, "photonView"), "IsMine") is true; }
   /// <summary>
   /// Tries the raycast point, then the head fields in order, then playerTransform, then the avatar
   /// itself, and accepts a candidate only if it is root or lies under root.
   /// </summary>
   private static Transform MovingAnchor(Component avatar, Transform root) {
      Transform source = Read(avatar, "lowPassRaycastPoint") as Transform;
      if (source != null && (source == root || source.IsChildOf(root))) return source;
      object visuals = Read(avatar, "playerAvatarVisuals");
      foreach (string name in headFields) { source = Read(visuals, name) as Transform; if (source != null && (source == root || source.IsChildOf(root))) return source; }
      source = Read(avatar, "playerTransform") as Transform; if (source != null && (source == root || source.IsChildOf(root))) return source;
      return avatar.transform == root || avatar.transform.IsChildOf(root) ? avatar.transform : null;
   }
   /// <summary>
   /// Builds sibling indices from root down, e.g. a node that is child 2 of root's child 0 gives
   /// "0/2", and root itself gives "".
   /// </summary>
   private static string NodePath(Transform node, Transform root) {
      List<string> parts = new();
      for (Transform current = node; current != null && current != root; current = current.parent) parts.Add(current.GetSiblingIndex().ToString());
      parts.Reverse(); return string.Join("/", parts);
   }
   /// <summary>
   /// An empty path returns root, and any part that is not a number or is out of range returns
   /// null, e.g. "0/2" yields root.GetChild(0).GetChild(2).
   /// </summary>
   private static Transform FindNode(Transform root, string path) {
      if (root == null || string.IsNullOrEmpty(path)) return root;
      Transform current = root;
      foreach (string part in path.Split('/')) {
         if (!int.TryParse(part, out int index) || index < 0 || index >= current.childCount) return null;
         current = current.GetChild(index);
      }
      return current;
   }
}

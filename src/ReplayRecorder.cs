/*
 * Records a live level into a replay file. Start opens an async frame writer and a visual archive,
 * discovers entity hierarchies, and starts the voice, spatial audio, effects and appearance
 * recorders, all keyed to one origin timestamp. Tick samples the transforms of every tracked
 * entity at the motion rate and hands each frame to the writer, rescanning for new or changed
 * hierarchies every half second; LateTick runs Tick and then the effect, appearance and asset
 * capture pumps. Stop detaches the writer and archive and queues a background task that completes
 * both; PollFinalizations later observes that task and disposes what it held.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay
{
    public sealed class ReplayRecorder
    {
        private readonly Plugin owner;
        /// <summary>
        /// Filled with one registration per entity definition during discovery and saved next to
        /// the replay in Stop; a failed save is only logged.
        /// </summary>
        private readonly ReplayTargetMap targetMap = new ReplayTargetMap();
        /// <summary>
        /// Scratch list reused by Discover for each candidate, so its contents are valid only until
        /// the next candidate is scanned.
        /// </summary>
        private readonly List<Transform> scanNodes = new List<Transform>();
        private ReplayAsyncWriter writer;
        /// <summary>
        /// Set when a resource limit or a media recorder issue ends the recording; it is copied
        /// into the Finalization so PollFinalizations shows it instead of the "Saved" message.
        /// </summary>
        private string mediaWarning;
        /// <summary>
        /// Timing metrics in milliseconds, reset in Start and reported only in the metrics line
        /// that Stop logs.
        /// </summary>
        private double sampleMs, maximumSampleMs, pumpMs, maximumPumpMs;
        private double maximumDiscoveryMs, maximumEffectsMs, maximumAssetsMs;
        private int sampleCount, pumpCount;
        /// <summary>
        /// maximumGap is the largest interval between consecutive sampled frames; the first gap is
        /// measured from time zero.
        /// </summary>
        private float lastFrameTime, maximumGap;
        private ReplayVisualArchive visuals;
        /// <summary>
        /// Handle of the scene active at Start; Tick stops the recording once another scene becomes
        /// active, and OwnsScene compares against it.
        /// </summary>
        private int recordedScene;
        /// <summary>
        /// Keyed by the root Transform's instance ID, not by entity Id, so a root whose hierarchy
        /// changes keeps its key but receives a new entity Id.
        /// </summary>
        private readonly Dictionary<int, Tracked> tracked = new Dictionary<int, Tracked>();
        /// <summary>
        /// Maps every tracked node's instance ID to its entity Id and node path; Discover rebuilds
        /// it from scratch after each scan.
        /// </summary>
        private readonly Dictionary<int, ReplayEffectBinding> bindings = new Dictionary<int, ReplayEffectBinding>();
        /// <summary>
        /// Stopped recordings whose background completion has not yet been observed; IsFinalizing
        /// stays true while any remain.
        /// </summary>
        private readonly List<Finalization> finalizations = new List<Finalization>();
        /// <summary>
        /// RecordingTime measures from this timestamp, which is taken after the archive and writer
        /// exist so their setup time is not counted.
        /// </summary>
        private long originTicks;
        private double nextTick;
        private float nextScan, nextResourceCheck;
        /// <summary>
        /// Entity Ids start at 1 for each recording and only increase, so Id 0 in a binding means
        /// the node belongs to no entity.
        /// </summary>
        private int nextId, writtenFrames;

        /// <summary>
        /// Nodes, Parents and Definition.Nodes are index-aligned; Parents holds each node's parent
        /// instance ID, or 0 for none, so SameHierarchy can detect reparenting.
        /// </summary>
        private sealed class Tracked
        {
            public Transform Root;
            public EntityDefinition Definition;
            public Transform[] Nodes;
            public ReplayTransformSampler Sampler;
            public int[] Parents;
        }

        private sealed class Finalization
        {
            internal System.Threading.Tasks.Task Task;
            internal ReplayVisualArchive Visuals;
            internal ReplayAsyncWriter Writer;
            internal string Path, Warning;
        }

        public ReplayRecorder(Plugin plugin) { owner = plugin; }
        public bool IsFinalizing => finalizations.Count > 0;
        public float RecordingTime
        {
            get
            {
                if (!IsRecording) return 0f;
                // Elapsed wall-clock seconds, independent of the game's time scale. Example: a
                // Frequency of 10,000,000 and a difference of 25,000,000 ticks gives 2.5 s.
                return (float)((Stopwatch.GetTimestamp() - originTicks) / (double)Stopwatch.Frequency);
            }
        }
        public bool IsRecording => writer != null;
        public string CurrentFile { get; private set; }
        internal bool OwnsScene(Scene scene) => IsRecording && scene.handle == (SceneHandle)recordedScene;
        public int EntityCount => tracked.Count;
        /// <summary>
        /// Does nothing while already recording or while playback is active.
        /// </summary>
        public void Start(int tickRate)
        {
            if (IsRecording || owner.Player.IsActive) return;
            // Completed finalizations from earlier recordings are collected before a new file is
            // created.
            PollFinalizations();
            if (!GameIntegration.IsMatchReady()) { owner.Status = "Recording starts only inside a generated level."; return; }
            ReplayResources.EnsureMemory();
            ReplayResources.CheckDisk(owner.ReplayDirectory);
            Directory.CreateDirectory(owner.ReplayDirectory);
            owner.FreezeCaptureQuality();
            // Capture quality is frozen first, and the tickRate argument is replaced by its
            // MotionRate.
            tickRate = owner.CaptureQuality.MotionRate;
            var header = GameIntegration.CaptureHeader(tickRate);
            string baseName = "replay_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            CurrentFile = Path.Combine(owner.ReplayDirectory, baseName + ".repo_rep");
            // Tries baseName_1, baseName_2 and so on until neither the file nor its .partial
            // sibling exists. Two starts within the same second therefore never share a name.
            for (int duplicate = 1; File.Exists(CurrentFile) || File.Exists(CurrentFile + ".partial"); duplicate++)
                CurrentFile = Path.Combine(owner.ReplayDirectory, baseName + "_" + duplicate + ".repo_rep");
            targetMap.Clear();
            nextResourceCheck = 0f;
            mediaWarning = null;
            tracked.Clear(); bindings.Clear(); nextId = 1; writtenFrames = 0;
            sampleMs = maximumSampleMs = pumpMs = maximumPumpMs = maximumDiscoveryMs = maximumEffectsMs = maximumAssetsMs = 0;
            sampleCount = pumpCount = 0; lastFrameTime = maximumGap = 0f;
            // If any step fails, every recorder started so far is stopped and the writer and
            // archive are disposed, so IsRecording is false again before the exception is
            // rethrown.
            try
            {
                long began = Stopwatch.GetTimestamp();
                var initialCandidates = GameIntegration.FindCandidates(false);
                var initialRoots = new List<Transform>();
                foreach (var item in initialCandidates) if (item.Root != null) initialRoots.Add(item.Root);
                // The initial roots seed the archive, and the same candidate list is later passed
                // to Discover, which avoids a second scan.
                visuals = ReplayVisualArchive.BeginCapture(CurrentFile, initialRoots, GameIntegration.MissionScenes());
                recordedScene = (int)SceneManager.GetActiveScene().handle;
                writer = new ReplayAsyncWriter(CurrentFile, header);
                // The first frame is due at time 0. The first rescan happens a quarter second in,
                // and Tick then rescans every half second.
                nextTick = 0.0; nextScan = 0.25f;
                owner.Status = "Recording: " + Path.GetFileName(CurrentFile);
                owner.LogInfo("RECORDING START " + CurrentFile + " rooms=" + header.Rooms.Count);
                originTicks = Stopwatch.GetTimestamp();
                // Voice and spatial audio receive the same origin timestamp, so their timelines
                // line up with frame times.
                owner.Voice?.StartRecording(CurrentFile, originTicks);
                owner.SpatialAudio?.StartRecording(CurrentFile, originTicks);
                // Discover must run after the writer and archive exist because it adds entities to
                // both. It must also run before effects and appearance start, because their
                // BindEffect callback reads the bindings it builds.
                Discover(initialCandidates);
                owner.Effects.StartRecording(CurrentFile, visuals, GameIntegration.MissionScenes(), BindEffect);
                owner.Appearance.StartRecording(CurrentFile, BindEffect, visuals);
                // nextTick is 0, so this writes the first frame immediately.
                Tick();
                owner.LogInfo("RECORDING startupMs=" + ((Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency).ToString("F1"));
            }
            catch
            {
                owner.Voice?.StopRecording();
                owner.SpatialAudio?.StopRecording();
                owner.Effects.StopRecording();
                owner.Appearance.StopRecording();
                writer?.Dispose(); writer = null;
                visuals?.Dispose(); visuals = null;
                tracked.Clear();
                throw;
            }
        }

        public void Tick()
        {
            if (!IsRecording) return;
            // The recording ends when playback starts, the match stops being ready, or the
            // recorded scene is no longer active.
            if (owner.Player.IsActive || !GameIntegration.IsMatchReady() || SceneManager.GetActiveScene().handle != (SceneHandle)recordedScene) { Stop(); return; }
            float t = RecordingTime;
            // Calls made before the next frame is due return here, so calling Tick more often than
            // the tick rate is harmless.
            if (t < nextTick) return;
            try
            {
                // Memory and disk checks run at most once per recording second; a
                // ReplayLimitException from them reaches the catch below and ends the recording.
                if (t >= nextResourceCheck)
                {
                    ReplayResources.EnsureMemory();
                    ReplayResources.CheckDisk(CurrentFile);
                    nextResourceCheck = t + 1f;
                }
                long sampleStarted = Stopwatch.GetTimestamp();
                // sampleStarted is taken before discovery, so the sample timing includes any
                // rescan.
                if (t >= nextScan)
                {
                    Discover(GameIntegration.FindCandidates(false));
                    maximumDiscoveryMs = Math.Max(maximumDiscoveryMs, (Stopwatch.GetTimestamp() - sampleStarted) * 1000.0 / Stopwatch.Frequency);
                    nextScan = t + 0.5f;
                }
                var frame = new ReplayFrame();
                frame.Time = t;
                // Roots destroyed since the last scan are skipped here until the next Discover
                // drops them.
                foreach (var item in tracked.Values)
                    if (item.Root != null)
                        frame.States.Add(item.Sampler.Sample(item.Definition.Id));
                // writtenFrames counts only frames the writer accepted. Frames it rejects show up in
                // DroppedFrames.
                if (writer.WriteFrame(frame)) writtenFrames++;
                double spent = (Stopwatch.GetTimestamp() - sampleStarted) * 1000.0 / Stopwatch.Frequency;
                sampleMs += spent; maximumSampleMs = Math.Max(maximumSampleMs, spent); sampleCount++;
                maximumGap = Math.Max(maximumGap, t - lastFrameTime); lastFrameTime = t;
                float interval = 1f / owner.TickRate;
                // Advances by whole intervals until nextTick is past t, so a stall skips the
                // missed frames instead of writing a burst. Example: at rate 30 with nextTick 1.0
                // and t 1.1, the loop steps through 1.033, 1.067 and 1.1 and stops near 1.133.
                do { nextTick += interval; } while (nextTick <= t);
            }
            catch (Exception failure)
            {
                // A limit exception may arrive directly or wrapped. Its message is stored so it
                // replaces the "Finalizing" status that Stop sets.
                if (failure is ReplayLimitException || failure.InnerException is ReplayLimitException)
                    mediaWarning = failure.InnerException != null ? failure.InnerException.Message : failure.Message;
                owner.LogFailure(failure);
                Stop();
                if (mediaWarning != null) owner.Status = mediaWarning;
            }
        }

        /// <summary>
        /// Candidates whose root name contains "Menu", matched case-insensitively, are ignored. A
        /// root seen before with the same nodes in the same order and the same parents keeps its
        /// definition and sampler. Any other root gets a new definition and Id, which is sent to
        /// the archive, target map and writer. Roots missing from this scan are dropped from
        /// tracked only; the writer keeps their definitions.
        /// </summary>
        private void Discover(List<TrackedCandidate> candidates)
        {
            var current = new HashSet<int>();
            foreach (var candidate in candidates)
            {
                Transform root = candidate.Root;
                if (root == null || root.name.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int id = root.GetInstanceID();
                scanNodes.Clear();
                root.GetComponentsInChildren(true, scanNodes);
                if (scanNodes.Count > int.MaxValue) continue;
                current.Add(id);
                Tracked previous;
                // An unchanged hierarchy is still added to current so it is not treated as stale.
                if (tracked.TryGetValue(id, out previous) && SameHierarchy(previous, scanNodes)) continue;
                var nodes = scanNodes.ToArray();
                if (nextId > int.MaxValue) throw new InvalidOperationException("Entity track limit reached; recording was finalized.");
                var definition = new EntityDefinition
                {
                    Id = nextId++, Name = root.name, Kind = candidate.Kind,
                    ResourcePath = GameIntegration.GetResourcePath(root.gameObject, false)
                };
                int[] parents = new int[nodes.Length];
                for (int i = 0; i < nodes.Length; i++)
                {
                    Transform node = nodes[i];
                    // Parent IDs are captured in the same node order that SameHierarchy later
                    // compares.
                    parents[i] = node.parent != null ? node.parent.GetInstanceID() : 0;
                    // The root stores its world position, rotation and lossy scale; each
                    // descendant stores values local to its parent.
                    definition.Nodes.Add(new NodeDefinition
                    {
                        Path = VisualFactory.Path(node, root),
                        Position = VisualFactory.V(node == root ? node.position : node.localPosition),
                        Rotation = VisualFactory.Q(node == root ? node.rotation : node.localRotation),
                        Scale = VisualFactory.V(node == root ? node.lossyScale : node.localScale)
                    });
                }
                visuals.AddEntity(definition.Id, root.gameObject);
                targetMap.Register(definition, root);
                writer.AddEntity(definition);
                // For a changed hierarchy this replaces the old entry, so the previous entity Id
                // stops receiving states.
                tracked[id] = new Tracked { Root = root, Definition = definition, Nodes = nodes, Sampler = new ReplayTransformSampler(nodes, root.GetComponentsInChildren<Animator>(true), root), Parents = parents };
                if (candidate.Kind == EntityKind.Player) owner.Voice?.RegisterPlayer(definition.Id, root);
            }
            var stale = new List<int>();
            foreach (var entry in tracked) if (!current.Contains(entry.Key)) stale.Add(entry.Key);
            foreach (int id in stale) tracked.Remove(id);
            // Bindings are rebuilt from scratch so nodes of removed or rebuilt hierarchies do not
            // keep old Ids. A transform reachable from two roots keeps the binding of the root
            // enumerated last.
            bindings.Clear();
            foreach (var item in tracked.Values)
                for (int i = 0; i < item.Nodes.Length; i++)
                    if (item.Nodes[i] != null) bindings[item.Nodes[i].GetInstanceID()] = new ReplayEffectBinding(item.Definition.Id, item.Definition.Nodes[i].Path);
        }

        /// <summary>
        /// Returns true only when the earlier root still exists and the same transforms appear in
        /// the same order with unchanged parents. A destroyed node counts as a change because
        /// Unity's null check is true for destroyed objects.
        /// </summary>
        private static bool SameHierarchy(Tracked previous, List<Transform> nodes)
        {
            if (previous.Root == null || previous.Nodes.Length != nodes.Count) return false;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] != previous.Nodes[i] || nodes[i] == null) return false;
                int parent = nodes[i].parent != null ? nodes[i].parent.GetInstanceID() : 0;
                if (previous.Parents[i] != parent) return false;
            }
            return true;
        }

        /// <summary>
        /// A null or unbound node maps to entity 0 with an empty path.
        /// </summary>
        private ReplayEffectBinding BindEffect(Transform node)
        {
            ReplayEffectBinding value;
            return node != null && bindings.TryGetValue(node.GetInstanceID(), out value) ? value : new ReplayEffectBinding(0, "");
        }

        /// <summary>
        /// Tick can stop the recording, so the state is checked again before the media pumps run.
        /// </summary>
        internal void LateTick()
        {
            if (!IsRecording) return;
            Tick();
            if (!IsRecording) return;
            long effectsStarted = Stopwatch.GetTimestamp();
            owner.Effects.TickRecording(RecordingTime);
            // Effects are consulted first, then spatial audio, then voice; the first reported
            // issue stops the whole recording.
            string mediaIssue = owner.Effects.RecordingIssue ?? owner.SpatialAudio?.RecordingIssue ?? owner.Voice?.RecordingIssue;
            if (mediaIssue != null)
            {
                mediaWarning = "Recording stopped: " + mediaIssue;
                owner.LogInfo(mediaWarning);
                Stop();
                owner.Status = mediaWarning;
                return;
            }
            // An appearance failure stops only appearance capture; the recording itself continues.
            try { owner.Appearance.TickRecording(RecordingTime); }
            catch (Exception failure) { owner.LogFailure(failure); owner.Appearance.StopRecording(); }
            maximumEffectsMs = Math.Max(maximumEffectsMs, (Stopwatch.GetTimestamp() - effectsStarted) * 1000.0 / Stopwatch.Frequency);
            long assetsStarted = Stopwatch.GetTimestamp();
            visuals?.PumpCapture(1.5);
            maximumAssetsMs = Math.Max(maximumAssetsMs, (Stopwatch.GetTimestamp() - assetsStarted) * 1000.0 / Stopwatch.Frequency);
            // The pump timing covers effects, appearance and asset capture together, measured from
            // effectsStarted.
            double pump = (Stopwatch.GetTimestamp() - effectsStarted) * 1000.0 / Stopwatch.Frequency;
            pumpMs += pump; maximumPumpMs = Math.Max(maximumPumpMs, pump); pumpCount++;

        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not shift items not yet visited. With wait set to
        /// true it blocks on every pending task. The writer and archive are disposed whether the
        /// task succeeded or failed.
        /// </summary>
        public void PollFinalizations(bool wait = false)
        {
            for (int i = finalizations.Count - 1; i >= 0; i--)
            {
                var item = finalizations[i];
                if (!wait && !item.Task.IsCompleted) continue;
                try { item.Task.GetAwaiter().GetResult(); owner.Status = item.Warning != null ? item.Warning : "Saved " + Path.GetFileName(item.Path); owner.LogInfo("RECORDING COMPLETE " + item.Path); }
                catch (Exception failure) { owner.LogFailure(failure); }
                finally { item.Writer.Dispose(); item.Visuals.Dispose(); finalizations.RemoveAt(i); }
            }
        }

        /// <summary>
        /// The fields are cleared before any other step, so a second call returns at once and
        /// IsRecording is false even if a later step fails.
        /// </summary>
        public void Stop()
        {
            if (writer == null) return;
            var closingWriter = writer; writer = null;
            var closingVisuals = visuals; visuals = null;
            string path = CurrentFile;
            try
            {
                owner.Voice?.StopRecording();
                owner.SpatialAudio?.StopRecording();
                owner.Effects.StopRecording();
                owner.Appearance.StopRecording();
                try { targetMap.Save(path); } catch (Exception failure) { owner.LogInfo("Target metadata unavailable: " + failure.Message); }
                long nativeStarted = Stopwatch.GetTimestamp();
                // Archive completion starts on the calling thread, and the background task
                // completes the writer only after it, so the frame file is finished last.
                var visualTask = closingVisuals.CompleteAsync();
                owner.LogInfo("RECORDING MEDIA audio=" + owner.SpatialAudio?.Status + "; voices=" + owner.Voice?.Status + "; effects=" + owner.Effects.Status);
                owner.LogInfo("FINALIZE nativeFlushMs=" + ((Stopwatch.GetTimestamp() - nativeStarted) * 1000.0 / Stopwatch.Frequency).ToString("F1"));
                var finalization = System.Threading.Tasks.Task.Run(async () => { await visualTask.ConfigureAwait(false); closingWriter.Complete(); });
                // From here on, disposal of the writer and archive belongs to PollFinalizations.
                finalizations.Add(new Finalization { Task = finalization, Visuals = closingVisuals, Writer = closingWriter, Path = path, Warning = mediaWarning });
                owner.Status = "Finalizing " + Path.GetFileName(path);
                // The averages divide by at least 1, so a recording with no sampled frames reports
                // zero instead of failing. This line reads tracked.Count before the finally block
                // clears it.
                owner.LogInfo("RECORDING METRICS frames=" + writtenFrames + " entities=" + tracked.Count + " sampleAvgMs=" + (sampleMs / Math.Max(1, sampleCount)).ToString("F3") + " sampleMaxMs=" + maximumSampleMs.ToString("F3") + " maxGap=" + maximumGap.ToString("F3") + " effectsAssetAvgMs=" + (pumpMs / Math.Max(1, pumpCount)).ToString("F3") + " effectsAssetMaxMs=" + maximumPumpMs.ToString("F3") + " discoverMaxMs=" + maximumDiscoveryMs.ToString("F3") + " fxMaxMs=" + maximumEffectsMs.ToString("F3") + " assetMaxMs=" + maximumAssetsMs.ToString("F3") + " audioMaxMs=" + owner.SpatialAudio?.MaxRecordingTickMilliseconds.ToString("F3") + " dropped=" + closingWriter.DroppedFrames);
            }
            catch (Exception failure)
            {
                // No finalization was queued on this path, so the resources are released here.
                closingWriter.Dispose();
                closingVisuals?.Dispose();
                owner.LogFailure(failure);
            }
            finally { tracked.Clear(); bindings.Clear(); }
        }
    }
}

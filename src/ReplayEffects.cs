/*
 * Records Unity line renderers, particle systems and text meshes from a chosen set of loaded
 * scenes into a gzip-compressed side file, and later plays them back as rebuilt renderer objects
 * driven by a time value. While recording, Discover finds eligible components and queues one
 * static Definition for each, TickRecording samples a State per source (plus a new Geometry
 * whenever a text mesh's content hash changes), and a background EffectsWriter thread serializes
 * each Batch as tagged records ending in a footer. For playback, Read checks the whole file, keeps
 * definitions and geometry in memory and copies every frame into an uncompressed temporary cache
 * indexed by time. Seek binary-searches that index, pulls two adjacent frames through a
 * three-entry window and interpolates between them onto per-definition Runtime objects.
 * StartRecording and StartPlayback each stop both sessions first, so only one is ever live and the
 * shared archive reference belongs to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoReplay;

/// <summary>
/// Holds either a recording session or a playback session; the public Start methods, the Stop
/// methods and Dispose all tear down both sides before anything new is created.
/// </summary>
internal sealed class ReplayEffects : IDisposable
{
    /// <summary>
    /// Eight-byte ASCII signature that EffectsWriter.Run writes at offset 0 and Read compares byte
    /// by byte before it checks the version and the length field.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("REPOFX01");
    /// <summary>
    /// Upper bounds handed to Count by the readers; each count read from the file is checked
    /// against its bound and also makes Count run a memory check sized to that count before any
    /// array is allocated.
    /// </summary>
    const int MaxTracks = int.MaxValue, MaxPositions = int.MaxValue, MaxParticlesPerSystem = int.MaxValue, MaxParticlesPerFrame = int.MaxValue, MaxVertices = int.MaxValue;
    const int MaxFrames = int.MaxValue;
    /// <summary>
    /// Cap on decompressed payload bytes: LimitedStream throws once reading passes it, and the
    /// writer stops taking batches when the decoded total plus the next batch plus 16 bytes would
    /// pass it.
    /// </summary>
    const long MaxDecoded = 4611686018427387903;
    /// <summary>
    /// Stored as one byte per definition; ReadDefinition rejects any value outside 1 to 3, so the
    /// final else branches in Capture and CreateRuntime only ever see Text.
    /// </summary>
    enum Kind : byte { Line = 1, Particle = 2, Text = 3 }
    /// <summary>
    /// Per-track settings taken once from the live component in AddSource, written as a tag-1
    /// record, and used by CreateRuntime to rebuild an equivalent renderer; for lines RenderMode
    /// holds the line texture mode and for particles the particle render mode.
    /// </summary>
    sealed class Definition
    {
        /// <summary>
        /// Id is the track key that every State.Id refers to; ids start at 1 because Positive
        /// rejects zero and negative ids on read.
        /// </summary>
        public int Id, RenderMode, Alignment, SortingOrder, SortingLayer;
        public Kind Kind;
        public string Name;
        public bool Loop;
        /// <summary>
        /// Material and Mesh are indexes returned by the archive, with -1 meaning none;
        /// CreateRuntime only asks the archive for a particle mesh when Mesh is zero or more.
        /// </summary>
        public int Material = -1, Mesh = -1, CornerVertices, CapVertices;
        public float MinSize, MaxSize, LengthScale, VelocityScale;
        public Vector3 Pivot;
        public bool Sheet;
        /// <summary>
        /// Tile and cycle counts default to 1 so a definition without an enabled sheet still passes
        /// the reader's bounds; ReadDefinition rejects an enabled sheet whose tiles or cycles are
        /// zero.
        /// </summary>
        public int TilesX = 1, TilesY = 1, SheetAnimation, SheetRowMode, SheetRow, SheetCycles = 1;
        public float StartFrameMin, StartFrameMax;
        /// <summary>
        /// Sixteen samples of the sheet's frame-over-time lower and upper curves, taken at 0, 1/15,
        /// ..., 1; both stay empty when the sheet module is disabled.
        /// </summary>
        public float[] SheetMin = Array.Empty<float>(), SheetMax = Array.Empty<float>();
        /// <summary>
        /// Width curve keys; when empty, CreateRuntime uses a flat curve of 1, and AddSource
        /// empties curves longer than 32 keys because ReadDefinition accepts at most 32.
        /// </summary>
        public Keyframe[] WidthKeys = Array.Empty<Keyframe>();
    }
    /// <summary>
    /// Links a live scene component to the Definition it produced during recording; SourceMaterial
    /// lets AddSource notice a swapped material, and Geometry with GeometryHash remember the last
    /// text mesh that was emitted.
    /// </summary>
    sealed class Source
    {
        public Component Component;
        public Renderer Renderer;
        public Material SourceMaterial;
        public Component TextOwner;
        public Definition Definition;
        /// <summary>
        /// Geometry stays 0 until the first text capture emits a mesh, since geometry ids start at
        /// 1; Capture treats 0 as nothing emitted yet.
        /// </summary>
        public int Geometry, GeometryHash;
        /// <summary>
        /// Both buffers are reused across captures and only replaced by a larger array, so
        /// steady-state sampling does not allocate for them.
        /// </summary>
        public ParticleSystem.Particle[] ParticleBuffer;
        public Vector3[] LineBuffer;
    }
    /// <summary>
    /// Snapshot of one text mesh's vertex channels, written once per content change as a tag-2
    /// record and referenced by id from text States; Indices holds one triangle list per submesh.
    /// </summary>
    sealed class Geometry
    {
        public int Id;
        public Vector3[] Positions, Normals;
        public Vector4[] Tangents, Uv, Uv2;
        public Color32[] Colors;
        public int[][] Indices;
    }
    /// <summary>
    /// One track's sample in one frame: lines and particles carry world-space positions with an
    /// identity pose, while text carries a transform pose plus the Geometry id to show.
    /// </summary>
    sealed class State
    {
        public int Id, Geometry;
        public bool Active;
        /// <summary>
        /// When Binding.EntityId is above 0, Seek resolves it to a transform and ApplyPose parents
        /// the effect there instead of using Position, Rotation and Scale.
        /// </summary>
        public ReplayEffectBinding Binding;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
        public float Width;
        public Color StartColor, EndColor;
        public Vector2 TextureOffset;
        /// <summary>
        /// Defaults to white so a material with neither _Color nor _TintColor records white and
        /// playback tints with white.
        /// </summary>
        public Color MaterialColor = Color.white;
        public Vector3[] Positions;
        public ParticleSample[] Particles;
    }
    /// <summary>
    /// Read requires Time to rise strictly from frame to frame, which the binary search in Seek
    /// relies on.
    /// </summary>
    sealed class Frame { public float Time; public State[] States; }
    /// <summary>
    /// Bundles the definitions and geometry queued since the last accepted batch with one frame;
    /// WriteBatch emits them in that order so every id a frame uses is already in the stream.
    /// </summary>
    sealed class Batch { public Definition[] Definitions; public Geometry[] Geometry; public Frame Frame; }
    /// <summary>
    /// Playback counterpart of one Definition; Pair records which frame index NextParticles was
    /// built for, and -1 forces Seek to rebuild that map.
    /// </summary>
    sealed class Runtime
    {
        public GameObject Root;
        public LineRenderer Line;
        public ParticleSystem Particles;
        public MeshFilter Text;
        public Material Material;
        public Vector3[] Positions = Array.Empty<Vector3>();
        public ParticleSystem.Particle[] ParticleBuffer = Array.Empty<ParticleSystem.Particle>();
        /// <summary>
        /// Next-frame particle samples keyed by random seed, used to pair particles across two
        /// frames; when two samples share a seed the later one wins.
        /// </summary>
        public readonly Dictionary<uint, ParticleSample> NextParticles = new Dictionary<uint, ParticleSample>();
        public int Pair = -1;
    }
    /// <summary>
    /// Maps a frame's time to the byte offset of its re-encoded copy in the temporary cache; the
    /// list is kept in time order for Seek's search.
    /// </summary>
    sealed class FrameIndex { internal float Time; internal long Offset; }
    /// <summary>
    /// Size is per-axis and Rotation is Euler angles; Capture passes both lifetimes through
    /// FiniteLifetime so they are finite and at least 0.0001.
    /// </summary>
    struct ParticleSample { public Vector3 Position, Size, Rotation; public Color32 Color; public uint Seed; public float Lifetime, Remaining; }
    /// <summary>
    /// Recording sources keyed by the Unity instance id of the recorded component (the particle
    /// system, line renderer or text mesh renderer).
    /// </summary>
    readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
    /// <summary>
    /// Definitions and geometry created since the last batch the writer accepted; they stay here
    /// until an Enqueue succeeds.
    /// </summary>
    readonly List<Definition> pendingDefinitions = new List<Definition>();
    readonly List<Geometry> pendingGeometry = new List<Geometry>();
    /// <summary>
    /// Playback tables filled by Read and kept for the whole session; frames themselves stay on
    /// disk in the cache.
    /// </summary>
    readonly Dictionary<int, Definition> definitions = new Dictionary<int, Definition>();
    readonly Dictionary<int, Geometry> geometry = new Dictionary<int, Geometry>();
    /// <summary>
    /// Meshes built lazily from geometry on first use; StopPlayback destroys them.
    /// </summary>
    readonly Dictionary<int, Mesh> builtGeometry = new Dictionary<int, Mesh>();
    readonly List<FrameIndex> frameIndex = new List<FrameIndex>();
    /// <summary>
    /// Decoded frames keyed by frame index, never more than three at a time.
    /// </summary>
    readonly Dictionary<int, Frame> frameWindow = new Dictionary<int, Frame>();
    readonly Dictionary<int, Runtime> runtime = new Dictionary<int, Runtime>();
    /// <summary>
    /// Handles of the scenes passed to StartRecording; Eligible only accepts components whose scene
    /// is in this set.
    /// </summary>
    readonly HashSet<int> sceneHandles = new HashSet<int>();
    /// <summary>
    /// States of the frame after lastPair, keyed by track id, rebuilt only when the frame pair
    /// changes.
    /// </summary>
    readonly Dictionary<int, State> nextStates = new Dictionary<int, State>();
    FileStream frameCache;
    BinaryReader frameReader;
    /// <summary>
    /// Path of the temporary frame cache, kept so StopPlayback can remove the file.
    /// </summary>
    string frameCachePath;
    Func<Transform, ReplayEffectBinding> captureBinding;
    Func<ReplayEffectBinding, Transform> resolveBinding;
    ReplayVisualArchive archive;
    EffectsWriter writer;
    Scene playbackScene;
    Type textType;
    /// <summary>
    /// Both id counters start at 1 so 0 stays free to mean "none"; lastPair of -1 forces Seek to
    /// rebuild nextStates on its next call.
    /// </summary>
    int nextId = 1, nextGeometryId = 1, lastPair = -1;
    /// <summary>
    /// nextCapture throttles sampling to the effect rate, and nextDiscovery schedules a component
    /// rescan every quarter second of recording time.
    /// </summary>
    float nextCapture, nextDiscovery;
    long particleSamples, geometryVertices;
    bool recording, playing, captureLimitReached;
    public string Status { get; private set; } = "Effects idle";
    /// <summary>
    /// Reports the writer's error first, then its limit reason, and otherwise returns Status when
    /// the writer reached its limit or Status begins with either limit or writer prefix; null means
    /// nothing to report. After StopRecording the writer is null, so only the Status prefixes
    /// remain to carry the message.
    /// </summary>
    internal string RecordingIssue => writer?.Error ?? writer?.LimitReason ?? (writer?.LimitReached == true || Status.StartsWith("Effects sample limit", StringComparison.Ordinal) || Status.StartsWith("Effects writer:", StringComparison.Ordinal) ? Status : null);
    /// <summary>
    /// Counts live sources while recording and loaded definitions otherwise, so the value means
    /// different things in the two modes.
    /// </summary>
    public int TrackCount => recording ? sources.Count : definitions.Count;
    public int FrameCount => frameIndex.Count;
    public bool HasEffects => frameIndex.Count > 0;
    /// <summary>
    /// Checks for the companion file formed by appending ".effects", the same suffix StartRecording
    /// and StartPlayback use.
    /// </summary>
    public static bool Exists(string path) => File.Exists(path + ".effects");

    /// <summary>
    /// Stops any session, then refuses a null archive; a null scene array is treated as empty and a
    /// null bind makes Capture store a default binding.
    /// </summary>
    public void StartRecording(string path, ReplayVisualArchive visualArchive, Scene[] scenes, Func<Transform, ReplayEffectBinding> bind)
    {
        StopRecording();
        StopPlayback();
        if (visualArchive is null) throw new ArgumentNullException(nameof(visualArchive));
        archive = visualArchive; captureBinding = bind;
        // Only scenes that are valid and loaded at this moment are kept, so a scene loaded later
        // never contributes sources.
        sceneHandles.Clear(); foreach (Scene scene in scenes ?? Array.Empty<Scene>()) if (scene.IsValid() && scene.isLoaded) sceneHandles.Add(scene.handle);
        sources.Clear(); pendingDefinitions.Clear(); pendingGeometry.Clear(); nextGeometryId = nextId = 1; nextCapture = nextDiscovery = 0f; particleSamples = geometryVertices = 0; captureLimitReached = false;
        // Looked up by name across loaded assemblies; when no assembly defines it, text meshes are
        // simply not recorded.
        textType = FindType("TMPro.TextMeshPro");
        // The EffectsWriter constructor throws if the target or its ".partial" file already
        // exists, which leaves recording false.
        writer = new EffectsWriter(path + ".effects");
        recording = true;
        // Runs discovery at once so the first tick has sources; because nextDiscovery is 0, that
        // first tick also rescans.
        Discover();
        Status = "Effects recording";
    }

    /// <summary>
    /// Called with recording time in seconds; calls that arrive before nextCapture return at once,
    /// so at an effect rate of 10 only ticks at or after 0, 0.1, 0.2 and so on take samples.
    /// </summary>
    public void TickRecording(float time)
    {
        if (!recording || writer is null || time < nextCapture) return;
        // NaN passes the throttle test above because every comparison with NaN is false, so it is
        // rejected here together with infinities and negative times.
        if (float.IsNaN(time) || float.IsInfinity(time) || time < 0) return;
        try
        {
            if (time >= nextDiscovery)
            {
                Discover();
                nextDiscovery = time + .25f;
            }
            if (captureLimitReached) { Status = "Effects sample limit: source definitions exhausted"; StopRecording(); return; }
            List<State> states = new List<State>(sources.Count);
            // One budget shared by every source in this tick; each particle capture subtracts the
            // particles it took.
            int particlesRemaining = int.MaxValue;
            foreach (KeyValuePair<int, Source> pair in sources)
            {
                Source source = pair.Value;
                // Sources whose component or renderer was destroyed since the last rescan are
                // skipped until Discover removes them.
                if (source.Component == null || source.Renderer == null) continue;
                State captured = Capture(source, ref particlesRemaining);
                if (captured is not null) states.Add(captured);
            }
            ReplayResources.EnsureMemory(0);
            Batch batch = new Batch { Definitions = pendingDefinitions.ToArray(), Geometry = pendingGeometry.ToArray(), Frame = new Frame { Time = time, States = states.ToArray() } };
            // When Enqueue refuses (queue full at 16 batches, writer stopping or failed), this
            // frame is lost but the pending definitions and geometry stay queued and ride with the
            // next batch, so no later frame reaches the file before the records it refers to.
            if (writer.Enqueue(batch)) { pendingDefinitions.Clear(); pendingGeometry.Clear(); }
            else Status = "Effects writer busy; skipped sample";
            // A writer error ends recording right away, while the size limit only ends it once the
            // writer thread has finished writing its footer.
            if (writer.Error != null) { Status = "Effects writer: " + writer.Error; StopRecording(); }
            else if (writer.Completed && writer.LimitReached) { Status = "Effects sample limit reached; earlier effects remain playable"; StopRecording(); }
            // The next sample time is one interval past this one: with no plugin instance the rate
            // falls back to 10 samples per second, giving 0.1 s.
            nextCapture = time + 1f / (Plugin.Instance?.CaptureQuality.EffectRate ?? 10);
        }
        catch (Exception ex) { Status = "Effects capture: " + ex.Message; StopRecording(); throw; }
    }

    /// <summary>
    /// Drops sources whose component is gone, then scans all line renderers, particle systems and
    /// text meshes; AddSource ignores ones it already tracks, so repeated scans only add new
    /// components or ones whose material changed.
    /// </summary>
    void Discover()
    {
        List<int> destroyed = new List<int>();
        foreach (KeyValuePair<int, Source> pair in sources) if (pair.Value.Component == null) destroyed.Add(pair.Key);
        foreach (int id in destroyed) sources.Remove(id);
        // Inactive objects are included so disabled effects keep a track and are recorded with
        // Active false instead of vanishing from the set.
        foreach (LineRenderer renderer in UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) if (Eligible(renderer)) AddSource(renderer, renderer, Kind.Line, null);
        foreach (ParticleSystem particles in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (Eligible(particles))
            {
                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) AddSource(particles, renderer, Kind.Particle, null);
            }
        // Text components are found by the reflected type; every child MeshRenderer with a
        // MeshFilter becomes its own source keyed by the renderer, with the text component kept
        // for hashing its string.
        if (textType != null)
            foreach (UnityEngine.Object owner in UnityEngine.Object.FindObjectsByType(textType, FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (owner is Component text && Eligible(text))
                    foreach (MeshRenderer renderer in text.GetComponentsInChildren<MeshRenderer>(true))
                        if (Eligible(renderer) && renderer.GetComponent<MeshFilter>() != null) AddSource(renderer, renderer, Kind.Text, text);
    }

    /// <summary>
    /// A component qualifies only if it lives in a loaded scene from the recorded set and
    /// ReplayPresentation.PrivateView does not flag its transform.
    /// </summary>
    bool Eligible(Component source) => source != null && !ReplayPresentation.PrivateView(source.transform) && source.gameObject.scene.IsValid() && source.gameObject.scene.isLoaded && sceneHandles.Contains(source.gameObject.scene.handle);

    /// <summary>
    /// Creates a fresh Definition and Source for a component and queues the definition for the next
    /// batch.
    /// </summary>
    void AddSource(Component component, Renderer renderer, Kind kind, Component textOwner)
    {
        int id = component.GetInstanceID();
        // A known, still-alive source whose material reference is unchanged is left alone; a
        // changed material produces a new Definition with a new id, so playback sees a new track
        // from that point and the old id stops appearing in frames.
        if (sources.TryGetValue(id, out Source existing) && existing.Component != null && (object)existing.SourceMaterial == renderer.sharedMaterial) return;
        if (nextId > int.MaxValue) { captureLimitReached = true; return; }
        // Definition ids come from a per-recording counter, so the same component gets a different
        // id in every recording.
        Definition definition = new Definition { Id = nextId++, Kind = kind, Name = component.name, Material = archive.CaptureEffectMaterial(renderer.sharedMaterial, renderer, 0), SortingLayer = renderer.sortingLayerID, SortingOrder = renderer.sortingOrder };
        Source source = new Source { Component = component, Renderer = renderer, SourceMaterial = renderer.sharedMaterial, TextOwner = textOwner, Definition = definition };
        if (kind == Kind.Line)
        {
            LineRenderer line = (LineRenderer)component;
            // Corner and cap vertices are clamped to 64, matching the Count bound ReadDefinition
            // applies; the line buffer gets at least one slot so Capture can grow it from a
            // non-empty start.
            definition.Loop = line.loop; definition.Alignment = (int)line.alignment; definition.RenderMode = (int)line.textureMode; definition.CornerVertices = Math.Min(64, line.numCornerVertices); definition.CapVertices = Math.Min(64, line.numCapVertices); definition.WidthKeys = line.widthCurve.keys; if (definition.WidthKeys.Length > 32) definition.WidthKeys = Array.Empty<Keyframe>(); source.LineBuffer = new Vector3[Math.Max(1, Math.Min(int.MaxValue, line.positionCount))];
        }
        else if (kind == Kind.Particle)
        {
            ParticleSystemRenderer particles = (ParticleSystemRenderer)renderer;
            definition.RenderMode = (int)particles.renderMode; definition.Alignment = (int)particles.alignment; definition.MinSize = particles.minParticleSize; definition.MaxSize = particles.maxParticleSize; definition.LengthScale = particles.lengthScale; definition.VelocityScale = particles.velocityScale; definition.Pivot = particles.pivot;
            // The particle mesh is stored through the archive and only its returned index is kept
            // in the definition.
            if (particles.mesh != null) definition.Mesh = archive.CaptureEffectMesh(particles.mesh);
            ParticleSystem.TextureSheetAnimationModule sheet = ((ParticleSystem)component).textureSheetAnimation;
            // The frame-over-time curves are sampled at i/15 for i from 0 to 15, so sample 15 is
            // at time 1; tiles are clamped to 1–64 and cycles to 1–128 to fit the reader's bounds,
            // and FiniteValue turns non-finite samples into 0 because Float rejects them on read.
            definition.Sheet = sheet.enabled; if (sheet.enabled) { definition.TilesX = Math.Max(1, Math.Min(64, sheet.numTilesX)); definition.TilesY = Math.Max(1, Math.Min(64, sheet.numTilesY)); definition.SheetAnimation = (int)sheet.animation; definition.SheetRowMode = (int)sheet.rowMode; definition.SheetRow = sheet.rowIndex; definition.SheetCycles = Math.Max(1, Math.Min(128, sheet.cycleCount)); definition.StartFrameMin = FiniteValue(sheet.startFrame.Evaluate(0, 0)); definition.StartFrameMax = FiniteValue(sheet.startFrame.Evaluate(0, 1)); definition.SheetMin = new float[16]; definition.SheetMax = new float[16]; for (int i = 0; i < 16; i++) { definition.SheetMin[i] = FiniteValue(sheet.frameOverTime.Evaluate(i / 15f, 0)); definition.SheetMax[i] = FiniteValue(sheet.frameOverTime.Evaluate(i / 15f, 1)); } }
            // Starts empty; Capture replaces it with an array as large as the particles it needs
            // to read.
            source.ParticleBuffer = Array.Empty<ParticleSystem.Particle>();
        }
        // Overwrites any earlier source with the same instance id, which is how a material change
        // replaces the old track.
        sources[id] = source;
        pendingDefinitions.Add(definition);
    }

    /// <summary>
    /// Builds one State from a live source; transform pose and material tint are read for every
    /// kind, then the kind-specific branch fills positions, particles or geometry.
    /// </summary>
    State Capture(Source source, ref int particlesRemaining)
    {
        Transform transform = source.Component.transform;
        // Active needs both an enabled renderer and an object active in the hierarchy; the pose
        // here is later overwritten with identity for lines and particles.
        State state = new State { Id = source.Definition.Id, Active = source.Renderer.enabled && source.Component.gameObject.activeInHierarchy, Binding = captureBinding?.Invoke(transform) ?? default, Position = transform.position, Rotation = transform.rotation, Scale = transform.lossyScale };
        Material material = source.Renderer.sharedMaterial;
        if (material != null)
        {
            // Offset is recorded only when the material has _MainTex, and tint prefers _Color over
            // _TintColor, the same order Seek uses to write them back.
            if (material.HasProperty("_MainTex")) state.TextureOffset = material.mainTextureOffset;
            if (material.HasProperty("_Color")) state.MaterialColor = material.GetColor("_Color");
            else if (material.HasProperty("_TintColor")) state.MaterialColor = material.GetColor("_TintColor");
        }
        if (source.Definition.Kind == Kind.Line)
        {
            LineRenderer line = (LineRenderer)source.Component;
            int count = Math.Min(int.MaxValue, line.positionCount);
            if (line.positionCount > int.MaxValue) { state.Active = false; state.Positions = Array.Empty<Vector3>(); return state; }
            if (source.LineBuffer.Length < count) source.LineBuffer = new Vector3[count];
            // GetPositions returns how many points it copied, and it is skipped for zero points;
            // taking the minimum keeps the copy loop within both the buffer and the reported
            // count.
            count = Math.Min(count == 0 ? 0 : line.GetPositions(source.LineBuffer), count);
            state.Positions = new Vector3[count];
            // Local-space points go through the transform so every recorded line is world-space,
            // matching the world-space LineRenderer built for playback.
            for (int i = 0; i < count; i++) state.Positions[i] = line.useWorldSpace ? source.LineBuffer[i] : transform.TransformPoint(source.LineBuffer[i]);
            state.Width = line.widthMultiplier; state.StartColor = line.startColor; state.EndColor = line.endColor;
            // The pose and binding are cleared because the points are already in world space and
            // must not be moved again or parented during playback.
            state.Binding = default; state.Position = Vector3.zero; state.Rotation = Quaternion.identity; state.Scale = Vector3.one;
        }
        else if (source.Definition.Kind == Kind.Particle)
        {
            ParticleSystem particles = (ParticleSystem)source.Component;
            // Inactive systems read nothing; active ones are capped by the capture quality's
            // ParticleLimit when a plugin instance exists.
            int capacity = state.Active ? Math.Min(particles.particleCount, Plugin.Instance?.CaptureQuality.ParticleLimit ?? int.MaxValue) : 0;
            ReplayResources.EnsureMemory((long)capacity * 256);
            if (source.ParticleBuffer.Length < capacity) source.ParticleBuffer = new ParticleSystem.Particle[capacity];
            // GetParticles fills at most the given size and returns how many it wrote, so count is
            // never above capacity or the remaining budget.
            int count = state.Active && particlesRemaining > 0 ? particles.GetParticles(source.ParticleBuffer, Math.Min(capacity, particlesRemaining)) : 0;
            ParticleSystem.MainModule main = particles.main;
            // Picks the space particle positions are in: World uses identity, Custom with a set
            // transform uses that transform, and Local (or Custom without a transform) uses the
            // system's own transform.
            Matrix4x4 simulation = main.simulationSpace == ParticleSystemSimulationSpace.World ? Matrix4x4.identity : main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace != null ? main.customSimulationSpace.localToWorldMatrix : transform.localToWorldMatrix;
            // Size scaling follows the scaling mode: Shape applies none, Local uses the local
            // scale and Hierarchy uses the lossy scale.
            Vector3 scale = main.scalingMode == ParticleSystemScalingMode.Shape ? Vector3.one : main.scalingMode == ParticleSystemScalingMode.Local ? transform.localScale : transform.lossyScale;
            state.Particles = new ParticleSample[count]; particlesRemaining -= count; particleSamples += count;
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle particle = source.ParticleBuffer[i];
                // Scale components are taken as absolute values so mirrored transforms do not
                // yield negative sizes, and rotations outside world space are turned by the
                // simulation matrix's rotation into world Euler angles.
                state.Particles[i] = new ParticleSample { Position = simulation.MultiplyPoint3x4(particle.position), Size = Vector3.Scale(particle.GetCurrentSize3D(particles), new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))), Rotation = main.simulationSpace == ParticleSystemSimulationSpace.World ? particle.rotation3D : (simulation.rotation * Quaternion.Euler(particle.rotation3D)).eulerAngles, Color = particle.GetCurrentColor(particles), Seed = particle.randomSeed, Lifetime = FiniteLifetime(particle.startLifetime), Remaining = FiniteLifetime(particle.remainingLifetime) };
            }
            // As with lines, particle positions are already world-space, so the root pose is reset
            // and the binding cleared.
            state.Binding = default; state.Position = Vector3.zero; state.Rotation = Quaternion.identity; state.Scale = Vector3.one;
        }
        else
        {
            // An inactive text source records no geometry id, so Seek leaves that track hidden.
            if (!state.Active) return state;
            MeshFilter filter = source.Renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter == null ? null : filter.sharedMesh;
            // A missing or empty mesh is recorded as inactive rather than as an empty geometry
            // record.
            if (mesh == null || mesh.vertexCount == 0) { state.Active = false; return state; }
            if ((long)mesh.vertexCount > int.MaxValue) { state.Active = false; return state; }
            Vector3[] vertices = mesh.vertices;
            Color32[] colors = mesh.colors32;
            Vector4[] uv = ReadUvs(mesh, 0), uv2 = ReadUvs(mesh, 1);
            // The content hash covers positions, colours, both UV sets and the text string; only a
            // change in it emits a new Geometry, so a static counter costs one geometry record.
            int hash = HashGeometry(vertices, colors, uv, uv2, source.TextOwner);
            if (source.Geometry == 0 || source.GeometryHash != hash)
            {
                // Every change gets a new id from the shared counter; geometry is not shared
                // between sources even when their meshes match.
                Geometry unique = new Geometry { Id = nextGeometryId++, Positions = vertices, Normals = mesh.normals, Tangents = mesh.tangents, Colors = colors, Uv = uv, Uv2 = uv2, Indices = new int[mesh.subMeshCount][] };
                for (int m = 0; m < unique.Indices.Length; m++) unique.Indices[m] = mesh.GetTriangles(m);
                // The source remembers the new id and hash so later identical captures reuse it.
                geometryVertices += unique.Positions.Length; pendingGeometry.Add(unique); source.Geometry = unique.Id; source.GeometryHash = hash;
            }
            state.Geometry = source.Geometry;
        }
        return state;
    }

    /// <summary>
    /// Reads a UV channel as four-component vectors so two-, three- and four-component channels all
    /// survive; an absent channel gives an empty array, which BuildGeometry then skips.
    /// </summary>
    static Vector4[] ReadUvs(Mesh mesh, int channel)
    {
        List<Vector4> result = new List<Vector4>();
        mesh.GetUVs(channel, result);
        return result.ToArray();
    }

    /// <summary>
    /// Multiply-by-397 and XOR hash over lengths and contents in unchecked arithmetic, so overflow
    /// wraps instead of throwing.
    /// </summary>
    static int HashGeometry(Vector3[] positions, Color32[] colors, Vector4[] uv, Vector4[] uv2, Component text)
    {
        unchecked
        {
            int hash = positions.Length * 397;
            for (int i = 0; i < positions.Length; i++) hash = hash * 397 ^ positions[i].GetHashCode();
            // Each colour's four bytes are packed into one int: bytes (1, 2, 3, 4) become
            // 0x04030201.
            for (int i = 0; i < colors.Length; i++) hash = hash * 397 ^ (colors[i].r | colors[i].g << 8 | colors[i].b << 16 | colors[i].a << 24);
            for (int i = 0; i < uv.Length; i++) hash = hash * 397 ^ uv[i].GetHashCode();
            for (int i = 0; i < uv2.Length; i++) hash = hash * 397 ^ uv2[i].GetHashCode();
            // The string is read through a reflected public property named "text", and only when
            // that property exists and returns a string.
            if (text != null) { if (text.GetType().GetProperty("text")?.GetValue(text, null) is string value) hash = hash * 397 ^ value.GetHashCode(); }
            return hash;
        }
    }

    /// <summary>
    /// Ends recording, waits for the writer thread to drain, and sets the final status; with no
    /// writer it only clears recording state, so repeated calls do nothing more.
    /// </summary>
    public void StopRecording()
    {
        recording = false;
        // The writer field is cleared before Finish blocks, so the tick path sees no writer while
        // the thread drains.
        EffectsWriter current = writer;
        writer = null;
        if (current != null)
        {
            current.Finish();
            // Status priority is a writer error, then an existing sample-limit status, then a
            // writer limit, and otherwise "Effects saved".
            Status = current.Error != null ? "Effects writer: " + current.Error : Status.StartsWith("Effects sample limit", StringComparison.Ordinal) ? Status : current.LimitReached ? "Effects sample limit reached; earlier effects remain playable" : "Effects saved";
        }
        sources.Clear(); pendingDefinitions.Clear(); pendingGeometry.Clear(); captureBinding = null; archive = null;
    }

    /// <summary>
    /// Stops both sessions, then loads the side file and builds runtime objects; a missing file
    /// only sets a status and leaves playing false.
    /// </summary>
    public void StartPlayback(string path, Scene scene, ReplayVisualArchive visualArchive, Func<ReplayEffectBinding, Transform> resolve)
    {
        StopRecording(); StopPlayback(); archive = visualArchive; resolveBinding = resolve; playbackScene = scene;
        if (!Exists(path)) { Status = "No recorded effects (new recording required)"; return; }
        // A read failure runs StopPlayback so the temporary cache and partial tables are released,
        // then rethrows to the caller.
        try { Read(path + ".effects"); }
        catch { StopPlayback(); throw; }
        foreach (Definition definition in definitions.Values)
        {
            // Particle definitions whose render mode is None get no runtime object, and Seek skips
            // their states because the lookup fails.
            if (definition.Kind == Kind.Particle && definition.RenderMode == (int)ParticleSystemRenderMode.None) continue;
            runtime[definition.Id] = CreateRuntime(definition);
        }
        // Seek(0) places effects for time 0 at once instead of waiting for the first seek.
        playing = true; lastPair = -1; Status = "Recorded effects: " + definitions.Count; Seek(0);
    }

    /// <summary>
    /// Parses the file without resetting anything first; Read only adds to the playback tables, so
    /// this needs empty playback state and must be followed by FinishPreparedPlayback.
    /// </summary>
    internal void PreparePlaybackFile(string path) => Read(path + ".effects");

    /// <summary>
    /// Builds runtime objects as a coroutine, yielding after every eighth one to spread object
    /// creation across frames; playing is only set when at least one frame was read.
    /// </summary>
    internal System.Collections.IEnumerator FinishPreparedPlayback(Scene scene, ReplayVisualArchive visualArchive, Func<ReplayEffectBinding, Transform> resolve)
    {
        archive = visualArchive;
        resolveBinding = resolve;
        playbackScene = scene;
        int count = 0;
        foreach (Definition definition in definitions.Values)
        {
            if (definition.Kind == Kind.Particle && definition.RenderMode == (int)ParticleSystemRenderMode.None) continue;
            runtime[definition.Id] = CreateRuntime(definition);
            if (++count % 8 == 0) yield return null;
        }
        playing = frameIndex.Count > 0;
        lastPair = -1;
        Status = "Recorded effects: " + definitions.Count;
        Seek(0);
    }

    /// <summary>
    /// Creates a hidden GameObject in the playback scene and attaches a renderer configured from
    /// the definition.
    /// </summary>
    Runtime CreateRuntime(Definition definition)
    {
        Runtime result = new Runtime { Root = new GameObject("Replay effect: " + definition.Name) };
        SceneManager.MoveGameObjectToScene(result.Root, playbackScene);
        Material source = archive.BuildEffectMaterial(definition.Material);
        // When ReplayPresentation.ScreenMaterial accepts the material, the root is returned
        // without any renderer, so Seek still poses and activates it but nothing draws.
        if (ReplayPresentation.ScreenMaterial(source)) return result;
        // Each runtime gets its own material copy so Seek can change offset and tint without
        // touching the archive's material; StopPlayback destroys the copy.
        if (source != null) result.Material = new Material(source);
        if (definition.Kind == Kind.Line)
        {
            result.Line = result.Root.AddComponent<LineRenderer>();
            result.Line.useWorldSpace = true; result.Line.loop = definition.Loop; result.Line.numCornerVertices = definition.CornerVertices; result.Line.numCapVertices = definition.CapVertices;
            // An empty key list becomes a flat width of 1, so widthMultiplier alone sets the line
            // width.
            result.Line.widthCurve = definition.WidthKeys.Length == 0 ? AnimationCurve.Linear(0, 1, 1, 1) : new AnimationCurve(definition.WidthKeys);
            result.Line.sharedMaterial = result.Material; result.Line.alignment = (LineAlignment)definition.Alignment; result.Line.textureMode = (LineTextureMode)definition.RenderMode; result.Line.shadowCastingMode = ShadowCastingMode.Off;
        }
        else if (definition.Kind == Kind.Particle)
        {
            result.Particles = result.Root.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = result.Particles.main;
            // The particle system is set up as a passive container that never emits or simulates
            // on its own: zero speed, a very long lifetime, 3D size and rotation, and maxParticles
            // raised later by Seek.
            main.playOnAwake = false; main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 1; main.startLifetime = 10000; main.startSpeed = 0; main.startSize3D = true; main.startRotation3D = true;
            ParticleSystem.EmissionModule emission = result.Particles.emission; emission.enabled = false;
            ParticleSystem.ShapeModule shape = result.Particles.shape; shape.enabled = false;
            ParticleSystemRenderer renderer = result.Root.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = (ParticleSystemRenderMode)definition.RenderMode; renderer.alignment = (ParticleSystemRenderSpace)definition.Alignment;
            if (definition.Mesh >= 0) renderer.mesh = archive.BuildEffectMesh(definition.Mesh);
            renderer.minParticleSize = definition.MinSize; renderer.maxParticleSize = definition.MaxSize; renderer.lengthScale = definition.LengthScale; renderer.velocityScale = definition.VelocityScale; renderer.pivot = definition.Pivot; renderer.sharedMaterial = result.Material;
            if (definition.Sheet)
            {
                ParticleSystem.TextureSheetAnimationModule sheet = result.Particles.textureSheetAnimation;
                sheet.enabled = true; sheet.numTilesX = definition.TilesX; sheet.numTilesY = definition.TilesY; sheet.animation = (ParticleSystemAnimationType)definition.SheetAnimation; sheet.rowMode = (ParticleSystemAnimationRowMode)definition.SheetRowMode; sheet.rowIndex = definition.SheetRow; sheet.cycleCount = definition.SheetCycles; sheet.startFrame = new ParticleSystem.MinMaxCurve(definition.StartFrameMin, definition.StartFrameMax);
                Keyframe[] minKeys = new Keyframe[definition.SheetMin.Length], maxKeys = new Keyframe[definition.SheetMax.Length];
                // Key times are i/(n-1), so 16 samples land at 0, 1/15, ..., 1, the same points
                // AddSource sampled; Max(1, …) keeps a single key from dividing by zero.
                for (int i = 0; i < minKeys.Length; i++) { float time = (float)i / Math.Max(1, minKeys.Length - 1); minKeys[i] = new Keyframe(time, definition.SheetMin[i]); maxKeys[i] = new Keyframe(time, definition.SheetMax[i]); }
                // A multiplier of 1 with two curves gives the random-between-two-curves mode,
                // rebuilding the original lower and upper frame curves.
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(minKeys), new AnimationCurve(maxKeys));
            }
            // Clearing and then pausing keeps the system frozen, so particles written by
            // SetParticles stay exactly where Seek puts them.
            result.Particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); result.Particles.Pause(false);
        }
        else
        {
            result.Text = result.Root.AddComponent<MeshFilter>();
            MeshRenderer renderer = result.Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = result.Material; renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        Renderer rootRenderer = result.Root.GetComponent<Renderer>();
        // Sorting layer and order are copied onto whichever renderer was added so draw order
        // matches the recording.
        if (rootRenderer != null) { rootRenderer.sortingLayerID = definition.SortingLayer; rootRenderer.sortingOrder = definition.SortingOrder; }
        // Runtimes start hidden; Seek activates only tracks active in the current frame.
        result.Root.SetActive(false);
        return result;
    }

    /// <summary>
    /// Poses every runtime for a time by interpolating the frame at or before it with the following
    /// frame.
    /// </summary>
    public void Seek(float time)
    {
        if (!playing || frameIndex.Count == 0) return;
        // Outside the recorded span, with 0.3 s of grace after the last frame, every effect is
        // hidden and nothing is read.
        if (time < frameIndex[0].Time || time > frameIndex[frameIndex.Count - 1].Time + .3f)
        {
            foreach (Runtime hidden in runtime.Values) hidden.Root.SetActive(false);
            return;
        }
        // Upper-biased binary search for the last frame with Time at or below the target: for
        // times 0, 0.1, 0.2 and a target of 0.15, low ends at 1.
        int low = 0, high = frameIndex.Count - 1;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (frameIndex[mid].Time <= time) low = mid; else high = mid - 1;
        }
        // The next index is clamped to the last frame, so at the end current and next are the same
        // frame and blend becomes 0.
        Frame current = CachedFrame(low), next = CachedFrame(Math.Min(low + 1, frameIndex.Count - 1));
        // For current 0.1, next 0.2 and a target of 0.15, blend is (0.15 − 0.1) / (0.2 − 0.1) =
        // 0.5.
        float blend = next.Time > current.Time ? Mathf.Clamp01((time - current.Time) / (next.Time - current.Time)) : 0;
        // The next-frame lookup is rebuilt only when the frame pair changes, and every runtime's
        // particle map is invalidated with it.
        if (lastPair != low)
        {
            lastPair = low;
            nextStates.Clear();
            // Only adjacent keyframes can interpolate, so one pass indexes the next
            // frame; binary-searching every track every seek is quadratic.
            foreach (State state in next.States) nextStates[state.Id] = state;
            foreach (Runtime cached in runtime.Values) cached.Pair = -1;
        }
        // All effects are hidden first so tracks missing from the current frame disappear.
        foreach (Runtime effect in runtime.Values) effect.Root.SetActive(false);
        foreach (State state in current.States)
        {
            if (!runtime.TryGetValue(state.Id, out Runtime effect) || !state.Active) continue;
            nextStates.TryGetValue(state.Id, out State after);
            // With no active next state the current values are held, which makes every lerp below
            // return the current sample.
            if (after is null || !after.Active) after = state;
            Transform target = state.Binding.EntityId > 0 ? resolveBinding?.Invoke(state.Binding) : null;
            // When the bound target is flagged by PrivateView the effect stays hidden for this
            // seek.
            if (target != null && ReplayPresentation.PrivateView(target)) continue;
            ApplyPose(effect.Root.transform, state, after, blend);
            effect.Root.SetActive(true);
            if (effect.Material != null)
            {
                if (effect.Material.HasProperty("_MainTex")) effect.Material.mainTextureOffset = Vector2.Lerp(state.TextureOffset, after.TextureOffset, blend);
                if (effect.Material.HasProperty("_Color")) effect.Material.SetColor("_Color", Color.Lerp(state.MaterialColor, after.MaterialColor, blend));
                else if (effect.Material.HasProperty("_TintColor")) effect.Material.SetColor("_TintColor", Color.Lerp(state.MaterialColor, after.MaterialColor, blend));
            }
            if (effect.Line != null)
            {
                int count = state.Positions?.Length ?? 0;
                if (effect.Positions.Length != count) effect.Positions = new Vector3[count];
                // Points are interpolated only when both frames have the same number; otherwise
                // the current points are shown as they are.
                for (int i = 0; i < count; i++) effect.Positions[i] = after.Positions != null && after.Positions.Length == count ? Vector3.Lerp(state.Positions[i], after.Positions[i], blend) : state.Positions[i];
                effect.Line.positionCount = count; effect.Line.SetPositions(effect.Positions); effect.Line.widthMultiplier = Mathf.Lerp(state.Width, after.Width, blend); effect.Line.startColor = Color.Lerp(state.StartColor, after.StartColor, blend); effect.Line.endColor = Color.Lerp(state.EndColor, after.EndColor, blend);
            }
            else if (effect.Particles != null)
            {
                ParticleSample[] values = state.Particles ?? Array.Empty<ParticleSample>();
                if (effect.ParticleBuffer.Length < values.Length) effect.ParticleBuffer = new ParticleSystem.Particle[values.Length];
                // The seed map for this runtime is rebuilt once per frame pair, not once per seek.
                if (effect.Pair != low)
                {
                    effect.Pair = low;
                    effect.NextParticles.Clear();
                    foreach (ParticleSample sample in after.Particles ?? Array.Empty<ParticleSample>()) effect.NextParticles[sample.Seed] = sample;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    ParticleSample sample = values[i];
                    // Particles are paired by random seed; one with no partner in the next frame
                    // keeps its current values.
                    bool found = effect.NextParticles.TryGetValue(sample.Seed, out ParticleSample match);
                    effect.ParticleBuffer[i] = new ParticleSystem.Particle { position = found ? Vector3.Lerp(sample.Position, match.Position, blend) : sample.Position, startSize3D = found ? Vector3.Lerp(sample.Size, match.Size, blend) : sample.Size, rotation3D = found ? Vector3.Lerp(sample.Rotation, match.Rotation, blend) : sample.Rotation, startColor = found ? (Color32)Color.Lerp(sample.Color, match.Color, blend) : sample.Color, randomSeed = sample.Seed, startLifetime = sample.Lifetime, remainingLifetime = found ? Mathf.Lerp(sample.Remaining, match.Remaining, blend) : sample.Remaining };
                }
                ParticleSystem.MainModule mainModule = effect.Particles.main;
                // maxParticles only grows, with a memory check sized to the new count before it is
                // raised.
                if (mainModule.maxParticles < values.Length) { ReplayResources.EnsureMemory((long)values.Length * 256); mainModule.maxParticles = values.Length; }
                // SetParticles replaces the system's particles with the first values.Length
                // entries, and Pause keeps them from simulating.
                effect.Particles.SetParticles(effect.ParticleBuffer, values.Length); effect.Particles.Pause(false);
            }
            else if (effect.Text != null && state.Geometry > 0) effect.Text.sharedMesh = BuildGeometry(state.Geometry);
        }
    }

    /// <summary>
    /// Bound effects are parented to the resolved transform with an identity local pose and ignore
    /// the recorded pose; unbound ones are unparented and get the interpolated world position,
    /// rotation and scale.
    /// </summary>
    void ApplyPose(Transform target, State captured, State after, float blend)
    {
        Transform parent = captured.Binding.EntityId > 0 && resolveBinding != null ? resolveBinding(captured.Binding) : null;
        if (parent != null)
        {
            if (target.parent != parent) target.SetParent(parent, false);
            target.localPosition = Vector3.zero; target.localRotation = Quaternion.identity; target.localScale = Vector3.one;
            return;
        }
        if (target.parent != null) target.SetParent(null, false);
        target.SetPositionAndRotation(Vector3.Lerp(captured.Position, after.Position, blend), Quaternion.Slerp(captured.Rotation, after.Rotation, blend));
        target.localScale = Vector3.Lerp(captured.Scale, after.Scale, blend);
    }

    /// <summary>
    /// Returns the mesh for a geometry id, building it once and caching it; an unknown id returns
    /// null, which clears the text mesh.
    /// </summary>
    Mesh BuildGeometry(int id)
    {
        if (builtGeometry.TryGetValue(id, out Mesh result)) return result;
        if (!geometry.TryGetValue(id, out Geometry value)) return null;
        // 32-bit indices let text meshes with more than 65535 vertices build.
        result = new Mesh { name = "Recorded counter " + id, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        result.vertices = value.Positions;
        // Each optional channel is assigned only when its length equals the vertex count, since
        // Unity rejects mismatched channel lengths.
        if (value.Normals.Length == value.Positions.Length) result.normals = value.Normals;
        if (value.Tangents.Length == value.Positions.Length) result.tangents = value.Tangents;
        if (value.Uv.Length == value.Positions.Length) result.SetUVs(0, value.Uv);
        if (value.Uv2.Length == value.Positions.Length) result.SetUVs(1, value.Uv2);
        if (value.Colors.Length == value.Positions.Length) result.colors32 = value.Colors;
        result.subMeshCount = value.Indices.Length;
        // Bounds are not computed per submesh; one RecalculateBounds afterwards covers all of
        // them.
        for (int i = 0; i < value.Indices.Length; i++) result.SetTriangles(value.Indices[i], i, false);
        result.RecalculateBounds();
        builtGeometry[id] = result;
        return result;
    }

    /// <summary>
    /// Decodes a frame from the cache file at its indexed offset, keeping a tiny window so the two
    /// frames Seek needs are usually already decoded.
    /// </summary>
    Frame CachedFrame(int index)
    {
        if (frameWindow.TryGetValue(index, out Frame cached)) return cached;
        frameCache.Position = frameIndex[index].Offset;
        Frame value = ReadFrame(frameReader);
        // Frames are immutable and can contain thousands of mesh vertices; only a
        // tiny working window is kept in memory.
        if (frameWindow.Count >= 3) frameWindow.Clear();
        frameWindow[index] = value;
        return value;
    }

    /// <summary>
    /// Hides and destroys every runtime object, material copy and built mesh, clears the tables,
    /// and closes and removes the temporary cache.
    /// </summary>
    public void StopPlayback()
    {
        playing = false;
        foreach (Runtime effect in runtime.Values)
        {
            if (effect.Root != null) { effect.Root.SetActive(false); UnityEngine.Object.Destroy(effect.Root); }
            if (effect.Material != null) UnityEngine.Object.Destroy(effect.Material);
        }
        foreach (Mesh mesh in builtGeometry.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        runtime.Clear(); builtGeometry.Clear(); definitions.Clear(); geometry.Clear(); frameIndex.Clear(); frameWindow.Clear(); nextStates.Clear();
        frameReader?.Dispose(); frameReader = null;
        frameCache?.Dispose(); frameCache = null;
        // The cache stream was opened with DeleteOnClose, so the file is normally gone already;
        // File.Delete ignores a missing file and any IOException is swallowed.
        if (frameCachePath != null) { try { File.Delete(frameCachePath); } catch (IOException) { } frameCachePath = null; }
        resolveBinding = null; archive = null;
    }
    /// <summary>
    /// Stopping both sessions releases the writer thread, the cache file and all Unity objects
    /// created here.
    /// </summary>
    public void Dispose() { StopRecording(); StopPlayback(); archive = null; }

    /// <summary>
    /// Tags 1, 2 and 3 mark definitions, geometry and the frame; this order puts every referenced
    /// id ahead of the frame that uses it.
    /// </summary>
    static void WriteBatch(BinaryWriter writer, Batch batch)
    {
        foreach (Definition definition in batch.Definitions) { writer.Write((byte)1); WriteDefinition(writer, definition); }
        foreach (Geometry value in batch.Geometry) { writer.Write((byte)2); WriteGeometry(writer, value); }
        writer.Write((byte)3); WriteFrame(writer, batch.Frame);
    }
    /// <summary>
    /// Parses the envelope (magic, int32 version 1, int64 total file length) and then the gzip
    /// stream of tagged records until the tag-255 footer, re-encoding every frame into a seekable
    /// temporary cache.
    /// </summary>
    void Read(string path)
    {
        long vertices = 0;
        bool sawFooter = false;
        // The temporary name uses a random GUID and CreateNew, so an existing file is never
        // overwritten.
        frameCachePath = Path.Combine(Path.GetTempPath(), "EvdeBex-effects-" + Guid.NewGuid().ToString("N") + ".tmp");
        frameCache = new FileStream(frameCachePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
        frameReader = new BinaryReader(frameCache, Encoding.UTF8, true);
        // The cache writer leaves the stream open, so disposing it at the end of the method still
        // leaves frameCache usable by CachedFrame.
        using var cacheWriter = new BinaryWriter(frameCache, Encoding.UTF8, true);
        using FileStream raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stored length must equal the real file size, which catches truncated files; the
        // header reader leaves raw open at offset 20, where the compressed data begins.
        using (BinaryReader header = new BinaryReader(raw, Encoding.UTF8, true)) if (!Equal(header.ReadBytes(8), Magic) || header.ReadInt32() != 1 || header.ReadInt64() != raw.Length) throw Bad("Invalid effects envelope");
        using GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress);
        using LimitedStream limited = new LimitedStream(gzip, MaxDecoded);
        using BinaryReader reader = new BinaryReader(limited, Encoding.UTF8);
        while (!sawFooter)
        {
            ReplayLoadContext.Check();
            // Progress uses the compressed stream's position, which runs ahead in chunks because
            // GZipStream reads in buffers.
            ReplayLoadContext.Current?.Report((float)raw.Position / raw.Length);
            byte tag = reader.ReadByte();
            switch (tag)
            {
                // Duplicate definition ids are rejected so each track id maps to exactly one
                // definition.
                case 1: { Definition value = ReadDefinition(reader); if (definitions.Count >= int.MaxValue || definitions.ContainsKey(value.Id)) throw Bad("Repeated/excess effects definition"); definitions.Add(value.Id, value); break; }
                // Duplicate geometry ids are rejected so a text state always refers to one mesh.
                case 2: { Geometry value = ReadGeometry(reader); vertices += value.Positions.Length; if (geometry.ContainsKey(value.Id)) throw Bad("Repeated/excess counter geometry"); geometry.Add(value.Id, value); break; }
                case 3:
                {
                    Frame value = ReadFrame(reader);
                    // Frame times must rise strictly, as required by Seek's binary search.
                    if (frameIndex.Count >= int.MaxValue || (frameIndex.Count > 0 && value.Time <= frameIndex[frameIndex.Count - 1].Time)) throw Bad("Invalid effects time");
                    HashSet<int> tracks = new HashSet<int>(); int particles = 0;
                    foreach (State state in value.States)
                    {
                        // Every state must name a definition read earlier and appear at most once
                        // per frame.
                        if (!definitions.TryGetValue(state.Id, out Definition definition) || !tracks.Add(state.Id)) throw Bad("Unknown/repeated effect track");
                        particles += state.Particles?.Length ?? 0; if (particles > int.MaxValue) throw Bad("Effects per-frame particle limit exceeded");
                        // A text state's nonzero geometry id must already have been read.
                        if (definition.Kind == Kind.Text && state.Geometry != 0 && !geometry.ContainsKey(state.Geometry)) throw Bad("Undefined counter mesh");
                    }
                    ReplayResources.EnsureMemory(0);
                    ReplayResources.CheckDisk(frameCachePath);
                    // The offset is taken before writing, so CachedFrame can seek straight to the
                    // frame's start.
                    frameIndex.Add(new FrameIndex { Time = value.Time, Offset = frameCache.Position }); WriteFrame(cacheWriter, value);
                    break;
                }
                case 255:
                    // The footer count must match the frames read and be nonzero, so a file with
                    // no frames is rejected.
                    if (reader.ReadInt32() != frameIndex.Count || frameIndex.Count == 0) throw Bad("Invalid effects footer");
                    sawFooter = true;
                    break;
                default: throw Bad("Unknown effects record");
            }
        }
        // Nothing may follow the footer in the decompressed stream.
        if (limited.ReadByte() != -1) throw Bad("Trailing effects data");
    }

    /// <summary>
    /// Field order here must match ReadDefinition exactly, as the format carries no field names.
    /// </summary>
    static void WriteDefinition(BinaryWriter w, Definition x)
    {
        w.Write(x.Id); w.Write((byte)x.Kind); String(w, x.Name); w.Write(x.Material); w.Write(x.Mesh); w.Write(x.RenderMode); w.Write(x.Alignment); w.Write(x.SortingOrder); w.Write(x.SortingLayer); w.Write(x.Loop); w.Write(x.CornerVertices); w.Write(x.CapVertices); w.Write(x.MinSize); w.Write(x.MaxSize); w.Write(x.LengthScale); w.Write(x.VelocityScale); Vec(w, x.Pivot); w.Write(x.WidthKeys.Length); foreach (Keyframe key in x.WidthKeys) { w.Write(key.time); w.Write(key.value); w.Write(key.inTangent); w.Write(key.outTangent); } w.Write(x.Sheet); w.Write(x.TilesX); w.Write(x.TilesY); w.Write(x.SheetAnimation); w.Write(x.SheetRowMode); w.Write(x.SheetRow); w.Write(x.SheetCycles); w.Write(x.StartFrameMin); w.Write(x.StartFrameMax); w.Write(x.SheetMin.Length); for (int i = 0; i < x.SheetMin.Length; i++) { w.Write(x.SheetMin[i]); w.Write(x.SheetMax[i]); }
    }
    static Definition ReadDefinition(BinaryReader r)
    {
        // Reads fields in the order WriteDefinition writes them, checking ids, flags and counts as
        // it goes.
        var x = new Definition { Id = Positive(r), Kind = (Kind)r.ReadByte(), Name = String(r), Material = r.ReadInt32(), Mesh = r.ReadInt32(), RenderMode = r.ReadInt32(), Alignment = r.ReadInt32(), SortingOrder = r.ReadInt32(), SortingLayer = r.ReadInt32(), Loop = Flag(r), CornerVertices = Count(r, 64), CapVertices = Count(r, 64), MinSize = Float(r), MaxSize = Float(r), LengthScale = Float(r), VelocityScale = Float(r), Pivot = Vec(r) };
        // RenderMode and Alignment are limited to 0 through 5 for every kind before being cast
        // back to Unity enums.
        if ((byte)x.Kind < 1 || (byte)x.Kind > 3 || x.RenderMode < 0 || x.RenderMode > 5 || x.Alignment < 0 || x.Alignment > 5) throw Bad("Invalid effect renderer type");
        // Tangent rejects only NaN, so infinite tangents, which Unity uses for stepped curve keys,
        // load unchanged.
        int keys = Count(r, 32); x.WidthKeys = new Keyframe[keys]; for (int i = 0; i < keys; i++) x.WidthKeys[i] = new Keyframe(Float(r), Float(r), Tangent(r), Tangent(r));
        x.Sheet = Flag(r); x.TilesX = Count(r, 64); x.TilesY = Count(r, 64); x.SheetAnimation = Count(r, 1); x.SheetRowMode = Count(r, 2); x.SheetRow = Count(r, 63); x.SheetCycles = Count(r, 128); x.StartFrameMin = Float(r); x.StartFrameMax = Float(r); keys = Count(r, 16); x.SheetMin = new float[keys]; x.SheetMax = new float[keys]; for (int i = 0; i < keys; i++) { x.SheetMin[i] = Float(r); x.SheetMax[i] = Float(r); }
        // An enabled sheet needs at least two curve samples for the key spacing in CreateRuntime;
        // capture always writes 16.
        if (x.Sheet && (x.TilesX == 0 || x.TilesY == 0 || x.SheetCycles == 0 || keys < 2)) throw Bad("Invalid particle sheet");
        return x;
    }
    static void WriteGeometry(BinaryWriter w, Geometry x)
    {
        // Writes id, positions, normals, tangents, both UV sets, colours, then each submesh's
        // triangle list with its own length prefix.
        w.Write(x.Id); Vectors(w, x.Positions); Vectors(w, x.Normals); w.Write(x.Tangents.Length); foreach (Vector4 v in x.Tangents) Vec(w, v); Uvs(w, x.Uv); Uvs(w, x.Uv2); w.Write(x.Colors.Length); foreach (Color32 c in x.Colors) WriteColor(w, c); w.Write(x.Indices.Length); foreach (int[] triangles in x.Indices) { w.Write(triangles.Length); foreach (int i in triangles) w.Write(i); }
    }
    static Geometry ReadGeometry(BinaryReader r)
    {
        // Each submesh's index count must be a multiple of three and every index must fall inside
        // the position array, so BuildGeometry never receives out-of-range triangles.
        var x = new Geometry { Id = Positive(r), Positions = Vectors(r, MaxVertices), Normals = Vectors(r, MaxVertices) }; int count = Count(r, MaxVertices); x.Tangents = new Vector4[count]; for (int i = 0; i < count; i++) x.Tangents[i] = Vec4(r); x.Uv = Uvs(r); x.Uv2 = Uvs(r); count = Count(r, MaxVertices); x.Colors = new Color32[count]; for (int i = 0; i < count; i++) x.Colors[i] = ReadColor32(r); count = Count(r, 64); x.Indices = new int[count][]; for (int i = 0; i < count; i++) { int length = Count(r, MaxVertices); if (length % 3 != 0) throw Bad("Invalid text triangles"); x.Indices[i] = new int[length]; for (int j = 0; j < length; j++) { int v = r.ReadInt32(); if (v < 0 || v >= x.Positions.Length) throw Bad("Counter mesh index out of bounds"); x.Indices[i][j] = v; } }
        return x;
    }
    static void WriteFrame(BinaryWriter w, Frame x)
    {
        // Null positions or particles are written as zero counts and a null binding path as an
        // empty string, so the reader always sees arrays and strings.
        w.Write(x.Time); w.Write(x.States.Length); foreach (State s in x.States) { w.Write(s.Id); w.Write(s.Active); w.Write(s.Binding.EntityId); String(w, s.Binding.Path ?? ""); Vec(w, s.Position); Quat(w, s.Rotation); Vec(w, s.Scale); w.Write(s.Geometry); w.Write(s.Width); WriteColor(w, s.StartColor); WriteColor(w, s.EndColor); Vec(w, s.TextureOffset); WriteColor(w, s.MaterialColor); w.Write(s.Positions?.Length ?? 0); foreach (Vector3 p in s.Positions ?? Array.Empty<Vector3>()) Vec(w, p); w.Write(s.Particles?.Length ?? 0); foreach (ParticleSample p in s.Particles ?? Array.Empty<ParticleSample>()) { Vec(w, p.Position); Vec(w, p.Size); Vec(w, p.Rotation); WriteColor(w, p.Color); w.Write(p.Seed); w.Write(p.Lifetime); w.Write(p.Remaining); } }
    }
    static Frame ReadFrame(BinaryReader r)
    {
        // Float already rejects non-finite values; the timestamp must also not be negative.
        var x = new Frame { Time = Float(r), States = new State[Count(r, MaxTracks)] }; if (x.Time < 0 || x.Time > float.MaxValue) throw Bad("Invalid effects timestamp");
        for (int i = 0; i < x.States.Length; i++)
        {
            var s = new State { Id = Positive(r), Active = Flag(r), Binding = new ReplayEffectBinding { EntityId = r.ReadInt32(), Path = String(r) }, Position = Vec(r), Rotation = Quat(r), Scale = Vec(r), Geometry = r.ReadInt32(), Width = Float(r), StartColor = ReadColor(r), EndColor = ReadColor(r), TextureOffset = Vec2(r), MaterialColor = ReadColor(r) };
            // Binding entity ids must not be negative and paths may have at most 4096 characters.
            if (s.Binding.EntityId < 0 || s.Binding.Path.Length > 4096) throw Bad("Invalid effect binding");
            int count = Count(r, MaxPositions); s.Positions = new Vector3[count]; for (int j = 0; j < count; j++) s.Positions[j] = Vec(r);
            count = Count(r, MaxParticlesPerFrame); s.Particles = new ParticleSample[count]; for (int j = 0; j < count; j++) s.Particles[j] = new ParticleSample { Position = Vec(r), Size = Vec(r), Rotation = Vec(r), Color = ReadColor32(r), Seed = r.ReadUInt32(), Lifetime = Float(r), Remaining = Float(r) };
            x.States[i] = s;
        }
        return x;
    }
    /// <summary>
    /// Strings are a length prefix followed by UTF-8 bytes; over 16384 bytes throws while writing
    /// instead of producing a record the reader would reject.
    /// </summary>
    static void String(BinaryWriter w, string value) { byte[] bytes = Encoding.UTF8.GetBytes(value ?? ""); if (bytes.Length > 16384) throw Bad("Effects string too long"); w.Write(bytes.Length); w.Write(bytes); }
    /// <summary>
    /// A short read throws end-of-stream instead of returning a truncated string.
    /// </summary>
    static string String(BinaryReader r) { int count = Count(r, 16384); byte[] bytes = r.ReadBytes(count); if (bytes.Length != count) throw new EndOfStreamException(); return Encoding.UTF8.GetString(bytes); }
    static void Vectors(BinaryWriter w, Vector3[] values) { w.Write(values.Length); foreach (Vector3 v in values) Vec(w, v); }
    static Vector3[] Vectors(BinaryReader r, int max) { int count = Count(r, max); Vector3[] result = new Vector3[count]; for (int i = 0; i < count; i++) result[i] = Vec(r); return result; }
    static void Uvs(BinaryWriter w, Vector4[] values) { w.Write(values.Length); foreach (Vector4 value in values) Vec(w, value); }
    static Vector4[] Uvs(BinaryReader r) { int count = Count(r, MaxVertices); Vector4[] result = new Vector4[count]; for (int i = 0; i < count; i++) result[i] = Vec4(r); return result; }
    static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static void Vec(BinaryWriter w, Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
    static void Vec(BinaryWriter w, Vector2 v) { w.Write(v.x); w.Write(v.y); }
    static Vector3 Vec(BinaryReader r) => new Vector3(Float(r), Float(r), Float(r));
    static Vector4 Vec4(BinaryReader r) => new Vector4(Float(r), Float(r), Float(r), Float(r));
    static Vector2 Vec2(BinaryReader r) => new Vector2(Float(r), Float(r));
    static void Quat(BinaryWriter w, Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
    /// <summary>
    /// A quaternion whose squared length is below 0.00001 cannot be normalized into a rotation, so
    /// it is rejected.
    /// </summary>
    static Quaternion Quat(BinaryReader r) { var q = new Quaternion(Float(r), Float(r), Float(r), Float(r)); if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.00001f) throw Bad("Invalid effect rotation"); return q; }
    static void WriteColor(BinaryWriter w, Color v) { w.Write(v.r); w.Write(v.g); w.Write(v.b); w.Write(v.a); }
    static Color ReadColor(BinaryReader r) => new Color(Float(r), Float(r), Float(r), Float(r));
    static void WriteColor(BinaryWriter w, Color32 v) { w.Write(v.r); w.Write(v.g); w.Write(v.b); w.Write(v.a); }
    static Color32 ReadColor32(BinaryReader r) => new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
    /// <summary>
    /// Turns NaN and infinities into 0 so captured values pass Float on read.
    /// </summary>
    static float FiniteValue(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0 : value;
    /// <summary>
    /// NaN becomes 0.0001, either infinity becomes 86400, and anything else is raised to at least
    /// 0.0001: −5 becomes 0.0001.
    /// </summary>
    static float FiniteLifetime(float value) => float.IsNaN(value) ? .0001f : float.IsInfinity(value) ? 86400 : Mathf.Max(.0001f, value);
    static float Tangent(BinaryReader reader) { float value = reader.ReadSingle(); if (float.IsNaN(value)) throw Bad("Invalid effect curve tangent"); return value; }
    static float Float(BinaryReader r) { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw Bad("Nonfinite effects value"); return v; }
    static bool Flag(BinaryReader r) { byte b = r.ReadByte(); if (b > 1) throw Bad("Invalid effects flag"); return b != 0; }
    /// <summary>
    /// Every count is bounds-checked and then passed to a memory check of 128 bytes per element
    /// before the caller allocates.
    /// </summary>
    static int Count(BinaryReader r, int max) { int v = r.ReadInt32(); if (v < 0 || v > max) throw Bad("Effects count exceeds bounds"); ReplayResources.EnsureMemory((long)v * 128); return v; }
    /// <summary>
    /// Ids must be strictly positive, which leaves 0 free to mean "none" in state geometry
    /// references.
    /// </summary>
    static int Positive(BinaryReader r) { int v = r.ReadInt32(); if (v <= 0) throw Bad("Invalid effects ID"); return v; }
    static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
    static InvalidDataException Bad(string value) => new InvalidDataException(value);

    /// <summary>
    /// Single background thread draining a bounded queue of batches filled by the main thread; all
    /// shared queue state is guarded by gate.
    /// </summary>
    sealed class EffectsWriter
    {
        readonly Thread thread;
        readonly Queue<Batch> queue = new Queue<Batch>();
        readonly object gate = new object();
        bool stopping;
        readonly string file;
        /// <summary>
        /// Set by the writer thread and read by the main thread, hence volatile.
        /// </summary>
        public volatile bool Completed, LimitReached;
        public string LimitReason { get; private set; }
        public string Error { get; private set; }
        int frames;
        /// <summary>
        /// Refuses to start if the final file or its ".partial" already exists; the thread is a
        /// background thread, so it does not keep the process alive.
        /// </summary>
        public EffectsWriter(string path) { file = path; if (File.Exists(file) || File.Exists(file + ".partial")) throw new IOException("Effects file already exists."); thread = new Thread(Run) { IsBackground = true, Name = "REPO replay effects" }; thread.Start(); }
        /// <summary>
        /// Never blocks: returns false when stopping, when 16 batches are waiting or after an
        /// error, and the caller drops that sample.
        /// </summary>
        public bool Enqueue(Batch batch) { lock (gate) { if (stopping || queue.Count >= 16 || Error != null) return false; queue.Enqueue(batch); Monitor.Pulse(gate); return true; } }
        /// <summary>
        /// Marks stopping, wakes the thread and waits for it; batches already queued are still
        /// written, since the loop only exits on an empty queue.
        /// </summary>
        public void Finish() { lock (gate) { stopping = true; Monitor.Pulse(gate); } thread.Join(); }
        void Run()
        {
            try
            {
                // Everything goes to ".partial" first and is moved to the final name only after a
                // complete write, so an interrupted recording never appears under the real name.
                string temporary = file + ".partial";
                using (FileStream raw = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // The length field is written as 0 here and patched once the compressed data
                    // is finished.
                    using (BinaryWriter header = new BinaryWriter(raw, Encoding.UTF8, true)) { header.Write(Magic); header.Write(1); header.Write(0L); }
                    using (GZipStream gzip = new GZipStream(raw, CompressionLevel.Fastest, true))
                    using (BinaryWriter writer = new BinaryWriter(gzip, Encoding.UTF8, true))
                    {
                        long decoded = 0;
                        while (true)
                        {
                            // Waits on the gate until a batch arrives or stopping is set, and
                            // exits only when stopping with nothing left to write.
                            Batch batch; lock (gate) { while (queue.Count == 0 && !stopping) Monitor.Wait(gate); if (queue.Count == 0 && stopping) break; batch = queue.Dequeue(); }
                            long encoded;
                            // The batch is serialized once into a byte counter so the limit check
                            // happens before any of it reaches the file.
                            using (CountStream size = new CountStream()) using (BinaryWriter probe = new BinaryWriter(size, Encoding.UTF8, true)) { WriteBatch(probe, batch); encoded = size.Length; }
                            // On reaching the limit the remaining queue is dropped, but the footer
                            // below is still written, so the earlier frames stay readable.
                            if (decoded + encoded + 16 > MaxDecoded || frames >= int.MaxValue) { LimitReached = true; lock (gate) { stopping = true; queue.Clear(); } break; }
                            // A disk-space limit is handled like the size limit, with its message
                            // kept in LimitReason.
                            try { ReplayResources.CheckDisk(file); }
                            catch (ReplayLimitException ex) { LimitReason = ex.Message; LimitReached = true; lock (gate) { stopping = true; queue.Clear(); } break; }
                            // Each batch holds exactly one frame, so frames matches the number of
                            // tag-3 records that Read checks against the footer.
                            WriteBatch(writer, batch); decoded += encoded; frames++;
                        }
                        // Footer is tag 255 followed by the frame count.
                        writer.Write((byte)255); writer.Write(frames);
                    }
                    // The gzip stream is disposed before this point so its tail is flushed; offset
                    // 12 is right after the 8-byte magic and 4-byte version, and Flush(true)
                    // pushes the bytes to disk.
                    long length = raw.Length; raw.Position = 12; using (BinaryWriter header = new BinaryWriter(raw, Encoding.UTF8, true)) header.Write(length); raw.Flush(true);
                }
                // With zero frames the partial file is deleted, so Exists reports no effects for
                // that recording.
                if (frames > 0) File.Move(temporary, file); else File.Delete(temporary);
            }
            catch (Exception ex) { Error = ex.ToString(); }
            finally { Completed = true; }
        }
    }
    /// <summary>
    /// Write-only stream that discards data and counts bytes, used to measure a batch's encoded
    /// size before writing it.
    /// </summary>
    sealed class CountStream : Stream
    {
        long length;
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true; public override long Length => length; public override long Position { get => length; set => throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) => length = checked(length + c);
        public override void WriteByte(byte b) => length++;
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long l) => throw new NotSupportedException();
    }
    /// <summary>
    /// Read-only pass-through that counts bytes read and throws once more than the limit have come
    /// through.
    /// </summary>
    sealed class LimitedStream : Stream
    {
        readonly Stream source; readonly long limit; long read;
        public LimitedStream(Stream source, long limit) { this.source = source; this.limit = limit; }
        public override int Read(byte[] buffer, int offset, int count) { int result = source.Read(buffer, offset, count); read += result; if (read > limit) throw Bad("Effects decompressed size limit exceeded"); return result; }
        public override int ReadByte() { int v = source.ReadByte(); if (v >= 0 && ++read > limit) throw Bad("Effects decompressed size limit exceeded"); return v; }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => read; set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
    /// <summary>
    /// Returns the type from the first loaded assembly that defines that full name, or null when
    /// none does.
    /// </summary>
    static Type FindType(string name) { foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { Type result = assembly.GetType(name, false); if (result != null) return result; } return null; }
}

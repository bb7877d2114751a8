/*
 * Records the watched shader property values of avatar renderers into a compressed sidecar file,
 * and plays them back onto matching renderers. While recording, TickRecording samples at a fixed
 * cadence and rediscovers renderers every 0.5 time units. It stores each renderer as a delta
 * against its last accepted sample and passes batches to a background writer thread through a
 * bounded queue. The file is a plain header followed by a gzip stream of definition, schema, batch
 * and footer records. Playback loads the whole file into tracks and schemas; Seek then picks and
 * blends samples per track, finds target renderers lazily and restores their original state before
 * a track's first sample.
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
using Math = System.Math;

namespace RepoReplay {
  // Captures the watched shader property values of each avatar renderer.
  internal sealed class ReplayAppearance : IDisposable {
    /// <summary>
    /// Human-readable state text that every start, stop, tick and failure path sets; nothing in
    /// this class reads it back.
    /// </summary>
    internal string Status { get; private set; } = "Appearance idle";
    /// <summary>
    /// Appended to the caller's recording path, so "a.rec" gets the sidecar "a.rec.appearance".
    /// </summary>
    internal const string Suffix = ".appearance";
    /// <summary>
    /// MaxSlots bounds material slots per renderer at capture, where a renderer with more is
    /// skipped for that tick, and at load. It also sizes the saved original property blocks.
    /// </summary>
    private const int MaxTracks = int.MaxValue, MaxSchemas = int.MaxValue, MaxSlots = 8;
    /// <summary>
    /// Upper bound on properties per schema accepted by the reader; the watched list is shorter, so
    /// capture stays under it.
    /// </summary>
    private const int MaxProperties = 24;
    private const int MaxBatches = int.MaxValue;
    private const int MaxSamples = int.MaxValue;
    private const long MaxDecoded = 4_611_686_018_427_387_903L;
    /// <summary>
    /// Minimum spacing between captures in the caller's time units. Seek only blends samples up to
    /// .0755 apart, so a gap of one skipped tick (0.10) is held rather than interpolated.
    /// </summary>
    private const float Interval = 0.05f;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("REPOAPP1");
    /// <summary>
    /// Strict UTF-8 without a byte order mark: invalid bytes in a string that is read throw instead
    /// of being replaced.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    // Only these properties are recorded.
    private static readonly string[] WatchedProperties = {
      "_ColorOverlay", "_ColorOverlayAmount",
      "_AlbedoColor", "_EmissionColor", "_FresnelColor", "_Color", "_BaseColor", "_LerpColor", "_LerpColorAmount", "_Opacity",
      "_Alpha", "_Cutoff", "_OffsetX"
    };

    /// <summary>
    /// Kind codes shared by capture, file and playback: 1 float or range, 2 color, 3 vector, 4
    /// integer. Hash is the runtime property ID and is not stored in the file.
    /// </summary>
    private sealed class Property { internal string Name; internal int Hash; internal byte Kind; }
    /// <summary>
    /// Id 0 is never assigned; a slot with schema 0 has no material and no values. ArchiveMaterial
    /// stays -1 when no visual archive supplied a material.
    /// </summary>
    private sealed class Schema { internal int Id; internal string Shader; internal Property[] Properties; internal int ArchiveMaterial = -1; }
    /// <summary>
    /// Renderer is the ordinal of the renderer among the mesh and skinned mesh renderers of its
    /// GameObject, not an instance ID.
    /// </summary>
    private sealed class Definition { internal int Id; internal int Renderer; internal ReplayEffectBinding Binding; }
    /// <summary>
    /// One Vector4 per schema property, in schema order; floats and integers use only x.
    /// </summary>
    private sealed class Slot { internal int Schema; internal Vector4[] Values; }
    /// <summary>
    /// Slots may be the same Slot objects as in the track's earlier samples when those slots did
    /// not change.
    /// </summary>
    private sealed class Sample { internal int Track; internal float Time; internal bool Enabled; internal Slot[] Slots; }
    private sealed class Batch { internal Definition[] Definitions; internal Schema[] Schemas; internal Sample[] Samples; internal float Time; }
    /// <summary>
    /// Remembers the last material and shader seen in a slot, so a schema is captured again only
    /// when either of them changes.
    /// </summary>
    private sealed class SlotCache { internal Material Source; internal Shader Shader; internal Schema Schema; }
    private sealed class Source {
      internal Renderer Renderer; internal int Ordinal, Track; internal ReplayEffectBinding Binding;
      /// <summary>
      /// Last sample accepted by the writer queue. Capture compares against it, and it moves
      /// forward only after a successful enqueue.
      /// </summary>
      internal Sample Previous;
      // Reused only inside repeated calls from the owning main thread. Values
      // are copied/compared into immutable-enough samples before any queuing.
      internal readonly List<Material> Materials = new List<Material>(2);
      internal readonly List<SlotCache> Slots = new List<SlotCache>(2);
      internal readonly MaterialPropertyBlock Global = new MaterialPropertyBlock();
      internal readonly MaterialPropertyBlock Indexed = new MaterialPropertyBlock();
    }
    /// <summary>
    /// Playback state for one recorded track: the resolved renderer, its original materials and
    /// blocks for Restore, and the material copies made per slot and schema.
    /// </summary>
    private sealed class Track {
      internal Definition Definition; internal Renderer Target; internal bool SavedEnabled, AppliedState;
      /// <summary>
      /// LastSchemas holds the schema last applied to each slot, so shared materials are reassigned
      /// only when that layout changes.
      /// </summary>
      internal Material[] Original; internal MaterialPropertyBlock[] OriginalBlocks; internal int[] LastSchemas;
      internal readonly List<Sample> Samples = new List<Sample>();
      /// <summary>
      /// Keyed by slot index in the high 32 bits and schema Id in the low 32 bits.
      /// </summary>
      internal readonly Dictionary<long, Material> Copies = new Dictionary<long, Material>();
      internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
      internal readonly List<Material> Applied = new List<Material>();
    }

    /// <summary>
    /// Keyed by renderer instance ID, so rediscovery never registers the same renderer twice.
    /// </summary>
    private readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
    /// <summary>
    /// Definitions and schemas created since the last accepted batch. They travel in the next
    /// batch, so the reader sees them before any sample that refers to them.
    /// </summary>
    private readonly List<Definition> pendingDefinitions = new List<Definition>();
    private readonly List<Schema> pendingSchemas = new List<Schema>();
    private readonly List<Sample> pendingSamples = new List<Sample>();
    /// <summary>
    /// Runs parallel to pendingSamples: entry i is the source of sample i, which lets Previous be
    /// advanced after the enqueue.
    /// </summary>
    private readonly List<Source> sampledSources = new List<Source>();
    private readonly List<Renderer> scratchRenderers = new List<Renderer>();
    private readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
    private readonly Dictionary<int, Schema> schemas = new Dictionary<int, Schema>();
    /// <summary>
    /// Only successful lookups are cached; a type that was not found is searched for again on every
    /// discovery.
    /// </summary>
    private readonly Dictionary<string, Type> nativeTypes = new Dictionary<string, Type>();
    private Func<Transform, ReplayEffectBinding> captureBinding;
    private Func<ReplayEffectBinding, Transform> resolveBinding;
    private ReplayVisualArchive archive;
    private AppearanceWriter writer;
    /// <summary>
    /// Ids start at 1 because the reader rejects 0 as a track or schema Id, and schema 0 marks an
    /// empty slot.
    /// </summary>
    private int sceneHandle, nextTrack = 1, nextSchema = 1;
    private float nextCapture, nextDiscovery, lastBatch = -1f;
    private bool recording, playing;

    /// <summary>
    /// True only when loaded playback data has tracks; recording never fills tracks.
    /// </summary>
    internal bool HasAppearance => tracks.Count > 0;
    /// <summary>
    /// While recording this counts discovered renderers, including those with no track Id yet.
    /// </summary>
    internal int TrackCount => recording ? sources.Count : tracks.Count;
    internal static bool Exists(string path) => File.Exists(path + Suffix);

    /// <summary>
    /// Stops any earlier session first, then creates the writer. The writer throws if the sidecar
    /// or its .partial file already exists, and recording then stays off. The active scene recorded
    /// here limits every later discovery.
    /// </summary>
    internal void StartRecording(string path, Func<Transform, ReplayEffectBinding> bind,
                                 ReplayVisualArchive visualArchive = null) {
      StopRecording(); StopPlayback(); captureBinding = bind; archive = visualArchive;
      sources.Clear(); pendingDefinitions.Clear(); pendingSchemas.Clear();
      nextTrack = nextSchema = 1;
      sceneHandle = (int)SceneManager.GetActiveScene().handle; nextCapture = nextDiscovery = 0f;
      lastBatch = -1f; writer = new AppearanceWriter(path + Suffix); recording = true;
      Status = "Appearance recording"; Discover();
    }

    internal void Tick(float time) => TickRecording(time);

    /// <summary>
    /// The early returns leave nextCapture untouched, so an early, negative or non-finite time does
    /// not shift the cadence. After a writer error or limit, ticks only refresh Status until
    /// StopRecording.
    /// </summary>
    internal void TickRecording(float time) {
      if (!recording || !Finite(time) || time < 0f || time < nextCapture) {
        return;
      }
      if (writer.Error != null || writer.LimitReached) {
        Status = "Appearance stopped: " + (writer.Error ?? "size limit");
        return;
      }
      // The next capture is scheduled from the actual tick time: a late tick at 1.07 makes the
      // next one due at 1.12, not 1.10.
      nextCapture = time + Interval;
      if (time >= nextDiscovery) { Discover(); nextDiscovery = time + .5f; }
      // Build the complete tick first. A busy bounded queue skips this tick
      // and leaves previous state unchanged, so the next tick retries exactly.
      pendingSamples.Clear(); sampledSources.Clear();
      // Capture can add definitions and schemas to the pending lists even when it returns null.
      // They stay pending until some batch is accepted.
      foreach (Source source in sources.Values) {
        Sample sample = Capture(source, time);
        if (sample != null) { pendingSamples.Add(sample); sampledSources.Add(source); }
      }
      if (pendingSamples.Count == 0) return;
      Batch batch = new Batch {
        Time = time, Definitions = pendingDefinitions.ToArray(),
        Schemas = pendingSchemas.ToArray(), Samples = pendingSamples.ToArray()
      };
      // On refusal, Previous and the pending lists are left as they were. The next tick compares
      // against the same baseline and resends the same definitions and schemas.
      if (!writer.Enqueue(batch)) { Status = "Appearance queue busy; retrying current state"; return; }
      // The batch holds array copies of the lists, so clearing them below does not touch the
      // queued batch.
      for (int i = 0; i < sampledSources.Count; i++) sampledSources[i].Previous = pendingSamples[i];
      pendingDefinitions.Clear(); pendingSchemas.Clear(); lastBatch = time;
      Status = "Appearance recording";
    }

    /// <summary>
    /// Finds loaded components of three types, looked up by name through reflection and including
    /// inactive ones. Each mesh or skinned mesh renderer below such a component is registered if it
    /// has a positive entity binding.
    /// </summary>
    private void Discover() {
      // Only these component types and their mesh renderers are recorded.
      foreach (string typeName in new[] { "PlayerAvatarVisuals", "PlayerDeathHead", "PlayerMaterial" }) {
        Type type = NativeType(typeName);
        if (type == null) continue;
        foreach (UnityEngine.Object unityObject in UnityEngine.Object.FindObjectsByType(
            type, FindObjectsInactive.Include, FindObjectsSortMode.None)) {
          var behaviour = unityObject as Component;
          // Only objects in the scene that was active when recording started are used, and only
          // while that scene is loaded.
          if (behaviour == null || behaviour.gameObject.scene.handle != (SceneHandle)sceneHandle ||
              !behaviour.gameObject.scene.isLoaded) continue;
          // Menu and expression avatars are skipped; avatars stay recordable
          // if this metadata is unavailable.
          if (typeName == "PlayerAvatarVisuals" &&
              ((Read(behaviour, "isMenuAvatar") as bool? ?? false) ||
               (Read(behaviour, "expressionAvatar") as bool? ?? false))) continue;
          // GetComponentsInChildren with true also returns renderers on inactive children;
          // scratchRenderers is a reused buffer.
          scratchRenderers.Clear(); behaviour.GetComponentsInChildren(true, scratchRenderers);
          foreach (Renderer renderer in scratchRenderers) {
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            int instance = renderer.GetInstanceID();
            Source source;
            // Renderers already registered with a live reference keep their Source, so their Track
            // and Previous survive rediscovery.
            if (sources.TryGetValue(instance, out source) && source.Renderer != null) continue;
            ReplayEffectBinding binding = Bind(renderer.transform);
            if (binding.EntityId <= 0) continue;
            // Counts the mesh and skinned mesh renderers that come before this one on the same
            // GameObject; Resolve counts the same way during playback. Example: a MeshRenderer
            // followed by a SkinnedMeshRenderer gives the second one ordinal 1.
            int ordinal = 0;
            foreach (Renderer candidate in renderer.GetComponents<Renderer>()) {
              if (!(candidate is MeshRenderer || candidate is SkinnedMeshRenderer)) continue;
              if (candidate == renderer) break;
              ordinal++;
            }
            // Ordinals above 15 are not recorded; this matches the reader, which rejects a
            // definition whose ordinal exceeds 15.
            if (ordinal <= 15)
              sources[instance] = new Source { Renderer = renderer, Ordinal = ordinal, Binding = binding };
          }
        }
      }
    }

    /// <summary>
    /// Returns a sample only when the track, enabled flag, slot count or any slot differs from
    /// source.Previous, otherwise null. Unchanged slots reuse the previous Slot objects, so nothing
    /// is allocated for them.
    /// </summary>
    private Sample Capture(Source source, float time) {
      Renderer renderer = source.Renderer;
      // A destroyed renderer yields one disabled sample that carries the last slots. Once that
      // sample is accepted Previous is disabled, and later ticks return null.
      if (renderer == null) {
        if (source.Previous == null || !source.Previous.Enabled) return null;
        return new Sample { Track = source.Track, Time = time, Enabled = false, Slots = source.Previous.Slots };
      }
      ReplayEffectBinding binding = Bind(renderer.transform);
      if (binding.EntityId <= 0) return null;
      // A new track starts when the source has none yet or when its entity or path changed.
      // Previous is cleared, so the first sample on the new track carries every slot in full.
      if (source.Track == 0 || binding.EntityId != source.Binding.EntityId || binding.Path != source.Binding.Path) {
        if (nextTrack > MaxTracks) { Status = "Appearance track limit reached"; return null; }
        source.Track = nextTrack++; source.Binding = binding;
        pendingDefinitions.Add(new Definition { Id = source.Track, Renderer = source.Ordinal, Binding = binding });
        source.Previous = null;
      }
      // Inactive renderers produce no sample, so playback keeps showing the last recorded state
      // for them.
      if (!renderer.gameObject.activeInHierarchy) return null;
      source.Materials.Clear(); renderer.GetSharedMaterials(source.Materials);
      if (source.Materials.Count > MaxSlots) return null;
      // The renderer-wide block is read once; a slot's own block takes precedence whenever it is
      // not empty.
      renderer.GetPropertyBlock(source.Global);
      Sample previous = source.Previous; Slot[] changedSlots = null;
      for (int s = 0; s < source.Materials.Count; s++) {
        while (source.Slots.Count <= s) source.Slots.Add(new SlotCache());
        SlotCache cache = source.Slots[s]; Material material = source.Materials[s];
        Shader shader = material == null ? null : material.shader;
        // Replacing an equipment prototype invalidates schema and shared-
        // material state. Do not serve a stale copy of the old shader.
        if (cache.Source != material || cache.Shader != shader ||
            (cache.Schema == null && material != null)) {
          cache.Source = material; cache.Shader = shader;
          // CaptureSchema also queues the new schema for the next batch and throws once the schema
          // limit is passed. A null material gives schema 0 and no values.
          cache.Schema = material == null ? null : CaptureSchema(material, renderer, s);
        }
        Slot old = previous != null && s < previous.Slots.Length ? previous.Slots[s] : null;
        int schemaId = cache.Schema?.Id ?? 0;
        Property[] properties = cache.Schema?.Properties ?? Array.Empty<Property>();
        // Old values can be reused only when the slot keeps the same schema Id; otherwise every
        // property counts as changed.
        bool reuseOld = old != null && old.Schema == schemaId;
        Vector4[] current = null;
        renderer.GetPropertyBlock(source.Indexed, s);
        // One block is used for the whole slot; values from the two blocks are never mixed.
        MaterialPropertyBlock effective = source.Indexed.isEmpty ? source.Global : source.Indexed;
        for (int p = 0; p < properties.Length; p++) {
          Vector4 value = Number(material, effective, properties[p]);
          // A normal shader can briefly read NaN while constructing globals.
          // Excluding the tick is safer than inventing a value or changing
          // cadence, and the next finite read retries the exact current state.
          if (!Valid(value)) return null;
          // current stays null while every value matches old, so an unchanged slot allocates
          // nothing. Example: with three properties and only the third changed, the array is
          // created at p = 2 and the first two values are copied from old.
          if (current == null && (!reuseOld || !Same(old.Values[p], value))) {
            current = new Vector4[properties.Length];
            // Copy unchanged leading properties on first change.
            if (reuseOld) Array.Copy(old.Values, current, p);
          }
          if (current != null) current[p] = value;
        }
        // An unchanged slot returns the very same old object, which the ReferenceEquals test below
        // relies on.
        Slot slot = reuseOld && current == null
          ? old
          : new Slot { Schema = schemaId, Values = current ?? Array.Empty<Vector4>() };
        // changedSlots is created at the first slot that differs, or at once when there is no
        // previous sample or the slot count changed. Earlier slots were unchanged, so they are
        // copied from previous.
        if (changedSlots == null && (previous == null ||
            previous.Slots.Length != source.Materials.Count || !ReferenceEquals(slot, old))) {
          changedSlots = new Slot[source.Materials.Count];
          if (previous != null) Array.Copy(previous.Slots, changedSlots, Math.Min(s, previous.Slots.Length));
        }
        if (changedSlots != null) changedSlots[s] = slot;
      }
      // A renderer that lost all its materials records an empty slot array once; later zero-slot
      // ticks compare equal and return null.
      if (source.Materials.Count == 0 && (previous == null || previous.Slots.Length != 0))
        changedSlots = Array.Empty<Slot>();
      bool enabled = renderer.enabled;
      // previous is null here only when changedSlots was set above, so the fallback to
      // previous.Slots never dereferences null.
      if (previous != null && previous.Track == source.Track && previous.Enabled == enabled && changedSlots == null)
        return null;
      return new Sample { Track = source.Track, Time = time, Enabled = enabled, Slots = changedSlots ?? previous.Slots };
    }

    /// <summary>
    /// Keeps only the watched names that the material has and that the shader declares as float,
    /// range, color, vector or integer, in the order of the watched list. The schema is queued for
    /// the next batch and, when an archive is set, paired with an archived copy of the material.
    /// </summary>
    private Schema CaptureSchema(Material material, Renderer renderer, int slot) {
      if (nextSchema > MaxSchemas)
        throw new InvalidDataException("Appearance material schema limit reached");
      List<Property> properties = new List<Property>(WatchedProperties.Length);
      foreach (string name in WatchedProperties) {
        int hash = Shader.PropertyToID(name);
        if (!material.HasProperty(hash)) continue;
        int index = material.shader.FindPropertyIndex(name);
        if (index < 0) continue;
        ShaderPropertyType type = material.shader.GetPropertyType(index);
        byte kind;
        switch (type) {
          case ShaderPropertyType.Color: kind = 2; break;
          case ShaderPropertyType.Vector: kind = 3; break;
          case ShaderPropertyType.Int: kind = 4; break;
          case ShaderPropertyType.Float:
          case ShaderPropertyType.Range: kind = 1; break;
          default: continue;
        }
        properties.Add(new Property { Name = name, Hash = hash, Kind = kind });
      }
      Schema schema = new Schema {
        Id = nextSchema++, Shader = material.shader == null ? "" : material.shader.name,
        Properties = properties.ToArray(),
        ArchiveMaterial = archive == null ? -1 : archive.CaptureEffectMaterial(material, renderer, slot)
      };
      pendingSchemas.Add(schema); return schema;
    }

    /// <summary>
    /// Reads from the block only when it holds the property, otherwise from the material; scalars
    /// are placed in x with y, z and w at zero.
    /// </summary>
    private static Vector4 Number(Material material, MaterialPropertyBlock block, Property property) {
      bool local = !block.isEmpty && block.HasProperty(property.Hash);
      switch (property.Kind) {
        case 2: return local ? block.GetColor(property.Hash) : material.GetColor(property.Hash);
        case 3: return local ? block.GetVector(property.Hash) : material.GetVector(property.Hash);
        case 4: return new Vector4(local ? block.GetInteger(property.Hash) : material.GetInteger(property.Hash), 0f, 0f, 0f);
        default: return new Vector4(local ? block.GetFloat(property.Hash) : material.GetFloat(property.Hash), 0f, 0f, 0f);
      }
    }

    /// <summary>
    /// Finish waits until the writer thread has written every queued batch and closed the file. A
    /// session without samples leaves only the .partial file, which is deleted here unless an error
    /// occurred.
    /// </summary>
    internal void StopRecording() {
      recording = false;
      AppearanceWriter taken = writer; writer = null;
      if (taken != null) {
        taken.Finish();
        if (taken.Error == null && !taken.HasSamples) File.Delete(taken.PartialPath);
        Status = taken.Error == null ? (taken.LimitReached ? "Appearance saved to limit" : "Appearance saved")
          : "Appearance write failed: " + taken.Error;
      }
      // All recording state is dropped, so the next StartRecording starts track and schema
      // numbering again at 1.
      sources.Clear(); pendingDefinitions.Clear(); pendingSchemas.Clear();
      pendingSamples.Clear(); sampledSources.Clear();
      captureBinding = null; archive = null;
    }

    /// <summary>
    /// A load failure leaves the class idle with the exception message in Status instead of
    /// throwing.
    /// </summary>
    internal void StartPlayback(string path, Func<ReplayEffectBinding, Transform> resolve,
                                ReplayVisualArchive visualArchive = null) {
      StopRecording(); StopPlayback();
      if (!Exists(path)) { Status = "No appearance track in this recording"; return; }
      try { ReadFile(path + Suffix); resolveBinding = resolve; archive = visualArchive; playing = true; Status = "Appearance ready"; }
      catch (Exception exception) { StopPlayback(); Status = "Appearance unavailable: " + exception.Message; }
    }

    /// <summary>
    /// Fills tracks and schemas without enabling playback; FinishPreparedPlayback must follow. If
    /// ReplayLoadContext.Current is set during the read, property hashes stay 0 until that call.
    /// </summary>
    internal void PreparePlaybackFile(string path) => ReadFile(path + Suffix);

    internal void FinishPreparedPlayback(Func<ReplayEffectBinding, Transform> resolve,
                                         ReplayVisualArchive visualArchive) {
      // Recomputes every hash from its property name, filling the zeros left by a read under a
      // load context.
      foreach (Schema schema in schemas.Values)
        foreach (Property property in schema.Properties)
          property.Hash = Shader.PropertyToID(property.Name);
      resolveBinding = resolve; archive = visualArchive;
      // Playback turns on only if the file defined at least one track.
      playing = tracks.Count > 0;
      Status = "Appearance ready";
    }

    // Blends between neighbouring samples no more than about one capture interval apart.
    internal void Seek(float time) {
      if (!playing || !Finite(time)) return;
      foreach (Track track in tracks.Values) {
        List<Sample> samples = track.Samples;
        if (samples.Count == 0 || time < samples[0].Time) { Restore(track); continue; }
        int lo = 0, hi = samples.Count - 1;
        // The upward-rounded midpoint makes lo move when samples[mid].Time <= time, so the loop
        // ends on the last sample at or before time. Example: times 0, .05, .10 and time .07 end
        // with lo = 1.
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (samples[mid].Time <= time) lo = mid; else hi = mid - 1; }
        Sample first = samples[lo];
        // At the last sample second is first, so blend is 0.
        Sample second = samples[Math.Min(lo + 1, samples.Count - 1)];
        float blend = second.Time > first.Time && second.Time - first.Time <= .0755f
          ? Mathf.Clamp01((time - first.Time) / (second.Time - first.Time)) : 0f;
        // A track whose renderer cannot be found is tried again on every Seek.
        if (track.Target == null && !Resolve(track)) continue;
        Apply(track, first, second, blend);
      }
    }

    /// <summary>
    /// Finds the renderer through the resolver callback and the recorded mesh renderer ordinal. It
    /// snapshots the enabled flag, shared materials and per-slot property blocks so Restore can
    /// undo playback.
    /// </summary>
    private bool Resolve(Track track) {
      Transform parent = resolveBinding == null ? null : resolveBinding(track.Definition.Binding);
      if (parent == null) return false;
      int ordinal = 0;
      foreach (Renderer renderer in parent.GetComponents<Renderer>()) {
        if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
        // ordinal++ runs for every mesh or skinned mesh renderer, so the test compares the
        // recorded ordinal with this renderer's position among them.
        if (ordinal++ != track.Definition.Renderer) continue;
        track.Target = renderer; track.SavedEnabled = renderer.enabled;
        track.Original = renderer.sharedMaterials;
        // Only the first MaxSlots slots get a saved block, and Restore loops over the same bound.
        track.OriginalBlocks = new MaterialPropertyBlock[MaxSlots];
        for (int i = 0; i < track.Original.Length && i < MaxSlots; i++) {
          track.OriginalBlocks[i] = new MaterialPropertyBlock(); renderer.GetPropertyBlock(track.OriginalBlocks[i], i);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Applies sample a's enabled flag and materials, then writes each slot's properties into that
    /// slot's property block, interpolated towards b by blend.
    /// </summary>
    private void Apply(Track track, Sample a, Sample b, float blend) {
      Renderer renderer = track.Target; track.AppliedState = true;
      renderer.enabled = a.Enabled;
      // A change in slot count or in any slot's schema forces the shared materials to be
      // reassigned; otherwise only the property blocks are updated.
      bool changed = track.LastSchemas == null || track.LastSchemas.Length != a.Slots.Length;
      track.Applied.Clear();
      for (int s = 0; s < a.Slots.Length; s++) {
        Slot slot = a.Slots[s];
        if (!changed && track.LastSchemas[s] != slot.Schema) changed = true;
        Material material = null;
        if (slot.Schema != 0) {
          Schema schema = schemas[slot.Schema];
          // Example: slot 1 with schema 7 gives key (1 << 32) | 7 = 4294967303, so the same schema
          // on two slots gets separate copies.
          long key = ((long)s << 32) | (uint)schema.Id;
          if (!track.Copies.TryGetValue(key, out material) || material == null) {
            // Prefer the archived material, then the renderer's original one,
            // and fall back to a fresh material of the recorded shader.
            Material source = schema.ArchiveMaterial >= 0 && archive != null
              ? archive.BuildEffectMaterial(schema.ArchiveMaterial)
              : (s < track.Original.Length ? track.Original[s] : null);
            Shader shader = Shader.Find(schema.Shader);
            // Only newly created materials enter Copies, and StopPlayback destroys exactly those.
            if (source != null) { material = new Material(source); }
            else if (shader != null && shader.isSupported) { material = new Material(shader); }
            if (material != null) {
              if (shader != null && shader.isSupported && material.shader != shader) material.shader = shader;
              material.name = "Replay appearance " + schema.Id;
              track.Copies[key] = material;
            }
          }
        }
        // A null entry keeps indices aligned with slots; a slot with schema 0 or without a usable
        // material gets no material.
        track.Applied.Add(material);
      }
      if (changed) {
        renderer.SetSharedMaterials(track.Applied);
        track.LastSchemas = new int[a.Slots.Length];
        for (int i = 0; i < a.Slots.Length; i++) track.LastSchemas[i] = a.Slots[i].Schema;
      }
      for (int s = 0; s < a.Slots.Length; s++) {
        Slot slot = a.Slots[s];
        if (slot.Schema == 0) continue;
        Schema schema = schemas[slot.Schema];
        Material material = track.Applied[s];
        if (material == null) continue;
        // Blends only towards b's slot at the same index when it has the same schema; otherwise
        // a's values are held.
        Slot next = s < b.Slots.Length && b.Slots[s].Schema == slot.Schema ? b.Slots[s] : slot;
        // Reading the current block first keeps any properties on it that the schema does not
        // cover.
        renderer.GetPropertyBlock(track.Block, s);
        for (int p = 0; p < schema.Properties.Length; p++) {
          Property property = schema.Properties[p];
          if (!material.HasProperty(property.Hash)) continue;
          // Integer properties are not blended and take a's value; colors, vectors and floats are
          // interpolated per component.
          Vector4 value = property.Kind == 4 ? slot.Values[p] : Vector4.Lerp(slot.Values[p], next.Values[p], blend);
          switch (property.Kind) {
            case 2: track.Block.SetColor(property.Hash, value); break;
            case 3: track.Block.SetVector(property.Hash, value); break;
            // Clamping through double makes out-of-range stored values saturate at the int limits
            // rather than wrap.
            case 4: track.Block.SetInteger(property.Hash, (int)Math.Max(int.MinValue,
              Math.Min(int.MaxValue, (double)value.x))); break;
            default: track.Block.SetFloat(property.Hash, value.x); break;
          }
        }
        renderer.SetPropertyBlock(track.Block, s);
      }
    }

    /// <summary>
    /// Acts only if something was applied since the last restore. LastSchemas is cleared so the
    /// next Apply assigns materials again.
    /// </summary>
    private static void Restore(Track track) {
      if (track.Target == null || track.Original == null || !track.AppliedState) return;
      track.Target.sharedMaterials = track.Original; track.Target.enabled = track.SavedEnabled;
      for (int i = 0; i < track.Original.Length && i < MaxSlots; i++) track.Target.SetPropertyBlock(track.OriginalBlocks[i], i);
      track.LastSchemas = null;
      track.AppliedState = false;
    }

    /// <summary>
    /// Restores every track before destroying its material copies, then drops all loaded data.
    /// </summary>
    internal void StopPlayback() {
      playing = false;
      foreach (Track track in tracks.Values) {
        Restore(track);
        foreach (Material copy in track.Copies.Values)
          if (copy != null) UnityEngine.Object.Destroy(copy);
      }
      tracks.Clear(); schemas.Clear(); resolveBinding = null; archive = null;
      Status = "Appearance idle";
    }

    private ReplayEffectBinding Bind(Transform transform) =>
      captureBinding == null ? default(ReplayEffectBinding) : captureBinding(transform);

    /// <summary>
    /// Searches every loaded assembly for the full type name and caches the first match.
    /// </summary>
    private Type NativeType(string name) {
      Type type;
      if (nativeTypes.TryGetValue(name, out type)) return type;
      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
        type = assembly.GetType(name, false);
        if (type != null) { nativeTypes[name] = type; return type; }
      }
      return null;
    }

    /// <summary>
    /// Reads an instance field, public or not, by reflection; a missing object or field gives null,
    /// which the caller treats as false.
    /// </summary>
    private static object Read(object value, string name) {
      return value?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(value);
    }

    /// <summary>
    /// Exact per-component equality. Only values already checked as finite are compared, so NaN
    /// never reaches this.
    /// </summary>
    private static bool Same(Vector4 a, Vector4 b) {
      return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Valid(Vector4 value) => Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w);

    public void Dispose() { StopRecording(); StopPlayback(); }

    /// <summary>
    /// Writes definitions, then schemas, then one record 3 with the time, sample count and each
    /// sample's slots, so every Id is defined earlier in the stream than its first use.
    /// </summary>
    private static void WriteBatch(BinaryWriter w, Batch batch) {
      foreach (Definition d in batch.Definitions) {
        w.Write((byte)1); w.Write(d.Id); w.Write(d.Binding.EntityId); Text(w, d.Binding.Path); w.Write(d.Renderer);
      }
      foreach (Schema s in batch.Schemas) {
        w.Write((byte)2); w.Write(s.Id); w.Write(s.ArchiveMaterial); Text(w, s.Shader); w.Write(s.Properties.Length);
        foreach (Property p in s.Properties) { Text(w, p.Name); w.Write(p.Kind); }
      }
      w.Write((byte)3); w.Write(batch.Time); w.Write(batch.Samples.Length);
      foreach (Sample sample in batch.Samples) {
        w.Write(sample.Track); w.Write(sample.Enabled); w.Write(sample.Slots.Length);
        foreach (Slot slot in sample.Slots) {
          w.Write(slot.Schema); w.Write(slot.Values.Length);
          foreach (Vector4 v in slot.Values) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        }
      }
    }

    /// <summary>
    /// Checks the header: magic, version 1 and the stored total file length. It then decompresses
    /// records until the footer and rejects anything out of range, duplicated, unknown or trailing.
    /// Tracks and schemas are added as they arrive, so on failure the caller must clear them.
    /// </summary>
    private void ReadFile(string path) {
      int batches = 0, samples = 0; float last = -1f; bool footer = false;
      using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // leaveOpen keeps fs open, so the gzip reader continues at offset 20: 8 bytes of magic, 4
        // of version, 8 of length.
        using (BinaryReader r = new BinaryReader(fs, Utf8, true)) {
          byte[] magic = r.ReadBytes(8);
          if (magic.Length != Magic.Length) throw Bad("Invalid appearance magic");
          for (int i = 0; i < magic.Length; i++) if (magic[i] != Magic[i]) throw Bad("Invalid appearance magic");
          if (r.ReadInt32() != 1 || r.ReadInt64() != fs.Length) throw Bad("Invalid appearance envelope");
        }
        using (GZipStream gzip = new GZipStream(fs, CompressionMode.Decompress))
        using (LimitedStream plain = new LimitedStream(gzip))
        using (BinaryReader r = new BinaryReader(plain, Utf8)) {
          while (!footer) {
            ReplayLoadContext.Check();
            // Progress is the compressed read position over the file length.
            ReplayLoadContext.Current?.Report((float)((double)fs.Position / fs.Length));
            byte record = r.ReadByte();
            switch (record) {
              case 1: {
                  Definition def = new Definition {
                    Id = Positive(r, int.MaxValue), Binding = new ReplayEffectBinding(Positive(r, int.MaxValue), Text(r, 4096)),
                    Renderer = Count(r, 15)
                  };
                  if (tracks.Count >= MaxTracks || tracks.ContainsKey(def.Id)) throw Bad("Duplicate/excess appearance track");
                  tracks.Add(def.Id, new Track { Definition = def }); break;
                }
              case 2: {
                  Schema schema = new Schema { Id = Positive(r, int.MaxValue), ArchiveMaterial = r.ReadInt32(), Shader = Text(r, 1024) };
                  // An archive material index must be -1 or below 20000, and schema Ids must be
                  // unique.
                  if (schema.ArchiveMaterial < -1 || schema.ArchiveMaterial >= 20000 ||
                      schemas.Count >= MaxSchemas || schemas.ContainsKey(schema.Id)) throw Bad("Invalid appearance schema");
                  schema.Properties = new Property[Count(r, MaxProperties)];
                  HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                  for (int i = 0; i < schema.Properties.Length; i++) {
                    string name = Text(r, 128); byte kind = r.ReadByte();
                    if (kind < 1 || kind > 4 || name.Length == 0 || !names.Add(name)) throw Bad("Invalid appearance property");
                    // Hashes are resolved now only without a load context; otherwise
                    // FinishPreparedPlayback fills them.
                    schema.Properties[i] = new Property { Name = name, Hash = ReplayLoadContext.Current == null ? Shader.PropertyToID(name) : 0, Kind = kind };
                  }
                  schemas.Add(schema.Id, schema); break;
                }
              case 3: {
                  float time = r.ReadSingle();
                  // Batch times must be finite, non-negative and strictly increasing, which keeps
                  // each track's samples sorted for Seek's binary search.
                  if (!Finite(time) || time < 0f || time > float.MaxValue || time <= last || ++batches > MaxBatches)
                    throw Bad("Invalid appearance timestamp");
                  last = time; int count = Count(r, MaxSamples);
                  // checked turns an overflowing running total into an exception.
                  samples = checked(samples + count); if (samples > MaxSamples) throw Bad("Appearance sample limit exceeded");
                  // A track may appear at most once per batch.
                  HashSet<int> batchTracks = new HashSet<int>();
                  for (int i = 0; i < count; i++) {
                    int track = Positive(r, int.MaxValue); Track meta;
                    if (!tracks.TryGetValue(track, out meta) || !batchTracks.Add(track)) throw Bad("Unknown/repeated appearance track");
                    Sample sample = new Sample {
                      Track = track, Time = time, Enabled = Flag(r), Slots = new Slot[Count(r, MaxSlots)]
                    };
                    for (int s = 0; s < sample.Slots.Length; s++) {
                      // Schema 0 must carry zero values; any other schema must have been defined
                      // earlier and must match its property count.
                      int schemaId = Count(r, MaxSchemas), values = Count(r, MaxProperties);
                      int expected = 0;
                      if (schemaId != 0) {
                        Schema schema;
                        if (!schemas.TryGetValue(schemaId, out schema)) throw Bad("Undefined appearance schema");
                        expected = schema.Properties.Length;
                      }
                      if (values != expected) throw Bad("Appearance property count mismatch");
                      Vector4[] v = new Vector4[values];
                      for (int j = 0; j < values; j++) { v[j] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); if (!Valid(v[j])) throw Bad("Nonfinite appearance property"); }
                      sample.Slots[s] = new Slot { Schema = schemaId, Values = v };
                    }
                    meta.Samples.Add(sample);
                  }
                  break;
                }
              case 255:
                // The footer counts must equal the batches and samples actually read, and a file
                // with no samples is rejected.
                if (r.ReadInt32() != batches || r.ReadInt32() != samples || samples == 0) throw Bad("Invalid appearance footer");
                footer = true; break;
              default: throw Bad("Unknown appearance record");
            }
          }
          // Any byte after the footer in the decompressed stream fails the load.
          if (plain.ReadByte() != -1) throw Bad("Trailing appearance data");
        }
      }
    }

    /// <summary>
    /// Writes a 4-byte length followed by the bytes; null is written as an empty string.
    /// </summary>
    private static void Text(BinaryWriter w, string value) {
      byte[] b = Utf8.GetBytes(value ?? "");
      if (b.Length > 4096) throw Bad("Appearance string exceeds limit");
      w.Write(b.Length); w.Write(b);
    }

    private static string Text(BinaryReader r, int maximum) {
      int length = Count(r, maximum); byte[] bytes = r.ReadBytes(length);
      if (bytes.Length != length) throw new EndOfStreamException();
      return Utf8.GetString(bytes);
    }
    /// <summary>
    /// Every length and Id that is read passes this range check. EnsureMemory is called with 64
    /// bytes per counted item before anything is allocated.
    /// </summary>
    private static int Count(BinaryReader r, int maximum) {
      int value = r.ReadInt32();
      if (value < 0 || value > maximum) throw Bad("Appearance collection exceeds limit");
      ReplayResources.EnsureMemory(value * 64L); return value;
    }
    private static int Positive(BinaryReader r, int maximum) { int value = Count(r, maximum); if (value == 0) throw Bad("Invalid zero appearance ID"); return value; }
    private static bool Flag(BinaryReader r) { byte value = r.ReadByte(); if (value > 1) throw Bad("Invalid appearance boolean"); return value != 0; }
    private static InvalidDataException Bad(string message) { return new InvalidDataException(message); }

    /// <summary>
    /// Owns the sidecar file and a background thread that takes batches from a queue of at most 32
    /// and writes them into a gzip stream. On Finish it writes the footer, patches the header
    /// length and, if any sample was written, renames the .partial file.
    /// </summary>
    private sealed class AppearanceWriter {
      private readonly object gate = new object();
      private readonly Queue<Batch> queue = new Queue<Batch>();
      private readonly string path;
      private readonly Thread thread;
      private bool stopping;
      private int samples;
      private int batches;
      private long decoded;
      internal volatile bool LimitReached;
      internal string Error { get; private set; }
      internal bool HasSamples => samples > 0;
      internal string PartialPath => path + ".partial";

      internal AppearanceWriter(string path) {
        this.path = path;
        if (File.Exists(path) || File.Exists(path + ".partial"))
          throw new IOException("Appearance sidecar already exists");
        thread = new Thread(Work) { IsBackground = true, Name = "REPO appearance", Priority = System.Threading.ThreadPriority.BelowNormal };
        thread.Start();
      }

      internal bool Enqueue(Batch value) {
        lock (gate) {
          // Refuses instead of blocking; the caller keeps its state and retries on a later tick.
          if (stopping || Error != null || queue.Count >= 32) return false;
          queue.Enqueue(value); Monitor.Pulse(gate); return true;
        }
      }

      internal void Finish() {
        // stopping makes the worker exit once the queue is empty, so batches already queued are
        // written before Join returns.
        lock (gate) { stopping = true; Monitor.PulseAll(gate); }
        thread.Join();
      }

      private void Work() {
        try {
          using (FileStream raw = new FileStream(path + ".partial", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read)) {
            using (BinaryWriter prefix = new BinaryWriter(raw, Utf8, true)) {
              // The length field is written as 0 here and patched at offset 12 once the final size
              // is known.
              prefix.Write(Magic); prefix.Write(1); prefix.Write((long)0);
            }
            using (GZipStream gzip = new GZipStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
            using (BinaryWriter w = new BinaryWriter(gzip, Utf8, true)) {
              while (true) {
                Batch batch;
                lock (gate) {
                  while (queue.Count == 0 && !stopping) Monitor.Wait(gate);
                  if (queue.Count == 0) break; batch = queue.Dequeue();
                }
                long bytes;
                using (CountStream count = new CountStream())
                using (BinaryWriter cw = new BinaryWriter(count, Utf8, true)) { WriteBatch(cw, batch); bytes = count.Length; }
                if (decoded + bytes + 16L > MaxDecoded || samples + batch.Samples.Length > MaxSamples || batches >= MaxBatches) {
                  LimitReached = true;
                  // Stop later batches but keep the bounded prefix readable.
                  lock (gate) { stopping = true; queue.Clear(); }
                  break;
                }
                WriteBatch(w, batch); decoded += bytes; samples += batch.Samples.Length; batches++;
              }
              // The footer is written even after the limit stops the loop, so everything written
              // so far stays loadable.
              w.Write((byte)255); w.Write(batches); w.Write(samples);
            }
            // After the gzip stream closes, raw.Length is the whole file size, header included,
            // which is what the reader compares with the file length.
            long compressed = raw.Length;
            raw.Position = 12; using (BinaryWriter prefix = new BinaryWriter(raw, Utf8, true)) prefix.Write(compressed);
            raw.Flush(true);
          }
          // A file with no samples stays as .partial, and StopRecording deletes it.
          if (samples > 0) File.Move(path + ".partial", path);
        } catch (Exception exception) {
          // Any failure is kept as text and later shown through Status; the .partial file is left
          // in place.
          Error = exception.GetType().Name + ": " + exception.Message;
        }
      }
    }

    /// <summary>
    /// Write-only sink that just counts bytes, so a batch can be measured without buffering it.
    /// </summary>
    private sealed class CountStream : Stream {
      private long length;
      public override bool CanRead => false;
      public override bool CanSeek => false;
      public override bool CanWrite => true;
      public override long Length => length;
      public override long Position { get => length; set => throw new NotSupportedException(); }
      public override void Write(byte[] buffer, int offset, int count) { length = checked(length + count); }
      public override void WriteByte(byte value) { length++; }
      public override void Flush() { }
      public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Passes reads through while counting decompressed bytes, and throws once more than MaxDecoded
    /// have been read.
    /// </summary>
    private sealed class LimitedStream : Stream {
      private readonly Stream source;
      private long read;
      internal LimitedStream(Stream source) { this.source = source; }
      public override int Read(byte[] buffer, int offset, int count) {
        // Requesting at most one byte beyond the remaining budget lets the read that crosses the
        // limit detect it.
        int value = source.Read(buffer, offset, (int)Math.Min(count, MaxDecoded - read + 1));
        read += value; if (read > MaxDecoded) throw Bad("Appearance decompression limit exceeded"); return value;
      }
      public override int ReadByte() { int value = source.ReadByte(); if (value >= 0) if (++read > MaxDecoded) throw Bad("Appearance decompression limit exceeded"); return value; }
      public override bool CanRead => true;
      public override bool CanSeek => false;
      public override bool CanWrite => false;
      public override long Length => throw new NotSupportedException();
      public override long Position { get => read; set => throw new NotSupportedException(); }
      public override void Flush() { }
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
      public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
  }
}

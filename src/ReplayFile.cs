/*
 * Reads and writes two gzip-compressed binary formats, replay recordings and camera paths, each
 * behind an uncompressed envelope holding a signature, a version and the compressed length.
 * Reading a replay loops over typed records: one header, entity definitions, delta-encoded frames
 * and a completion footer. Every value is validated, and collection sizes are charged to a memory
 * budget before anything is allocated for them. Frames are diffed against each entity's previous
 * state, kept in a per-entity dictionary, so WriteFrame and ReadFrame must agree on field order
 * and on how that dictionary is updated. Camera paths are written to a temporary file whose
 * envelope length is patched after compression, then moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RepoReplay;

public static class ReplayFile
{
    /// <summary>
    /// Written into every envelope and required exactly on read, so a file with any other version
    /// is rejected before decompression starts.
    /// </summary>
    private const int Version = 3;
    /// <summary>
    /// No byte-order mark is emitted, and the second argument makes decoding throw on invalid UTF-8
    /// instead of substituting replacement characters.
    /// </summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Both signatures are 8 ASCII bytes, which matches the trailing 8 in EnvelopeSize and lets one
    /// envelope reader serve both formats.
    /// </summary>
    internal static readonly byte[] ReplayMagic = Encoding.ASCII.GetBytes("REPOREP1");
    private static readonly byte[] CameraMagic = Encoding.ASCII.GetBytes("REPOCAM1");
    /// <summary>
    /// Envelope layout is 8 signature bytes, a 4-byte version and an 8-byte compressed length, 20
    /// bytes in all, with the gzip data starting right after.
    /// </summary>
    private const int EnvelopeSize = sizeof(int) + sizeof(long) + 8;
    public const int MaxEntities = int.MaxValue, MaxNodes = int.MaxValue, MaxFrames = int.MaxValue;
    /// <summary>
    /// Strings are capped at 4096 UTF-8 bytes, and each entity state may carry at most 1024
    /// animator values.
    /// </summary>
    private const int MaxRooms = int.MaxValue, MaxStringBytes = 4096, MaxAnimatorValues = 1024;
    private const int MaxKeys = int.MaxValue;
    /// <summary>
    /// Caps both the compressed length accepted from the envelope and the number of decompressed
    /// bytes BoundedReadStream lets through.
    /// </summary>
    private const long MaxDecodedBytes = 0x3fffffffffffffff;
    /// <summary>
    /// Limits the running total, across the whole replay, of changed nodes plus transmitted
    /// animator values, accumulated by ReadFrame.
    /// </summary>
    internal const long MaxNodeSamples = 0x3fffffffffffffff;
    private const float MaxDuration = float.MaxValue;

    /// <summary>
    /// Decodes a complete replay. The first decompressed record must be the header (type 1),
    /// followed by any mix of entity (2) and frame (3) records, and finally a footer (255) that
    /// must be the last byte of the stream.
    /// </summary>
    public static ReplayRecording Read(string path)
    {
        // Declared outside the try block so the catch can dispose a partly filled frame store when
        // decoding fails.
        ReplayFrameStore? owner = null;
        try
        {
            using FileStream source = File.OpenRead(path);
            // Checks the envelope and leaves the file positioned at the gzip data. The gzip stream
            // is opened with leaveOpen so source.Position stays readable for progress reporting.
            ReadEnvelope(source, ReplayMagic);
            using GZipStream uncompressed = new(source, CompressionMode.Decompress, true);
            using BoundedReadStream decompressed = new(uncompressed, MaxDecodedBytes);
            using BinaryReader reader = new(decompressed, Utf8, true);
            // A header record is accepted only here, so a second type-1 record later in the stream
            // falls through to "Unknown replay record".
            if (reader.ReadByte() != 1) throw Bad("Missing header.");
            var recording = new ReplayRecording { Header = ReadHeader(reader) };
            // Maps entity ID to its declared node count. The frame store gets the same dictionary
            // instance, so entities defined after the store is created are still visible through
            // it.
            var counts = new Dictionary<int, int>();
            owner = new ReplayFrameStore(counts);
            recording.Frames = owner;
            // Most recent decoded state per entity ID, which is the base that each delta in the
            // next frame is applied to.
            var previousStates = new Dictionary<int, EntityState>();
            // Starts at -1 so a first frame at time 0 passes the strictly-increasing check. After
            // the loop it holds the last frame time, which the footer's duration must match
            // exactly.
            var previousTime = -1f;
            long samples = 0;
            while (true) { ReplayLoadContext.Check(); ReplayLoadContext.Current?.Report((float)((double)source.Position / source.Length)); ReplayResources.EnsureMemory(0L); byte type = reader.ReadByte();
                // An entity must be defined before any frame mentions it, because ReadFrame looks
                // IDs up in counts and rejects unknown ones.
                if (type == 2) { if (counts.Count >= int.MaxValue) throw Bad("Too many entities."); var entity = ReadEntity(reader); if (counts.ContainsKey(entity.Id)) throw Bad("Duplicate entity ID."); counts.Add(entity.Id, entity.Nodes.Count); recording.Entities.Add(entity.Id, entity); }
                else if (type == 3) { if (recording.Frames.Count >= int.MaxValue) throw Bad("Too many frames."); var frame = ReadFrame(reader, counts, previousStates, previousTime, ref samples); previousTime = frame.Time; foreach (var state in frame.States) { if (!recording.Observations.TryGetValue(state.Id, out var observation)) recording.Observations[state.Id] = observation = new ReplayObservation(); observation.Observe(state, recording.Frames.Count, frame.Time); } recording.Frames.Add(frame); }
                else if (type == 255) { var frames = reader.ReadInt32(); var entities = reader.ReadInt32(); var duration = ReadFinite(reader); if (frames == 0 || frames != recording.Frames.Count || entities != counts.Count || duration != previousTime) throw Bad("Invalid completion footer."); if (decompressed.ReadByte() != -1) throw Bad("Unexpected bytes after footer."); return recording; }
                else throw Bad("Unknown replay record."); }
        }
        catch { owner?.Dispose(); throw; }
    }
    /// <summary>
    /// Validates every key before touching the disk, so strictly increasing times and the FOV range
    /// hold for any file written. Data goes into a uniquely named temporary file opened with
    /// CreateNew. The gzip and writer streams are disposed before CommitEnvelope so the gzip
    /// trailer is flushed and file.Length is final when the length is patched. The file is flushed
    /// to disk, then replaces or becomes the target. The finally block removes the temporary file
    /// only when it still exists, that is, after a failure.
    /// </summary>
    public static void SaveCameraPath(string path, IList<CameraKeyframe> keys) { if (keys == null || keys.Count > MaxKeys) throw Bad("Invalid camera keyframe count."); var previous = -1f; foreach (var key in keys) { ValidateKey(key, previous); previous = key.Time; } var full = Path.GetFullPath(path); var temporary = full + "." + Guid.NewGuid().ToString("N") + ".partial"; Directory.CreateDirectory(Path.GetDirectoryName(full)!); try { using (FileStream file = new(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { WriteEnvelope(file, CameraMagic); using (GZipStream compressed = new(file, CompressionLevel.Fastest, true)) using (BinaryWriter writer = new(compressed, Utf8, true)) { writer.Write(keys.Count); foreach (var key in keys) { writer.Write(key.Time); WriteVec(writer, key.Position); WriteQuat(writer, key.Rotation); writer.Write(key.Fov); } writer.Write((byte)255); } CommitEnvelope(file); file.Flush(true); } if (File.Exists(full)) File.Replace(temporary, full, null); else File.Move(temporary, full); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
    /// <summary>
    /// Reads the format SaveCameraPath writes: the envelope, then inside the gzip stream a key
    /// count, the keys and a 255 footer byte.
    /// </summary>
    public static List<CameraKeyframe> LoadCameraPath(string path) { using FileStream source = File.OpenRead(path); ReadEnvelope(source, CameraMagic); using GZipStream uncompressed = new(source, CompressionMode.Decompress); using BoundedReadStream decompressed = new(uncompressed, MaxDecodedBytes); using BinaryReader reader = new(decompressed, Utf8);
        // ReadCount rejects a negative count and charges it to the memory budget before the list
        // below is sized from it.
        var count = ReadCount(reader, MaxKeys);
        var keys = new List<CameraKeyframe>(count);
        var previous = -1f;
        // Keys are checked as they are read. For times 0, 0.5, 0.5, the third key fails because
        // its time is not greater than the previous one.
        for (var i = 0; i < count; i++) { var key = new CameraKeyframe { Time = ReadFinite(reader), Position = ReadVec(reader), Rotation = ReadQuat(reader), Fov = ReadFinite(reader) }; ValidateKey(key, previous); previous = key.Time; keys.Add(key); }
        // reader.BaseStream is the bounded decompressed stream, so a -1 here means nothing follows
        // the footer byte.
        if (reader.ReadByte() != 255 || reader.BaseStream.ReadByte() != -1) throw Bad("Invalid camera path footer.");
        return keys; }

    /// <summary>
    /// Writes -1 as the length placeholder. ReadEnvelope rejects any length below 18, so a file
    /// whose write stopped before CommitEnvelope reads as incomplete.
    /// </summary>
    internal static void WriteEnvelope(FileStream file, byte[] magic) { using BinaryWriter writer = new(file, Utf8, true); writer.Write(magic); writer.Write(Version); writer.Write(-1L); }
    /// <summary>
    /// Must run after all compressed data is written and flushed. It overwrites the placeholder at
    /// offset 12, just past the signature and version, with the file length minus the 20-byte
    /// envelope.
    /// </summary>
    internal static void CommitEnvelope(FileStream file) { var compressedLength = file.Length - EnvelopeSize; file.Position = sizeof(int) + 8; using BinaryWriter writer = new(file, Utf8, true); writer.Write(compressedLength); }
    private static void ReadEnvelope(FileStream file, byte[] magic) { using BinaryReader reader = new(file, Utf8, true);
        var actual = reader.ReadBytes(magic.Length);
        // ReadBytes returns fewer bytes at end of file instead of throwing, so a file shorter than
        // the signature is caught here.
        if (actual.Length != magic.Length) throw Bad("File is too short.");
        for (var i = 0; i < magic.Length; i++) if (actual[i] != magic[i]) throw Bad("Wrong file signature.");
        if (reader.ReadInt32() != Version) throw Bad("Unsupported replay version.");
        var compressedLength = reader.ReadInt64();
        // The stored length must equal the bytes actually following the envelope, so files that
        // are cut short or have bytes appended are rejected before decompression.
        if (compressedLength < 18 || compressedLength != file.Length - EnvelopeSize || compressedLength > MaxDecodedBytes) throw Bad("Incomplete replay or invalid compressed length."); }
    /// <summary>
    /// Tick rate must lie in 1 to 120 inclusive. All strings, including every room's name and
    /// resource path, must be non-null and within the byte limit.
    /// </summary>
    internal static void ValidateHeader(ReplayHeader header) { if (header == null || header.TickRate < 1 || header.TickRate > 120 || header.Rooms == null || header.Rooms.Count > MaxRooms) throw Bad("Invalid header.");
        ValidateString(header.SceneName); ValidateString(header.GameVersion); ValidateString(header.GameBuild);
        foreach (var room in header.Rooms) { if (room == null) throw Bad("Null room."); ValidateString(room.Name); ValidateString(room.ResourcePath); ValidateTransform(room.Position, room.Rotation, room.Scale); } }
    /// <summary>
    /// IDs start at 1, every entity has at least one node, and Kind may be at most 4 as a byte.
    /// </summary>
    internal static void ValidateEntity(EntityDefinition entity) { if (entity == null || entity.Id < 1 || entity.Nodes == null || entity.Nodes.Count < 1 || entity.Nodes.Count > int.MaxValue || (byte)entity.Kind > 4) throw Bad("Invalid entity definition.");
        // The set grows as nodes are visited, so ValidateNodePath sees only earlier nodes.
        // Ancestors and lower-numbered siblings must therefore come first in the list.
        ValidateString(entity.Name); ValidateString(entity.ResourcePath); var paths = new HashSet<string>(StringComparer.Ordinal);
        // The root is the node whose path is the empty string, and it must be at index 0.
        if (entity.Nodes[0] == null || entity.Nodes[0].Path != string.Empty) throw Bad("The first entity node must be its root.");
        foreach (var node in entity.Nodes) { if (node == null) throw Bad("Null node definition."); ValidateString(node.Path); ValidateNodePath(node.Path, paths); if (!paths.Add(node.Path)) throw Bad("Duplicate node path."); ValidateTransform(node.Position, node.Rotation, node.Scale); } }
    /// <summary>
    /// Paths are slash-separated sibling indices. For example, "0/2" requires the root, then "0" as
    /// its parent, then "0/1" as its previous sibling, all declared earlier.
    /// </summary>
    private static void ValidateNodePath(string path, HashSet<string> declared) {
        if (path.Length == 0) return;
        var segments = path.Split('/');
        if (segments.Length > 64) throw Bad("Node path exceeds maximum hierarchy depth.");
        string prefix = string.Empty;
        foreach (var segment in segments) {
            // Rejects empty segments, more than four digits and leading zeros such as "01", so
            // each index has exactly one spelling and duplicate detection by string works.
            if (segment.Length == 0 || segment.Length > 4 || (segment.Length > 1 && segment[0] == '0')) throw Bad("Node path is not a canonical sibling index.");
            var index = 0;
            foreach (var c in segment) {
                if (c is < '0' or > '9') throw Bad("Node path contains a nonnumeric segment.");
                // At most four digits reach this line, so the value stays below 10000 and cannot
                // overflow.
                index = index * 10 + c - '0';
            }
            if (index > 1023) throw Bad("Node sibling index exceeds hierarchy limit.");
            // prefix holds the path built so far. Checking it on every segment means every
            // ancestor, not just the direct parent, must already be declared.
            if (!declared.Contains(prefix)) throw Bad("A node's ancestors must be declared first.");
            var parentPrefix = prefix.Length == 0 ? string.Empty : prefix + "/";
            // Index n requires sibling n-1 under the same parent, so siblings form a contiguous
            // run from 0.
            if (index > 0 && !declared.Contains(parentPrefix + (index - 1).ToString(System.Globalization.CultureInfo.InvariantCulture))) throw Bad("Node sibling indices must be contiguous.");
            prefix = parentPrefix + segment;
        }
    }
    /// <summary>
    /// Checks a whole decoded frame against the entity table: known and unique IDs, node counts
    /// equal to the declared counts, at most 1024 animator values, and finite transforms and
    /// values.
    /// </summary>
    internal static void ValidateFrame(ReplayFrame frame, Dictionary<int, int> counts, float previous) { if (frame == null || frame.States == null || frame.States.Count > int.MaxValue) throw Bad("Invalid frame."); ValidateTime(frame.Time, previous); var seen = new HashSet<int>();
        foreach (var state in frame.States) { if (state == null || !counts.TryGetValue(state.Id, out var nodeCount) || !seen.Add(state.Id) || state.Nodes == null || state.Nodes.Count != nodeCount || state.AnimatorValues == null || state.AnimatorValues.Count > MaxAnimatorValues) throw Bad("Invalid entity state or node count."); foreach (var node in state.Nodes) { if (node == null) throw Bad("Null node state."); ValidateTransform(node.Position, node.Rotation, node.Scale); } foreach (var value in state.AnimatorValues) { if (value == null) throw Bad("Null animator value."); ValidateString(value.Path); Finite(value.Value); } } }
    /// <summary>
    /// Scale is fixed at Vec3.One, so only position and rotation are actually checked. FOV must lie
    /// in 1 to 179 inclusive.
    /// </summary>
    private static void ValidateKey(CameraKeyframe key, float previous) { if (key == null) throw Bad("Null camera keyframe."); ValidateTime(key.Time, previous); ValidateTransform(key.Position, key.Rotation, Vec3.One); Finite(key.Fov); if (key.Fov is < 1 or > 179) throw Bad("Camera FOV outside range."); }
    /// <summary>
    /// Times must be strictly greater than the previous one, so equal timestamps are rejected.
    /// </summary>
    private static void ValidateTime(float time, float previous) { Finite(time); if (time < 0 || time > MaxDuration || time <= previous) throw Bad("Time must be finite, nonnegative and increasing."); }
    private static void ValidateString(string value) { if (value == null || Utf8.GetByteCount(value) > MaxStringBytes) throw Bad("Invalid or too long string."); }
    /// <summary>
    /// The squared magnitude is summed in double so large components cannot overflow a float. The
    /// identity (0,0,0,1) gives 1 and passes; an all-zero quaternion gives 0 and fails. Non-unit
    /// quaternions inside the range are accepted.
    /// </summary>
    private static void ValidateTransform(Vec3 position, Quat rotation, Vec3 scale) { Finite(position.X); Finite(position.Y); Finite(position.Z); Finite(scale.X); Finite(scale.Y); Finite(scale.Z); Finite(rotation.X); Finite(rotation.Y); Finite(rotation.Z); Finite(rotation.W); var magnitude = (double)rotation.X * rotation.X + (double)rotation.Y * rotation.Y + (double)rotation.Z * rotation.Z + (double)rotation.W * rotation.W; if (magnitude is < 1e-6 or > 1e4) throw Bad("Invalid rotation quaternion."); }
    private static void Finite(float value) { if (float.IsNaN(value) || float.IsInfinity(value)) throw Bad("Nonfinite number in replay."); }
    private static float ReadFinite(BinaryReader reader) { var value = reader.ReadSingle(); Finite(value); return value; }
    private static InvalidDataException Bad(string message) => new(message);
    // Limits are validated before allocation and charged to the process budget.
    private static int ReadCount(BinaryReader reader, int maximum) { var count = reader.ReadInt32(); if (count < 0 || count > maximum) throw Bad("Collection count exceeds limit."); ReplayResources.EnsureMemory(count * 64L); return count; }
    /// <summary>
    /// The length prefix is a 16-bit unsigned value followed by the raw UTF-8 bytes, with no
    /// terminator.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value) { var data = Utf8.GetBytes(value); writer.Write((ushort)data.Length); writer.Write(data); }
    /// <summary>
    /// A short read raises EndOfStreamException, and invalid UTF-8 throws because of how Utf8 is
    /// configured.
    /// </summary>
    private static string ReadString(BinaryReader reader) { var length = reader.ReadUInt16(); if (length > MaxStringBytes) throw Bad("String exceeds limit."); var data = reader.ReadBytes(length); if (data.Length != length) throw new EndOfStreamException(); return Utf8.GetString(data); }
    private static void WriteVec(BinaryWriter w, Vec3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    /// <summary>
    /// C# evaluates arguments left to right, so the three reads consume X, Y, Z in the order
    /// WriteVec writes them. The same holds for ReadQuat.
    /// </summary>
    private static Vec3 ReadVec(BinaryReader r) => new(ReadFinite(r), ReadFinite(r), ReadFinite(r));
    private static void WriteQuat(BinaryWriter w, Quat q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
    private static Quat ReadQuat(BinaryReader r) => new(ReadFinite(r), ReadFinite(r), ReadFinite(r), ReadFinite(r));
    /// <summary>
    /// Field order must match ReadHeader exactly: three strings, seed, tick rate, room count, then
    /// each room's strings and transform.
    /// </summary>
    internal static void WriteHeader(BinaryWriter writer, ReplayHeader header) { WriteString(writer, header.SceneName); WriteString(writer, header.GameVersion); WriteString(writer, header.GameBuild); writer.Write(header.Seed); writer.Write(header.TickRate); writer.Write(header.Rooms.Count);
        foreach (var room in header.Rooms) { WriteString(writer, room.Name); WriteString(writer, room.ResourcePath); WriteVec(writer, room.Position); WriteQuat(writer, room.Rotation); WriteVec(writer, room.Scale); } }
    /// <summary>
    /// Validation runs only after all rooms are read, so a malformed value anywhere in the header
    /// fails as a whole.
    /// </summary>
    private static ReplayHeader ReadHeader(BinaryReader reader) { var header = new ReplayHeader { SceneName = ReadString(reader), GameVersion = ReadString(reader), GameBuild = ReadString(reader), Seed = reader.ReadInt32(), TickRate = reader.ReadInt32() };
        var rooms = ReadCount(reader, int.MaxValue);
        for (var i = 0; i < rooms; i++) header.Rooms.Add(new RoomRecord { Name = ReadString(reader), ResourcePath = ReadString(reader), Position = ReadVec(reader), Rotation = ReadQuat(reader), Scale = ReadVec(reader) });
        ValidateHeader(header); return header; }
    /// <summary>
    /// Field order must match ReadEntity. Kind is narrowed to a byte, which ValidateEntity limits
    /// to 4 on read.
    /// </summary>
    internal static void WriteEntity(BinaryWriter writer, EntityDefinition entity) { writer.Write(entity.Id); WriteString(writer, entity.Name); writer.Write((byte)entity.Kind); WriteString(writer, entity.ResourcePath); writer.Write(entity.Nodes.Count);
        foreach (var node in entity.Nodes) { WriteString(writer, node.Path); WriteVec(writer, node.Position); WriteQuat(writer, node.Rotation); WriteVec(writer, node.Scale); } }
    private static EntityDefinition ReadEntity(BinaryReader reader) { var entity = new EntityDefinition { Id = reader.ReadInt32(), Name = ReadString(reader), Kind = (EntityKind)reader.ReadByte(), ResourcePath = ReadString(reader) };
        var count = ReadCount(reader, int.MaxValue);
        for (var i = 0; i < count; i++) entity.Nodes.Add(new NodeDefinition { Path = ReadString(reader), Position = ReadVec(reader), Rotation = ReadQuat(reader), Scale = ReadVec(reader) });
        ValidateEntity(entity); return entity; }
    /// <summary>
    /// Uses exact float equality, so any tiny change counts as changed. Validated input contains no
    /// NaN, which would otherwise never compare equal.
    /// </summary>
    private static bool SameNode(NodeState a, NodeState b) => a.Active == b.Active
        && a.Position.X == b.Position.X && a.Position.Y == b.Position.Y && a.Position.Z == b.Position.Z
        && a.Rotation.X == b.Rotation.X && a.Rotation.Y == b.Rotation.Y && a.Rotation.Z == b.Rotation.Z && a.Rotation.W == b.Rotation.W
        && a.Scale.X == b.Scale.X && a.Scale.Y == b.Scale.Y && a.Scale.Z == b.Scale.Z;
    /// <summary>
    /// Order-sensitive comparison, so the same values in a different order count as a change and
    /// are written again.
    /// </summary>
    private static bool SameAnimatorValues(IList<AnimatorValue> a, IList<AnimatorValue> b) { if (a.Count != b.Count) return false; for (var i = 0; i < a.Count; i++) if (a[i].Hash != b[i].Hash || a[i].Type != b[i].Type || a[i].Value != b[i].Value || a[i].Path != b[i].Path) return false; return true; }
    /// <summary>
    /// Expects previous to have the same node count, which holds because every state of an entity
    /// must match its declared count. With no previous state every node counts as changed.
    /// </summary>
    private static int ChangedNodeCount(EntityState state, EntityState? previous) { if (previous == null) return state.Nodes.Count; var changed = 0; for (var i = 0; i < state.Nodes.Count; i++) if (!SameNode(state.Nodes[i], previous.Nodes[i])) changed++; return changed; }
    /// <summary>
    /// Computes the same total ReadFrame adds to its sample budget, without updating
    /// previousStates. For example, 5 nodes with 2 changed and an unchanged animator list give 2.
    /// </summary>
    internal static long CountChangedSamples(ReplayFrame frame, Dictionary<int, EntityState> previousStates) {
        long total = 0;
        foreach (var state in frame.States) { previousStates.TryGetValue(state.Id, out var previous); total += ChangedNodeCount(state, previous); if (previous == null || !SameAnimatorValues(state.AnimatorValues, previous.AnimatorValues)) total += state.AnimatorValues.Count; }
        return total; }
    internal static void WriteFrame(BinaryWriter writer, ReplayFrame frame, Dictionary<int, EntityState> previousStates) { writer.Write(frame.Time); writer.Write(frame.States.Count);
        // Mode 0 (reuse) is chosen only when an earlier state exists with the same Active flag, no
        // changed node and an identical animator list. Everything else is sent as a delta.
        foreach (var state in frame.States) { previousStates.TryGetValue(state.Id, out var previous); var changed = ChangedNodeCount(state, previous); var animator = previous == null || !SameAnimatorValues(state.AnimatorValues, previous.AnimatorValues); var reuse = previous != null && previous.Active == state.Active && changed == 0 && !animator;
            writer.Write(state.Id); writer.Write(state.Active); writer.Write((byte)(reuse ? 0 : 1));
            if (!reuse) { writer.Write(state.Nodes.Count); writer.Write(changed);
                // Changed indices are written in ascending order, which ReadFrame requires, and
                // each carries the full node transform.
                for (var i = 0; i < state.Nodes.Count; i++) { var node = state.Nodes[i]; if (previous == null || !SameNode(node, previous.Nodes[i])) { writer.Write(i); writer.Write(node.Active); WriteVec(writer, node.Position); WriteQuat(writer, node.Rotation); WriteVec(writer, node.Scale); } }
                writer.Write(animator); if (animator) { writer.Write(state.AnimatorValues.Count); foreach (var value in state.AnimatorValues) { WriteString(writer, value.Path); writer.Write(value.Hash); writer.Write(value.Type); writer.Write(value.Value); } } }
            // Runs for reused states too, so the next frame is always diffed against the state
            // just written.
            previousStates[state.Id] = state; } }
    /// <summary>
    /// BinaryWriter writes a bool as one byte, 0 or 1. Any other value is treated as corrupt data,
    /// not as true.
    /// </summary>
    private static bool ReadFlag(BinaryReader reader) { var value = reader.ReadByte(); if (value > 1) throw Bad("Invalid Boolean flag."); return value != 0; }
    /// <summary>
    /// Rebuilds one frame from deltas. It updates previousStates and adds this frame's changed
    /// nodes and animator values to samples, which carries the running total across all frames.
    /// </summary>
    internal static ReplayFrame ReadFrame(BinaryReader reader, Dictionary<int, int> counts, Dictionary<int, EntityState> previousStates, float previousTime, ref long samples) {
        var frame = new ReplayFrame { Time = ReadFinite(reader) }; ValidateTime(frame.Time, previousTime); var count = ReadCount(reader, int.MaxValue); var seen = new HashSet<int>();
        for (var i = 0; i < count; i++) { var id = reader.ReadInt32(); var active = ReadFlag(reader); var mode = reader.ReadByte(); if (!counts.TryGetValue(id, out var nodeCount) || !seen.Add(id)) throw Bad("Unknown or repeated entity ID.");
            previousStates.TryGetValue(id, out var previous);
            // Adds the previous state object itself, so consecutive frames can share one instance.
            if (mode == 0) { if (previous == null || previous.Active != active) throw Bad("Entity reuse requires an identical earlier state."); frame.States.Add(previous); continue; }
            if (mode != 1) throw Bad("Unknown entity delta mode.");
            var expected = ReadCount(reader, int.MaxValue); var changed = ReadCount(reader, int.MaxValue);
            if (expected != nodeCount || changed > expected) throw Bad("Invalid delta node count.");
            // An entity's first state must send every node. Because delta indices are strictly
            // increasing and below expected, sending expected of them fills every null slot
            // created below.
            if (previous == null && changed != expected) throw Bad("Initial entity state must provide every node.");
            samples += changed;
            if (samples > MaxNodeSamples) throw Bad("Replay exceeds changed-sample memory budget.");
            List<NodeState> nodes;
            if (previous == null) { nodes = new List<NodeState>(expected); for (var n = 0; n < expected; n++) nodes.Add(null!); }
            else nodes = changed == 0 ? previous.Nodes : new List<NodeState>(previous.Nodes);
            var last = -1;
            // Tracking last enforces ascending, unique indices, matching the order WriteFrame
            // emits.
            for (var delta = 0; delta < changed; delta++) { var index = reader.ReadInt32(); if (index <= last || index >= expected) throw Bad("Duplicate, unordered or out-of-range delta node index."); last = index; var node = new NodeState { Active = ReadFlag(reader), Position = ReadVec(reader), Rotation = ReadQuat(reader), Scale = ReadVec(reader) }; ValidateTransform(node.Position, node.Rotation, node.Scale); nodes[index] = node; }
            // The check here guarantees previous is non-null wherever the animator list is reused
            // below.
            var animatorChanged = ReadFlag(reader); if (previous == null && !animatorChanged) throw Bad("Initial Animator state cannot reuse an undefined list.");
            List<AnimatorValue> values;
            // Animator values count toward the same sample budget as nodes. Paths pass through
            // ReadString, which already caps their length.
            if (animatorChanged) { var valueCount = ReadCount(reader, MaxAnimatorValues); samples += valueCount; if (samples > MaxNodeSamples) throw Bad("Replay exceeds changed-sample memory budget."); values = new List<AnimatorValue>(valueCount); for (var value = 0; value < valueCount; value++) values.Add(new AnimatorValue { Path = ReadString(reader), Hash = reader.ReadInt32(), Type = reader.ReadInt32(), Value = ReadFinite(reader) }); }
            else values = previous!.AnimatorValues;
            // Recording the new state here makes it the base for this entity's delta in the next
            // frame.
            var state = new EntityState { Id = id, Active = active, Nodes = nodes, AnimatorValues = values }; previousStates[id] = state; frame.States.Add(state);
        }
        return frame;
    }
    /// <summary>
    /// Counts decompressed bytes. Read asks the inner stream for at most one byte more than the
    /// remaining allowance, so going even one byte over is seen and throws instead of being
    /// silently cut off. For example, with limit 10 and 8 consumed, a request for 100 asks for 3;
    /// if all 3 arrive, consumed becomes 11 and the read throws. ReadByte counts only bytes
    /// actually returned, and Position reports the consumed total.
    /// </summary>
    private sealed class BoundedReadStream : Stream { private readonly Stream inner; private readonly long limit; private long consumed; public BoundedReadStream(Stream inner, long limit) { this.inner = inner; this.limit = limit; } public override int Read(byte[] buffer, int offset, int count) { var n = inner.Read(buffer, offset, (int)Math.Min(count, Math.Max(0L, limit - consumed) + 1L)); consumed += n; if (consumed > limit) throw Bad("Decompressed replay exceeds limit."); return n; } public override int ReadByte() { var value = inner.ReadByte(); if (value >= 0 && ++consumed > limit) throw Bad("Decompressed replay exceeds limit."); return value; } public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => consumed; set => throw new NotSupportedException(); } public override void Flush() {} public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException(); }
}
/// <summary>
/// Pairs an entity ID with a path and turns a null path into an empty string. The default struct
/// value skips this constructor, so its Path is still null.
/// </summary>
internal struct ReplayEffectBinding { public int EntityId; public string Path; public ReplayEffectBinding(int entityId, string path) { EntityId = entityId; Path = path ?? ""; } }

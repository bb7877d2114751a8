/*
 * Plain data records for a replay: a header with rooms, entity definitions made of nodes, timed
 * frames of per-entity node states and animator values, and camera keyframes. ReplayRecording
 * gathers these, looks entities and observations up by integer id, and reads frame times either
 * from the frames themselves or, when Frames is a ReplayFrameStore, through its TimeAt. Disposing
 * a recording disposes Frames only when the list implements IDisposable.
 */
using System.Collections.Generic;
using System;
using System.IO.Compression;
using System.IO;

namespace RepoReplay
{
    /// <summary>
    /// Backed by a byte, so each kind fits in a single byte.
    /// </summary>
    public enum EntityKind : byte { Player, Enemy, Physics, Door, Interactive }
    public struct Vec3 { public float X, Y, Z; public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; } public static Vec3 Zero { get { return new Vec3(0f, 0f, 0f); } } public static Vec3 One { get { return new Vec3(1f, 1f, 1f); } } }
    public struct Quat { public float X, Y, Z, W; public Quat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; } public static Quat Identity { get { return new Quat(0f, 0f, 0f, 1f); } } }
    /// <summary>
    /// Scale and Rotation default to one and identity, so a room built without them is placed
    /// untransformed.
    /// </summary>
    public sealed class RoomRecord { public Vec3 Position; public Vec3 Scale = Vec3.One; public Quat Rotation = Quat.Identity; public string Name = "", ResourcePath = ""; }
    public sealed class ReplayHeader { public int Seed; public string SceneName = "", GameVersion = "", GameBuild = ""; public int TickRate = 20; public List<RoomRecord> Rooms = new List<RoomRecord>(); }
    public sealed class NodeDefinition { public Vec3 Position; public Vec3 Scale = Vec3.One; public Quat Rotation = Quat.Identity; public string Path = ""; }
    public sealed class EntityDefinition { public int Id; public EntityKind Kind; public string Name = "", ResourcePath = ""; public List<NodeDefinition> Nodes = new List<NodeDefinition>(); }
    /// <summary>
    /// Nodes start active with identity rotation and unit scale unless a frame sets otherwise.
    /// </summary>
    public sealed class NodeState { public Vec3 Position; public Vec3 Scale = Vec3.One; public Quat Rotation = Quat.Identity; public bool Active = true; }
    public sealed class AnimatorValue { public int Hash, Type; public float Value; public string Path = ""; }
    public sealed class EntityState { public int Id; public bool Active; public List<NodeState> Nodes = new List<NodeState>(); public List<AnimatorValue> AnimatorValues = new List<AnimatorValue>(); }
    public sealed class ReplayFrame { public float Time; public List<EntityState> States = new List<EntityState>(); }
    /// <summary>
    /// Field of view defaults to 65 when a keyframe does not set it.
    /// </summary>
    public sealed class CameraKeyframe { public float Time, Fov = 65f; public Vec3 Position; public Quat Rotation = Quat.Identity; }
    /// <summary>
    /// Duration is the last frame's time, not last minus first, so frames at 0.5, 0.55 and 0.6 give
    /// 0.6, and an empty list gives 0.
    /// </summary>
    public sealed class ReplayRecording : IDisposable { public ReplayHeader Header = new ReplayHeader(); public readonly Dictionary<int, ReplayObservation> Observations = new Dictionary<int, ReplayObservation>(); public Dictionary<int, EntityDefinition> Entities = new Dictionary<int, EntityDefinition>(); public IList<ReplayFrame> Frames = new List<ReplayFrame>(); public float FrameTime(int index) { var store = Frames as ReplayFrameStore; return store == null ? Frames[index].Time : store.TimeAt(index); } public float Duration { get { return Frames.Count == 0 ? 0f : FrameTime(Frames.Count - 1); } } public void Dispose() { (Frames as IDisposable)?.Dispose(); } }
}

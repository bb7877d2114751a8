/*
 * Records what a running scene looks like so a replay can show it again later, and rebuilds that
 * look on playback. During capture it walks scene renderers, lights and selected entity
 * hierarchies and stores them as node trees called blueprints. Meshes, materials and textures go
 * into shared asset lists and are referenced by index. Reads of GPU mesh and texture data are
 * queued in pendingCapture and drained by PumpCapture or FlushCapture before Complete or
 * CompleteAsync writes a gzip-compressed binary file through a temporary ".partial" file. Load
 * checks the header, every count and every cross-reference, then PrepareAssets and the Build
 * methods turn indices into cached Unity objects, which Dispose destroys together with any pending
 * capture work.
 */
namespace RepoReplay;

using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Owns Unity objects it creates (frozen mesh copies, temporary render textures, rebuilt meshes,
/// materials and textures) and the scene lighting it applies, so Dispose must run to destroy them
/// and restore RenderSettings.
/// </summary>
internal sealed class ReplayVisualArchive : IDisposable
{
    /// <summary>
    /// Current format version; Load accepts 1 through this value. Version 2 and later carry skin
    /// weights and blend shapes in meshes, and version 3 and later add the rendering path,
    /// post-processing values, node layers and the extra light fields.
    /// </summary>
    private const int Version = 3;
    private const int MaxNodes = int.MaxValue;
    private const int MaxMeshes = int.MaxValue;
    private const int MaxMaterials = int.MaxValue;
    private const int MaxTextures = int.MaxValue;
    /// <summary>
    /// One-GiB ceiling shared by AddBytes during capture and by LimitedStream when decompressing on
    /// load.
    /// </summary>
    private const long MaxBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// File header is these 8 bytes, then an int version, then a long holding the total file length
    /// at byte offset 12, followed by the gzip body.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("REPOVIS1");

    private readonly string file;
    /// <summary>
    /// Keyed by caller-supplied entity id (always positive); node indices inside each Blueprint
    /// refer only to that blueprint's own Nodes list.
    /// </summary>
    private readonly Dictionary<int, Blueprint> entities = new Dictionary<int, Blueprint>();
    private readonly List<MeshAsset> meshes = new List<MeshAsset>();
    private readonly List<MaterialAsset> materials = new List<MaterialAsset>();
    private readonly List<TextureAsset> textures = new List<TextureAsset>();
    /// <summary>
    /// Maps a source mesh instance id to its index in meshes, so renderers sharing one mesh store
    /// its data once.
    /// </summary>
    private readonly Dictionary<int, int> meshIds = new Dictionary<int, int>();
    /// <summary>
    /// Key is the material instance id as text, extended with renderer id and slot when property
    /// blocks override values, so overridden copies get their own entry.
    /// </summary>
    private readonly Dictionary<string, int> materialIds = new Dictionary<string, int>();
    private readonly Dictionary<int, int> textureIds = new Dictionary<int, int>();
    /// <summary>
    /// Lazily filled caches from archive index to rebuilt Unity object; Mesh, Material and Texture
    /// consult them first and Dispose destroys their contents.
    /// </summary>
    private readonly Dictionary<int, Mesh> builtMeshes = new Dictionary<int, Mesh>();
    private readonly Dictionary<int, Material> builtMaterials = new Dictionary<int, Material>();
    private readonly Dictionary<int, Texture2D> builtTextures = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Deferred GPU reads (queued ReadMesh and BeginTexture calls); PumpCapture runs a few per call
    /// and FlushCapture drains the rest before writing.
    /// </summary>
    private readonly Queue<Action> pendingCapture = new Queue<Action>();
    /// <summary>
    /// Instantiated mesh copies still awaiting a queued read; each is removed and destroyed once
    /// read, and Dispose destroys any left over.
    /// </summary>
    private readonly List<Mesh> frozenMeshes = new List<Mesh>();
    /// <summary>
    /// In-flight asynchronous texture readbacks; entries with Processed == 0 are unfinished and
    /// count toward the limit of four outstanding jobs.
    /// </summary>
    private readonly List<TextureReadback> readbacks = new List<TextureReadback>();
    /// <summary>
    /// Lights marked FollowCamera, gathered while building blueprints and attached to the replay
    /// camera by AttachCameraLighting.
    /// </summary>
    private readonly List<Lamp> cameraLamps = new List<Lamp>();
    private Blueprint environment;
    private Camera captureCamera;
    private bool completed;
    private bool disposed;
    private bool finalizing;
    private ReplayPngQueue pngEncoder;
    /// <summary>
    /// First exception from a readback completion, written with Interlocked.CompareExchange in
    /// FinishTexture and rethrown, wrapped in an IOException, by ThrowCaptureFailure.
    /// </summary>
    private Exception captureFailure;
    private int totalNodes;
    /// <summary>
    /// Running byte total checked against MaxBytes; updated with Interlocked.Add in AddBytes.
    /// </summary>
    private long capturedBytes;
    /// <summary>
    /// Sum of planned texture pixels, passed to ReplayTextureBudget.Plan so each new texture is
    /// sized against what was already taken.
    /// </summary>
    private long capturedTexturePixels;
    private SceneLighting lighting;
    /// <summary>
    /// RenderSettings snapshot taken just before ApplyLighting; lightingApplied guards against
    /// taking it twice and lets RestoreLighting undo only once.
    /// </summary>
    private SceneLighting previousLighting;
    private bool lightingApplied;
    private ReplayPostProcessing postProcessing;

    /// <summary>
    /// Work still outstanding: queued actions, unfinished readbacks and the PNG encoder's pending
    /// count.
    /// </summary>
    internal int PendingCaptureCount =>
        pendingCapture.Count + readbacks.Count(x => x.Processed == 0) + (pngEncoder?.Pending ?? 0);
    /// <summary>
    /// Wrappers that give other classes access to the same capture and build paths, so their ids
    /// index into this archive's mesh and material lists.
    /// </summary>
    internal int CaptureEffectMaterial(Material source, Renderer renderer, int slot) =>
        CaptureMaterial(source, renderer, slot);
    internal Material BuildEffectMaterial(int id) => Material(id);
    internal int CaptureEffectMesh(Mesh source) => CaptureMesh(source);
    internal Mesh BuildEffectMesh(int id) => Mesh(id);
    /// <summary>
    /// Counts assets that could not be captured or rebuilt exactly: unreadable meshes, unknown
    /// entity ids in BuildEntity and shader fallbacks. It is written into the archive and restored
    /// by Load.
    /// </summary>
    public int MissingAssets { get; private set; }
    public int EntityCount => entities.Count;
    public int SourceRendererCount => (environment == null ? 0 : environment.Renderers.Count) +
                                      entities.Values.Sum(x => x.Renderers.Count);
    public int SourceMeshCount => meshes.Count;
    public int StaticRendererCount => environment == null ? 0 : environment.Renderers.Count;
    public string FilePath => file;

    /// <summary>
    /// Only derives the archive path from the replay path by appending ".repo_visuals"; the lists
    /// start empty.
    /// </summary>
    private ReplayVisualArchive(string replayPath) { file = replayPath + ".repo_visuals"; }
    public static bool Exists(string replayPath) => File.Exists(replayPath + ".repo_visuals");
    /// <summary>
    /// Uses Camera.main when no camera is given. Lighting is captured before the environment, and
    /// capturing the skybox material may already queue texture work. If either step throws, the
    /// half-built archive is disposed before the exception is rethrown.
    /// </summary>
    public static ReplayVisualArchive BeginCapture(string replayPath, List<Transform> dynamicRoots, Scene[] scenes,
        Camera sourceCamera = null)
    {
        var archive = new ReplayVisualArchive(replayPath);
        archive.captureCamera = sourceCamera != null ? sourceCamera : Camera.main;
        try
        {
            ReplayLightingCapture.Refresh(scenes);
            archive.lighting = archive.CaptureLighting();
            archive.environment = archive.CaptureEnvironment(dynamicRoots ?? new List<Transform>(), scenes);
            return archive;
        }
        catch { archive.Dispose(); throw; }
    }

    /// <summary>
    /// Silently ignores a null source, a non-positive id or an id already present. The whole
    /// hierarchy, inactive children included, becomes nodes, and passing null as the selection set
    /// makes CaptureComponents take every renderer and light in it.
    /// </summary>
    public void AddEntity(int id, GameObject source)
    {
        Check();
        if (source == null || id <= 0 || entities.ContainsKey(id)) return;
        var blueprint = new Blueprint();
        var map = new Dictionary<Transform, int>();
        AddHierarchy(source.transform, -1, blueprint, map);
        CaptureComponents(blueprint, map, null);
        entities.Add(id, blueprint);
    }

    /// <summary>
    /// Builds a single blueprint of scene renderers and lights that lie outside the dynamic roots.
    /// Only the captured objects and their ancestors become nodes through EnsureAncestors, so
    /// unrelated transforms are left out.
    /// </summary>
    private Blueprint CaptureEnvironment(List<Transform> roots, Scene[] scenes)
    {
        var blueprint = new Blueprint();
        var map = new Dictionary<Transform, int>();
        var selected = new HashSet<Renderer>();
        var lights = new HashSet<Light>();

        foreach (var scene in scenes ?? Array.Empty<Scene>())
        {
            // Skips invalid or unloaded scenes and any scene whose name starts with "RepoReplay".
            if (!scene.IsValid() || !scene.isLoaded || scene.name.StartsWith("RepoReplay", StringComparison.Ordinal))
                continue;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root == null) continue;
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Keeps only enabled MeshRenderer or SkinnedMeshRenderer components on active
                    // objects that are not under a dynamic root.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                        Owned(renderer.transform, roots) || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    selected.Add(renderer);
                    EnsureAncestors(renderer.transform, blueprint, map);
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        // Bone and root-bone transforms need nodes too, so CaptureRenderer can
                        // resolve them through the map; a bone missing from the map would be
                        // stored as -1.
                        foreach (var bone in skinned.bones)
                            if (bone != null) EnsureAncestors(bone, blueprint, map);
                        if (skinned.rootBone != null) EnsureAncestors(skinned.rootBone, blueprint, map);
                    }
                }
                foreach (var light in root.GetComponentsInChildren<Light>(true))
                {
                    if (light == null || !light.enabled || !light.gameObject.activeInHierarchy ||
                        Owned(light.transform, roots)) continue;
                    lights.Add(light);
                    EnsureAncestors(light.transform, blueprint, map);
                }
            }
        }
        // Lights from this pass skip the enabled and active checks used above; the loop below then
        // forces the mapped inactive ancestors of each one to Active so the rebuilt light is not
        // hidden.
        foreach (var light in ReplayLightingCapture.EligibleCulledLights(scenes))
        {
            if (light == null || Owned(light.transform, roots)) continue;
            lights.Add(light);
            EnsureAncestors(light.transform, blueprint, map);
            // A disabled parent must not hide a light that is captured from this pass.
            for (var parent = light.transform; parent != null && !parent.gameObject.activeInHierarchy; parent = parent.parent)
                if (map.TryGetValue(parent, out var parentNode)) blueprint.Nodes[parentNode].Active = true;
        }
        // Include active lights attached to the capture camera.
        if (captureCamera != null)
        {
            foreach (var light in captureCamera.GetComponentsInChildren<Light>(true))
            {
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy ||
                    Owned(light.transform, roots)) continue;
                lights.Add(light);
                EnsureAncestors(light.transform, blueprint, map);
            }
        }
        // Renderers and lights are captured only after every node exists, so map lookups such as
        // map[light.transform] succeed; EnsureAncestors added each of those transforms.
        foreach (var renderer in selected) CaptureRenderer(renderer, map, blueprint);
        foreach (var light in lights) CaptureLight(light, map[light.transform], blueprint);
        return blueprint;
    }

    /// <summary>
    /// True when the node is a root or a descendant of any non-null root; an empty list yields
    /// false, so nothing counts as owned.
    /// </summary>
    private static bool Owned(Transform node, List<Transform> roots)
    {
        foreach (var root in roots)
            if (root != null && (node == root || node.IsChildOf(root))) return true;
        return false;
    }

    /// <summary>
    /// Depth-first pre-order, so each parent is added before its children and always gets the lower
    /// index, which ReadBlueprint requires (Parent &lt; own index).
    /// </summary>
    private void AddHierarchy(Transform source, int parent, Blueprint blueprint, Dictionary<Transform, int> map)
    {
        int index = AddNode(source, parent, blueprint);
        map[source] = index;
        for (int i = 0; i < source.childCount; i++) AddHierarchy(source.GetChild(i), index, blueprint, map);
    }

    /// <summary>
    /// Adds missing ancestors first, top down, and returns the node index. Example: for A/B/C with
    /// nothing mapped, A gets 0, B gets 1 with parent 0, C gets 2 with parent 1; a later A/B/D adds
    /// only D as 3 with parent 1.
    /// </summary>
    private int EnsureAncestors(Transform source, Blueprint blueprint, Dictionary<Transform, int> map)
    {
        if (map.TryGetValue(source, out var index)) return index;
        int parent = source.parent == null ? -1 : EnsureAncestors(source.parent, blueprint, map);
        index = AddNode(source, parent, blueprint);
        map[source] = index;
        return index;
    }

    /// <summary>
    /// Root nodes store world position, rotation and lossy scale and child nodes store local
    /// values, so BuildIncremental can apply all of them as local values and still restore the
    /// world pose. Active holds activeSelf, not the hierarchy state.
    /// </summary>
    private int AddNode(Transform source, int parent, Blueprint blueprint)
    {
        if (++totalNodes > int.MaxValue) throw new InvalidDataException("Visual archive exceeds transform limit.");
        blueprint.Nodes.Add(new Node {
            Name = source.name,
            Parent = parent,
            Position = parent < 0 ? source.position : source.localPosition,
            Rotation = parent < 0 ? source.rotation : source.localRotation,
            Scale = parent < 0 ? source.lossyScale : source.localScale,
            Active = source.gameObject.activeSelf,
            Layer = source.gameObject.layer});
        return blueprint.Nodes.Count - 1;
    }

    /// <summary>
    /// A null selection captures every renderer on each mapped transform; only the first Light on
    /// each transform is taken.
    /// </summary>
    private void CaptureComponents(Blueprint blueprint, Dictionary<Transform, int> map, HashSet<Renderer> selected)
    {
        foreach (var pair in map)
        {
            if (pair.Key == null) continue;
            foreach (var renderer in pair.Key.GetComponents<Renderer>())
                if (selected == null || selected.Contains(renderer)) CaptureRenderer(renderer, map, blueprint);
            var light = pair.Key.GetComponent<Light>();
            if (light != null) CaptureLight(light, pair.Value, blueprint);
        }
    }

    /// <summary>
    /// Skips renderers under a PrivateView transform, under a non-world-space Canvas, on objects
    /// carrying TextMeshPro components, non-mesh renderers and meshes without vertices or indices.
    /// A mesh that CaptureMesh cannot take adds one to MissingAssets and adds no visual.
    /// </summary>
    private void CaptureRenderer(Renderer renderer, Dictionary<Transform, int> map, Blueprint blueprint)
    {
        if (ReplayPresentation.PrivateView(renderer.transform)) return;
        var canvas = renderer.GetComponentInParent<Canvas>();
        if (canvas != null && canvas.renderMode != RenderMode.WorldSpace) return;
        foreach (var component in renderer.GetComponents<Component>())
            if (component != null)
            {
                var full = component.GetType().FullName;
                if (full == "TMPro.TextMeshPro" || full == "TMPro.TextMeshProUGUI" || full == "TMPro.TMP_SubMesh")
                    return;
            }
        Mesh source; var skin = renderer as SkinnedMeshRenderer;
        if (skin != null) source = skin.sharedMesh;
        else if (renderer is MeshRenderer) { var filter = renderer.GetComponent<MeshFilter>(); source = filter == null ? null : filter.sharedMesh; }
        else return;
        if (source == null || source.vertexCount == 0) return;
        // Index counts are summed over all submeshes as ulong so large meshes cannot overflow; a
        // total of zero means nothing would draw.
        ulong indexCount = 0; for (int i = 0; i < source.subMeshCount; i++) indexCount += source.GetIndexCount(i);
        if (indexCount == 0) return;
        int mesh = CaptureMesh(source);
        if (mesh < 0) { MissingAssets++; return; }
        var materialsArray = renderer.sharedMaterials;
        var materialsIds = new int[materialsArray.Length];
        // One material id per slot in renderer order; a null slot gives -1, which Material later
        // builds as a placeholder.
        for (int i = 0; i < materialsIds.Length; i++) materialsIds[i] = CaptureMaterial(materialsArray[i], renderer, i);
        var visual = new Visual {
            Node = map[renderer.transform], Mesh = mesh, Materials = materialsIds,
            Enabled = renderer.enabled, ReceiveShadows = renderer.receiveShadows,
            ShadowMode = renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                ? 1 : (int)renderer.shadowCastingMode,
            LightmapIndex = renderer.lightmapIndex, LightmapScale = renderer.lightmapScaleOffset,
            Bounds = renderer.localBounds, Skinned = skin != null
        };
        if (skin != null)
        {
            visual.Bones = new int[skin.bones.Length];
            // Bones not present in the map are stored as -1 and come back as null entries in the
            // rebuilt bones array.
            for (int i = 0; i < visual.Bones.Length; i++)
                visual.Bones[i] = skin.bones[i] != null && map.TryGetValue(skin.bones[i], out var node) ? node : -1;
            if (skin.rootBone != null && map.TryGetValue(skin.rootBone, out var root)) visual.RootBone = root;
            // Holds this renderer's current blend shape weights, one per blend shape on its mesh,
            // separate from the shape data stored in the mesh asset.
            visual.BlendWeights = new float[source.blendShapeCount];
            for (int i = 0; i < visual.BlendWeights.Length; i++) visual.BlendWeights[i] = skin.GetBlendShapeWeight(i);
        }
        blueprint.Renderers.Add(visual);
    }

    /// <summary>
    /// A light parented under the capture camera is flagged FollowCamera and its pose is stored
    /// relative to the camera (inverse-transformed position and inverse camera rotation times light
    /// rotation), so AttachCameraLighting can place it under the replay camera. Intensity comes
    /// from TryOriginalIntensity when that returns true.
    /// </summary>
    private void CaptureLight(Light source, int node, Blueprint blueprint)
    {
        var camera = captureCamera;
        bool followsCamera = camera != null &&
            source.transform.IsChildOf(camera.transform);
        blueprint.Lights.Add(new Lamp {
            Node = node, Type = (int)source.type, Shadows = (int)source.shadows,
            Color = source.color,
            Intensity = ReplayLightingCapture.TryOriginalIntensity(source, out float originalIntensity)
                ? originalIntensity : source.intensity,
            Range = source.range, SpotAngle = source.spotAngle, InnerSpotAngle = source.innerSpotAngle,
            Enabled = source.enabled, RenderMode = (int)source.renderMode,
            CullingMask = source.cullingMask, Layer = source.gameObject.layer,
            FollowCamera = followsCamera,
            CameraPosition = followsCamera
                ? camera.transform.InverseTransformPoint(source.transform.position) : Vector3.zero,
            CameraRotation = followsCamera
                ? Quaternion.Inverse(camera.transform.rotation) * source.transform.rotation : Quaternion.identity
        });
    }

    /// <summary>
    /// Returns -1 for null or empty meshes and deduplicates by instance id. It makes an Instantiate
    /// copy; when the copy has no usable GPU buffers yet, the source is read immediately and the
    /// copy destroyed. Otherwise the id is registered now and ReadMesh is queued on the copy. In
    /// either path the index equals meshes.Count at registration.
    /// </summary>
    private int CaptureMesh(Mesh source)
    {
        if (source == null || source.vertexCount == 0) return -1;
        ulong indexCount = 0;
        for (int i = 0; i < source.subMeshCount; i++) indexCount += source.GetIndexCount(i);
        if (indexCount == 0) return -1;
        if (meshIds.TryGetValue(source.GetInstanceID(), out int captured)) return captured;
        if (meshes.Count >= int.MaxValue) throw Bad("Visual archive exceeds mesh limit");
        var asset = new MeshAsset {Name = source.name};
        var frozen = UnityEngine.Object.Instantiate(source);
        frozenMeshes.Add(frozen);
        frozen.name = source.name;
        if (!HasMeshBuffers(frozen))
        // Mesh.Instantiate may be invalid until Unity's next render frame,
        // so read the source mesh's buffers right away.
        try
        {
            // The try and finally form the body of the if above, so this immediate read happens
            // only when the copy lacks buffers, and it returns, which means the code after it runs
            // only for copies that do have buffers.
            using (var gpu = source.GetIndexBuffer()) ReadMeshBuffers(source, asset, gpu);
            captured = meshes.Count; meshes.Add(asset); meshIds[source.GetInstanceID()] = captured;
            return captured;
        }
        finally
        {
            frozenMeshes.Remove(frozen);
            if (frozen != null) UnityEngine.Object.Destroy(frozen);
        }
        // The id is registered before the data exists so later renderers sharing this mesh reuse
        // it; the asset fields are filled when the queued ReadMesh runs.
        captured = meshes.Count; meshes.Add(asset); meshIds[source.GetInstanceID()] = captured;
        pendingCapture.Enqueue(() => ReadMesh(frozen, asset, source));
        return captured;
    }

    /// <summary>
    /// False for a null mesh, a missing, invalid or empty index buffer, any missing, invalid or
    /// empty vertex stream, zero streams, or an ArgumentException from Unity. Each buffer handle is
    /// disposed after the check.
    /// </summary>
    private static bool HasMeshBuffers(Mesh source)
    {
        if (source == null) return false;
        try
        {
            using (var indices = source.GetIndexBuffer())
                if (indices == null || !indices.IsValid() || indices.count == 0) return false;
            for (int stream = 0; stream < source.vertexBufferCount; stream++)
                using (var buffer = source.GetVertexBuffer(stream))
                    if (buffer == null || !buffer.IsValid() || buffer.count == 0) return false;
            return source.vertexBufferCount > 0;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Prefers the frozen copy and falls back to the original when the copy's buffers are unusable;
    /// it throws when the chosen mesh is already destroyed. The finally always removes and destroys
    /// the copy, even on failure.
    /// </summary>
    private void ReadMesh(Mesh frozen, MeshAsset asset, Mesh original)
    {
        var source = HasMeshBuffers(frozen) ? frozen : original;
        GraphicsBuffer indices = null;
        try
        {
            if (source == null)
                throw Bad("Source mesh was destroyed before visual capture: " + asset.Name);
            indices = source.GetIndexBuffer();
            ReadMeshBuffers(source, asset, indices);
        }
        finally
        {
            indices?.Dispose();
            frozenMeshes.Remove(frozen);
            if (frozen != null) UnityEngine.Object.Destroy(frozen);
        }
    }

    /// <summary>
    /// Copies raw vertex streams and the index buffer straight from the GPU with GetData. The mesh
    /// must have 1 to 2,000,000 vertices, at most 32 attributes, 1 to 4 streams and at most 4096
    /// submeshes, and every copy is charged to AddBytes before its array is allocated.
    /// </summary>
    private void ReadMeshBuffers(Mesh source, MeshAsset asset, GraphicsBuffer indices)
    {
        if (source == null || indices == null || !indices.IsValid()) throw Bad("Missing GPU mesh buffers: " + asset.Name);
        asset.Vertices = source.vertexCount; asset.IndexFormat = (int)source.indexFormat;
        asset.Attributes = source.GetVertexAttributes(); asset.Bounds = source.bounds;
        if (asset.Vertices < 1 || asset.Vertices > 2000000 || asset.Attributes.Length > 32 ||
            source.vertexBufferCount < 1 || source.vertexBufferCount > 4 || source.subMeshCount > 4096)
            throw Bad("Invalid or excessive source mesh layout: " + asset.Name);
        asset.Streams = new byte[source.vertexBufferCount][];
        asset.Submeshes = new SubMeshDescriptor[source.subMeshCount];
        for (int stream = 0; stream < asset.Streams.Length; stream++)
        {
            using (var vertexBuffer = source.GetVertexBuffer(stream))
            {
                if (vertexBuffer == null || !vertexBuffer.IsValid()) throw Bad("Missing GPU vertex stream: " + asset.Name);
                // Stream size is count times stride with overflow checking, and it must be at most
                // 256 MiB, divide evenly by the vertex count and give at most 256 bytes per
                // vertex. Example: 1000 vertices with stride 48 give 48000 bytes, which is 48 per
                // vertex and passes.
                int length = checked(vertexBuffer.count * vertexBuffer.stride);
                if (length > 256 * 1024 * 1024 || length % asset.Vertices != 0 ||
                    length / asset.Vertices > 256)
                    throw Bad("Invalid or excessive source vertex buffer: " + asset.Name);
                AddBytes(length);
                var data = new byte[length];
                vertexBuffer.GetData(data);
                asset.Streams[stream] = data;
            }
        }
        int total = checked(indices.count * indices.stride);
        // Indices are 4 bytes for UInt32 and 2 otherwise; the buffer must hold a whole number of
        // them.
        int indexSize = asset.IndexFormat == (int)IndexFormat.UInt32 ? 4 : 2;
        if (total > 256 * 1024 * 1024 || total % indexSize != 0)
            throw Bad("Invalid or excessive source index buffer: " + asset.Name);
        AddBytes(total);
        asset.Indices = new byte[total];
        indices.GetData(asset.Indices);
        for (int i = 0; i < asset.Submeshes.Length; i++)
        {
            var value = source.GetSubMesh(i);
            // Each submesh range must fit in the buffer. Example: 600 bytes of 16-bit indices hold
            // 300 indices, so a start of 200 with a count of 100 passes and a count of 101 throws.
            if (value.indexStart < 0 || value.indexCount < 0 ||
                (long)value.indexStart + value.indexCount > total / indexSize)
                throw Bad("Source submesh exceeds its index buffer: " + asset.Name);
            asset.Submeshes[i] = value;
        }
        // Bindposes are set before CaptureSkinData because ValidateSkinWeights bounds every bone
        // index by Bindposes.Length.
        asset.Bindposes = source.bindposes ?? Array.Empty<Matrix4x4>();
        CaptureSkinData(source, asset);
    }

    /// <summary>
    /// Rethrows any earlier failure, then runs at most two queued actions per call, only while
    /// fewer than four readbacks and PNG encodes are outstanding. The time budget is checked after
    /// each action, so one slow action can exceed it. An action's exception is stored so later
    /// calls throw as well.
    /// </summary>
    internal void PumpCapture(double budgetMilliseconds = 2)
    {
        ThrowCaptureFailure();
        pngEncoder?.ThrowIfFailed();
        var time = Stopwatch.StartNew();
        int started = 0;
        while (pendingCapture.Count > 0 &&
               (pngEncoder?.Pending ?? 0) + readbacks.Count(x => x.Processed == 0) < 4)
        {
            try { pendingCapture.Dequeue()(); } catch (Exception e) { captureFailure = e; throw; }
            if (++started >= 2 || time.Elapsed.TotalMilliseconds >= budgetMilliseconds) break;
        }
        readbacks.RemoveAll(x => x.Processed != 0);
        ThrowCaptureFailure();
    }

    /// <summary>
    /// The Volatile read pairs with the Interlocked write in FinishTexture, so a failure recorded
    /// by a readback completion is seen here.
    /// </summary>
    private void ThrowCaptureFailure()
    {
        var failure = Volatile.Read(ref captureFailure);
        if (failure != null) throw new IOException("Visual capture failed", failure);
    }

    /// <summary>
    /// Loops until the queue is empty and no readback is unfinished. It starts queued work while
    /// fewer than four jobs are outstanding, otherwise it blocks on the first unfinished readback
    /// and finishes it itself, otherwise it lets the encoder finish. The Processed flag makes a
    /// later callback for the same job harmless.
    /// </summary>
    private void FlushCapture()
    {
        ThrowCaptureFailure();
        while (pendingCapture.Count > 0 || readbacks.Any(x => x.Processed == 0))
        {
            pngEncoder?.ThrowIfFailed();
            int active = readbacks.Count(x => x.Processed == 0);
            if (pendingCapture.Count > 0 && active + (pngEncoder?.Pending ?? 0) < 4)
                pendingCapture.Dequeue()();
            else if (readbacks.FirstOrDefault(x => x.Processed == 0) is { } readback)
            {
                readback.Request.WaitForCompletion();
                FinishTexture(readback);
            }
            else pngEncoder?.Finish();
            readbacks.RemoveAll(x => x.Processed != 0);
            ThrowCaptureFailure();
        }
        readbacks.Clear();
        ThrowCaptureFailure();
    }

    /// <summary>
    /// Skin data is copied only when the mesh reports bones-per-vertex entries; it is charged as
    /// one byte per vertex plus 8 bytes per weight (index and weight). Blend shapes are limited to
    /// 1024 with 4096 frames in total, and each frame costs 36 bytes per vertex for three Vector3
    /// arrays, so 5000 vertices give 180,000 bytes per frame.
    /// </summary>
    private void CaptureSkinData(Mesh source, MeshAsset asset)
    {
        var perVertex = source.GetBonesPerVertex();
        if (perVertex.Length != 0)
        {
            var weights = source.GetAllBoneWeights();
            if (!perVertex.IsCreated || !weights.IsCreated || perVertex.Length != asset.Vertices ||
                weights.Length > 16000000)
                throw Bad("Invalid or excessive skinning data in source mesh.");
            AddBytes(checked(perVertex.Length + weights.Length * 8L));
            asset.BonesPerVertex = perVertex.ToArray();
            asset.BoneWeights = weights.ToArray();
            ValidateSkinWeights(asset);
        }
        int shapes = source.blendShapeCount;
        if (shapes > 1024) throw Bad("Too many source blend shapes.");
        asset.BlendShapes = new BlendShapeAsset[shapes];
        int total = 0;
        for (int s = 0; s < shapes; s++)
        {
            int frames = source.GetBlendShapeFrameCount(s);
            if (frames < 1 || (total += frames) > 4096) throw Bad("Too many source blend shape frames.");
            var shape = new BlendShapeAsset { Name = source.GetBlendShapeName(s), Frames = new BlendShapeFrame[frames] };
            for (int f = 0; f < frames; f++)
            {
                AddBytes(checked(asset.Vertices * 12L * 3));
                var frame = new BlendShapeFrame {
                    Weight = source.GetBlendShapeFrameWeight(s, f),
                    Positions = new Vector3[asset.Vertices],
                    Normals = new Vector3[asset.Vertices],
                    Tangents = new Vector3[asset.Vertices]
                };
                source.GetBlendShapeFrameVertices(s, f, frame.Positions, frame.Normals, frame.Tangents);
                shape.Frames[f] = frame;
            }
            asset.BlendShapes[s] = shape;
        }
    }

    /// <summary>
    /// Used by both capture and Load. With bones-per-vertex {2, 1, 3} exactly 6 weights must
    /// follow. Every bone index must lie below Bindposes.Length, and every weight must be finite
    /// and within 0 to 1.0001.
    /// </summary>
    private static void ValidateSkinWeights(MeshAsset mesh)
    {
        if (mesh.BonesPerVertex.Length == 0)
        {
            if (mesh.BoneWeights.Length != 0) throw Bad("Weights without a bones-per-vertex table.");
            return;
        }
        if (mesh.BonesPerVertex.Length != mesh.Vertices) throw Bad("Skinning vertex count mismatch.");
        long expected = 0; foreach (byte value in mesh.BonesPerVertex) expected += value;
        if (expected != mesh.BoneWeights.Length) throw Bad("Skinning influence count mismatch.");
        foreach (var weight in mesh.BoneWeights)
            if (weight.boneIndex < 0 || weight.boneIndex >= mesh.Bindposes.Length ||
                float.IsNaN(weight.weight) || float.IsInfinity(weight.weight) ||
                weight.weight < 0 || weight.weight > 1.0001f) throw Bad("Invalid archived skinning influence.");
    }

    /// <summary>
    /// Values come from the slot property block first, then the renderer block, then the material
    /// itself; texture offset and scale always come from the material. With a null renderer (the
    /// skybox) both blocks stay empty, so the key is the bare instance id and the renderer is not
    /// touched. Key example: "1234" without overrides, "1234:5678:0" with them.
    /// </summary>
    private int CaptureMaterial(Material source, Renderer renderer, int slot)
    {
        if (source == null) return -1;
        var localProperties = new MaterialPropertyBlock();
        var slotProperties = new MaterialPropertyBlock();
        if (renderer != null)
        {
            renderer.GetPropertyBlock(localProperties);
            renderer.GetPropertyBlock(slotProperties, slot);
        }
        var baseKey = source.GetInstanceID().ToString() +
                      (localProperties.isEmpty && slotProperties.isEmpty
                          ? "" : ":" + renderer.GetInstanceID() + ":" + slot);
        if (materialIds.TryGetValue(baseKey, out int captured)) return captured;
        if (materials.Count >= int.MaxValue) throw new InvalidDataException("Visual archive exceeds material limit.");
        var shader = source.shader;
        var asset = new MaterialAsset {
            Name = source.name, Shader = shader == null ? "" : shader.name,
            Queue = source.renderQueue, Keywords = source.shaderKeywords ?? Array.Empty<string>()
        };
        if (shader != null)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i); int id = Shader.PropertyToID(name);
                var kind = shader.GetPropertyType(i);
                var p = new Property { Name = name, Type = (int)kind };
                // Chooses per property which source wins, so a value overridden on slot 0 is read
                // from that slot's block even when the renderer-wide block also holds it.
                var properties = slotProperties.HasProperty(id) ? slotProperties
                    : localProperties.HasProperty(id) ? localProperties : null;
                switch (kind)
                {
                    case ShaderPropertyType.Color:
                        p.Value = properties == null ? (Vector4)source.GetColor(name)
                            : (Vector4)properties.GetColor(id); break;
                    case ShaderPropertyType.Vector:
                        p.Value = properties == null ? source.GetVector(name)
                            : properties.GetVector(id); break;
                    case ShaderPropertyType.Texture:
                        p.Texture = CaptureTexture(properties == null ? source.GetTexture(name)
                            : properties.GetTexture(id));
                        p.Offset = source.GetTextureOffset(name);
                        p.Scale = source.GetTextureScale(name);
                        break;
                    case ShaderPropertyType.Int:
                        p.Value = new Vector4(properties == null ? source.GetInteger(name)
                            : properties.GetInteger(id), 0, 0, 0);
                        break;
                    default:
                        p.Value = new Vector4(properties == null ? source.GetFloat(name)
                            : properties.GetFloat(id), 0, 0, 0);
                        break;
                }
                // Runs after the switch for every property kind; when TryOriginalEmission returns
                // true its value replaces whatever was read.
                if (ReplayLightingCapture.TryOriginalEmission(renderer, source, name, out var emission))
                    p.Value = emission;
                // Non-finite numbers are cleaned before storage because Load rejects any NaN or
                // infinite float in the archive.
                p.Value = FiniteMaterial(p.Value);
                p.Offset = new Vector2(FiniteMaterial(p.Offset.x), FiniteMaterial(p.Offset.y));
                p.Scale = new Vector2(FiniteMaterialScale(p.Scale.x), FiniteMaterialScale(p.Scale.y));
                asset.Properties.Add(p);
            }
        }
        captured = materials.Count; materials.Add(asset); materialIds[baseKey] = captured; return captured;
    }
    /// <summary>
    /// NaN becomes 0 and positive or negative infinity becomes plus or minus 1e20, which keeps
    /// every archived value finite.
    /// </summary>
    private static float FiniteMaterial(float value) =>
        float.IsNaN(value) ? 0 :
        float.IsPositiveInfinity(value) ? 1e20f :
        float.IsNegativeInfinity(value) ? -1e20f : value;

    /// <summary>
    /// Non-finite texture scales become 1, which restores unit tiling instead of a huge scale.
    /// </summary>
    private static float FiniteMaterialScale(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) ? 1 : value;

    private static Vector4 FiniteMaterial(Vector4 value) =>
        new Vector4(FiniteMaterial(value.x), FiniteMaterial(value.y), FiniteMaterial(value.z), FiniteMaterial(value.w));

    /// <summary>
    /// The cache lookup comes before the dimension check, and non-2D textures return -1 without
    /// being cached. Names containing "atlas" or "SDF" are planned as atlases. Size is fixed now
    /// and its pixels are added to the running total, while the GPU copy is deferred through the
    /// queue. The pixel budget passed is the current total plus the larger of 4096 and
    /// AvailableMemory / 32.
    /// </summary>
    private int CaptureTexture(Texture source)
    {
        if (source == null) return -1;
        if (textureIds.TryGetValue(source.GetInstanceID(), out int captured)) return captured;
        if (source.dimension != TextureDimension.Tex2D) return -1;
        if (textures.Count >= int.MaxValue) throw Bad("Visual archive exceeds texture limit");
        string name = source.name ?? "";
        bool atlas = name.IndexOf("atlas", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("SDF", StringComparison.OrdinalIgnoreCase) >= 0;
        var image = ReplayTextureBudget.Plan(source.width, source.height, atlas,
            textures.Count, capturedTexturePixels, textures.Count + 1,
            capturedTexturePixels + Math.Max(4096L, ReplayResources.AvailableMemory / 32),
            Plugin.Instance?.CaptureQuality.SurfaceSize ?? ReplayTextureBudget.SurfaceDimension,
            Plugin.Instance?.CaptureQuality.AtlasSize ?? ReplayTextureBudget.AtlasDimension);
        int width = image.Width, height = image.Height;
        capturedTexturePixels += image.Pixels;
        var asset = new TextureAsset { Name = source.name, Filter = (int)source.filterMode,
            Wrap = (int)source.wrapMode, Aniso = source.anisoLevel };
        captured = textures.Count; textures.Add(asset); textureIds[source.GetInstanceID()] = captured;
        pendingCapture.Enqueue(() => BeginTexture(source, asset, width, height));
        return captured;
    }

    /// <summary>
    /// Blits into a temporary ARGB32 render texture at the planned size, which rescales the source.
    /// With async readback support the job is registered and completed by its callback or by
    /// FlushCapture, and FinishTexture releases the texture; otherwise pixels are read
    /// synchronously and the texture is released here.
    /// </summary>
    private void BeginTexture(Texture source, TextureAsset asset, int width, int height)
    {
        if (source == null) throw Bad("A source texture was destroyed before its capture: " + asset.Name);
        var target = RenderTexture.GetTemporary(
            width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        Graphics.Blit(source, target);
        if (SystemInfo.supportsAsyncGPUReadback)
        {
            var job = new TextureReadback { Target = target, Asset = asset,
                Width = width, Height = height };
            readbacks.Add(job);
            job.Request = AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32,
                request => { job.Request = request; FinishTexture(job); });
            return;
        }
        try
        {
            var pixels = ReadTexture(target, width, height);
            QueuePng(pixels, asset, width, height);
        }
        finally { RenderTexture.ReleaseTemporary(target); }
    }

    /// <summary>
    /// Interlocked.Exchange lets exactly one caller (callback, FlushCapture or Dispose) process the
    /// job. After Dispose the data is dropped, but the render texture is still released. A readback
    /// error falls back to a synchronous read of the same render texture. Exceptions are recorded
    /// instead of thrown because this may run inside the readback callback.
    /// </summary>
    private void FinishTexture(TextureReadback job)
    {
        if (Interlocked.Exchange(ref job.Processed, 1) != 0) return;
        try
        {
            if (disposed) return;
            var pixels = job.Request.hasError
                ? ReadTexture(job.Target, job.Width, job.Height)
                : job.Request.GetData<byte>(0).ToArray();
            QueuePng(pixels, job.Asset, job.Width, job.Height);
        }
        catch (Exception ex) { Interlocked.CompareExchange(ref captureFailure, ex, null); }
        finally
        {
            if (job.Target != null) RenderTexture.ReleaseTemporary(job.Target);
            job.Target = null;
        }
    }

    /// <summary>
    /// Restores the previously active render texture and destroys the temporary Texture2D in every
    /// case. The returned array is raw RGBA32 data, width * height * 4 bytes.
    /// </summary>
    private static byte[] ReadTexture(RenderTexture target, int width, int height)
    {
        var previous = RenderTexture.active;
        Texture2D sampled = null;
        try
        {
            RenderTexture.active = target;
            sampled = new Texture2D(width, height, TextureFormat.RGBA32, false);
            sampled.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            sampled.Apply(false, false);
            var raw = sampled.GetRawTextureData<byte>();
            return raw.ToArray();
        }
        finally { RenderTexture.active = previous; if (sampled != null) UnityEngine.Object.Destroy(sampled); }
    }

    /// <summary>
    /// Creates the encoder on first use; the encoded PNG is charged to the byte budget and stored
    /// on the asset when the encoder invokes the callback.
    /// </summary>
    private void QueuePng(byte[] pixels, TextureAsset asset, int width, int height)
    {
        if (pngEncoder == null) pngEncoder = new ReplayPngQueue();
        pngEncoder.Enqueue(pixels, width, height, bytes => {
            AddBytes(bytes.Length);
            asset.Png = bytes;
        });
    }

    /// <summary>
    /// EnsureMemory runs before the total is raised; the count is added even when the 1 GiB ceiling
    /// is then exceeded and the call throws.
    /// </summary>
    private void AddBytes(long count)
    {
        ReplayResources.EnsureMemory(count);
        if (Interlocked.Add(ref capturedBytes, count) > MaxBytes)
            throw new InvalidDataException("Visual archive exceeds 1 GiB asset budget.");
    }
    /// <summary>
    /// Rejects capture calls after completion, during async finalization or after Dispose; loaded
    /// archives are marked completed, so AddEntity throws on them.
    /// </summary>
    private void Check() { if (disposed || completed || finalizing) throw new InvalidOperationException("Visual capture is closed."); }

    /// <summary>
    /// Drains all queued and in-flight capture work, lets the encoder finish, then writes the file
    /// on the calling thread.
    /// </summary>
    public void Complete()
    {
        Check(); FlushCapture(); pngEncoder?.Finish(); WriteArchiveFile();
    }

    /// <summary>
    /// Fails early when the archive file already exists, drains GPU capture work on the calling
    /// thread, then sets finalizing so no further AddEntity is accepted while the encoder finishes
    /// and the file is written on the thread pool.
    /// </summary>
    internal Task CompleteAsync()
    {
        Check();
        if (File.Exists(file)) throw new IOException("Visual archive already exists: " + file);
        FlushCapture();
        finalizing = true;
        return Task.Run(() => { pngEncoder?.Finish(); WriteArchiveFile(); });
    }

    /// <summary>
    /// Writes to ".partial" with CreateNew, so a leftover partial file makes it throw, then moves
    /// the result into place. The length field is written as 0 first and patched afterwards at
    /// offset 12 with the final compressed file length, which Load compares with the real length.
    /// Flush(true) pushes the data to disk before the move.
    /// </summary>
    private void WriteArchiveFile()
    {
        string temp = file + ".partial";
        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            using (var header = new BinaryWriter(output, Encoding.UTF8, true))
            { header.Write(Magic); header.Write(Version); header.Write(0L); }
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
            using (var data = new BinaryWriter(gzip, Encoding.UTF8, true))
            {
                data.Write(MissingAssets);
                WriteLighting(data, lighting);
                WriteBlueprint(data, environment);
                data.Write(entities.Count);
                // Entities are written sorted by id, so the output order does not depend on
                // dictionary order.
                foreach (var pair in entities.OrderBy(x => x.Key)) { data.Write(pair.Key); WriteBlueprint(data, pair.Value); }
                data.Write(meshes.Count); foreach (var mesh in meshes) WriteMesh(data, mesh);
                data.Write(materials.Count); foreach (var material in materials) WriteMaterial(data, material);
                data.Write(textures.Count);
                // Each texture's PNG bytes must be present by now, which is why the encoder is
                // finished before this method runs.
                foreach (var texture in textures)
                { WriteString(data, texture.Name); data.Write(texture.Filter); data.Write(texture.Wrap);
                  data.Write(texture.Aniso); WriteBytes(data, texture.Png); }
                // Fixed footer integer; Load requires it and then requires that no decompressed
                // byte follows.
                data.Write(0x56495345);
            }
            long length = output.Length;
            output.Position = 12;
            using (var len = new BinaryWriter(output, Encoding.UTF8, true)) len.Write(length);
            output.Flush(true);
        }
        File.Move(temp, file);
        completed = true;
    }

    /// <summary>
    /// Reads the body through LimitedStream capped at MaxBytes, and every collection size passes
    /// through Count with a limit. ReplayLoadContext.Check runs once per entity, mesh, material and
    /// texture, and progress is the file stream position over its length. ValidateBindings and
    /// ValidateTexturePixels then cross-check indices and images. Failure disposes the archive and
    /// rethrows; success marks it completed so capture calls throw.
    /// </summary>
    public static ReplayVisualArchive Load(string replayPath)
    {
        var archive = new ReplayVisualArchive(replayPath);
        try
        {
            using (var input = new FileStream(archive.file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int archiveVersion;
                using (var header = new BinaryReader(input, Encoding.UTF8, true))
                {
                    // The header is 20 bytes: 8 magic bytes, a 4-byte version and an 8-byte length
                    // that must equal the file length.
                    bool magic = header.ReadBytes(8).SequenceEqual(Magic);
                    archiveVersion = header.ReadInt32();
                    if (!magic || archiveVersion < 1 || archiveVersion > Version || header.ReadInt64() != input.Length)
                        throw new InvalidDataException("Invalid visual archive header or length.");
                }
                using (var gzip = new GZipStream(input, CompressionMode.Decompress, true))
                using (var limited = new LimitedStream(gzip, MaxBytes))
                using (var data = new BinaryReader(limited, Encoding.UTF8, true))
                {
                    archive.MissingAssets = Count(data, 1000000);
                    archive.lighting = ReadLighting(data, archiveVersion);
                    archive.environment = ReadBlueprint(data, ref archive.totalNodes, archiveVersion);
                    int count = Count(data, int.MaxValue);
                    for (int i = 0; i < count; i++)
                    {
                        ReplayLoadContext.Check();
                        ReplayLoadContext.Current?.Report((float)input.Position / input.Length);
                        int id = data.ReadInt32(); if (id <= 0 || archive.entities.ContainsKey(id)) throw Bad("Duplicate visual entity ID.");
                        archive.entities[id] = ReadBlueprint(data, ref archive.totalNodes, archiveVersion);
                    }
                    count = Count(data, int.MaxValue);
                    for (int i = 0; i < count; i++)
                    {
                        ReplayLoadContext.Check();
                        ReplayLoadContext.Current?.Report((float)input.Position / input.Length);
                        archive.meshes.Add(ReadMesh(data, archiveVersion));
                    }
                    count = Count(data, int.MaxValue);
                    for (int i = 0; i < count; i++)
                    {
                        ReplayLoadContext.Check();
                        archive.materials.Add(ReadMaterial(data));
                    }
                    count = Count(data, int.MaxValue);
                    for (int i = 0; i < count; i++)
                    {
                        ReplayLoadContext.Check();
                        archive.textures.Add(new TextureAsset {
                            Name = ReadString(data), Filter = Count(data, 2), Wrap = Count(data, 4),
                            Aniso = Count(data, 16), Png = ReadBytes(data, 128 * 1024 * 1024) });
                    }
                    // After the footer, a ReadByte on the limited stream must report end of data,
                    // so trailing bytes are rejected.
                    if (data.ReadInt32() != 0x56495345 || limited.ReadByte() != -1) throw Bad("Invalid visual archive footer.");
                }
            }
            archive.ValidateBindings();
            archive.ValidateTexturePixels();
            archive.completed = true;
            return archive;
        }
        catch { archive.Dispose(); throw; }
    }

    /// <summary>
    /// Each texture must start with the PNG signature and have IHDR as its first chunk type at
    /// bytes 12 to 15. Width and height are read big-endian from bytes 16 and 20, each must be 1 to
    /// 4096, and their products summed over all textures may not exceed 128 Mi pixels; for example
    /// eight 4096x4096 images reach exactly that limit.
    /// </summary>
    private void ValidateTexturePixels()
    {
        long total = 0;
        foreach (var texture in textures)
        {
            var data = texture.Png;
            if (data.Length < 24 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71 ||
                data[12] != 73 || data[13] != 72 || data[14] != 68 || data[15] != 82)
                throw Bad("Invalid archived PNG header.");
            uint width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width == 0 || height == 0 || width > 4096 || height > 4096 ||
                (total += (long)width * height) > 128L * 1024 * 1024)
                throw Bad("Archived textures exceed pixel budget.");
        }
    }

    /// <summary>
    /// Example: the bytes 00 00 04 00 give 1024.
    /// </summary>
    private static uint BigEndian(byte[] data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
        ((uint)data[offset + 2] << 8) | data[offset + 3];

    /// <summary>
    /// Mesh ids must point at an existing mesh, while material, skybox and texture ids may also be
    /// -1, which means none.
    /// </summary>
    private void ValidateBindings()
    {
        foreach (var blueprint in new[] { environment }.Concat(entities.Values))
            foreach (var visual in blueprint.Renderers)
            {
                if (visual.Mesh < 0 || visual.Mesh >= meshes.Count) throw Bad("Unknown visual mesh ID.");
                foreach (int material in visual.Materials)
                    if (material < -1 || material >= materials.Count) throw Bad("Unknown visual material ID.");
            }
        if (lighting.SkyboxId < -1 || lighting.SkyboxId >= materials.Count) throw Bad("Unknown archived skybox material.");
        foreach (var material in materials)
            foreach (var property in material.Properties)
                if (property.Texture < -1 || property.Texture >= textures.Count) throw Bad("Unknown visual texture ID.");
    }

    /// <summary>
    /// Archived lighting is applied only on the first build, and the live settings are saved first
    /// so RestoreLighting can undo it.
    /// </summary>
    public GameObject BuildEnvironment(Scene target)
    {
        if (!lightingApplied) { previousLighting = CurrentLighting(); ApplyLighting(lighting); lightingApplied = true; }
        return Build(environment, target, "Replay Environment");
    }

    /// <summary>
    /// An unknown id adds one to MissingAssets and returns null, unlike BuildEntityIncremental,
    /// which throws.
    /// </summary>
    public GameObject BuildEntity(int id, Scene target)
    {
        if (!entities.TryGetValue(id, out var blueprint)) { MissingAssets++; return null; }
        return Build(blueprint, target, "Replay Entity " + id);
    }

    /// <summary>
    /// Runs the build iterator to completion in one call, captures the result through the done
    /// callback, and disposes the iterator even if a step throws.
    /// </summary>
    private GameObject Build(Blueprint blueprint, Scene scene, string name)
    {
        GameObject result = null;
        IEnumerator iterator = BuildIncremental(blueprint, scene, name, value => result = value);
        try { while (iterator.MoveNext()) { } }
        finally { (iterator as IDisposable)?.Dispose(); }
        return result;
    }

    /// Builds every archived texture, mesh and material before any scene object is created,
    /// yielding whenever the load time slice expires.
    internal IEnumerator PrepareAssets(Action<float> progress)
    {
        // Textures come first so the Texture calls inside Material hit the cache. Progress is
        // items done over the total; with 10 textures, 20 meshes and 10 materials the first step
        // reports 1/40 = 0.025.
        int total = textures.Count + meshes.Count + materials.Count;
        int done = 0;
        var slice = new ReplayLoadSlice();
        for (int i = 0; i < textures.Count; i++)
        {
            Texture(i);
            progress?.Invoke(++done / (float)Math.Max(1, total));
            if (slice.Expired) { yield return null; slice.Reset(); }
        }
        for (int i = 0; i < meshes.Count; i++)
        {
            Mesh(i);
            progress?.Invoke(++done / (float)Math.Max(1, total));
            if (slice.Expired) { yield return null; slice.Reset(); }
        }
        for (int i = 0; i < materials.Count; i++)
        {
            Material(i);
            progress?.Invoke(++done / (float)Math.Max(1, total));
            if (slice.Expired) { yield return null; slice.Reset(); }
        }
    }

    /// <summary>
    /// Not an iterator itself, so lighting is applied as soon as this is called, before the
    /// returned iterator is stepped.
    /// </summary>
    internal IEnumerator BuildEnvironmentIncremental(Scene target)
    {
        if (!lightingApplied)
        { previousLighting = CurrentLighting(); ApplyLighting(lighting); lightingApplied = true; }
        return BuildIncremental(environment, target, "Replay Environment", null);
    }

    /// <summary>
    /// Also not an iterator, so an unknown id throws at the call instead of at the first MoveNext.
    /// </summary>
    internal IEnumerator BuildEntityIncremental(int id, Scene target, Action<GameObject> done)
    {
        if (!entities.TryGetValue(id, out var blueprint)) throw Bad("Missing visual entity " + id);
        return BuildIncremental(blueprint, target, "Replay Entity " + id, done);
    }

    /// <summary>
    /// As an iterator, the disposed check runs at the first MoveNext. Nodes are created in index
    /// order, so each parent already exists; roots go into the target scene, and children are
    /// parented without keeping world pose so the stored local values apply. It yields when the
    /// time slice has expired, checked every 64 nodes and every 16 renderers.
    /// </summary>
    private IEnumerator BuildIncremental(Blueprint blueprint, Scene scene, string name, Action<GameObject> done)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ReplayVisualArchive));
        var slice = new ReplayLoadSlice();
        var roots = new List<GameObject>();
        var nodes = new Transform[blueprint.Nodes.Count];
        for (int i = 0; i < nodes.Length; i++)
        {
            var n = blueprint.Nodes[i]; var o = new GameObject(n.Name);
            nodes[i] = o.transform; o.layer = n.Layer;
            if (n.Parent >= 0) o.transform.SetParent(nodes[n.Parent], false);
            else { SceneManager.MoveGameObjectToScene(o, scene); roots.Add(o); }
            o.transform.localPosition = n.Position; o.transform.localRotation = n.Rotation;
            o.transform.localScale = n.Scale; o.SetActive(n.Active);
            // (i & 63) == 63 holds at i = 63, 127, 191, and so on.
            if ((i & 63) == 63 && slice.Expired) { yield return null; slice.Reset(); }
        }
        int visualCount = 0;
        foreach (var v in blueprint.Renderers)
        {
            var holder = nodes[v.Node].gameObject;
            // The PrivateView test is repeated on the rebuilt transform, and matching visuals get
            // no renderer.
            if (ReplayPresentation.PrivateView(holder.transform)) continue;
            Renderer renderer;
            if (v.Skinned)
            {
                var skin = holder.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = Mesh(v.Mesh);
                // Stored -1 entries become null bones.
                skin.bones = v.Bones.Select(x => x < 0 ? null : nodes[x]).ToArray();
                if (v.RootBone >= 0) skin.rootBone = nodes[v.RootBone];
                skin.localBounds = v.Bounds; skin.updateWhenOffscreen = true;
                // Applies only as many weights as both the stored array and the rebuilt mesh's
                // blend shape count allow.
                for (int i = 0; i < v.BlendWeights.Length && i < skin.sharedMesh.blendShapeCount; i++)
                    skin.SetBlendShapeWeight(i, v.BlendWeights[i]);
                renderer = skin;
            }
            else
            {
                holder.AddComponent<MeshFilter>().sharedMesh = Mesh(v.Mesh);
                renderer = holder.AddComponent<MeshRenderer>();
            }
            // An id of -1 builds, and caches under -1, the placeholder "Missing material".
            renderer.sharedMaterials = v.Materials.Select(Material).ToArray();
            renderer.enabled = v.Enabled;
            // A renderer with any material that ScreenMaterial reports is destroyed and its visual
            // skipped; for mesh renderers the MeshFilter added above stays on the object.
            foreach (var material in renderer.sharedMaterials)
                if (ReplayPresentation.ScreenMaterial(material))
                { UnityEngine.Object.Destroy(renderer); renderer = null; break; }
            if (renderer == null) continue;
            renderer.receiveShadows = v.ReceiveShadows;
            renderer.shadowCastingMode = (ShadowCastingMode)v.ShadowMode;
            // The rebuilt renderer is marked as using no lightmap.
            renderer.lightmapIndex = -1;
            if (++visualCount % 16 == 0 && slice.Expired)
            { yield return null; slice.Reset(); }
        }
        foreach (var l in blueprint.Lights)
        {
            // Camera-following lights are not built here: they take the node's name and wait in
            // cameraLamps until AttachCameraLighting, leaving the node object without a light.
            if (l.FollowCamera)
            {
                l.Name = blueprint.Nodes[l.Node].Name;
                cameraLamps.Add(l);
                continue;
            }
            if (ReplayPresentation.PrivateView(nodes[l.Node])) continue;
            BuildLamp(nodes[l.Node].gameObject, l);
        }
        // With one root, that object itself is returned; otherwise every root is moved under a new
        // container named after the blueprint, keeping world pose.
        if (roots.Count == 1) done?.Invoke(roots[0]);
        else
        {
            var container = new GameObject(name);
            SceneManager.MoveGameObjectToScene(container, scene);
            foreach (var root in roots) root.transform.SetParent(container.transform, true);
            done?.Invoke(container);
        }
    }

    /// <summary>
    /// The light's layer is written to the target object, and enabled is set last after all other
    /// properties.
    /// </summary>
    private static void BuildLamp(GameObject target, Lamp data)
    {
        target.layer = data.Layer;
        var light = target.AddComponent<Light>();
        light.type = (LightType)data.Type;
        light.color = data.Color;
        light.intensity = data.Intensity;
        light.range = data.Range;
        light.spotAngle = data.SpotAngle;
        light.innerSpotAngle = data.InnerSpotAngle;
        light.shadows = (LightShadows)data.Shadows;
        light.renderMode = (LightRenderMode)data.RenderMode;
        light.cullingMask = data.CullingMask;
        light.enabled = data.Enabled;
    }

    /// <summary>
    /// Sets the camera's rendering path when one was recorded (values of 0 or more). Each queued
    /// camera light becomes a child object at its stored relative pose; the queue is then cleared,
    /// so lights attach to only one camera. Any earlier post-processing attachment is disposed and
    /// replaced.
    /// </summary>
    internal void AttachCameraLighting(Camera camera, Camera sourceCamera = null)
    {
        if (camera == null) return;
        if (lighting != null && lighting.RenderingPath >= 0)
            camera.renderingPath = (RenderingPath)lighting.RenderingPath;
        foreach (var lamp in cameraLamps)
        {
            var target = new GameObject("Replay " + (lamp.Name ?? "camera light"));
            target.transform.SetParent(camera.transform, false);
            target.transform.localPosition = lamp.CameraPosition;
            target.transform.localRotation = lamp.CameraRotation;

            BuildLamp(target, lamp);
        }
        cameraLamps.Clear();
        postProcessing?.Dispose();
        postProcessing = ReplayPostProcessing.Attach(
            sourceCamera, camera, lighting?.PostValues);
    }

    /// <summary>
    /// Rebuilds the mesh from its raw buffers using the archived attribute layout, so stream bytes
    /// are copied as they are. The index count is bytes divided by index size, for example 600
    /// bytes of UInt16 give 300. Bounds are never recalculated and are set from the archive at the
    /// end. Bone weights are passed through temporary native arrays disposed right after use.
    /// </summary>
    private Mesh Mesh(int id)
    {
        if (builtMeshes.TryGetValue(id, out var existing)) return existing;
        var data = meshes[id]; var mesh = new Mesh { name = "Replay " + data.Name,
            indexFormat = (IndexFormat)data.IndexFormat };
        builtMeshes[id] = mesh;
        mesh.SetVertexBufferParams(data.Vertices, data.Attributes);
        for (int i = 0; i < data.Streams.Length; i++)
            mesh.SetVertexBufferData(data.Streams[i], 0, 0, data.Streams[i].Length, i, MeshUpdateFlags.DontRecalculateBounds);
        int size = data.IndexFormat == (int)IndexFormat.UInt32 ? 4 : 2;
        mesh.SetIndexBufferParams(data.Indices.Length / size, (IndexFormat)data.IndexFormat);
        mesh.SetIndexBufferData(data.Indices, 0, 0, data.Indices.Length, MeshUpdateFlags.DontRecalculateBounds);
        mesh.subMeshCount = data.Submeshes.Length;
        for (int i = 0; i < data.Submeshes.Length; i++) mesh.SetSubMesh(i, data.Submeshes[i], MeshUpdateFlags.DontRecalculateBounds);
        mesh.bindposes = data.Bindposes;
        if (data.BonesPerVertex.Length != 0)
            using (var perVertex = new Unity.Collections.NativeArray<byte>(data.BonesPerVertex, Unity.Collections.Allocator.Temp))
            using (var weights = new Unity.Collections.NativeArray<BoneWeight1>(data.BoneWeights, Unity.Collections.Allocator.Temp))
                mesh.SetBoneWeights(perVertex, weights);
        foreach (var shape in data.BlendShapes)
            foreach (var frame in shape.Frames)
                mesh.AddBlendShapeFrame(shape.Name, frame.Weight, frame.Positions, frame.Normals, frame.Tangents);
        mesh.bounds = data.Bounds;
        return mesh;
    }

    /// <summary>
    /// Looks the shader up by name. If it is missing or unsupported, it logs a warning, takes the
    /// first supported candidate from the list in order and adds one to MissingAssets; if none is
    /// supported it throws. The result is cached under the requested id, including the -1
    /// placeholder.
    /// </summary>
    private Material Material(int id)
    {
        if (builtMaterials.TryGetValue(id, out var existing)) return existing;
        var data = id >= 0 ? materials[id] : new MaterialAsset {
            Name = "Missing material", Shader = "", Keywords = Array.Empty<string>(), Queue = -1 };
        var shader = Shader.Find(data.Shader);
        bool missingShader = shader == null || !shader.isSupported;
        if (missingShader)
        {
            UnityEngine.Debug.LogWarning("REPO Replay material fallback id=" + id +
                " name=" + data.Name + " shader=" + data.Shader);
            foreach (var candidate in new[] {
                "Standard", "Universal Render Pipeline/Lit",
                "Unlit/Texture", "Unlit/Color", "UI/Default" })
            {
                shader = Shader.Find(candidate);
                if (shader != null && shader.isSupported) break;
            }
            MissingAssets++;
        }
        if (shader == null || !shader.isSupported)
            throw new InvalidOperationException("No supported shader is available for replay visuals.");
        var material = new Material(shader) { name = "Replay " + data.Name };
        // A source-material keyword list can be incompatible with a substitute shader.
        if (!missingShader) material.shaderKeywords = data.Keywords;
        // A negative queue keeps the shader's default render queue.
        if (data.Queue >= 0) material.renderQueue = data.Queue;
        // Properties the shader lacks are skipped; the albedo mappings below still run for them
        // when a fallback shader is in use.
        foreach (var p in data.Properties)
        {
            if (material.HasProperty(p.Name))
            {
                switch ((ShaderPropertyType)p.Type)
                {
                    case ShaderPropertyType.Color: material.SetColor(p.Name, p.Value); break;
                    case ShaderPropertyType.Vector: material.SetVector(p.Name, p.Value); break;
                    case ShaderPropertyType.Texture: material.SetTexture(p.Name, Texture(p.Texture)); material.SetTextureOffset(p.Name, p.Offset); material.SetTextureScale(p.Name, p.Scale); break;
                    // Int values are clamped through double into int range, so an x of 3e9 becomes
                    // int.MaxValue.
                    case ShaderPropertyType.Int: material.SetInteger(p.Name, (int)Math.Max((double)int.MinValue, Math.Min(int.MaxValue, (double)p.Value.x))); break;
                    default: material.SetFloat(p.Name, p.Value.x); break;
                }
            }
            // Map common albedo names onto the fallback shader.
            if (missingShader && p.Type == (int)ShaderPropertyType.Color &&
                (p.Name == "_AlbedoColor" || p.Name == "_Color" || p.Name == "_BaseColor"))
            { if (material.HasProperty("_Color")) material.SetColor("_Color", p.Value);
              if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", p.Value); }
            if (missingShader && p.Type == (int)ShaderPropertyType.Texture &&
                (p.Name == "_AlbedoTex" || p.Name == "_MainTex" || p.Name == "_BaseMap"))
            { if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture(p.Texture));
              if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture(p.Texture)); }
        }
        builtMaterials[id] = material; return material;
    }

    /// <summary>
    /// Returns null for -1. The PNG is decoded into an RGBA32 texture with mipmaps, which LoadImage
    /// resizes from the 2x2 start; images over 4096 on a side are destroyed and rejected. Filter,
    /// wrap and anisotropy are then restored from the archive.
    /// </summary>
    private Texture2D Texture(int id)
    {
        if (id < 0) return null;
        if (builtTextures.TryGetValue(id, out var existing)) return existing;
        var data = textures[id]; var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(texture, data.Png, false)) { UnityEngine.Object.Destroy(texture); throw Bad("Invalid archived PNG texture."); }
        if (texture.width > 4096 || texture.height > 4096) { UnityEngine.Object.Destroy(texture); throw Bad("Archived texture dimensions exceed budget."); }
        texture.name = "Replay " + data.Name; texture.filterMode = (FilterMode)data.Filter;
        texture.wrapMode = (TextureWrapMode)data.Wrap; texture.anisoLevel = data.Aniso;
        builtTextures[id] = texture; return texture;
    }

    /// <summary>
    /// Safe to call repeatedly. Lighting is restored before the disposed flag is set. Waiting
    /// readbacks finish through FinishTexture, which sees the flag, drops their data and releases
    /// their render textures. Frozen copies and every rebuilt mesh, material and texture are
    /// destroyed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        RestoreLighting();
        disposed = true;
        postProcessing?.Dispose();
        postProcessing = null;
        cameraLamps.Clear();
        // Pending readbacks cannot be cancelled; wait for them so their
        // temporary render textures are released, then discard queued work.
        foreach (var job in readbacks.ToArray())
            if (job.Processed == 0) { job.Request.WaitForCompletion(); FinishTexture(job); }
        readbacks.Clear();
        pendingCapture.Clear();
        foreach (var mesh in frozenMeshes)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        frozenMeshes.Clear();
        pngEncoder?.Dispose(); pngEncoder = null;
        foreach (var mesh in builtMeshes.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        foreach (var material in builtMaterials.Values) if (material != null) UnityEngine.Object.Destroy(material);
        foreach (var texture in builtTextures.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
        builtMeshes.Clear(); builtMaterials.Clear(); builtTextures.Clear();
    }

    /// <summary>
    /// Snapshot of the live RenderSettings, including a direct reference to the current skybox
    /// material.
    /// </summary>
    private static SceneLighting CurrentLighting() => new SceneLighting {
        AmbientMode = (int)RenderSettings.ambientMode, Ambient = RenderSettings.ambientLight,
        Sky = RenderSettings.ambientSkyColor, Equator = RenderSettings.ambientEquatorColor,
        Ground = RenderSettings.ambientGroundColor, Intensity = RenderSettings.ambientIntensity,
        Fog = RenderSettings.fog, FogColor = RenderSettings.fogColor,
        FogMode = (int)RenderSettings.fogMode, FogDensity = RenderSettings.fogDensity,
        FogStart = RenderSettings.fogStartDistance, FogEnd = RenderSettings.fogEndDistance,
        ReflectionIntensity = RenderSettings.reflectionIntensity, ExistingSkybox = RenderSettings.skybox
    };

    /// <summary>
    /// The skybox is stored as a captured material id and the live reference is cleared, so the
    /// archive refers to the material only by id. RenderingPath comes from the camera's actual
    /// rendering path and stays -1 without a camera.
    /// </summary>
    private SceneLighting CaptureLighting()
    {
        var value = CurrentLighting();
        value.SkyboxId = CaptureMaterial(value.ExistingSkybox, null, 0);
        value.ExistingSkybox = null;
        var camera = captureCamera;
        if (camera != null) value.RenderingPath = (int)camera.actualRenderingPath;
        ReplayLightingCapture.LogCameraRoles(camera);
        value.PostValues = ReplayPostProcessing.Capture();
        return value;
    }

    /// <summary>
    /// A null value does nothing. The skybox uses the live reference when present (a restored
    /// snapshot), otherwise builds the archived material from its id, otherwise clears it.
    /// </summary>
    private void ApplyLighting(SceneLighting value)
    {
        if (value == null) return;
        RenderSettings.ambientMode = (AmbientMode)value.AmbientMode;
        RenderSettings.ambientLight = value.Ambient; RenderSettings.ambientSkyColor = value.Sky;
        RenderSettings.ambientEquatorColor = value.Equator; RenderSettings.ambientGroundColor = value.Ground;
        RenderSettings.ambientIntensity = value.Intensity;
        RenderSettings.fog = value.Fog; RenderSettings.fogColor = value.FogColor;
        RenderSettings.fogMode = (FogMode)value.FogMode; RenderSettings.fogDensity = value.FogDensity;
        RenderSettings.fogStartDistance = value.FogStart; RenderSettings.fogEndDistance = value.FogEnd;
        RenderSettings.reflectionIntensity = value.ReflectionIntensity;
        RenderSettings.skybox = value.ExistingSkybox != null ? value.ExistingSkybox :
            value.SkyboxId >= 0 ? Material(value.SkyboxId) : null;
    }
    /// <summary>
    /// Forwards to the post-processing attachment, if any.
    /// </summary>
    internal void ResetCameraHistory() => postProcessing?.ResetHistory();

    /// <summary>
    /// The flag is cleared first, so repeated calls and Dispose restore only once.
    /// </summary>
    public void RestoreLighting()
    {
        if (!lightingApplied) return;
        lightingApplied = false;
        ApplyLighting(previousLighting);
    }

    /// <summary>
    /// Field order must match ReadLighting exactly, since the format has no tags.
    /// </summary>
    private static void WriteLighting(BinaryWriter w, SceneLighting l)
    {
        w.Write(l.AmbientMode); w.Write(l.FogMode); w.Write(l.SkyboxId);
        Vec4(w, l.Ambient); Vec4(w, l.Sky); Vec4(w, l.Equator); Vec4(w, l.Ground); Vec4(w, l.FogColor);
        w.Write(l.Intensity); w.Write(l.FogDensity); w.Write(l.FogStart); w.Write(l.FogEnd); w.Write(l.ReflectionIntensity);
        w.Write(l.Fog);
        w.Write(l.RenderingPath);
        w.Write(l.PostValues.Count);
        foreach (var value in l.PostValues)
        {
            WriteString(w, value.Effect); WriteString(w, value.Field);
            w.Write(value.Kind); Vec4(w, value.Number); w.Write(value.Override);
        }
    }

    /// <summary>
    /// Enum fields are range-checked through Count, for example ambient mode 0..4. Archives older
    /// than version 3 leave RenderingPath at -1 and the post-processing list empty.
    /// </summary>
    private static SceneLighting ReadLighting(BinaryReader r, int archiveVersion)
    {
        var l = new SceneLighting { AmbientMode = Count(r, 4), FogMode = Count(r, 3), SkyboxId = r.ReadInt32(),
            Ambient = Vec4(r), Sky = Vec4(r), Equator = Vec4(r), Ground = Vec4(r), FogColor = Vec4(r),
            Intensity = Float(r), FogDensity = Float(r), FogStart = Float(r), FogEnd = Float(r), ReflectionIntensity = Float(r),
            Fog = Flag(r)};
        if (archiveVersion >= 3)
        {
            l.RenderingPath = r.ReadInt32();
            if (l.RenderingPath < -1 || l.RenderingPath > 4)
                throw Bad("Invalid recorded rendering path.");
            int values = Count(r, 512);
            for (int i = 0; i < values; i++)
                l.PostValues.Add(new ReplayPostProcessing.Value {
                    Effect = ReadString(r), Field = ReadString(r), Kind = Count(r, 5),
                    Number = Vec4(r), Override = Flag(r)
                });
        }
        return l;
    }

    /// <summary>
    /// Nodes, renderers and lights are each written as a count followed by fixed-order fields;
    /// ReadBlueprint mirrors this layout.
    /// </summary>
    private static void WriteBlueprint(BinaryWriter w, Blueprint b)
    {
        w.Write(b.Nodes.Count);
        foreach (var n in b.Nodes) { WriteString(w, n.Name); w.Write(n.Parent); Vec(w, n.Position); Quat(w, n.Rotation); Vec(w, n.Scale); w.Write(n.Active); w.Write(n.Layer); }
        w.Write(b.Renderers.Count);
        foreach (var v in b.Renderers)
        { w.Write(v.Node); w.Write(v.Mesh); Ints(w, v.Materials); w.Write(v.Skinned); Ints(w, v.Bones); w.Write(v.RootBone);
          w.Write(v.BlendWeights.Length); foreach (var value in v.BlendWeights) w.Write(value);
          w.Write(v.Enabled); w.Write(v.ReceiveShadows); w.Write(v.ShadowMode); w.Write(v.LightmapIndex); Vec4(w, v.LightmapScale); Bound(w, v.Bounds); }
        w.Write(b.Lights.Count);
        foreach (var l in b.Lights)
        { w.Write(l.Node); w.Write(l.Type); w.Write(l.Shadows); Vec4(w, l.Color); w.Write(l.Intensity);
          w.Write(l.Range); w.Write(l.SpotAngle); w.Write(l.InnerSpotAngle); w.Write(l.Enabled);
          w.Write(l.RenderMode); w.Write(l.CullingMask); w.Write(l.Layer);
          w.Write(l.FollowCamera); Vec(w, l.CameraPosition); Quat(w, l.CameraRotation); }
    }

    /// <summary>
    /// totalNodes accumulates across all blueprints with overflow checking. A node's parent must be
    /// -1 or an earlier index. Renderer node, root bone and bone indices must point into this
    /// blueprint, with at most 256 materials and 2048 bones per renderer; mesh and material ids are
    /// checked later by ValidateBindings. Before version 3, lights keep default values for the
    /// newer fields, such as a culling mask of -1 and identity camera rotation.
    /// </summary>
    private static Blueprint ReadBlueprint(BinaryReader r, ref int totalNodes, int archiveVersion)
    {
        var b = new Blueprint(); int count = Count(r, int.MaxValue);
        totalNodes = checked(totalNodes + count); if (totalNodes > int.MaxValue) throw Bad("Too many archived transform nodes.");
        for (int i = 0; i < count; i++)
        {
            var n = new Node { Name = ReadString(r), Parent = r.ReadInt32(), Position = Vec(r), Rotation = Quat(r), Scale = Vec(r), Active = Flag(r) };
            if (archiveVersion >= 3) n.Layer = Count(r, 31);
            if (n.Parent < -1 || n.Parent >= i) throw Bad("Invalid archived transform parent.");
            b.Nodes.Add(n);
        }
        count = Count(r, int.MaxValue);
        for (int i = 0; i < count; i++)
        {
            var v = new Visual { Node = r.ReadInt32(), Mesh = r.ReadInt32(), Materials = Ints(r, 256), Skinned = Flag(r), Bones = Ints(r, 2048), RootBone = r.ReadInt32() };
            int weights = Count(r, 1024); v.BlendWeights = new float[weights]; for (int w = 0; w < weights; w++) v.BlendWeights[w] = Float(r);
            v.Enabled = Flag(r); v.ReceiveShadows = Flag(r); v.ShadowMode = Count(r, 3); v.LightmapIndex = r.ReadInt32(); v.LightmapScale = Vec4(r); v.Bounds = Bound(r);
            if (v.Node < 0 || v.Node >= b.Nodes.Count || v.RootBone < -1 || v.RootBone >= b.Nodes.Count) throw Bad("Invalid archived renderer node.");
            foreach (int bone in v.Bones) if (bone < -1 || bone >= b.Nodes.Count) throw Bad("Invalid archived bone node.");
            b.Renderers.Add(v);
        }
        count = Count(r, int.MaxValue);
        for (int i = 0; i < count; i++)
        {
            var l = new Lamp { Node = r.ReadInt32(), Type = Count(r, 6), Shadows = Count(r, 2), Color = Vec4(r), Intensity = Float(r), Range = Float(r), SpotAngle = Float(r), InnerSpotAngle = Float(r), Enabled = Flag(r) };
            if (l.Node < 0 || l.Node >= b.Nodes.Count) throw Bad("Invalid archived light node.");
            if (archiveVersion >= 3)
                { l.RenderMode = Count(r, 2); l.CullingMask = r.ReadInt32(); l.Layer = Count(r, 31);
                  l.FollowCamera = Flag(r); l.CameraPosition = Vec(r); l.CameraRotation = Quat(r); }
            b.Lights.Add(l);
        }
        return b;
    }

    /// <summary>
    /// Each blend shape frame writes 9 floats per vertex: position, normal and tangent.
    /// </summary>
    private static void WriteMesh(BinaryWriter w, MeshAsset m)
    {
        WriteString(w, m.Name); w.Write(m.Vertices); w.Write(m.IndexFormat); Bound(w, m.Bounds);
        w.Write(m.Attributes.Length); foreach (var a in m.Attributes) { w.Write((int)a.attribute); w.Write((int)a.format); w.Write(a.dimension); w.Write(a.stream); }
        w.Write(m.Streams.Length); foreach (var s in m.Streams) WriteBytes(w, s); WriteBytes(w, m.Indices);
        w.Write(m.Submeshes.Length); foreach (var s in m.Submeshes) { w.Write(s.indexStart); w.Write(s.indexCount); w.Write((int)s.topology); w.Write(s.baseVertex); w.Write(s.firstVertex); w.Write(s.vertexCount); Bound(w, s.bounds); }
        w.Write(m.Bindposes.Length); foreach (var pose in m.Bindposes) for (int i = 0; i < 16; i++) w.Write(pose[i]);
        WriteBytes(w, m.BonesPerVertex); w.Write(m.BoneWeights.Length); foreach (var weight in m.BoneWeights) { w.Write(weight.boneIndex); w.Write(weight.weight); }
        w.Write(m.BlendShapes.Length);
        foreach (var shape in m.BlendShapes)
        {
            WriteString(w, shape.Name); w.Write(shape.Frames.Length);
            foreach (var frame in shape.Frames)
            {
                w.Write(frame.Weight);
                for (int vertex = 0; vertex < m.Vertices; vertex++)
                { Vec(w, frame.Positions[vertex]); Vec(w, frame.Normals[vertex]); Vec(w, frame.Tangents[vertex]); }
            }
        }
    }

    /// <summary>
    /// Version 1 archives stop after the bindposes, leaving empty skin and blend arrays from the
    /// MeshAsset defaults. Attribute fields are bounded by Count (attribute 0..13, format 0..11,
    /// dimension 1..4, stream 0..3). Submesh start and count are bounded by the number of indices
    /// and the vertex fields by the vertex count. Blend shape names must be unique and non-empty,
    /// and frame weights must strictly increase.
    /// </summary>
    private static MeshAsset ReadMesh(BinaryReader r, int archiveVersion)
    {
        var m = new MeshAsset { Name = ReadString(r), Vertices = Count(r, 2000000), IndexFormat = Count(r, 1), Bounds = Bound(r) };
        int attrs = Count(r, 32); m.Attributes = new VertexAttributeDescriptor[attrs];
        for (int i = 0; i < attrs; i++) m.Attributes[i] = new VertexAttributeDescriptor((VertexAttribute)Count(r, 13), (VertexAttributeFormat)Count(r, 11), Count(r, 4), Count(r, 3));
        int streams = Count(r, 4); m.Streams = new byte[streams][];
        // With zero vertices every stream must be empty; otherwise each stream must divide evenly
        // by the vertex count with at most 256 bytes per vertex.
        for (int i = 0; i < streams; i++) { m.Streams[i] = ReadBytes(r, 256 * 1024 * 1024); if ((m.Vertices == 0 && m.Streams[i].Length != 0) || (m.Vertices > 0 && (m.Streams[i].Length % m.Vertices != 0 || m.Streams[i].Length / m.Vertices > 256))) throw Bad("Invalid archived vertex stream stride."); }
        foreach (var a in m.Attributes) if (a.dimension < 1 || a.stream >= m.Streams.Length) throw Bad("Invalid archived vertex attribute.");
        m.Indices = ReadBytes(r, 256 * 1024 * 1024); int size = m.IndexFormat == (int)IndexFormat.UInt32 ? 4 : 2;
        if (m.Indices.Length % size != 0) throw Bad("Misaligned archived index data.");
        int subs = Count(r, 4096); m.Submeshes = new SubMeshDescriptor[subs];
        for (int i = 0; i < subs; i++)
        {
            int start = Count(r, m.Indices.Length / size), indexCount = Count(r, m.Indices.Length / size), topology = Count(r, 5);
            if ((long)start + indexCount > m.Indices.Length / size) throw Bad("Archived submesh indices exceed buffer.");
            m.Submeshes[i] = new SubMeshDescriptor(start, indexCount, (MeshTopology)topology) {
                baseVertex = Count(r, m.Vertices), firstVertex = Count(r, m.Vertices), vertexCount = Count(r, m.Vertices), bounds = Bound(r) };
        }
        int poses = Count(r, 2048); m.Bindposes = new Matrix4x4[poses];
        for (int i = 0; i < poses; i++) { var p = new Matrix4x4(); for (int j = 0; j < 16; j++) p[j] = Float(r); m.Bindposes[i]=p; }
        if (archiveVersion >= 2)
        {
            // Bones-per-vertex may have any length up to the vertex count here, but
            // ValidateSkinWeights then requires it to be empty or exactly the vertex count.
            m.BonesPerVertex = ReadBytes(r, m.Vertices); int weights = Count(r, 16000000);
            m.BoneWeights = new BoneWeight1[weights];
            for (int i = 0; i < weights; i++)
                m.BoneWeights[i] = new BoneWeight1 { boneIndex = r.ReadInt32(), weight = Float(r) };
            ValidateSkinWeights(m);
            int shapes = Count(r, 1024); m.BlendShapes = new BlendShapeAsset[shapes];
            int frames = 0; var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < shapes; i++)
            {
                string name = ReadString(r);
                if (name.Length == 0 || !names.Add(name)) throw Bad("Invalid or repeated blend shape name.");
                int frameCount = Count(r, 4096);
                if (frameCount == 0 || (frames += frameCount) > 4096)
                    throw Bad("Too many archived blend shape frames.");
                var shape = new BlendShapeAsset { Name = name, Frames = new BlendShapeFrame[frameCount] };
                float last = float.NegativeInfinity;
                for (int f = 0; f < frameCount; f++)
                {
                    float weight = Float(r);
                    if (weight <= last) throw Bad("Blend shape frame weights must increase.");
                    last = weight;
                    var frame = new BlendShapeFrame {
                        Weight = weight, Positions = new Vector3[m.Vertices],
                        Normals = new Vector3[m.Vertices], Tangents = new Vector3[m.Vertices]
                    };
                    for (int vertex = 0; vertex < m.Vertices; vertex++)
                    { frame.Positions[vertex] = Vec(r); frame.Normals[vertex] = Vec(r); frame.Tangents[vertex] = Vec(r); }
                    shape.Frames[f] = frame;
                }
                m.BlendShapes[i] = shape;
            }
        }
        return m;
    }

    /// <summary>
    /// Writes name, shader name, queue, keywords and then every property in a fixed field order
    /// matching ReadMaterial.
    /// </summary>
    private static void WriteMaterial(BinaryWriter w, MaterialAsset m)
    {
        WriteString(w,m.Name); WriteString(w,m.Shader); w.Write(m.Queue); w.Write(m.Keywords.Length); foreach (var k in m.Keywords) WriteString(w,k);
        w.Write(m.Properties.Count); foreach (var p in m.Properties) { WriteString(w,p.Name); w.Write(p.Type); w.Write(p.Texture); Vec4(w,p.Value); Vec2(w,p.Offset); Vec2(w,p.Scale); }
    }
    /// <summary>
    /// Property failures are rethrown with the property, material and shader names added to the
    /// message. Property types are bounded to 0..6, and texture ids are checked later by
    /// ValidateBindings.
    /// </summary>
    private static MaterialAsset ReadMaterial(BinaryReader r)
    {
        var m = new MaterialAsset { Name = ReadString(r), Shader = ReadString(r), Queue = r.ReadInt32() };
        int keywords = Count(r, 512); m.Keywords = new string[keywords]; for (int i=0;i<keywords;i++) m.Keywords[i]=ReadString(r);
        int count = Count(r, 1024);
        for (int i=0;i<count;i++)
        {
            string name = ReadString(r);
            try
            {
                m.Properties.Add(new Property { Name=name, Type=Count(r,6), Texture=r.ReadInt32(), Value=Vec4(r), Offset=Vec2(r), Scale=Vec2(r) });
            }
            catch (InvalidDataException ex)
            {
                throw Bad("Invalid property '" + name + "' on material '" + m.Name +
                    "' (shader '" + m.Shader + "'): " + ex.Message);
            }
        }
        return m;
    }

    /// <summary>
    /// Length-prefixed UTF-8; a null value is written as empty, and more than 4096 encoded bytes
    /// throws during writing.
    /// </summary>
    private static void WriteString(BinaryWriter w, string value) { var b = Encoding.UTF8.GetBytes(value ?? ""); if (b.Length > 4096) throw Bad("Visual name exceeds limit."); w.Write(b.Length); w.Write(b); }
    /// <summary>
    /// Decodes with a throwing UTF8Encoding, so invalid byte sequences fail; a short read throws
    /// EndOfStreamException.
    /// </summary>
    private static string ReadString(BinaryReader r) { int n = Count(r,4096); var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return new UTF8Encoding(false, true).GetString(b); }
    private static void WriteBytes(BinaryWriter w, byte[] data) { w.Write(data.Length); w.Write(data); }
    /// <summary>
    /// Reads a length-prefixed byte block bounded by max; a short read throws EndOfStreamException.
    /// </summary>
    private static byte[] ReadBytes(BinaryReader r, int max) { int n = Count(r,max); var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b; }
    /// <summary>
    /// Rejects negative counts and counts above max, then asks ReplayResources.EnsureMemory for 64
    /// bytes per element before the caller allocates anything.
    /// </summary>
    private static int Count(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max) throw Bad("Archived collection exceeds limit."); ReplayResources.EnsureMemory((long)n * 64); return n; }
    /// <summary>
    /// Only 0 and 1 are valid; any other byte marks the archive invalid.
    /// </summary>
    private static bool Flag(BinaryReader r) { byte b = r.ReadByte(); if (b > 1) throw Bad("Invalid archived Boolean."); return b != 0; }
    /// <summary>
    /// Every archived float passes through here, so NaN or infinity anywhere rejects the archive.
    /// </summary>
    private static float Float(BinaryReader r) { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw Bad("Non-finite archived value."); return v; }
    private static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static Vector3 Vec(BinaryReader r) => new Vector3(Float(r), Float(r), Float(r));
    private static void Vec2(BinaryWriter w, Vector2 v) { w.Write(v.x); w.Write(v.y); }
    private static Vector2 Vec2(BinaryReader r) => new Vector2(Float(r), Float(r));
    private static void Vec4(BinaryWriter w, Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
    private static Vector4 Vec4(BinaryReader r) => new Vector4(Float(r), Float(r), Float(r), Float(r));
    private static void Quat(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
    /// <summary>
    /// A quaternion with squared length below 1e-6 becomes identity; any other is normalized, so
    /// (0, 0, 0, 2) reads back as (0, 0, 0, 1).
    /// </summary>
    private static Quaternion Quat(BinaryReader r) { var q=new Quaternion(Float(r), Float(r), Float(r), Float(r)); return q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w < 1e-6f ? Quaternion.identity : q.normalized; }
    private static void Bound(BinaryWriter w, Bounds b) { Vec(w, b.center); Vec(w, b.size); }
    /// <summary>
    /// Bounds are stored as center then size.
    /// </summary>
    private static Bounds Bound(BinaryReader r) => new Bounds(Vec(r), Vec(r));
    private static void Ints(BinaryWriter w, int[] values) { w.Write(values.Length); foreach(int v in values)w.Write(v); }
    private static int[] Ints(BinaryReader r, int max) { int n=Count(r,max); var values = new int[n]; for(int i=0;i<n;i++) values[i]=r.ReadInt32(); return values; }
    private static InvalidDataException Bad(string value) { return new InvalidDataException(value); }
    /// <summary>
    /// Parent is -1 for a root or the index of an earlier node in the same blueprint.
    /// </summary>
    private sealed class Node { public string Name; public int Parent; public int Layer; public Vector3 Position, Scale; public Quaternion Rotation; public bool Active; }
    /// <summary>
    /// Node and Mesh index the blueprint's nodes and the archive's meshes; Materials, Bones and
    /// RootBone use -1 for none.
    /// </summary>
    private sealed class Visual
    {
        public int Node, Mesh; public int[] Materials; public bool Skinned, Enabled, ReceiveShadows;
        public int ShadowMode, LightmapIndex;
        public Vector4 LightmapScale; public Bounds Bounds; public int RootBone = -1;
        public int[] Bones = Array.Empty<int>(); public float[] BlendWeights = Array.Empty<float>();
    }
    /// <summary>
    /// Name is not serialized; BuildIncremental sets it only for camera-following lights.
    /// </summary>
    private sealed class Lamp { public string Name;
        public int Node, Type, Shadows, RenderMode, Layer; public Color Color; public float Intensity, Range, SpotAngle, InnerSpotAngle; public bool Enabled;
        public bool FollowCamera; public Vector3 CameraPosition; public int CullingMask = -1;
        public Quaternion CameraRotation = Quaternion.identity; }
    /// <summary>
    /// One captured object tree: its nodes plus the renderers and lights that refer to them by node
    /// index.
    /// </summary>
    private sealed class Blueprint
    {
        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<Visual> Renderers = new List<Visual>();
        public readonly List<Lamp> Lights = new List<Lamp>();
    }
    /// A pending GPU readback of one captured texture.
    private sealed class TextureReadback
    {
        internal AsyncGPUReadbackRequest Request;
        internal RenderTexture Target;
        internal TextureAsset Asset;
        /// <summary>
        /// Processed is 0 until FinishTexture claims the job with Interlocked.Exchange and sets it
        /// to 1.
        /// </summary>
        internal int Width, Height, Processed;
    }

    /// <summary>
    /// Streams hold raw GPU vertex bytes laid out as Attributes describes, and Indices holds raw
    /// index bytes in IndexFormat.
    /// </summary>
    private sealed class MeshAsset
    {
        public string Name; public int Vertices; public int IndexFormat;
        public VertexAttributeDescriptor[] Attributes; public byte[][] Streams; public byte[] Indices;
        public SubMeshDescriptor[] Submeshes; public Matrix4x4[] Bindposes; public Bounds Bounds;
        public byte[] BonesPerVertex = Array.Empty<byte>();
        public BoneWeight1[] BoneWeights = Array.Empty<BoneWeight1>();
        public BlendShapeAsset[] BlendShapes = Array.Empty<BlendShapeAsset>();
    }
    private sealed class BlendShapeAsset { public string Name; public BlendShapeFrame[] Frames; }
    private sealed class BlendShapeFrame
    { public float Weight; public Vector3[] Positions, Normals, Tangents; }
    /// <summary>
    /// Value holds a color or vector, or a scalar in x for float and int properties; Texture is an
    /// archive texture index or -1.
    /// </summary>
    private sealed class Property { public string Name; public int Type, Texture = -1; public Vector4 Value; public Vector2 Offset, Scale; }
    private sealed class MaterialAsset
    {
        public string Name, Shader; public int Queue; public string[] Keywords; public readonly List<Property> Properties = new List<Property>();
    }
    private sealed class TextureAsset { public string Name; public int Filter, Wrap, Aniso; public byte[] Png; }
    /// <summary>
    /// ExistingSkybox is a live reference used only in runtime snapshots; WriteLighting does not
    /// write it, and archived lighting refers to the skybox through SkyboxId.
    /// </summary>
    private sealed class SceneLighting
    {
        public int AmbientMode, FogMode;
        public Color Ambient, Sky, Equator, Ground, FogColor;
        public float Intensity, FogDensity, FogStart, FogEnd, ReflectionIntensity;
        public bool Fog; public Material ExistingSkybox;
        public int SkyboxId = -1;
        public int RenderingPath = -1;
        public List<ReplayPostProcessing.Value> PostValues =
            new List<ReplayPostProcessing.Value>();
    }
    /// <summary>
    /// Counts decompressed bytes and throws once more than the limit has been read. Each Read asks
    /// for at most one byte past the remaining budget, so an oversized body is detected instead of
    /// being silently cut off: with a limit of 10 and 10 bytes used, it asks for 1 byte, and if
    /// that byte arrives, used becomes 11 and it throws.
    /// </summary>
    private sealed class LimitedStream : Stream
    {
        private readonly Stream inner; private readonly long limit; private long used;
        public LimitedStream(Stream stream, long budget) { inner = stream; limit = budget; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = inner.Read(buffer, offset, (int)Math.Min(count, limit - used + 1));
            used += read; if (used > limit) throw Bad("Visual archive exceeds decompression budget.");
            return read;
        }
        public override int ReadByte() { int v = inner.ReadByte(); if (v >= 0 && ++used > limit) throw Bad("Visual archive exceeds decompression budget."); return v; }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => used; set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

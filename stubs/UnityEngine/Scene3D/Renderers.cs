// Stand-in for the Unity engine, written for this project: Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter and Canvas (state only, nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        MaterialPropertyBlock whole;
        readonly Dictionary<int, MaterialPropertyBlock> perMaterial = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? boundsOverride;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Bounds localBounds
        {
            get { if (boundsOverride.HasValue) return boundsOverride.Value; Mesh mesh = BoundsMesh(); return mesh != null ? mesh.bounds : default; }
            set => boundsOverride = value;
        }
        /// <summary>
        /// Renderers other than mesh and skinned ones fall back to default bounds here (zero size
        /// at the origin), while Unity computes bounds from what they draw, such as a line's points
        /// or the live particles.
        /// </summary>
        internal virtual Mesh BoundsMesh() => null;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { Material[] copy = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; copy[0] = value; shared = copy; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(shared); }
        public void SetSharedMaterials(List<Material> materials) => shared = materials.ToArray();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => CopyBlock(whole, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
            => CopyBlock(perMaterial.TryGetValue(materialIndex, out var block) ? block : null, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => whole = Stored(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock stored = Stored(properties);
            if (stored == null) perMaterial.Remove(materialIndex); else perMaterial[materialIndex] = stored;
        }
        static MaterialPropertyBlock Stored(MaterialPropertyBlock source)
        {
            if (source == null || source.isEmpty) return null;
            var copy = new MaterialPropertyBlock(); CopyBlock(source, copy); return copy;
        }
        static void CopyBlock(MaterialPropertyBlock source, MaterialPropertyBlock target)
        {
            target.Clear();
            if (source != null) target.CopyFrom(source);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh() { MeshFilter filter = GetComponent<MeshFilter>(); return filter != null ? filter.sharedMesh : null; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        readonly List<float> weights = new List<float>();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        internal override Mesh BoundsMesh() => sharedMesh;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Count ? weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || sharedMesh == null || index >= sharedMesh.blendShapeCount)
            {
                Debug.LogError("SkinnedMeshRenderer: blend shape index " + index + " out of range.");
                return;
            }
            while (weights.Count <= index) weights.Add(0f);
            weights[index] = value;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    }
}

// Stand-in for the Unity engine, written for this project: Rigidbody and colliders (data only, no simulation) and GameObject.CreatePrimitive.
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return default;
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
                Vector3 x = m.MultiplyVector(new Vector3(e.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, e.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, e.z));
                Vector3 ext = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(c, ext * 2f);
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Under non-uniform scale this box is stretched separately on each axis by the transform
        /// matrix in Collider.bounds, whereas Unity grows a sphere collider's radius by the largest
        /// absolute axis of the lossy scale, so the world bounds here can come out smaller than
        /// Unity's.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed partial class GameObject
    {
        static Material s_DefaultMaterial;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh.Create(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}

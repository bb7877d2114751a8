// Stand-in for the TextMeshPro package, written for this project: text components that build a glyph-quad mesh (one atlas cell per character code).
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        [SerializeField] string content = "";
        [SerializeField] TMP_FontAsset fontAsset;
        [SerializeField] Color tint = Color.white;
        [SerializeField] float size = 36f;
        Mesh generated;
        bool dirty = true;

        public string text { get => content; set { content = value ?? ""; dirty = true; } }
        // As in TMP, the font's material reaches the renderer as soon as the font is set.
        public TMP_FontAsset font { get => fontAsset; set { fontAsset = value; dirty = true; OnMeshBuilt(); } }
        public Mesh mesh => generated ??= new Mesh { name = "TextMeshPro Mesh" };

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (ignoreActiveState || (enabled && gameObject.activeInHierarchy)) Generate();
        }

        // Text set during a frame is turned into geometry before the frame is drawn.
        void LateUpdate() { if (dirty) Generate(); }

        void Generate()
        {
            dirty = false;
            // Layout is fixed-width in this stub: each glyph is a quad 0.1 × size tall and 0.6 of
            // that wide (size 36 gives 3.6 by 2.16), cut from a 16 × 16 atlas grid, unlike
            // TextMeshPro, which places glyphs by the font asset's own metrics.
            float height = size * .1f, advance = height * .6f, cell = 1f / 16f;
            var vertices = new List<Vector3>(); var uvs = new List<Vector4>(); var triangles = new List<int>();
            float x = 0f, y = 0f;
            foreach (char c in content)
            {
                if (c == '\n') { x = 0f; y -= height; continue; }
                if (!char.IsWhiteSpace(c))
                {
                    // Codes above 255 become '?' here, where TextMeshPro looks the character up in
                    // the font asset and its fallbacks.
                    int code = c < 256 ? c : '?';
                    float u = code % 16 * cell, v = 1f - (code / 16 + 1) * cell;
                    int first = vertices.Count;
                    vertices.Add(new Vector3(x, y, 0f)); vertices.Add(new Vector3(x, y + height, 0f));
                    vertices.Add(new Vector3(x + advance, y + height, 0f)); vertices.Add(new Vector3(x + advance, y, 0f));
                    uvs.Add(new Vector4(u, v, 0f, 0f)); uvs.Add(new Vector4(u, v + cell, 0f, 0f));
                    uvs.Add(new Vector4(u + cell, v + cell, 0f, 0f)); uvs.Add(new Vector4(u + cell, v, 0f, 0f));
                    triangles.AddRange(new[] { first, first + 1, first + 2, first + 2, first + 3, first });
                }
                x += advance;
            }
            Mesh target = mesh;
            var normals = new Vector3[vertices.Count]; var tangents = new Vector4[vertices.Count]; var colors = new Color32[vertices.Count];
            for (int i = 0; i < vertices.Count; i++) { normals[i] = new Vector3(0f, 0f, -1f); tangents[i] = new Vector4(-1f, 0f, 0f, 1f); colors[i] = tint; }
            target.triangles = new int[0];
            target.vertices = vertices.ToArray();
            target.normals = normals; target.tangents = tangents; target.colors32 = colors;
            target.SetUVs(0, uvs.ToArray());
            target.triangles = triangles.ToArray();
            target.RecalculateBounds();
            OnMeshBuilt();
        }

        internal virtual void OnMeshBuilt() { }
    }

    // The 3D text draws through a MeshFilter and MeshRenderer on its own object, which it adds when missing.
    public class TextMeshPro : TMP_Text
    {
        void Awake()
        {
            if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();
            if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        internal override void OnMeshBuilt()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (renderer != null && font != null && font.material != null) renderer.sharedMaterial = font.material;
        }
    }


}

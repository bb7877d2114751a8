// Stand-in for the Unity engine, written for this project: Shader (found by name, with property tables), Material, MaterialPropertyBlock.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly struct Prop
        {
            public Prop(string name, ShaderPropertyType type, Vector4 value) { Name = name; Type = type; Default = value; Id = PropertyToID(name); }
            public readonly string Name; public readonly ShaderPropertyType Type; public readonly Vector4 Default; public readonly int Id;
        }

        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> found = new();
        readonly Prop[] props;
        /// <summary>
        /// Unity exposes the shader's queue as the public read-only Shader.renderQueue; here it is
        /// internal and reached through Material.renderQueue.
        /// </summary>
        internal readonly int Queue;

        Shader(string name, int queue, Prop[] props) { this.name = name; Queue = queue; this.props = props; }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (found)
            {
                if (found.TryGetValue(name, out var s) && s != null) return s;
                // Only the names in Table are found here; Unity's Shader.Find finds any shader
                // that is loaded or included in the build.
                var table = Table(name);
                if (table == null) return null;
                var shader = new Shader(name, table.Value.Queue, table.Value.Props);
                found[name] = shader;
                return shader;
            }
        }

        /// <summary>
        /// Always true here; in Unity, isSupported depends on whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => props.Length;
        Prop At(int index) => index >= 0 && index < props.Length ? props[index] : throw new ArgumentOutOfRangeException(nameof(index), "Property index is out of bounds.");
        public string GetPropertyName(int propertyIndex) => At(propertyIndex).Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => At(propertyIndex).Type;
        public int FindPropertyIndex(string propertyName) { for (int i = 0; i < props.Length; i++) if (props[i].Name == propertyName) return i; return -1; }
        internal bool Has(int id) { foreach (var p in props) if (p.Id == id) return true; return false; }
        internal bool TryDefault(int id, out Prop prop) { foreach (var p in props) if (p.Id == id) { prop = p; return true; } prop = default; return false; }

        // Property tables of the built-in shaders the plug-in and the game stand-in ask for by name.
        static (int Queue, Prop[] Props)? Table(string name)
        {
            Vector4 white = new(1, 1, 1, 1), black = new(0, 0, 0, 0), one = new(1, 0, 0, 0), zero = default, half = new(.5f, 0, 0, 0);
            Prop C(string n, Vector4 v) => new(n, ShaderPropertyType.Color, v);
            Prop F(string n, float v) => new(n, ShaderPropertyType.Float, new Vector4(v, 0, 0, 0));
            Prop R(string n, float v) => new(n, ShaderPropertyType.Range, new Vector4(v, 0, 0, 0));
            Prop T(string n) => new(n, ShaderPropertyType.Texture, zero);
            Prop V(string n, Vector4 v) => new(n, ShaderPropertyType.Vector, v);
            Prop I(string n, int v) => new(n, ShaderPropertyType.Int, new Vector4(v, 0, 0, 0));
            Prop[] blend = { F("_Mode", 0), F("_SrcBlend", 1), F("_DstBlend", 0), F("_ZWrite", 1) };
            switch (name)
            {
                case "Standard":
                case "Autodesk Interactive":
                    return (2000, new[] { C("_Color", white), T("_MainTex"), R("_Cutoff", .5f), R("_Glossiness", .5f), R("_GlossMapScale", 1), F("_SmoothnessTextureChannel", 0),
                        R("_Metallic", 0), T("_MetallicGlossMap"), F("_SpecularHighlights", 1), F("_GlossyReflections", 1), F("_BumpScale", 1), T("_BumpMap"),
                        R("_Parallax", .02f), T("_ParallaxMap"), R("_OcclusionStrength", 1), T("_OcclusionMap"), C("_EmissionColor", new Vector4(0, 0, 0, 1)), T("_EmissionMap"),
                        T("_DetailMask"), T("_DetailAlbedoMap"), F("_DetailNormalMapScale", 1), T("_DetailNormalMap"), F("_UVSec", 0), blend[0], blend[1], blend[2], blend[3] });
                case "Legacy Shaders/Diffuse": return (2000, new[] { C("_Color", white), T("_MainTex") });
                case "Unlit/Texture": return (2000, new[] { T("_MainTex") });
                case "Unlit/Transparent": return (3000, new[] { T("_MainTex") });
                case "Unlit/Color": return (2000, new[] { C("_Color", white) });
                case "Sprites/Default":
                    return (3000, new[] { T("_MainTex"), C("_Color", white), F("PixelSnap", 0), C("_RendererColor", white), V("_Flip", new Vector4(1, 1, 1, 1)), T("_AlphaTex"), F("_EnableExternalAlpha", 0) });
                case "UI/Default":
                    return (3000, new[] { T("_MainTex"), C("_Color", white), F("_StencilComp", 8), F("_Stencil", 0), F("_StencilOp", 0), F("_StencilWriteMask", 255),
                        F("_StencilReadMask", 255), F("_ColorMask", 15), F("_UseUIAlphaClip", 0) });
                case "Particles/Standard Unlit":
                    return (3000, new[] { T("_MainTex"), C("_Color", white), R("_Cutoff", .5f), C("_EmissionColor", new Vector4(0, 0, 0, 1)), T("_EmissionMap"), F("_ColorMode", 0),
                        blend[0], blend[1], blend[2], blend[3], F("_Cull", 2), F("_SoftParticlesEnabled", 0) });
                case "Hidden/Internal-Colored":
                    return (2000, new[] { C("_Color", white), F("_SrcBlend", 5), F("_DstBlend", 10), F("_ZWrite", 1), F("_ZTest", 4), F("_Cull", 2), F("_ZBias", 0) });
                case "Skybox/Procedural":
                    return (1000, new[] { F("_SunDisk", 2), R("_SunSize", .04f), R("_SunSizeConvergence", 5), R("_AtmosphereThickness", 1), C("_SkyTint", new Vector4(.5f, .5f, .5f, 1)),
                        C("_GroundColor", new Vector4(.369f, .349f, .341f, 1)), R("_Exposure", 1.3f) });
                case "TextMeshPro/Distance Field":
                case "TextMeshPro/Mobile/Distance Field":
                    return (3000, new[] { C("_FaceColor", white), R("_FaceDilate", 0), C("_OutlineColor", new Vector4(0, 0, 0, 1)), R("_OutlineWidth", 0), T("_MainTex"),
                        F("_TextureWidth", 512), F("_TextureHeight", 512), F("_GradientScale", 5), F("_ScaleX", 1), F("_ScaleY", 1), F("_WeightNormal", 0), F("_WeightBold", .5f),
                        F("_ScaleRatioA", 1), F("_ScaleRatioB", 1), F("_ScaleRatioC", 1) });
                // A character shader for the game stand-in, declaring the appearance properties the plug-in watches.
                case "Stand-in/Character":
                    return (2000, new[] { C("_AlbedoColor", white), T("_AlbedoTex"), C("_ColorOverlay", white), R("_ColorOverlayAmount", 0), C("_EmissionColor", new Vector4(0, 0, 0, 1)),
                        C("_FresnelColor", black), C("_LerpColor", white), R("_LerpColorAmount", 0), R("_Opacity", 1), R("_Alpha", 1), R("_Cutoff", .5f), F("_OffsetX", 0), I("_Variant", 0) });
                default: return null;
            }
        }
    }

    // Values kept by property id; shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, Vector4> Vectors = new();
        internal readonly Dictionary<int, float> Floats = new();
        internal readonly Dictionary<int, int> Ints = new();
        internal readonly Dictionary<int, Texture> Textures = new();
        internal readonly Dictionary<int, Vector4> ScaleOffsets = new();
        internal bool Empty => Vectors.Count + Floats.Count + Ints.Count + Textures.Count + ScaleOffsets.Count == 0;
        internal bool Has(int id) => Vectors.ContainsKey(id) || Floats.ContainsKey(id) || Ints.ContainsKey(id) || Textures.ContainsKey(id);
        internal void Clear() { Vectors.Clear(); Floats.Clear(); Ints.Clear(); Textures.Clear(); ScaleOffsets.Clear(); }
        internal void CopyFrom(PropertyValues o)
        {
            Clear();
            foreach (var p in o.Vectors) Vectors[p.Key] = p.Value; foreach (var p in o.Floats) Floats[p.Key] = p.Value;
            foreach (var p in o.Ints) Ints[p.Key] = p.Value; foreach (var p in o.Textures) Textures[p.Key] = p.Value;
            foreach (var p in o.ScaleOffsets) ScaleOffsets[p.Key] = p.Value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues Values = new();
        public MaterialPropertyBlock() { }
        public bool isEmpty => Values.Empty;
        public void Clear() => Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => Values.CopyFrom(other.Values);
        public bool HasProperty(int nameID) => Values.Has(nameID);
        public void SetColor(int nameID, Color value) => Values.Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetVector(int nameID, Vector4 value) => Values.Vectors[nameID] = value;
        public void SetFloat(int nameID, float value) => Values.Floats[nameID] = value;
        public void SetInteger(int nameID, int value) => Values.Ints[nameID] = value;
        public Color GetColor(int nameID) { var v = GetVector(nameID); return new Color(v.x, v.y, v.z, v.w); }
        public Vector4 GetVector(int nameID) => Values.Vectors.TryGetValue(nameID, out var v) ? v : default;
        public float GetFloat(int nameID) => Values.Floats.TryGetValue(nameID, out var v) ? v : Values.Ints.TryGetValue(nameID, out var i) ? i : 0;
        public int GetInteger(int nameID) => Values.Ints.TryGetValue(nameID, out var v) ? v : Values.Floats.TryGetValue(nameID, out var f) ? (int)f : 0;
        /// <summary>
        /// Nothing in this block sets a texture, so GetTexture always gives null here; Unity's
        /// MaterialPropertyBlock also has SetTexture and overloads that take a property name as a
        /// string.
        /// </summary>
        public Texture GetTexture(int nameID) => Values.Textures.TryGetValue(nameID, out var t) ? t : null;
    }

    public class Material : Object
    {
        PropertyValues values = new();
        Shader shaderRef;
        int queue = -1;
        List<string> keywords = new();

        public Material(Shader shader) { if (shader == null) throw new ArgumentNullException(nameof(shader)); shaderRef = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderRef = source.shaderRef; name = source.name; queue = source.queue; keywords = new List<string>(source.keywords); values.CopyFrom(source.values);
        }

        internal override void OnEngineCloned(Object original)
        {
            var m = (Material)original; values = new PropertyValues(); values.CopyFrom(m.values); keywords = new List<string>(m.keywords);
        }

        public Shader shader { get => shaderRef; set { if (value != null) shaderRef = value; } }
        public int renderQueue { get => queue >= 0 ? queue : shaderRef != null ? shaderRef.Queue : 2000; set => queue = value < -1 ? -1 : value; }
        /// <summary>
        /// Keywords are kept only as this list here; Unity's Material also has EnableKeyword,
        /// DisableKeyword and IsKeywordEnabled, which are absent.
        /// </summary>
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? Array.Empty<string>()); }

        public bool HasProperty(int nameID) => shaderRef != null && shaderRef.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        Vector4 Default(int id) => shaderRef != null && shaderRef.TryDefault(id, out var p) ? p.Default : default;

        public void SetColor(int nameID, Color value) => values.Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) { var v = GetVector(nameID); return new Color(v.x, v.y, v.z, v.w); }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values.Vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => values.Vectors.TryGetValue(nameID, out var v) ? v : Default(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values.Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => values.Floats.TryGetValue(nameID, out var v) ? v : values.Ints.TryGetValue(nameID, out var i) ? i : Default(nameID).x;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInteger(int nameID, int value) => values.Ints[nameID] = value;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public int GetInteger(int nameID) => values.Ints.TryGetValue(nameID, out var v) ? v : values.Floats.TryGetValue(nameID, out var f) ? (int)f : (int)Default(nameID).x;
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values.Textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => values.Textures.TryGetValue(nameID, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        Vector4 ST(int id) => values.ScaleOffsets.TryGetValue(id, out var v) ? v : new Vector4(1, 1, 0, 0);
        public void SetTextureOffset(int nameID, Vector2 value) { var v = ST(nameID); values.ScaleOffsets[nameID] = new Vector4(v.x, v.y, value.x, value.y); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { var v = ST(nameID); values.ScaleOffsets[nameID] = new Vector4(value.x, value.y, v.z, v.w); }
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public Vector2 GetTextureOffset(int nameID) { var v = ST(nameID); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { var v = ST(nameID); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

        /// <summary>
        /// Always the _Color property here; Unity uses the property marked with the MainColor
        /// attribute if the shader has one, and _Color otherwise, and treats mainTexture the same
        /// way with MainTexture and _MainTex.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    }
}

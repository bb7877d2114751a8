// Stand-in for the Unity engine, written for this project: Light, RenderSettings, LightmapSettings, QualitySettings and their enums.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        // ambientLight is Unity's older name for the sky colour: both read and write the same value.
        public static Color ambientSkyColor { get; set; } = new Color(.212f, .227f, .259f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(.114f, .125f, .133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(.047f, .043f, .035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = .01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
    }

    /// <summary>
    /// LightmapData holds nothing in this stub, while Unity's class carries the lightmap colour,
    /// direction and shadow-mask textures for each lightmap slot.
    /// </summary>
    public sealed class LightmapData
    {
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; internal set; } = ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
    }
}

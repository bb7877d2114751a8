// Stand-in for the Unity engine, written for this project: Camera and its enums (nothing is rendered).
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public sealed class Camera : Behaviour
    {
        float? aspectOverride;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19215687f, .3019608f, .4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        // Player settings use forward rendering; an orthographic camera cannot render deferred.
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings
            || (orthographic && renderingPath == RenderingPath.DeferredShading) ? RenderingPath.Forward : renderingPath;
        public bool allowHDR { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float aspect
        {
            get => aspectOverride ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height);
            set => aspectOverride = value;
        }

        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras) if (camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                return FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    .Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => c.depth).ToArray();
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            depth = other.depth; targetTexture = other.targetTexture; renderingPath = other.renderingPath;
            allowHDR = other.allowHDR; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            stereoTargetEye = other.stereoTargetEye; aspectOverride = other.aspectOverride;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Rendering is not rebuilt: a solid-colour camera clears its target texture, nothing else is drawn.
        static bool s_NoRasterizerLogged;
        public void Render()
        {
            if (!s_NoRasterizerLogged) { s_NoRasterizerLogged = true; Debug.LogWarning("Camera.Render: the engine stand-in has no rasterizer; it clears the target to the background colour and draws no geometry or light."); }
            // With no target texture, or with any clear flag other than SolidColor, Render returns
            // without touching anything here, whereas Unity would render to the screen or clear
            // with the skybox or depth.
            if (targetTexture == null || clearFlags != CameraClearFlags.SolidColor) return;
            Color32 c = backgroundColor;
            byte[] pixels = targetTexture.Gpu;
            for (int i = 0; i + 3 < pixels.Length; i += 4) { pixels[i] = c.r; pixels[i + 1] = c.g; pixels[i + 2] = c.b; pixels[i + 3] = c.a; }
        }
    }
}

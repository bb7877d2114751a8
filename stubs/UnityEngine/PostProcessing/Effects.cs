// Stand-in for Unity's post-processing stack v2, written for this project: effect settings (the base, colour grading and bloom).
namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
    }

    /// <summary>
    /// Unity's ColorGrading has many more settings than these, such as grading mode, white balance,
    /// channel mixer and curves.
    /// </summary>
    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter threshold = new FloatParameter { value = 1f };
    }
}

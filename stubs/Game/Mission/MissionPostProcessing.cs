// Stand-in for the game, written for this project: the level camera's post-processing layer and the global volume with colour grading.
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

internal static class MissionPostProcessing
{
    internal static void Attach(GameObject camera)
    {
        var layer = camera.AddComponent<PostProcessLayer>();
        layer.volumeTrigger = camera.transform; layer.volumeLayer = ~0;
        var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
        profile.name = "Level Post Processing";
        var grading = profile.AddSettings<ColorGrading>();
        grading.enabled.Override(true);
        grading.postExposure.Override(0.4f);
        grading.saturation.Override(10f);
        grading.gamma.Override(new Vector4(1f, 0.98f, 0.95f, 0.05f));
        var bloom = profile.AddSettings<Bloom>();
        bloom.enabled.Override(true);
        bloom.intensity.Override(1.5f);
        var volume = new GameObject("Global Volume").AddComponent<PostProcessVolume>();
        volume.isGlobal = true; volume.priority = 1f; volume.sharedProfile = profile;
    }
}

/*
 * Caches, for one set of loaded scenes, the lights and emissive renderers that the game's
 * LightManager lists as switched-on level lights, together with their recorded original intensity
 * and emission color. Refresh clears everything and records the handles of the valid, loaded
 * scenes. It then uses reflection to read the manager's static instance and its propLights and
 * propEmissions collections, keeping only entries whose components sit in those scenes under
 * active parents. EligibleCulledLights reruns Refresh whenever the scene set changes, and the
 * TryOriginal lookups answer only from the cached dictionaries. LogCameraRoles only writes
 * diagnostics.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay;

/// <summary>The only lamps the replayer may legally reenable, proven from REPO's own game-object
/// managers instead of from generic runtime component state.</summary>
internal static class ReplayLightingCapture
{
    /// <summary>
    /// Public and non-public flags let Read reach private fields of game types.
    /// </summary>
    private const BindingFlags InstanceFields = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    private const BindingFlags StaticFields = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// Stores the captured material with the value so that a lookup can reject a different material
    /// on the same renderer.
    /// </summary>
    private struct Emission
    {
        internal Material Material;
        internal Vector4 Value;
    }

    private static readonly Dictionary<Light, float> Intensities = new();
    private static readonly Dictionary<Renderer, Emission> Emissions = new();
    /// <summary>
    /// Each light appears once, in propLights order, because Refresh skips lights already in
    /// Intensities.
    /// </summary>
    private static readonly List<Light> Lamps = new();
    /// <summary>
    /// Holds the handles of the scenes passed to the last Refresh, which SameScenes compares
    /// against.
    /// </summary>
    private static readonly HashSet<int> SceneHandles = new();
    /// <summary>
    /// Separates a cache that was never filled from one refreshed with zero scenes; Clear resets it
    /// so the next EligibleCulledLights call refreshes.
    /// </summary>
    private static bool refreshed;

    /// <summary>Measures list membership, not coordinates. A lamp may be on a wall, ceiling, table, or
    /// outside the level; being outside one camera's worldToCamera volume is not itself under-lighting.</summary>
    internal static int RegisteredLampCount => Lamps.Count;
    internal static int RegisteredEmissionCount => Emissions.Count;

    internal static void LogCameraRoles(Camera view)
    {
        if (Plugin.Instance == null) return;
        Plugin.Instance.LogInfo("LIGHTING CAPTURE actualView=" + CameraDescription(view));
        // Inactive cameras are included, so disabled candidates are logged too.
        foreach (Camera candidate in UnityEngine.Object.FindObjectsByType<Camera>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            bool hasRepoLights = false;
            // Inactive child lights count as well; the first matching name is enough, so the loop
            // breaks there.
            foreach (Light light in candidate.GetComponentsInChildren<Light>(true))
                if (light.name is "Main Light" or "Bottom Light" or "Rim Light" or "Side Light")
                {
                    hasRepoLights = true;
                    break;
                }
            if (hasRepoLights)
                Plugin.Instance.LogInfo("LIGHTING CAPTURE candidate=" + CameraDescription(candidate) +
                                        " isActualView=" + (candidate == view));
        }
    }

    private static string CameraDescription(Camera camera)
    {
        if (camera == null) return "none";
        string path = camera.name;
        // Walks up the parents, so a camera "Cam" under "Player/Rig" yields "Player/Rig/Cam".
        for (Transform parent = camera.transform.parent; parent; parent = parent.parent) path = parent.name + "/" + path;
        return path + " scene=" + camera.gameObject.scene.name +
               " enabled=" + camera.enabled + " active=" + camera.gameObject.activeInHierarchy +
               " target=" + (camera.targetTexture ? camera.targetTexture.name : "screen") +
               " rendering=" + camera.actualRenderingPath + " childLights=" +
               camera.GetComponentsInChildren<Light>(true).Length;
    }

    internal static void Refresh(Scene[] scenes)
    {
        Clear();
        foreach (Scene scene in scenes ?? [])
            if (scene.IsValid() && scene.isLoaded) SceneHandles.Add(scene.handle);
        refreshed = true;
        // With no valid loaded scene nothing can qualify, but refreshed stays true, so an
        // unchanged empty set does not refresh again.
        if (SceneHandles.Count == 0) return;

        // A missing type or field gives null, and Alive also rejects a destroyed Unity object.
        object manager = FindType("LightManager")?.GetField("instance", StaticFields)?.GetValue(null);
        if (!Alive(manager)) return;

        if (Read(manager, "propLights") is System.Collections.IEnumerable lights)
            foreach (object state in lights)
            {
                // For lights only the parent must be active, not the state component itself.
                if (!(state is Component source) || !EligibleComponent(source, false) || !NativeOn(state)) continue;
                // A light is skipped if it is disabled, sits in another scene than its state
                // component, has a non-finite or non-positive intensity, or was already captured.
                if (Read(state, "lightComponent") is not Light light || light == null || !light.enabled ||
                    light.gameObject.scene != source.gameObject.scene || Read(state, "originalIntensity") is not float intensity ||
                    !Finite(intensity) || intensity <= 0f || Intensities.ContainsKey(light)) continue;
                Intensities[light] = intensity;
                Lamps.Add(light);
            }

        if (Read(manager, "propEmissions") is System.Collections.IEnumerable emissions)
            foreach (object state in emissions)
            {
                // Emission entries also require the state component itself to be active in the
                // hierarchy.
                if (!(state is Component source) || !EligibleComponent(source, true) || !NativeOn(state)) continue;
                if (Read(state, "meshRenderer") is not Renderer renderer || renderer == null || !renderer.enabled ||
                    Read(state, "material") is not Material material || material == null ||
                    renderer.gameObject.scene != source.gameObject.scene ||
                    Read(state, "originalEmission") is not Color original) continue;
                Vector4 value = original;
                if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z) || !Finite(value.w)) continue;
                // A later entry for the same renderer overwrites the earlier one.
                Emissions[renderer] = new Emission { Material = material, Value = value };
            }
    }

    internal static List<Light> EligibleCulledLights(Scene[] scenes)
    {
        // The order of the scenes and any invalid or unloaded entries do not trigger a refresh,
        // because only the set of valid handles is compared.
        if (!refreshed || !SameScenes(scenes)) Refresh(scenes);
        // Returns a copy, so callers cannot change the cached list.
        return [.. Lamps];
    }

    internal static bool TryOriginalIntensity(Light light, out float value)
    {
        value = 0f;
        return light != null && Intensities.TryGetValue(light, out value);
    }

    internal static bool TryOriginalEmission(Renderer renderer, Material material, string property, out Vector4 value)
    {
        value = default;
        // Succeeds only for "_EmissionColor", compared ordinally, and only for the exact material
        // that was captured.
        if (renderer == null || material == null || !string.Equals(property, "_EmissionColor", StringComparison.Ordinal) ||
            !Emissions.TryGetValue(renderer, out Emission state) || state.Material == null || state.Material != material) return false;
        value = state.Value;
        return true;
    }

    internal static bool TryOriginalEmission(Renderer renderer, string property, out Vector4 value)
    {
        value = default;
        if (renderer == null) return false;
        Material[] materials = renderer.sharedMaterials;
        // A renderer with two materials returns false, because the capture holds a single material
        // per renderer.
        return materials.Length == 1 && TryOriginalEmission(renderer, materials[0], property, out value);
    }

    internal static void Clear()
    {
        Intensities.Clear();
        Emissions.Clear();
        Lamps.Clear();
        SceneHandles.Clear();
        refreshed = false;
    }

    private static bool EligibleComponent(Component component, bool requireOwnActivity)
    {
        // A root object passes the parent check because it has no parent.
        return component != null && SceneHandles.Contains(component.gameObject.scene.handle) &&
               component.gameObject.scene.isLoaded &&
               (!requireOwnActivity || component.gameObject.activeInHierarchy) &&
               (component.transform.parent == null || component.transform.parent.gameObject.activeInHierarchy);
    }

    private static bool NativeOn(object component) =>
        Read(component, "turnedOff") is bool off && !off && Read(component, "levelLight") is bool level && level;

    private static bool SameScenes(Scene[] scenes)
    {
        var current = new HashSet<int>();
        foreach (Scene scene in scenes ?? [])
            if (scene.IsValid() && scene.isLoaded) current.Add(scene.handle);
        return current.SetEquals(SceneHandles);
    }

    private static Type FindType(string name)
    {
        // Returns the first assembly's type whose full name equals the given string exactly.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (assembly.GetType(name, false) is { } type) return type;
        return null;
    }

    /// <summary>
    /// A non-Unity object counts as alive when it is non-null; Unity objects use Unity's equality,
    /// so destroyed ones count as dead.
    /// </summary>
    private static bool Alive(object value) => value is not null and not UnityEngine.Object || value as UnityEngine.Object != null;

    private static object Read(object value, string field)
    {
        if (!Alive(value)) return null;
        // DeclaredOnly plus the walk up the base types finds private fields declared on base
        // classes; the most derived declaration wins.
        for (Type type = value.GetType(); type != null; type = type.BaseType)
            if (type.GetField(field, InstanceFields | BindingFlags.DeclaredOnly) is { } info) return info.GetValue(value);
        return null;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

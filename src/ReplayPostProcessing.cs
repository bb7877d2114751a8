namespace RepoReplay;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Reads the game's post-processing stack (UnityEngine.Rendering.PostProcessing, found by name like
/// every other game type) into flat values, and rebuilds it on the replay camera from cloned
/// effect settings in a volume of its own, so the game's profiles are never touched.
/// </summary>
internal sealed class ReplayPostProcessing
{
    /// <summary>
    /// One effect parameter. Kind is the parameter's value type: 0 float, 1 int, 2 bool, 3 enum,
    /// 4 Color, 5 Vector2/3/4; Number holds the value in x (or the components in x..w).
    /// </summary>
    internal sealed class Value
    {
        public string Effect = "", Field = "";
        public int Kind;
        public Vector4 Number;
        public bool Override;
    }

    private const string Package = "UnityEngine.Rendering.PostProcessing";
    // The archive accepts at most 512 values.
    private const int MaxValues = 512;
    private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
    private static readonly Dictionary<Type, Dictionary<string, Vector4>> defaults = new Dictionary<Type, Dictionary<string, Vector4>>();

    // Cloned effect settings; LightingSelfTest reads this field by name.
    private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    private UnityEngine.Object profile;
    private Component layer;
    private bool addedLayer;
    private object previousMask, previousTrigger;
    private GameObject volume;

    internal int EffectCount => owned.Count;

    /// <summary>
    /// The values the main camera's post-processing layer currently blends from its global
    /// volumes. Empty (never null) without a camera, layer or volume.
    /// </summary>
    internal static List<Value> Capture() => Effective(LayerOf(Camera.main));

    /// <summary>
    /// Gives the replay camera a post-processing layer and a global volume on a layer of its own,
    /// whose profile holds new effect settings carrying the values (or, when none are given, the
    /// source camera's current values). Returns null when the package, the layer's resources or
    /// any effect is unavailable.
    /// </summary>
    internal static ReplayPostProcessing Attach(Camera source, Camera replayCamera, List<Value> values)
    {
        Type layerType = Find("PostProcessLayer"), volumeType = Find("PostProcessVolume"),
            profileType = Find("PostProcessProfile"), resourcesType = Find("PostProcessResources");
        if (replayCamera == null || layerType == null || volumeType == null || profileType == null || resourcesType == null) return null;
        var sourceLayer = LayerOf(source);
        var resources = sourceLayer == null ? null : Read(sourceLayer, "m_Resources") as UnityEngine.Object;
        if (resources == null) resources = Resources.FindObjectsOfTypeAll(resourcesType).FirstOrDefault(x => x != null);
        if (resources == null) return null;
        if (values == null || values.Count == 0) values = Effective(sourceLayer);
        // The game's own settings of each effect type supply parameters that are not archived
        // (textures, curves); the clones copy them before the recorded values are applied.
        var live = new Dictionary<Type, UnityEngine.Object>();
        foreach (var entry in Volumes(sourceLayer))
            foreach (var settings in Settings(entry.Profile)) live[settings.GetType()] = settings;
        var result = new ReplayPostProcessing();
        var profile = ScriptableObject.CreateInstance(profileType);
        profile.name = "Replay post-processing";
        result.profile = profile;
        var list = (IList)Read(profile, "settings");
        foreach (var group in values.Where(x => x != null).GroupBy(x => x.Effect))
        {
            var type = SettingsType(group.Key);
            if (type == null) continue;
            var clone = ScriptableObject.CreateInstance(type);
            clone.name = "Replay " + group.Key;
            if (live.TryGetValue(type, out var original))
                foreach (var field in Parameters(type))
                    if (field.GetValue(original) is { } from && field.GetValue(clone) is { } to)
                    { Write(to, "value", Read(from, "value")); Write(to, "overrideState", Read(from, "overrideState")); }
            foreach (var value in group)
            {
                var field = type.GetField(value.Field ?? "", BindingFlags.Instance | BindingFlags.Public);
                var valueType = field == null ? null : ValueType(field.FieldType);
                if (valueType == null || KindOf(valueType) != value.Kind || !Finite(value.Number)) continue;
                var parameter = field.GetValue(clone) ?? Activator.CreateInstance(field.FieldType);
                Write(parameter, "value", Unpack(valueType, value.Number));
                Write(parameter, "overrideState", value.Override);
                field.SetValue(clone, parameter);
            }
            Write(clone, "active", true);
            list.Add(clone);
            result.owned.Add(clone);
        }
        if (result.owned.Count == 0) { result.Dispose(); return null; }
        result.volume = new GameObject("RepoReplay.PostProcessing");
        result.volume.transform.SetParent(replayCamera.transform, false);
        result.volume.layer = IsolatedLayer(sourceLayer, volumeType);
        var replayVolume = result.volume.AddComponent(volumeType);
        Write(replayVolume, "isGlobal", true);
        Write(replayVolume, "weight", 1f);
        Write(replayVolume, "sharedProfile", profile);
        result.layer = replayCamera.GetComponent(layerType);
        result.addedLayer = result.layer == null;
        if (result.addedLayer) result.layer = replayCamera.gameObject.AddComponent(layerType);
        else { result.previousMask = Read(result.layer, "volumeLayer"); result.previousTrigger = Read(result.layer, "volumeTrigger"); }
        // Plain settings of the game's layer (anti-aliasing mode and the like) carry over; the
        // volume filter and trigger are the replay's own.
        if (sourceLayer != null)
            foreach (var field in layerType.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if ((field.FieldType.IsPrimitive || field.FieldType.IsEnum) && !field.IsInitOnly) field.SetValue(result.layer, field.GetValue(sourceLayer));
        Write(result.layer, "volumeLayer", (LayerMask)(1 << result.volume.layer));
        Write(result.layer, "volumeTrigger", replayCamera.transform);
        layerType.GetMethod("Init", new[] { resourcesType })?.Invoke(result.layer, new object[] { resources });
        return result;
    }

    /// <summary>
    /// Starts temporal effects over after a jump in time.
    /// </summary>
    internal void ResetHistory()
    {
        if (layer != null) layer.GetType().GetMethod("ResetHistory", Type.EmptyTypes)?.Invoke(layer, null);
    }

    internal void Dispose()
    {
        if (layer != null)
        {
            if (addedLayer) UnityEngine.Object.Destroy(layer);
            else { Write(layer, "volumeLayer", previousMask); Write(layer, "volumeTrigger", previousTrigger); }
        }
        if (volume != null) UnityEngine.Object.Destroy(volume);
        foreach (var clone in owned) if (clone != null) UnityEngine.Object.Destroy(clone);
        if (profile != null) UnityEngine.Object.Destroy(profile);
        owned.Clear(); layer = null; volume = null; profile = null;
    }

    private static Component LayerOf(Camera camera)
    {
        var type = Find("PostProcessLayer");
        return camera == null || type == null ? null : camera.GetComponent(type);
    }

    /// <summary>
    /// The layer's enabled, active, global volumes with a profile and a weight, on a layer its mask
    /// accepts, lowest priority first (the order the stack blends them in). The replay's own
    /// volumes are private views and never count.
    /// </summary>
    private static List<(UnityEngine.Object Profile, float Weight)> Volumes(Component layer)
    {
        var result = new List<(UnityEngine.Object Profile, float Weight, float Priority)>();
        var type = Find("PostProcessVolume");
        if (layer == null || type == null || layer is Behaviour { enabled: false }) return new List<(UnityEngine.Object, float)>();
        int mask = Mask(Read(layer, "volumeLayer"));
        foreach (var found in UnityEngine.Object.FindObjectsByType(type, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (found is not Behaviour candidate || !candidate.enabled || !candidate.gameObject.activeInHierarchy ||
                (mask & (1 << candidate.gameObject.layer)) == 0 || ReplayPresentation.PrivateView(candidate.transform) ||
                !(Read(candidate, "isGlobal") is true) || Read(candidate, "sharedProfile") is not UnityEngine.Object profile || profile == null) continue;
            float weight = Mathf.Clamp01(Read(candidate, "weight") as float? ?? 1f);
            if (weight > 0) result.Add((profile, weight, Read(candidate, "priority") as float? ?? 0f));
        }
        return result.OrderBy(x => x.Priority).Select(x => (x.Profile, x.Weight)).ToList();
    }

    private static IEnumerable<UnityEngine.Object> Settings(UnityEngine.Object profile) =>
        (Read(profile, "settings") as IEnumerable)?.OfType<UnityEngine.Object>().Where(x => x != null && Read(x, "active") as bool? != false)
        ?? Enumerable.Empty<UnityEngine.Object>();

    /// <summary>
    /// Blends like the stack does: every parameter starts at its default, and each volume's
    /// overridden parameters move it towards the volume's value by the volume's weight.
    /// </summary>
    private static List<Value> Effective(Component layer)
    {
        var values = new List<Value>();
        var index = new Dictionary<string, Value>();
        foreach (var (profile, weight) in Volumes(layer))
            foreach (var settings in Settings(profile))
            {
                var effect = settings.GetType();
                foreach (var field in Parameters(effect))
                {
                    if (field.GetValue(settings) is not { } parameter) continue;
                    int kind = KindOf(ValueType(field.FieldType));
                    if (kind < 0) continue;
                    if (!index.TryGetValue(effect.Name + "." + field.Name, out var value))
                    {
                        if (values.Count >= MaxValues) continue;
                        value = new Value { Effect = effect.Name, Field = field.Name, Kind = kind, Number = Default(effect, field.Name) };
                        index[effect.Name + "." + field.Name] = value;
                        values.Add(value);
                    }
                    if (Read(parameter, "overrideState") is not true) continue;
                    value.Number = Blend(kind, value.Number, Pack(Read(parameter, "value")), weight);
                    value.Override = true;
                }
            }
        values.RemoveAll(x => !Finite(x.Number));
        return values;
    }

    private static Vector4 Default(Type effect, string field)
    {
        if (!defaults.TryGetValue(effect, out var table))
        {
            table = new Dictionary<string, Vector4>();
            var instance = ScriptableObject.CreateInstance(effect);
            try
            {
                foreach (var parameter in Parameters(effect))
                    if (parameter.GetValue(instance) is { } p) table[parameter.Name] = Pack(Read(p, "value"));
            }
            finally { UnityEngine.Object.DestroyImmediate(instance); }
            defaults[effect] = table;
        }
        return table.TryGetValue(field, out var number) ? number : Vector4.zero;
    }

    /// <summary>
    /// Public parameter fields, base class first, each class in declaration order.
    /// </summary>
    private static IEnumerable<FieldInfo> Parameters(Type effect)
    {
        var chain = new List<Type>();
        for (var type = effect; type != null && type != typeof(ScriptableObject); type = type.BaseType) chain.Insert(0, type);
        return chain.SelectMany(type => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .OrderBy(field => field.MetadataToken)).Where(field => ValueType(field.FieldType) != null);
    }

    /// <summary>
    /// T of a ParameterOverride&lt;T&gt; type, or null for any other type.
    /// </summary>
    private static Type ValueType(Type parameter)
    {
        for (var type = parameter; type != null; type = type.BaseType)
            if (type.IsGenericType && type.Namespace == Package && type.Name == "ParameterOverride`1") return type.GetGenericArguments()[0];
        return null;
    }

    private static int KindOf(Type type) =>
        type == null ? -1 : type == typeof(float) ? 0 : type == typeof(int) ? 1 : type == typeof(bool) ? 2 : type.IsEnum ? 3 :
        type == typeof(Color) ? 4 : type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) ? 5 : -1;

    private static Vector4 Pack(object value) => value switch
    {
        float f => new Vector4(f, 0, 0, 0),
        int i => new Vector4(i, 0, 0, 0),
        bool b => new Vector4(b ? 1 : 0, 0, 0, 0),
        Enum e => new Vector4(Convert.ToInt32(e), 0, 0, 0),
        Color c => new Vector4(c.r, c.g, c.b, c.a),
        Vector2 v => new Vector4(v.x, v.y, 0, 0),
        Vector3 v => new Vector4(v.x, v.y, v.z, 0),
        Vector4 v => v,
        _ => Vector4.zero
    };

    private static object Unpack(Type type, Vector4 n) =>
        type == typeof(float) ? n.x : type == typeof(int) ? (int)Math.Round(n.x) : type == typeof(bool) ? n.x != 0 :
        type.IsEnum ? Enum.ToObject(type, (int)Math.Round(n.x)) : type == typeof(Color) ? new Color(n.x, n.y, n.z, n.w) :
        type == typeof(Vector2) ? new Vector2(n.x, n.y) : type == typeof(Vector3) ? new Vector3(n.x, n.y, n.z) : (object)n;

    /// <summary>
    /// Floats, colours and vectors interpolate, integers interpolate and truncate, and booleans and
    /// enums switch as soon as the weight is above zero.
    /// </summary>
    private static Vector4 Blend(int kind, Vector4 from, Vector4 to, float t) =>
        kind == 0 || kind >= 4 ? from + (to - from) * t :
        kind == 1 ? new Vector4((int)(from.x + (to.x - from.x) * t), 0, 0, 0) : t > 0 ? to : from;

    private static bool Finite(Vector4 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z) && float.IsFinite(v.w);

    private static int Mask(object value) => value is LayerMask mask ? mask.value : value is int bits ? bits : 0;

    /// <summary>
    /// The highest layer that neither holds a volume nor is blended by the game's layer; failing
    /// that, the highest layer without a volume; failing that, 31.
    /// </summary>
    private static int IsolatedLayer(Component sourceLayer, Type volumeType)
    {
        int volumes = 0;
        foreach (var found in UnityEngine.Object.FindObjectsByType(volumeType, FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (found is Component component) volumes |= 1 << component.gameObject.layer;
        foreach (int used in new[] { volumes | (sourceLayer == null ? 0 : Mask(Read(sourceLayer, "volumeLayer"))), volumes })
            for (int candidate = 31; candidate > 0; candidate--)
                if ((used & (1 << candidate)) == 0) return candidate;
        return 31;
    }

    /// <summary>
    /// An effect settings type by its simple name, in the package or in any loaded assembly.
    /// </summary>
    private static Type SettingsType(string name)
    {
        var settings = Find("PostProcessEffectSettings");
        if (settings == null || string.IsNullOrEmpty(name)) return null;
        if (types.TryGetValue("effect:" + name, out var known)) return known;
        var type = settings.Assembly.GetType(Package + "." + name, false);
        if (type == null || !settings.IsAssignableFrom(type) || type.IsAbstract)
            type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Loadable)
                .FirstOrDefault(x => x.Name == name && settings.IsAssignableFrom(x) && !x.IsAbstract);
        if (type != null) types["effect:" + name] = type;
        return type;
    }

    private static Type Find(string name)
    {
        if (types.TryGetValue(name, out var known)) return known;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(Package + "." + name, false);
            if (type != null) return types[name] = type;
        }
        return null;
    }

    private static IEnumerable<Type> Loadable(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(x => x != null); }
    }

    private static FieldInfo Field(Type type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null) return field;
        }
        return null;
    }

    private static object Read(object target, string name) => target == null ? null : Field(target.GetType(), name)?.GetValue(target);

    private static void Write(object target, string name, object value)
    {
        var field = target == null ? null : Field(target.GetType(), name);
        if (field != null && (value == null ? !field.FieldType.IsValueType : field.FieldType.IsInstanceOfType(value))) field.SetValue(target, value);
    }
}

/*
 * Reads live game state through reflection on type and member names found at runtime, so no
 * compile-time reference to game types is needed. GameType caches resolved types, Singleton reads
 * static instance fields, and Read walks a class hierarchy for fields or properties; the queries
 * here are built on these three. Scene checks decide whether a playable level is active,
 * CaptureHeader snapshots level modules into a replay header, and FindCandidates gathers
 * non-overlapping transform roots to track. Prefab templates and resource paths sit in two shared
 * dictionaries that RefreshAssets fills from the run manager's pools and level definitions, and
 * that GetResourcePath and ResolveTemplate read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay;

internal static class GameIntegration
{
    /// <summary>
    /// Resolved types keyed by simple name; only successful lookups are stored, so a name that
    /// never resolves is searched across all assemblies on every call.
    /// </summary>
    private static readonly Dictionary<string, Type> Types = new();
    /// <summary>
    /// Holds each template twice when a path is known, once under the cleaned prefab name and once
    /// under its resource path, so ResolveTemplate can hit either key.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Templates = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a cleaned prefab name to its path; bundle assets use the "bundle:name|asset" form that
    /// LoadAssetPath parses.
    /// </summary>
    private static readonly Dictionary<string, string> ResourcePaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts far in the past so the first unforced RefreshAssets call always scans.
    /// </summary>
    private static float lastAssetScan = -100f;
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Falls back to (0, 3000, 0) when the asset manager or its field cannot be read.
    /// </summary>
    internal static Vector3 PhysicsDisabledPosition()
    {
        var manager = Singleton("AssetManager", "instance");
        return Read(manager, "physDisabledPosition")
            is Vector3 value ? value : new Vector3(0.0f, 3000.0f, 0.0f);
    }

    /// <summary>
    /// Unity equality on both level objects means a missing or destroyed level yields false rather
    /// than a match of two nulls.
    /// </summary>
    internal static bool IsMainMenu()
    {
        var run = Singleton("RunManager", "instance");
        if (run == null) return false;
        var scene = Read(run, "levelCurrent") as UnityEngine.Object;
        var menu = Read(run, "levelMainMenu") as UnityEngine.Object;
        return scene && menu && scene == menu;
    }

    /// <summary>
    /// Ready requires finished generation and a current level. When the static RunIsLevel helper
    /// exists it decides alone; otherwise the level is rejected if it equals any listed menu,
    /// lobby, tutorial, recording or splash level, or appears in the shop or arena collections.
    /// </summary>
    internal static bool IsMatchReady()
    {
        var run = Singleton("RunManager", "instance");
        var generator = Singleton("LevelGenerator", "Instance");
        if (run == null || generator == null
            || Read(generator, "Generated") is not bool generated || !generated)
            return false;
        var scene = Read(run, "levelCurrent") as UnityEngine.Object;
        if (!scene) return false;
        var semiFunc = GameType("SemiFunc");
        var isLevel = semiFunc?.GetMethod("RunIsLevel",
            BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        // Exceptions thrown inside the helper arrive wrapped in TargetInvocationException and are
        // treated as not ready.
        if (isLevel != null)
            try { return (bool)isLevel.Invoke(null, null); }
            catch (TargetInvocationException) { return false; }
        foreach (var name in new[] { "levelMainMenu", "levelLobby", "levelLobbyMenu",
            "levelTutorial", "levelRecording", "levelSplashScreen" })
            if (scene == Read(run, name) as UnityEngine.Object) return false;
        // These fields are read as collections, so each element is compared rather than the field
        // itself.
        foreach (var name in new[] { "levelShop", "levelArena" })
            if (Read(run, name) is IEnumerable collection)
                foreach (var item in collection)
                    if (scene == item as UnityEngine.Object) return false;
        return true;
    }

    /// <summary>
    /// Forces a full asset scan first so each room's resource path comes from fresh data.
    /// </summary>
    internal static ReplayHeader CaptureHeader(int tickRate)
    {
        RefreshAssets(true);
        var director = Singleton("GameDirector", "instance");
        var header = new ReplayHeader
        {
            SceneName = SceneManager.GetActiveScene().name,
            GameVersion = Application.version,
            GameBuild = Application.buildGUID,
            Seed = Read(director, "Seed") is int seed ? seed : 0,
            TickRate = tickRate,
        };
        var moduleType = GameType("Module");
        if (moduleType == null) return header;
        // FindObjectsOfTypeAll also returns prefab assets and objects in other scenes; IsRuntime
        // keeps only live objects of the active scene.
        var modules = Resources.FindObjectsOfTypeAll(moduleType);
        for (var i = 0; i < modules.Length; i++)
        {
            if (modules[i] is not Component component || !IsRuntime(component)) continue;
            var item = component.transform;
            header.Rooms.Add(new RoomRecord
            {
                Name = CleanName(component.gameObject.name),
                ResourcePath = GetResourcePath(component.gameObject),
                Position = ToVec(item.position),
                Rotation = ToQuat(item.rotation),
                Scale = ToVec(item.lossyScale),
            });
        }
        // Sorting on name, X and Z joined into one string makes room order independent of
        // discovery order; the comparison is textual, so an X of 10 sorts before an X of 9.
        header.Rooms.Sort((a, b) => string.CompareOrdinal(
            a.Name + ":" + a.Position.X + ":" + a.Position.Z,
            b.Name + ":" + b.Position.X + ":" + b.Position.Z));
        return header;
    }

    /// <summary>
    /// Types are added in priority order and a root already offered is skipped, so players come
    /// before enemies, enemies before doors, and bare rigidbodies are picked up last as physics.
    /// With resolveTemplates set, the asset cache is refreshed first and, afterwards, every prefab
    /// asset whose cleaned name matches a selected root is remembered as a template with no path.
    /// </summary>
    internal static List<TrackedCandidate> FindCandidates(bool resolveTemplates = true)
    {
        if (resolveTemplates) RefreshAssets(false);
        var selected = new List<TrackedCandidate>();
        // Instance IDs of every root offered so far, shared by all AddType and AddCandidate calls
        // in this pass.
        var seen = new HashSet<int>();
        AddType(selected, seen, "PlayerAvatar", EntityKind.Player);
        AddType(selected, seen, "EnemyParent", EntityKind.Enemy);
        AddType(selected, seen, "Enemy", EntityKind.Enemy);
        AddType(selected, seen, "PhysGrabHinge", EntityKind.Door);
        foreach (var name in new[] { "TruckDoor", "ShopKeycardDoor", "TutorialDoor", "DoorTrap" })
            AddType(selected, seen, name, EntityKind.Door);
        AddType(selected, seen, "ValuableObject", EntityKind.Physics);
        AddType(selected, seen, "PhysGrabObject", EntityKind.Physics);
        foreach (var body in UnityEngine.Object.FindObjectsByType<Rigidbody>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (IsRuntime(body)) AddCandidate(selected, seen, body.transform, EntityKind.Physics);
        foreach (var name in new[] { "Interaction", "ExtractionPoint" })
            AddType(selected, seen, name, EntityKind.Interactive);
        if (!resolveTemplates) return selected;
        // Roots may have been destroyed since selection; the implicit bool check drops them.
        var wanted = new HashSet<string>(selected.Where(candidate => candidate.Root)
            .Select(candidate => CleanName(candidate.Root.name)), StringComparer.Ordinal);
        var prefabs = Resources.FindObjectsOfTypeAll<GameObject>();
        for (var i = 0; i < prefabs.Length; i++)
        {
            var prefab = prefabs[i];
            // A prefab asset has no valid scene, which separates it from scene instances carrying
            // the same name.
            if (prefab && !prefab.scene.IsValid()
                && wanted.Contains(CleanName(prefab.name)))
                Remember(CleanName(prefab.name), string.Empty, prefab);
        }
        return selected;
    }

    /// <summary>
    /// Names that do not resolve to a Component type are skipped; player avatars are redirected to
    /// a possibly wider root.
    /// </summary>
    private static void AddType(List<TrackedCandidate> selected, HashSet<int> seen,
        string typeName, EntityKind kind)
    {
        var type = GameType(typeName);
        if (type == null || !typeof(Component).IsAssignableFrom(type)) return;
        foreach (var instance in UnityEngine.Object.FindObjectsByType(type,
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (instance is not Component component || !IsRuntime(component)) continue;
            var root = typeName == "PlayerAvatar"
                ? PlayerRecordingRoot(component) : component.transform;
            AddCandidate(selected, seen, root, kind);
        }
    }

    /// <summary>
    /// If the avatar's visuals sit outside its hierarchy, walks up to three ancestors of the
    /// avatar; the first one that the visuals reach within three parent steps is returned only if
    /// it holds exactly this avatar and no level module, otherwise the avatar itself is used.
    /// Example: avatar A and visuals V both directly under G; scan 1 tests G, V reaches it in one
    /// step, G holds only A, so G is returned.
    /// </summary>
    private static Transform PlayerRecordingRoot(Component avatar)
    {
        var selected = avatar.transform;
        if (Read(avatar, "playerAvatarVisuals") is not Component visuals || !IsRuntime(visuals)
            || visuals.gameObject.scene != avatar.gameObject.scene)
            return selected;
        var visualTransform = visuals.transform;
        // Visuals already inside the avatar hierarchy are recorded along with it.
        if (visualTransform.IsChildOf(selected)) return selected;
        const int maxAvatarGroupScans = 3;
        const int maxVisualDepth = 3;
        const int maxNodesPerSubtree = int.MaxValue;
        var avatarType = GameType("PlayerAvatar");
        if (avatarType == null) return selected;
        var ancestor = selected.parent;
        for (var scans = 1; ancestor != null && scans <= maxAvatarGroupScans;
            scans++, ancestor = ancestor.parent)
        {
            var offset = 0;
            var up = visualTransform;
            // Stops after four steps, so an offset above three means the ancestor is too far from
            // the visuals.
            while (up != null && up != ancestor && offset <= maxVisualDepth)
            {
                up = up.parent;
                offset++;
            }
            // This ancestor is not reachable from the visuals within range; try the next one up.
            if (up != ancestor || offset > maxVisualDepth) continue;
            var avatars = ancestor.GetComponentsInChildren(avatarType, true);
            var moduleType = GameType("Module");
            var holdsModule = moduleType != null && ancestor.GetComponentInChildren(moduleType, true)
                != null;
            if (avatars.Length == 1 && avatars[0] == avatar && !holdsModule
                && ancestor.GetComponentsInChildren<Transform>(true).Length
                    <= maxNodesPerSubtree)
                return ancestor;
            // The first reachable ancestor decides; a group shared with other avatars or holding a
            // module falls back to the avatar.
            return selected;
        }
        return selected;
    }

    /// <summary>
    /// Rejects null roots, names containing "Menu" in any case, roots already offered and roots
    /// nested under an existing candidate. A new root evicts candidates nested beneath it, so the
    /// list keeps only outermost roots.
    /// </summary>
    private static void AddCandidate(
        List<TrackedCandidate> selected, HashSet<int> seen, Transform root, EntityKind kind)
    {
        if (!root || root.name.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0
            || !seen.Add(root.GetInstanceID())) return;
        foreach (var existing in selected)
            if (existing.Root && root.IsChildOf(existing.Root)) return;
        const int maxNodesPerRoot = int.MaxValue;
        // The buffer is a shared static reused by every call, so it must be cleared first.
        candidateNodes.Clear();
        root.GetComponentsInChildren(true, candidateNodes);
        if (candidateNodes.Count > maxNodesPerRoot) return;
        selected.RemoveAll(candidate => candidate.Root && candidate.Root.IsChildOf(root));
        selected.Add(new TrackedCandidate(root, kind));
    }

    private static readonly List<Transform> candidateNodes = new();

    /// <summary>
    /// Live means not destroyed, in a valid and loaded scene that is the active scene, and not in a
    /// scene whose name starts with RepoReplay.
    /// </summary>
    private static bool IsRuntime(Component component)
        => component && component.gameObject.scene.IsValid()
            && component.gameObject.scene.isLoaded
            && component.gameObject.scene == SceneManager.GetActiveScene()
            && !component.gameObject.scene.name.StartsWith("RepoReplay", StringComparison.Ordinal);

    internal static UnityEngine.SceneManagement.Scene[] MissionScenes()
        => new[] { SceneManager.GetActiveScene() };

    /// <summary>
    /// Returns the cached path for the cleaned name or empty. With resolveTemplate set it may
    /// refresh the cache and, for a found path, loads and caches the template as a side effect.
    /// </summary>
    internal static string GetResourcePath(GameObject instance, bool resolveTemplate = true)
    {
        if (!instance) return string.Empty;
        if (resolveTemplate) RefreshAssets(false);
        var name = CleanName(instance.name);
        if (!ResourcePaths.TryGetValue(name, out var path)) path = string.Empty;
        if (resolveTemplate && !string.IsNullOrEmpty(path)) ResolveTemplate(name, path);
        return path;
    }

    /// <summary>
    /// Lookup order: cached template by path, load by path, cached by name, forced refresh then
    /// name again, and finally a scan of loaded prefab assets by cleaned name; null when all fail.
    /// Destroyed cache entries fail the bool check and fall through to reloading.
    /// </summary>
    internal static GameObject ResolveTemplate(string name, string resourcePath)
    {
        name = CleanName(name);
        if (!string.IsNullOrEmpty(resourcePath)
            && Templates.TryGetValue(resourcePath, out var cached) && cached) return cached;
        if (!string.IsNullOrEmpty(resourcePath))
        {
            var loaded = LoadAssetPath(resourcePath);
            if (loaded)
            {
                Remember(name, resourcePath, loaded);
                return loaded;
            }
        }
        if (Templates.TryGetValue(name, out cached) && cached) return cached;
        RefreshAssets(true);
        if (Templates.TryGetValue(name, out cached) && cached) return cached;
        var prefabs = Resources.FindObjectsOfTypeAll<GameObject>();
        for (var i = 0; i < prefabs.Length; i++)
            if (prefabs[i] && !prefabs[i].scene.IsValid()
                && CleanName(prefabs[i].name) == name)
            { Remember(name, string.Empty, prefabs[i]); return prefabs[i]; }
        return null;
    }

    /// <summary>
    /// Unforced calls within three real-time seconds of the last scan do nothing. Pools are
    /// recorded first, then every run manager field typed Level or generic over Level is collected,
    /// and prefab references are taken from each definition's fields, directly or inside
    /// collections.
    /// </summary>
    private static void RefreshAssets(bool force)
    {
        if (!force && Time.realtimeSinceStartup - lastAssetScan < 3.0f) return;
        // The timestamp is set before the run manager check, so a failed scan still waits out the
        // interval.
        lastAssetScan = Time.realtimeSinceStartup;
        var run = Singleton("RunManager", "instance");
        if (run == null) return;
        RememberPool(Read(run, "singleplayerPool") as IDictionary);
        // Read returns null for a null target, so a missing multiplayer pool just yields a null
        // dictionary that RememberPool ignores.
        RememberPool(Read(Read(run, "multiplayerPool"), "ResourceCache") as IDictionary);
        var definitions = new List<object>();
        foreach (var field in run.GetType().GetFields(Fields))
            if (field.FieldType.Name == "Level")
                definitions.Add(field.GetValue(run));
            else if (field.FieldType.IsGenericType && field.FieldType.GetGenericArguments()
                .Any(type => type.Name == "Level") && field.GetValue(run) is IEnumerable levels)
                foreach (var level in levels) definitions.Add(level);
        foreach (var definition in definitions)
        {
            // Skips null entries and destroyed Unity objects.
            if (definition == null || definition is UnityEngine.Object unityObject && !unityObject) continue;
            foreach (var field in definition.GetType().GetFields(Fields))
            {
                var value = field.GetValue(definition);
                if (value == null) continue;
                if (IsPrefabRef(value.GetType())) RememberPrefabRef(value);
                else if (value is IEnumerable enumerable && value is not string)
                    foreach (var item in enumerable)
                        if (item != null && IsPrefabRef(item.GetType())) RememberPrefabRef(item);
            }
        }
    }

    /// <summary>
    /// Non-string keys give an empty path, so such prefabs are cached by name only.
    /// </summary>
    private static void RememberPool(IDictionary pool)
    {
        if (pool == null) return;
        foreach (DictionaryEntry entry in pool)
            if (entry.Value is GameObject prefab && prefab && !prefab.scene.IsValid())
                Remember(CleanName(prefab.name), entry.Key as string ?? string.Empty, prefab);
    }

    /// <summary>
    /// Matches anywhere in the base chain, including the generic definition whose name carries the
    /// arity suffix.
    /// </summary>
    private static bool IsPrefabRef(Type type)
    {
        for (var scan = type; scan != null; scan = scan.BaseType)
            if (scan.Name == "PrefabRef" || scan.Name == "PrefabRef`1") return true;
        return false;
    }

    /// <summary>
    /// Fills ResourcePaths only and loads nothing; a missing path or name records nothing.
    /// Bundle-backed references get "bundle:" plus bundle name, "|", then the lower-case
    /// resourcePath member when present, else ResourcePath; bundle "levels" with asset "Rooms/Hall"
    /// gives "bundle:levels|Rooms/Hall".
    /// </summary>
    private static void RememberPrefabRef(object reference)
    {
        var name = Read(reference, "PrefabName") as string;
        var path = Read(reference, "ResourcePath") as string;
        var bundle = Read(reference, "Bundle") as AssetBundle;
        if (string.IsNullOrEmpty(path)) return;
        if (bundle)
        {
            var assetPath = Read(reference, "resourcePath") as string;
            path = "bundle:" + bundle.name + "|" + (assetPath ?? path);
        }
        if (!string.IsNullOrEmpty(name)) ResourcePaths[CleanName(name)] = path;
    }

    /// <summary>
    /// Index 7 is the length of "bundle:"; for "bundle:levels|Rooms/Hall" the separator is at 13,
    /// giving bundle "levels" and asset "Rooms/Hall". Only already-loaded bundles are searched and
    /// the first name match is used; other paths go to Resources.Load.
    /// </summary>
    private static GameObject LoadAssetPath(string path)
    {
        if (path.StartsWith("bundle:", StringComparison.Ordinal))
        {
            var separator = path.IndexOf('|', 7);
            if (separator < 0) return null;
            var bundleName = path.Substring(7, separator - 7);
            var assetName = path[(separator + 1)..];
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
                if (bundle && bundle.name == bundleName)
                    return bundle.LoadAsset<GameObject>(assetName);
            return null;
        }
        return Resources.Load<GameObject>(path);
    }

    /// <summary>
    /// Caches by name and, when a path is given, also by path, recording name to path so later
    /// GetResourcePath calls find it.
    /// </summary>
    private static void Remember(string name, string path, GameObject prefab)
    {
        if (!prefab) return;
        if (!string.IsNullOrEmpty(name)) Templates[name] = prefab;
        if (!string.IsNullOrEmpty(path))
        { Templates[path] = prefab; ResourcePaths[name] = path; }
    }

    /// <summary>
    /// Assembly.GetType needs a full name, so these unqualified names only match types in the
    /// global namespace.
    /// </summary>
    private static Type GameType(string name)
    {
        if (Types.TryGetValue(name, out var value)) return value;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            value = assembly.GetType(name, false);
            if (value != null) { Types[name] = value; return value; }
        }
        return null;
    }

    /// <summary>
    /// Yields null when either the type or the static field is missing; properties are not
    /// consulted.
    /// </summary>
    private static object Singleton(string typeName, string fieldName)
        => GameType(typeName) is { } type
            ? type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
            : null;

    /// <summary>
    /// Checks declared field, then parameterless property, at each level from the runtime type
    /// upward, so private members of base classes are found. Null or destroyed targets give null,
    /// which lets calls chain as in Read(Read(...)).
    /// </summary>
    private static object Read(object target, string name)
    {
        if (target == null || target is UnityEngine.Object obj && !obj) return null;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(target);
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
        }
        return null;
    }

    /// <summary>
    /// Removes every "(Clone)" and trims, so "Door(Clone)" and "Door (Clone)" both become "Door";
    /// null becomes empty.
    /// </summary>
    private static string CleanName(string name) => (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
    private static Vec3 ToVec(Vector3 value) => new(value.x, value.y, value.z);
    private static Quat ToQuat(Quaternion value) => new(value.x, value.y, value.z, value.w);
}

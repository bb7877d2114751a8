// Stand-in for BepInEx, written for this project: the loader that finds plug-ins in BepInEx/plugins and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Initialize(string gameExePath)
        {
            Paths.SetExecutablePath(gameExePath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logging.Logger.OpenLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            Application.logMessageReceivedThreaded += (text, trace, kind) =>
                Logging.Logger.WriteFile(kind == LogType.Log ? LogLevel.Info : kind == LogType.Warning ? LogLevel.Warning : LogLevel.Error, "Unity Log",
                    kind == LogType.Exception && !string.IsNullOrEmpty(trace) ? text + "\n" + trace.TrimEnd() : text);
            Log.LogMessage("BepInEx stand-in - " + Paths.ProcessName + " (" + Paths.GameRootPath + ")");
        }

        public static void Start()
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var found = new List<(Type type, BepInPlugin meta)>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    var assembly = Assembly.LoadFrom(path);
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception e) { Log.LogError("Could not load " + Path.GetFileName(path) + ": " + e.Message); continue; }
                foreach (var type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta == null) continue;
                    var processes = (BepInProcess[])Attribute.GetCustomAttributes(type, typeof(BepInProcess));
                    if (processes.Length > 0 && !processes.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p.ProcessName), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    { Log.LogWarning("Skipping [" + meta.Name + "] because of process filters"); continue; }
                    found.Add((type, meta));
                }
            }
            Log.LogInfo(found.Count + " plugins to load");
            // Plug-ins start in file-path and type order, and the first one with a given GUID
            // wins; BepInEx instead sorts them by BepInDependency, skips those with missing
            // dependencies or marked incompatible, and keeps the highest version of a duplicate
            // GUID.
            foreach (var (type, meta) in found)
            {
                if (PluginInfos.ContainsKey(meta.GUID)) { Log.LogWarning("Skipping [" + meta.Name + "]: duplicate GUID " + meta.GUID); continue; }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                string failure = null;
                Component plugin = null;
                var before = new HashSet<Component>(ManagerObject.GetComponents<Component>());
                Application.LogCallback watch = (text, trace, kind) => { if (kind == LogType.Exception && failure == null) failure = text; };
                Application.logMessageReceived += watch;
                try { plugin = ManagerObject.AddComponent(type); }
                catch (Exception e) { failure = (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e).ToString(); }
                finally { Application.logMessageReceived -= watch; }
                if (failure != null)
                {
                    Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + failure);
                    foreach (var added in ManagerObject.GetComponents<Component>())
                        if (!before.Contains(added) && !(added is Transform)) UnityEngine.Object.DestroyImmediate(added);
                    continue;
                }
                PluginInfos[meta.GUID] = ((BaseUnityPlugin)plugin).Info;
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

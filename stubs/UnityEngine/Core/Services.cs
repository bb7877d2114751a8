// Stand-in for the Unity engine, written for this project: Time, Application, Debug, SystemInfo, Resources, AssetBundle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_Time, s_UnscaledTime, s_LastFrameRealtime = -1;
        static float s_DeltaTime, s_UnscaledDeltaTime;
        static int s_FrameCount;
        internal static double Realtime => s_Clock.Elapsed.TotalSeconds;
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// This is Unity's default Time.maximumDeltaTime, but here it is a constant, so it cannot
        /// be changed as Unity allows. There is also no timeScale, so deltaTime is always the
        /// clamped real frame time.
        /// </summary>
        const float MaximumDeltaTime = 0.33333334f;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)Realtime;

        internal static void AdvanceFrame()
        {
            double now = Realtime;
            double unscaled = s_LastFrameRealtime < 0 ? 1.0 / 60.0 : now - s_LastFrameRealtime;
            s_LastFrameRealtime = now;
            s_UnscaledDeltaTime = (float)unscaled;
            double clamped = Math.Min(unscaled, MaximumDeltaTime);
            s_DeltaTime = (float)clamped;
            s_UnscaledTime += unscaled;
            s_Time += clamped;
            s_FrameCount++;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        static string s_PersistentDataPath;
        static readonly Assembly s_Entry = Assembly.GetEntryAssembly();
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void Configure(string persistentDataPath)
        {
            s_PersistentDataPath = Path.GetFullPath(persistentDataPath).Replace('\\', '/');
            Directory.CreateDirectory(s_PersistentDataPath);
        }
        /// <summary>
        /// Unity builds persistentDataPath from the company and product names, under LocalLow on
        /// Windows; here it is the entry assembly's name under the local application data folder,
        /// unless Configure set it first.
        /// </summary>
        public static string persistentDataPath => s_PersistentDataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName).Replace('\\', '/');
        static string productName => s_Entry?.GetName().Name ?? "Game";
        public static string version => s_Entry?.GetName().Version?.ToString(3) ?? "1.0.0";
        public static string unityVersion => "6000.3.0f1";
        public static string buildGUID => (s_Entry?.ManifestModule.ModuleVersionId ?? Guid.Empty).ToString("N");
        /// <summary>
        /// Fixed at true, unlike Unity, which reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); } catch { }
            if (EnginePlayerLoop.IsMainThread) try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch { }
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();
        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message is null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            }
            Application.RaiseLog(text, stackTrace, type);
        }
        /// <summary>
        /// Log, LogWarning and LogError pass an empty stack trace, so logMessageReceived handlers
        /// get none, unlike Unity, which supplies the caller's trace.
        /// </summary>
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);
        /// <summary>
        /// The context argument is ignored here; in Unity it links the message to that object.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class SystemInfo
    {
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/meminfo"))
                    {
                        string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                        return (int)(long.Parse(new string(line.Where(char.IsDigit).ToArray())) / 1024);
                    }
                }
                catch (Exception) { }
                return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
            }
        }
        /// <summary>
        /// Fixed at true, whereas Unity reports whether the current graphics device supports async
        /// GPU readback.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registry = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<Object> s_Assets = new HashSet<Object>();
        public static void Register(string path, Object asset)
        {
            lock (s_Registry) { s_Registry[Normalize(path)] = asset; s_Assets.Add(asset); }
            if (asset is GameObject go) go.MakeAsset();
        }
        internal static bool IsAsset(Object o) { lock (s_Registry) return s_Assets.Contains(o); }
        static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            lock (s_Registry)
                return s_Registry.TryGetValue(Normalize(path), out var o) && o && systemTypeInstance.IsInstanceOfType(o) ? o : null;
        }
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects().Where(type.IsInstanceOfType).OrderBy(o => o.GetInstanceID()).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> m_Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        AssetBundle() { }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Object.LiveObjects().OfType<AssetBundle>().ToList();
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        Object LoadAsset(string name, Type type) => m_Assets.TryGetValue(name, out var o) && o && type.IsInstanceOfType(o) ? o : null;
    }
}

// Stand-in for BepInEx, written for this project: the folder layout of a BepInEx install inside the game folder.
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// BepInEx's Paths also holds ManagedPath, CachePath, and the patcher and config-file paths;
    /// only these are set here.
    /// </summary>
    public static class Paths
    {
        public static string ExecutablePath { get; private set; }
        public static string ProcessName { get; private set; }
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        internal static void SetExecutablePath(string executablePath)
        {
            ExecutablePath = Path.GetFullPath(executablePath);
            ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
            GameRootPath = Path.GetDirectoryName(ExecutablePath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}

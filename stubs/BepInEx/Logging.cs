// Stand-in for BepInEx, written for this project: log sources writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx also has LogLevel.All and the LogFatal and LogDebug methods, and filters console and
    /// file output by configured levels; here every line is written.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        static readonly object gate = new object();
        static StreamWriter file;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void OpenLogFile(string path)
        {
            lock (gate)
            {
                file?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        static string Line(LogLevel level, string source, object data) => "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = Line(level, source, data);
            lock (gate)
            {
                if (level <= LogLevel.Error) Console.Error.WriteLine(line); else Console.Out.WriteLine(line);
                file?.WriteLine(line);
            }
        }

        internal static void WriteFile(LogLevel level, string source, object data) { lock (gate) file?.WriteLine(Line(level, source, data)); }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

// Stand-in for BepInEx: not the real BepInEx; just enough for the plug-in to run here.
// Log sources writing "[Level:Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

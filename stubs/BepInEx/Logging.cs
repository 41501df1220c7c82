// Stand-in for the mod loader (BepInEx): log sources writing to the console. Written from the plug-ins' calls; not the loader's code.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }
    }
}

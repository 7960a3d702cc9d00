// Stand-in for BepInEx.Logging (the BepInEx mod loader is not on these machines): log sources print to standard output.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => StandInWrite(LogLevel.Error, SourceName, data);
        public void LogWarning(object data) => StandInWrite(LogLevel.Warning, SourceName, data);
        public void LogInfo(object data) => StandInWrite(LogLevel.Info, SourceName, data);

        // One line per entry on standard output: "[Level: Source] text".
        public static void StandInWrite(LogLevel level, string source, object data)
        {
            System.Console.Out.WriteLine("[" + level + ": " + source + "] " + data);
        }
    }
}

// Stand-in for BepInEx.Logging (the BepInEx mod loader is not on these machines): log sources print to standard output.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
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

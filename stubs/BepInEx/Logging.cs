// Stand-in for BepInEx's logging: named log sources whose lines go to every listener (the
// console by default), each with its level.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            foreach (var listener in Logger.Listeners.ToArray()) listener(level, SourceName, data?.ToString());
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }

    public static class Logger
    {
        // Each listener gets the level, the source's name and the line.
        public static readonly List<Action<LogLevel, string, string>> Listeners = new List<Action<LogLevel, string, string>>
        {
            (level, source, line) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source + "] " + line),
        };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

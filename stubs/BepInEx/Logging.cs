// Stand-in for the BepInEx loader: log sources, listeners and the console listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// LogLevel here is a plain enum without None, Fatal, Debug or All, unlike the BepInEx flags
    /// enum.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString()
        {
            return $"[{Level,-7}:{Source.SourceName}] {Data}";
        }
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        // Every listener receives every message of every source.
        void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (var listener in Logger.Listeners)
                listener.LogEvent(this, args);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string name)
        {
            // The source is not registered anywhere here, unlike BepInEx, which adds it to
            // Logger.Sources.
            return new ManualLogSource(name);
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.Out.WriteLine(eventArgs.ToString());
        }
    }
}

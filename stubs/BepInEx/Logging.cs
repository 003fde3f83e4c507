// Stand-in for the BepInEx loader: log sources, listeners and the console listener.
using System;
using System.Collections.Generic;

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
            return $"[{Level,-7}:{Source?.SourceName}] {Data}";
        }
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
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
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Deliver(this, args);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        static readonly List<ILogListener> listeners = new List<ILogListener>();

        /// <summary>Every listener here receives every message of every source.</summary>
        public static ICollection<ILogListener> Listeners { get { return listeners; } }

        public static ManualLogSource CreateLogSource(string name)
        {
            return new ManualLogSource(name);
        }

        internal static void Deliver(object sender, LogEventArgs args)
        {
            // A copy, so a listener may add or remove listeners while being called.
            ILogListener[] current;
            lock (listeners)
                current = listeners.ToArray();
            foreach (var listener in current)
            {
                // One failing listener must not keep the message from the others.
                try { listener.LogEvent(sender, args); }
                catch (Exception e) { Console.Error.WriteLine("Log listener " + listener.GetType().Name + " failed: " + e.Message); }
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
        }
    }
}

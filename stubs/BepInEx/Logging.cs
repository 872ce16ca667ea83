// Stand-in for the BepInEx mod loader (BepInEx.dll): log sources, listeners and the one path every log event takes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() { return "[" + Level + ":" + Source.SourceName + "] " + Data; }
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) { LogEvent?.Invoke(this, new LogEventArgs(data, level, this)); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) { Console.WriteLine(eventArgs); }
    }

    public static class Logger
    {
        private sealed class SourceList : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item) { item.LogEvent += InternalLogEvent; base.InsertItem(index, item); }
            protected override void RemoveItem(int index) { this[index].LogEvent -= InternalLogEvent; base.RemoveItem(index); }
        }

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ILogSource> Sources { get; } = new SourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void InternalLogEvent(object sender, LogEventArgs eventArgs)
        {
            foreach (var listener in Listeners.ToArray()) listener.LogEvent(sender, eventArgs);
        }
    }
}

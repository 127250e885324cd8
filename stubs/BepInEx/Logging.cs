// Stand-in for BepInEx logging: log sources that write "[Level: Source] text" to standard output, and listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() { return "[" + Level + ": " + Source.SourceName + "] " + Data; }
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static partial class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(LogEventArgs e)
        {
            lock (Listeners)
            {
                // Every line goes to standard output here, whatever the listeners are; in BepInEx
                // console output comes only from a console listener in Listeners.
                Console.WriteLine(e.ToString());
                foreach (ILogListener l in new List<ILogListener>(Listeners)) { l.LogEvent(e.Source, e); }
            }
        }
    }

    public partial class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { Logger.Write(new LogEventArgs(data, level, this)); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}

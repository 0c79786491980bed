// Stands in for BepInEx's logging. Here a log source writes each message as one
// "[Level  : Source] text" line to the console and hands the same line to Logger.Written, where the
// host program and the tests listen.
using System;

namespace BepInEx.Logging
{
    [Flags]
    internal enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public static class Logger
    {
        private static readonly object Gate = new object();

        public static event Action<string> Written;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Write(string line)
        {
            Action<string> listeners;
            // One writer at a time, so lines from two threads never interleave.
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                listeners = Written;
            }
            listeners?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        internal string SourceName { get; }

        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        internal void Log(LogLevel level, object data)
        {
            Logger.Write("[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}

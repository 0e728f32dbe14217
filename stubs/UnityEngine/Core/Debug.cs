// Stand-in for Unity's Debug and LogType (UnityEngine): logs to Console.Out and EngineHost.Logs (thread-safe).
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string message, string shown = null)
        {
            lock (EngineHost.Logs)
            {
                EngineHost.Logs.Add((type, message));
                Console.Out.WriteLine(type switch { LogType.Warning => "[Warning] ", LogType.Log => "", LogType.Exception => "[Exception] ", _ => "[Error] " } + (shown ?? message));
            }
        }
        static string Text(object m) => m == null ? "Null" : m is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : m.ToString();
        public static void Log(object message) => Write(LogType.Log, Text(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        /// <summary>
        /// The context object is ignored here, whereas Unity attaches it to the logged entry.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}

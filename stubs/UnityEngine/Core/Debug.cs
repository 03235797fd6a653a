// Stand-in for UnityEngine: Debug logging to the console (and to Application.logMessageReceivedThreaded).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    public static class Debug
    {
        sealed class ConsoleLogger : ILogger
        {
            public bool logEnabled { get; set; } = true;
        }

        public static ILogger unityLogger { get; } = new ConsoleLogger();

        public static void Log(object message) => Write(LogType.Log, message, null);

        public static void Log(object message, Object context) => Write(LogType.Log, message, context);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (!unityLogger.logEnabled)
            {
                return;
            }
            string condition = $"{exception.GetType().Name}: {exception.Message}";
            Console.Error.WriteLine(exception.ToString());
            Application.RaiseLog(condition, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(LogType type, object message, Object context)
        {
            if (!unityLogger.logEnabled)
            {
                return;
            }
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log)
            {
                Console.Out.WriteLine(text);
            }
            else
            {
                Console.Error.WriteLine(type == LogType.Warning ? "Warning: " + text : "Error: " + text);
            }
            Application.RaiseLog(text, "", type);
        }
    }
}

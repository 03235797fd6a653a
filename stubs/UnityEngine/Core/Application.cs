// Stand-in for UnityEngine: Application (paths under a temp folder, platform (WindowsPlayer for a Windows build), quit recorded for the frame driver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static readonly string root = Path.Combine(Path.GetTempPath(), "AnimatesPlayer");
        static readonly Dictionary<LogType, StackTraceLogType> stackTraceTypes = new Dictionary<LogType, StackTraceLogType>();

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static event Action<bool> focusChanged;

        public static bool isPlaying => true;

        public static bool IsPlaying(Object obj) => true;

        public static bool isEditor => false;

        public static bool isFocused => true;

        public static RuntimePlatform platform =>
            Player.Windows || RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static int targetFrameRate { get; set; } = -1;

        public static string version => "1.0";

        public static string productName => "Animates";

        public static string dataPath => Folder(Path.Combine(root, "Animates_Data"));

        public static string streamingAssetsPath => Folder(Path.Combine(root, "Animates_Data", "StreamingAssets"));

        public static string persistentDataPath => Folder(Path.Combine(root, "persistent"));

        static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Quit() => Quit(0);

        // A quit the app already asked for keeps its exit code.
        public static void Quit(int exitCode)
        {
            if (!Player.QuitRequested) Player.ExitCode = exitCode;
            Player.QuitRequested = true;
        }

        public static void OpenURL(string url) => Player.OpenedURLs.Add(url);

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => stackTraceTypes[logType] = stackTraceType;

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }
}

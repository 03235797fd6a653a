using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Integration-test log: with --it-log=&lt;file&gt; every log line of the run is kept
/// and written to that file by DumpToFile (on a graceful exit).
/// </summary>
public static class IntegrationTestLog
{
    static readonly List<string> lines = new List<string>();
    static readonly string path = Argument("--it-log=");

    public static bool IsEnabled => path != null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        if (IsEnabled) Application.logMessageReceivedThreaded += Record;
    }

    static void Record(string condition, string stackTrace, LogType type)
    {
        lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss.fff} [{type}] {condition}");
    }

    public static void DumpToFile()
    {
        if (!IsEnabled) return;
        string[] snapshot;
        lock (lines) snapshot = lines.ToArray();
        File.WriteAllLines(path, snapshot);
    }

    static string Argument(string prefix)
    {
        foreach (var arg in Environment.GetCommandLineArgs())
            if (arg.StartsWith(prefix, StringComparison.Ordinal)) return arg.Substring(prefix.Length);
        return null;
    }
}

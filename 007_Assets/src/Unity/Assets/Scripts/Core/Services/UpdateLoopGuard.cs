using System;
using System.Collections.Generic;
using UnityEngine;

// Keeps update loops alive after one bad frame: Report() logs a recovered exception and lets the
// caller continue. Each site and stack pair is logged once per session, so a path that fails every
// frame costs one entry instead of one per frame.
public static class UpdateLoopGuard
{
    private static readonly HashSet<string> reportedSites = new HashSet<string>();

    // Logs an exception recovered rather than rethrown, once per site and stack trace per session.
    // The message stands in when the exception has no stack trace.
    public static void Report(string site, Exception e)
    {
        // Keying on the stack trace keeps different failures at one site apart. The set gains one
        // entry per distinct pair and is never cleared.
        var reportKey = site + "|" + (e.StackTrace ?? e.Message);
        if (!reportedSites.Add(reportKey)) return;

        Debug.LogException(new Exception("[UpdateLoop] Recovered exception in " + site
            + " (reported once per session): " + e.Message, e));
    }
}

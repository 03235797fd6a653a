using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Sends in-app feedback. The address below is point of contact — change it here only.
///
/// How delivery works: we hand the OS a mailto: link and it opens the user's own
/// mail app (Outlook, Thunderbird, ...) with everything pre-filled. The mail therefore
/// leaves FROM the user's own address and lands with us. Only if there is no mail app
/// registered at all do we fall back to Gmail's web compose in the browser.
/// </summary>
public static class FeedbackMail
{
    public const string Address = "hello@studio.example";

    // shlwapi's association query, used to find out whether a mailto handler is registered.
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(uint flags, int str, string assoc, string extra, StringBuilder outBuf, ref uint outLen);

    public static void Open(string userId, string userEmail, string characterId, string uiMode)
    {
        var subject = "Animates Windows Feedback (" + Application.version + ")";
        var body = Body(userId, userEmail, characterId, uiMode);
        // Subject and body are percent-encoded separately, so '&', '?', '#' and the CRLF line
        // breaks in the body can't split the query. A CRLF becomes %0D%0A.
        var mailto = "mailto:" + Address
            + "?subject=" + Uri.EscapeDataString(subject)
            + "&body=" + Uri.EscapeDataString(body);

        // The handler check runs on every call, so a mail app installed while the app is running
        // is picked up the next time this opens.
        if (HasMailtoHandler())
        {
            Debug.Log("[Feedback] opening mail handler");
            Application.OpenURL(mailto);
        }
        else
        {
            // The fallback carries the same subject and body, with each query parameter escaped on
            // its own.
            var web = "https://mail.google.com/mail/?view=cm&fs=1"
                + "&to=" + Uri.EscapeDataString(Address)
                + "&su=" + Uri.EscapeDataString(subject)
                + "&body=" + Uri.EscapeDataString(body);
            Debug.Log("[Feedback] no mailto handler — opening web compose");
            Application.OpenURL(web);
        }
    }

    public static string Body(string userId, string userEmail, string characterId, string uiMode)
    {
        var sb = new StringBuilder();
        // The four CRLFs leave empty lines above the diagnostics block for the user to type into.
        sb.Append("Hi Animates team,").Append("\r\n\r\n\r\n\r\n");
        sb.Append("--- please keep this, it helps us find your session ---").Append("\r\n");
        sb.Append("App: Animates for Windows ").Append(Application.version)
          .Append(" (").Append(BuildConfig.Environment).Append(')').Append("\r\n");
        // The User line is always written, with "-" standing in for a missing id. The email is
        // appended only when it is non-empty.
        sb.Append("User: ").Append(string.IsNullOrEmpty(userId) ? "-" : userId);
        if (!string.IsNullOrEmpty(userEmail)) sb.Append(" (").Append(userEmail).Append(')');
        sb.Append("\r\n");
        if (!string.IsNullOrEmpty(characterId)) sb.Append("Character: ").Append(characterId).Append("\r\n");
        if (!string.IsNullOrEmpty(uiMode)) sb.Append("View mode: ").Append(uiMode).Append("\r\n");
        sb.Append("OS: ").Append(SystemInfo.operatingSystem).Append(" / ").Append(RuntimeInformation.ProcessArchitecture).Append("\r\n");
        sb.Append("CPU: ").Append(SystemInfo.processorType).Append(" x").Append(SystemInfo.processorCount)
          .Append(", RAM ").Append(SystemInfo.systemMemorySize / 1024).Append(" GB").Append("\r\n");
        sb.Append("GPU: ").Append(SystemInfo.graphicsDeviceName)
          .Append(" (").Append(SystemInfo.graphicsDeviceType).Append(", ").Append(SystemInfo.graphicsMemorySize).Append(" MB)").Append("\r\n");
        sb.Append("Display: ").Append(Screen.currentResolution.width).Append('x').Append(Screen.currentResolution.height)
          .Append(" @").Append(Screen.dpi.ToString("F0", CultureInfo.InvariantCulture)).Append(" dpi").Append("\r\n");
        sb.Append("Locale: ").Append(CultureInfo.CurrentUICulture.Name).Append("\r\n");
        return sb.ToString();
    }

    private static bool HasMailtoHandler()
    {
        // Asks the shell for the mailto protocol's open command, then for its executable.
        try
        {
            var sb = new StringBuilder(1024);
            uint size = (uint)sb.Capacity;
            int hr = AssocQueryStringW(0x1000, 2, "mailto", "open", sb, ref size);  // IS_PROTOCOL, ASSOCSTR_COMMAND
            // The executable is queried only when the command lookup fails. The buffer is cleared
            // and size is reset first because the first call overwrites size with the length it
            // wrote.
            if (hr != 0)
            {
                sb.Clear();
                size = (uint)sb.Capacity;
                hr = AssocQueryStringW(0x1000, 1, "mailto", "open", sb, ref size); // IS_PROTOCOL, ASSOCSTR_EXECUTABLE
            }
            // The check needs both a zero HRESULT and a non-empty result, so a success with an
            // empty string still counts as no handler.
            bool has = hr == 0 && sb.Length > 0;
            Debug.Log($"[Feedback] mailto handler: {(has ? sb.ToString() : "none")} (hr=0x{hr:X8})");
            return has;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Feedback] mailto handler probe failed: {e.Message}");
            return true;              // safer to offer the mail app than silently divert
        }
    }

}

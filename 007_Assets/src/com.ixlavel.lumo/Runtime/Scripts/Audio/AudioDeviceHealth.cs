using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio;
using NAudio.CoreAudioApi;

/// <summary>
/// Classifier for audio-device failures, shared by the character-audio renderer (speaker) and the
/// recorder (microphone), so that a missing device, an unplugged or disabled one, a device held by
/// another app and a privacy denial are reported apart instead of all reading as silence.
/// </summary>
public enum AudioDeviceIssue
{
    None,
    NoDevice,          // no speaker / microphone connected
    DeviceUnavailable, // a specific endpoint id resolves to nothing / unplugged / disabled
    AccessDenied,      // Windows microphone privacy denies this app
    DeviceInUse,       // a device refused share mode ("exclusive mode or already in use" class of failure)
    InitFailed,        // anything else that broke an open — detail carries the reason
    /// <summary>
    /// Speaker only, set through ReportOutputEngineDown.
    /// </summary>
    EngineDown,
}

public static class AudioDeviceHealth
{
    /// <summary>
    /// The unchecked casts keep these high-bit codes as negative ints, so they compare equal to
    /// COMException.HResult and to native render codes.
    /// </summary>
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int AUDCLNT_E_DEVICE_IN_USE            = unchecked((int)0x8889000A);
    private const int AUDCLNT_E_DEVICE_INVALIDATED       = unchecked((int)0x88890004);
    private const int AUDCLNT_E_UNSUPPORTED_FORMAT       = unchecked((int)0x88890008);
    private const int AUDCLNT_E_ENDPOINT_CREATE_FAILED   = unchecked((int)0x8889000F);
    private const int AUDCLNT_E_SERVICE_NOT_RUNNING      = unchecked((int)0x88890010);
    // HRESULT_FROM_WIN32(ERROR_NOT_FOUND): the queried endpoint does not resolve.
    private const int E_NOTFOUND = unchecked((int)0x80070490);

    /// <summary>
    /// gate guards each issue/detail pair and dirty. Probe threads and callers both write under it.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// Set on any real change and cleared by TryConsumeChange, so several changes between polls
    /// read as one.
    /// </summary>
    private static bool dirty;
    /// <summary>
    /// Every mic report bumps this. A background probe writes its result only if no later bump
    /// happened.
    /// </summary>
    private static int probeSeq;
    private static volatile bool outputEngineDown;

    public static AudioDeviceIssue MicIssue { get; private set; } = AudioDeviceIssue.None;
    public static AudioDeviceIssue SpeakerIssue { get; private set; } = AudioDeviceIssue.None;
    public static string MicDetail { get; private set; } = "";
    public static string SpeakerDetail { get; private set; } = "";

    // RRF_RT_REG_SZ — registry value must be a REG_SZ (string) type.
    private const uint RRF_RT_REG_SZ = 0x00000002;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "RegGetValueW")]
    private static extern int RegGetValueW(
        UIntPtr hkey, string subKey, string value, uint flags,
        out uint type, System.Text.StringBuilder data, ref uint dataLen);

    private static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
    private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

    // Per-app consent key of this desktop process, derived from its image path (null when unreadable).
    private static readonly string PerAppConsentKey = ResolvePerAppConsentKey();

    /// <summary>
    /// Returns true at most once per batch of changes. A call with no change since the last one
    /// returns false.
    /// </summary>
    public static bool TryConsumeChange()
    {
        lock (gate)
        {
            if (!dirty) return false;
            dirty = false;
            return true;
        }
    }

    public static void ReportMicNoDevice()
    {
        lock (gate)
        {
            Interlocked.Increment(ref probeSeq); // supersede any probe still running
            Set(mic: true, AudioDeviceIssue.NoDevice, "");
        }
    }

    public static void ClearMic()
    {
        lock (gate)
        {
            Interlocked.Increment(ref probeSeq); // supersede any probe still running
            Set(mic: true, AudioDeviceIssue.None, "");
        }
    }

    /// <summary>
    /// Classify a microphone-stream failure. Reports InitFailed at once and starts a background
    /// probe that reopens the device and writes a more precise issue when it finishes, unless a
    /// newer report has superseded it in the meantime.
    /// </summary>
    public static void ReportMicFailure(string deviceName)
    {
        // InitFailed is visible at once. The probe below can replace it with a more precise issue.
        Set(mic: true, AudioDeviceIssue.InitFailed, deviceName ?? "");
        // The thread keeps this value and compares it under gate once it finishes.
        var seq = Interlocked.Increment(ref probeSeq);
        var thread = new Thread(() =>
        {
            var issue = ProbeMicrophone(deviceName, out var detail);
            lock (gate)
            {
                if (seq != Volatile.Read(ref probeSeq)) return; // a newer event superseded us
                Set(mic: true, issue, detail);
            }
        })
        {
            // Background, so a probe that hangs does not keep the process alive at exit.
            IsBackground = true,
            Name = "AudioDeviceHealth.MicProbe",
        };
        // The probe uses CoreAudio COM objects through NAudio and runs them in the multithreaded
        // apartment.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    public static void ReportOutputEngineDown()
    {
        outputEngineDown = true;
        Set(mic: false, AudioDeviceIssue.EngineDown, "");
    }

    public static void ClearOutputEngineDown()
    {
        outputEngineDown = false;
        // Only an EngineDown issue is cleared. A different speaker issue reported in the meantime
        // is kept.
        if (SpeakerIssue == AudioDeviceIssue.EngineDown) ClearSpeaker();
    }

    public static void ClearSpeaker()
    {
        Set(mic: false, AudioDeviceIssue.None, "");
    }

    public static void ReportSpeakerNoDevice()
    {
        Set(mic: false, AudioDeviceIssue.NoDevice, "");
    }

    /// <summary>
    /// The renderer's resolved target endpoint is not among the active render endpoints — it was
    /// unplugged or disabled. Distinct from "no device at all": unplugging one of several speakers
    /// must announce the problem even though the user still has devices.
    /// </summary>
    public static void ReportSpeakerUnavailable(string endpointId)
    {
        Set(mic: false, AudioDeviceIssue.DeviceUnavailable, endpointId ?? "");
    }

    /// <summary>
    /// Classify a native render open failure. A failure that would read as "no device" while an
    /// endpoint id was given is reported as that endpoint being unavailable. The detail falls back
    /// to the endpoint id when empty.
    /// </summary>
    public static void ReportSpeakerOpenFailure(int hresult, string endpointId, string detail)
    {
        var issue = ClassifyHResult(hresult);
        // For example, E_NOTFOUND with a non-empty endpointId becomes DeviceUnavailable. Without
        // an id it stays NoDevice.
        if (issue == AudioDeviceIssue.NoDevice && !string.IsNullOrEmpty(endpointId))
            issue = AudioDeviceIssue.DeviceUnavailable; // endpoint resolves but the device will not open
        // Detail precedence: a non-empty detail, else endpointId, else "".
        Set(mic: false, issue, !string.IsNullOrEmpty(detail) ? detail : endpointId ?? "");
    }

    public static void ReportSpeakerFailure(Exception e)
    {
        var issue = AudioDeviceIssue.InitFailed;
        // NAudio MME error codes. Any code not listed stays InitFailed.
        if (e is MmException mmEx)
        {
            switch (mmEx.Result)
            {
                case MmResult.AlreadyAllocated: issue = AudioDeviceIssue.DeviceInUse; break;
                case MmResult.BadDeviceId:
                case MmResult.NotEnabled:
                case MmResult.NoDriver: issue = AudioDeviceIssue.DeviceUnavailable; break;
                default: break;
            }
        }
        else if (e is COMException comEx)
        {
            issue = ClassifyHResult(comEx.HResult);
        }
        // A null e gives InitFailed with an empty detail.
        Set(mic: false, issue, e?.Message ?? "");
    }

    /// <summary>
    /// Open Windows Settings > Privacy > Microphone, the control that fixes AccessDenied.
    /// </summary>
    public static void OpenMicrophonePrivacySettings()
    {
        UnityEngine.Application.OpenURL("ms-settings:privacy-microphone");
    }

    private static void Set(bool mic, AudioDeviceIssue issue, string detail)
    {
        lock (gate)
        {
            if (mic)
            {
                // An identical report is a no-op: dirty is not set and nothing is logged.
                if (MicIssue == issue && MicDetail == detail) return;
                MicIssue = issue;
                MicDetail = detail;
            }
            else
            {
                if (SpeakerIssue == issue && SpeakerDetail == detail) return;
                SpeakerIssue = issue;
                SpeakerDetail = detail;
            }
            dirty = true;
        }
        // Logged after gate is released.
        UnityEngine.Debug.Log($"[AudioDeviceHealth] {(mic ? "mic" : "speaker")} → {issue} {detail}");
    }

    /// <summary>
    /// Classify a capture failure by reopening the target endpoint: the consent store is checked
    /// first, then the device is resolved by id or name (falling back to the default communications
    /// capture endpoint) and briefly recorded from.
    /// </summary>
    private static AudioDeviceIssue ProbeMicrophone(string deviceName, out string detail)
    {
        detail = deviceName ?? "";
        // A privacy denial is reported as AccessDenied without opening the device.
        if (IsMicrophonePrivacyDenied())
        {
            detail = "consent store: Deny";
            return AudioDeviceIssue.AccessDenied;
        }
        try
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                MMDevice device = null;
                if (!string.IsNullOrEmpty(deviceName))
                {
                    // DeviceState.All, so a disabled or unplugged endpoint still matches. It is
                    // then reported as DeviceUnavailable rather than falling back to the default.
                    foreach (var candidate in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All))
                    {
                        // The first endpoint matching the ID, the exact friendly name or a
                        // friendly-name prefix wins.
                        if (candidate.ID == deviceName || candidate.FriendlyName == deviceName
                            || candidate.FriendlyName.StartsWith(deviceName, StringComparison.Ordinal))
                        {
                            device = candidate;
                            break;
                        }
                        // Non-matching candidates are disposed here. The match is disposed by
                        // using (device) below.
                        candidate.Dispose();
                    }
                }
                if (device == null)
                {
                    // The fallback is the default communications capture endpoint.
                    if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications))
                    {
                        detail = "no default capture endpoint";
                        return AudioDeviceIssue.NoDevice;
                    }
                    device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                }
                using (device)
                {
                    if (device.State != DeviceState.Active)
                    {
                        detail = $"{device.FriendlyName}: {device.State}";
                        return AudioDeviceIssue.DeviceUnavailable;
                    }
                    using (var capture = new WasapiCapture(device, useEventSync: false, audioBufferMillisecondsLength: 100))
                    {
                        capture.StartRecording();
                        // A 50 ms recording against a 100 ms buffer. A failed open throws a
                        // COMException, classified below.
                        Thread.Sleep(50);
                        capture.StopRecording();
                        detail = device.FriendlyName + ": WASAPI open ok";
                        return AudioDeviceIssue.InitFailed; // no issue found — caller keeps the instance issue
                    }
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            // The HRESULT is shown as eight hex digits.
            detail = $"0x{comEx.HResult:X8} {comEx.Message}";
            return ClassifyHResult(comEx.HResult);
        }
        catch (Exception e)
        {
            detail = e.GetType().Name + ": " + e.Message;
            return AudioDeviceIssue.InitFailed;
        }
    }

    /// <summary>
    /// Maps known HRESULTs to issues. Any other code gives InitFailed.
    /// </summary>
    private static AudioDeviceIssue ClassifyHResult(int hr)
    {
        switch (hr)
        {
            case E_ACCESSDENIED:
                return AudioDeviceIssue.AccessDenied;
            case E_NOTFOUND:
                return AudioDeviceIssue.NoDevice;
            case AUDCLNT_E_DEVICE_IN_USE:
                return AudioDeviceIssue.DeviceInUse;
            case AUDCLNT_E_SERVICE_NOT_RUNNING:
            case AUDCLNT_E_DEVICE_INVALIDATED:
            case AUDCLNT_E_UNSUPPORTED_FORMAT:
            case AUDCLNT_E_ENDPOINT_CREATE_FAILED:
                return AudioDeviceIssue.DeviceUnavailable;
            default:
                return AudioDeviceIssue.InitFailed;
        }
    }

    /// <summary>
    /// Is Windows microphone privacy (Settings > Privacy > Microphone) denying this app?
    /// True when any scope — the global switch, the desktop-app switch, or this app's own entry,
    /// for the current user or the machine — reads "Deny".
    /// </summary>
    public static bool IsMicrophonePrivacyDenied()
    {
        // Any scope reading Deny returns true. The order only decides which lookups are skipped.
        return IsDeny(HKEY_CURRENT_USER, @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone")
            || IsDeny(HKEY_CURRENT_USER, @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged")
            || IsDeny(HKEY_LOCAL_MACHINE, @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone")
            || IsDeny(HKEY_LOCAL_MACHINE, @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged")
            // The per-app entry is keyed by the process image path.
            || PerAppConsentKey != null && (IsDeny(HKEY_CURRENT_USER, PerAppConsentKey) || IsDeny(HKEY_LOCAL_MACHINE, PerAppConsentKey));
    }

    private static string ResolvePerAppConsentKey()
    {
        try
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                var path = process.MainModule?.FileName;
                return string.IsNullOrEmpty(path)
                    ? null
                    : @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged\" + path.Replace('\\', '#');
            }
        }
        catch (Exception)
        {
            return null; // image path unreadable → skip the per-app scope rather than guess a key
        }
    }

    private static bool IsDeny(UIntPtr root, string path)
    {
        try
        {
            // 64 UTF-16 chars, passed as 128 bytes. A value that does not fit makes the call fail
            // and reads as not denied.
            var value = new System.Text.StringBuilder(64);
            var size = (uint)(value.Capacity * 2);
            var rc = RegGetValueW(root, path, "Value", RRF_RT_REG_SZ, out _, value, ref size);
            // Any nonzero return, such as a missing key or the wrong value type, counts as not
            // denied.
            return rc == 0
                && string.Equals(value.ToString(), "Deny", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/*
 * Runs the microphone each frame. It turns MicData's start and stop requests into state changes,
 * reads samples, sends them to a PipecatConversationController, and writes a five-band level
 * spectrum into micData.micSpectrum. In push-to-talk mode audio flows only while USER_SPEAKING,
 * and the rest is flushed on stop. In continuous mode the mic is read every frame and passed
 * through an EchoCanceller while one runs; cleaned audio goes out at 16 kHz, raw audio at the clip
 * rate. UpdateState is the per-frame entry, Init comes first and Stop releases everything. Devices
 * are polled every 120 frames to recover from a missing device or denied access.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Scripting;

public sealed class MicrophoneController
{
    public void Init(MicData micData)
    {
        // The state is set before the device check, so even with no input the controller starts
        // out waiting.
        micData.micState = MicData.MicState.WAIT_USER_START_SPEAKING;
        if (InputCount() <= 0)
        {
            // No input device: report it and wait for one to appear.
            AudioDeviceHealth.ReportMicNoDevice();
            return;
        }
        micData.userAudioProcessor.EnsureMicrophoneStarted(
            micData.readAudioData,
            micData.selectedMicEndpointId,
            UnityEngine.AudioSettings.outputSampleRate);
        // Recording the started endpoint keeps UpdateState's endpoint comparison from restarting
        // the mic on the first frame.
        micData.lastMicEndpointId = micData.selectedMicEndpointId;
    }

    /// Releases the canceller and the microphone.
    public void Stop(MicData micData)
    {
        // The canceller is disposed and the continuous flags are reset first, so a later
        // continuous session arms a fresh canceller.
        StopContinuous();
        micData.userAudioProcessor.StopMicrophone(micData.readAudioData);
    }

    private void StopContinuous()
    {
        aec?.Dispose();
        aec = null;
        // Clearing continuousReading makes the next UpdateContinuous re-arm. Resetting the warning
        // flag and the log time lets the passthrough warning and the first stats log happen again.
        continuousReading = false;
        warnedPassthrough = false;
        nextAecStatsLog = 0f;
        cleaned.Clear();
    }

    private void UpdateContinuous(MicData micData, PipecatConversationController pipecat)
    {
        if (!micData.userAudioProcessor.EnsureMicrophoneStarted(
                micData.readAudioData,
                micData.selectedMicEndpointId,
                UnityEngine.AudioSettings.outputSampleRate))
        {
            // No microphone right now: re-arm from scratch once one is started.
            continuousReading = false;
            return;
        }

        // Arming happens once per session. An existing running canceller survives a lost mic,
        // because only continuousReading is cleared on that path.
        if (!continuousReading)
        {
            // Fresh canceller per session.
            if (aec == null) aec = new EchoCanceller();
            // The canceller starts at the clip's sample rate; if it fell back to passthrough, the
            // warning is logged once per session.
            if (!aec.Running)
            {
                aec.Start(micData.readAudioData.sampleRate);
                if (aec.DegradedToPassthrough && !warnedPassthrough)
                {
                    warnedPassthrough = true;
                    Debug.LogWarning(
                        "MicrophoneController: continuous mode without echo cancellation — " +
                        $"{aec.LastError}. The character will hear itself on speakers.");
                }
            }

            // When StartRead fails, continuousReading stays false and this block repeats next
            // frame, but the Running check keeps the canceller from restarting.
            if (!micData.userAudioProcessor.StartRead(
                    micData.readAudioData,
                    micData.selectedMicEndpointId,
                    UnityEngine.AudioSettings.outputSampleRate))
            {
                // Not readable yet: try again next frame.
                return;
            }

            continuousReading = true;
        }

        LogAecStatsPeriodically();

        micData.userAudioProcessor.Read(micData.readAudioData);
        var raw = micData.readAudioData.samples;
        // An empty read sends nothing and does not feed the analysis window, so the spectrum
        // decays this frame.
        if (raw.Count == 0)
        {
            return;
        }

        // With the canceller running, mic frames go through it and only the
        // cleaned audio is sent; otherwise the raw mic is sent.
        FeedAnalysisWindow(micData);
        // The analysis window was fed from the raw list just above, before Push and Clear empty
        // it, so the spectrum always shows the raw mic rather than the cleaned signal.
        var canceller = aec;
        if (canceller != null && canceller.Running)
        {
            // Push takes an array and a count, so the list is copied into a reusable scratch array
            // that only grows.
            rawScratch = EnsureCapacity(rawScratch, raw.Count);
            raw.CopyTo(rawScratch);
            aec.Push(rawScratch, raw.Count);
            raw.Clear();

            cleaned.Clear();
            // cleaned is cleared first so it holds only this frame's output, and audio is sent
            // only when Drain returns a positive result.
            if (aec.Drain(cleaned) > 0)
            {
                // Muted: send silence in place of the cleaned audio.
                if (micData.continuousMicMuted)
                {
                    // Zero-filling keeps the sample count, so the stream continues as silence
                    // instead of pausing.
                    ZeroFill(cleaned);
                }

                // Cleaned audio is sent at a fixed 16000 Hz whatever the mic clip rate is.
                pipecat?.SendUserAudioContinuous(cleaned, 16000);
            }
        }
        else
        {
            // Session-wide mute: continuous mode hears everything, but the
            // user can mute the mic itself (see MicData.continuousMicMuted).
            if (micData.continuousMicMuted) ZeroFill(raw);
            // Without a running canceller, raw samples go out at the clip's own rate and the list
            // is emptied for the next read.
            pipecat?.SendUserAudioContinuous(raw, micData.readAudioData.sampleRate);
            raw.Clear();
        }
    }

    private static void ZeroFill(List<float> samples)
    {
        for (int i = 0; i < samples.Count; i++) samples[i] = 0f;
    }

    private void LogAecStatsPeriodically()
    {
        var canceller = aec;
        if (canceller == null || !canceller.Running) return;
        // Unscaled time keeps the throttle independent of timeScale; a log at t = 12.3 s sets the
        // next one for 17.3 s.
        if (Time.unscaledTime < nextAecStatsLog) return;
        nextAecStatsLog = Time.unscaledTime + AecStatsLogIntervalSeconds;

        AudioAecPlugin.Stats stats = aec.GetStats();
        // A delayLocked value of 1 prints "settled"; any other value prints "settling".
        Debug.Log("[EchoCanceller] " + (stats.delayLocked == 1 ? "settled" : "settling")
            + string.Format("  ERLE {0:F1}dB  mic {1:F0} out {2:F0} ", stats.erleDb, stats.micLevelDb, stats.outLevelDb)
            + string.Format("ref {0:F0} dBFS  gated {1}%  {2:F2}ms per 16 ms hop", stats.refLevelDb, stats.gatePercent, stats.msPerFrame)
            + (stats.framesDropped > 0 ? string.Format("  DROPPED {0}", stats.framesDropped) : "")
            + (stats.micDroppedMs > 0 ? string.Format("  BEHIND, mic dropped {0} ms", stats.micDroppedMs) : ""));
    }

    /// <summary>
    /// A new array is only allocated when the buffer is missing or too small, sized to the next
    /// power of two of at least 1024, so n = 300 gives 1024 and n = 1500 gives 2048. Old contents
    /// are not copied.
    /// </summary>
    private static float[] EnsureCapacity(float[] buf, int n)
    {
        if (buf == null || buf.Length < n)
            return new float[Mathf.NextPowerOfTwo(Mathf.Max(n, 1024))];
        return buf;
    }

    public AudioAecPlugin.Stats GetAecStats()
    {
        var canceller = aec;
        // With no running canceller the caller gets default stats, all fields zero.
        if (canceller == null || !canceller.Running) return default;
        return aec.GetStats();
    }

    public bool DumpAecAudio()
    {
        // Returns false when no canceller exists; otherwise it returns DumpRecent's result for a
        // 20-second span.
        return aec?.DumpRecent(20f) ?? false;
    }

    private static int InputCount()
    {
        // A failed enumeration counts as zero devices.
        if (!NativeAudioMic.TryGetEndpoints(out string[] ids, out string[] names)) return 0;
        return ids.Length;
    }

    public void UpdateState(MicData micData, PipecatConversationController pipecatController)
    {
        MicData.MicState previousState = micData.micState;
        MicData.MicState state = previousState;

        // The countdown starts at 0, so the first frame polls, and after that every
        // DeviceCheckStrideFrames frames.
        if (--deviceCheckCountdown <= 0)
        {
            deviceCheckCountdown = DeviceCheckStrideFrames;
            int deviceCount = InputCount();
            // Clearing lastMicEndpointId makes the endpoint comparison below differ and restart
            // the mic, but only when a non-null endpoint is selected; a null selection then
            // compares equal.
            if (AudioDeviceHealth.MicIssue == AudioDeviceIssue.AccessDenied && deviceCount > 0
                && !AudioDeviceHealth.IsMicrophonePrivacyDenied())
            {
                Debug.Log("MicrophoneController: microphone privacy now allowed — retrying");
                micData.lastMicEndpointId = null;
            }
            if (deviceCount != lastDeviceCount)
            {
                // A restart is triggered only on a move from no devices (or the initial -1) to
                // some devices while health still reports NoDevice.
                if (lastDeviceCount <= 0 && deviceCount > 0 && AudioDeviceHealth.MicIssue == AudioDeviceIssue.NoDevice)
                {
                    Debug.Log("MicrophoneController: a microphone appeared — starting it");
                    micData.lastMicEndpointId = null;
                }
                // lastDeviceCount starts at -1, so the first poll always counts as a change.
                lastDeviceCount = deviceCount;
            }
        }

        if (micData.selectedMicEndpointId != micData.lastMicEndpointId)
        {
            // The endpoint is recorded before the attempt, so a failed switch is not retried every
            // frame.
            micData.lastMicEndpointId = micData.selectedMicEndpointId;
            if (!micData.userAudioProcessor.EnsureMicrophoneStarted(
                    micData.readAudioData,
                    micData.selectedMicEndpointId,
                    UnityEngine.AudioSettings.outputSampleRate))
            {
                Debug.LogWarning("MicrophoneController: switch failed, mic stays stopped until the device recovers or the user re-picks");
                // A failed switch while speaking drops the pending samples and falls back to
                // waiting right away.
                if (state == MicData.MicState.USER_SPEAKING)
                {
                    micData.readAudioData.samples.Clear();
                    state = MicData.MicState.WAIT_USER_START_SPEAKING;
                    micData.micState = state;
                }
            }
            // The level reference is reset on every endpoint change, so the old device's peak does
            // not scale the new one.
            levelNormalizer.Reset();
        }

        if (micData.continuousMode)
        {
            // Continuous mode ignores and keeps any pending requestedNextMicState, and derives
            // micState from continuousUserSpeaking after the update.
            UpdateContinuous(micData, pipecatController);
            micData.prevMicState = micData.micState;
            micData.micState = micData.continuousUserSpeaking
                ? MicData.MicState.USER_SPEAKING
                : MicData.MicState.WAIT_USER_START_SPEAKING;
            UpdateSpectrum(micData);
            return;
        }

        // On the first push-to-talk frame after continuous mode, the canceller and continuous
        // flags are torn down.
        if (aec != null)
        {
            StopContinuous();
        }

        bool hasPipecat = pipecatController != null;
        if (micData.requestedNextMicState.HasValue)
        {
            switch (micData.requestedNextMicState.Value)
            {
                // Start while already speaking is a no-op; from any state other than waiting it
                // only logs an error.
                case MicRequest.Start:
                    if (state != MicData.MicState.USER_SPEAKING)
                    {
                        if (state != MicData.MicState.WAIT_USER_START_SPEAKING)
                        {
                            Debug.LogError($"Invalid conversation state {state} for user to start to speak");
                        }
                        else
                        {
                            Debug.Log("Unity: user start speaking");
                            if (micData.userAudioProcessor.StartRead(
                                    micData.readAudioData,
                                    micData.selectedMicEndpointId,
                                    UnityEngine.AudioSettings.outputSampleRate))
                            {
                                state = MicData.MicState.USER_SPEAKING;
                            }
                            else
                            {
                                // On failure the request is cleared and the method returns early,
                                // leaving micState, prevMicState and the spectrum unchanged this
                                // frame.
                                Debug.LogError("Microphone wasn't found or failed to start");
                                micData.requestedNextMicState = null;
                                return;
                            }
                        }
                    }
                    break;
                case MicRequest.Stop:
                    // Stop while already waiting is ignored without an error.
                    if (state == MicData.MicState.WAIT_USER_START_SPEAKING)
                    {
                        break;
                    }
                    if (state != MicData.MicState.USER_SPEAKING)
                    {
                        Debug.LogError($"Invalid conversation state {state} for user to stop to speak");
                        break;
                    }
                    Debug.Log("Unity: user stop speaking");
                    state = MicData.MicState.WAIT_USER_START_SPEAKING;
                    // A final read flushes the remaining samples, which are sent and then closed
                    // with FinishSendingUserAudio. They are cleared even when there is no
                    // controller.
                    micData.userAudioProcessor.Read(micData.readAudioData);
                    var finalSamples = micData.readAudioData.samples;
                    if (hasPipecat)
                    {
                        pipecatController.SendUserAudio(finalSamples, micData.readAudioData.sampleRate);
                        pipecatController.FinishSendingUserAudio();
                    }
                    finalSamples.Clear();
                    break;
            }
            micData.requestedNextMicState = null;
        }

        // After a successful Start, reading begins in this same frame.
        if (state == MicData.MicState.USER_SPEAKING)
        {
            micData.userAudioProcessor.Read(micData.readAudioData);
            var samples = micData.readAudioData.samples;
            if (hasPipecat)
            {
                pipecatController.SendUserAudio(samples, micData.readAudioData.sampleRate);
            }
            // The window is fed before Clear, since it copies from the same list.
            FeedAnalysisWindow(micData);
            samples.Clear();
        }

        micData.micState = state;
        // prevMicState gets the state captured at the start of the frame, not the last
        // intermediate value.
        micData.prevMicState = previousState;
        UpdateSpectrum(micData);
    }

    /// <summary>
    /// Reused output list for canceller drains, so continuous mode does not allocate every frame.
    /// </summary>
    private readonly List<float> cleaned = new List<float>();
    private int lastDeviceCount = -1;

    // Device-count poll cadence: re-query at most once per stride so the
    // enumeration never becomes a per-frame cost.
    private int deviceCheckCountdown;
    /// <summary>
    /// At 60 fps, 120 frames is a poll about every two seconds.
    /// </summary>
    private const int DeviceCheckStrideFrames = 120;

    private readonly float[] smoothSpectrum = new float[SpectrumBands];
    private readonly float[] bandMagnitude = new float[SpectrumBands];
    private readonly AdaptivePeakNormalizer levelNormalizer = new AdaptivePeakNormalizer(1f, 9f, 0.02f);

    // --- 5-band microphone spectrum ---------------------------------------
    // Band-limited Goertzel over a ~16 kHz-decimated copy of the mic clip.
    private const int SpectrumSamples = 128;   // analysis window at ~16 kHz
    /// <summary>
    /// Five bands over a 128-sample window at about 16 kHz, which is roughly 8 ms of audio.
    /// </summary>
    private const int SpectrumBands = 5;
    private const float TargetAnalysisRate = 16000f;

    /// <summary>
    /// Each band is probed at four roughly geometric frequencies, and the band's magnitude is their
    /// average.
    /// </summary>
    private static readonly float4[] BandFreqsHz =
    {
        new float4(  90f,  135f,  200f,  300f), // 90 Hz       - 300 Hz
        new float4( 300f,  416f,  577f,  800f), // 300 Hz      - 800 Hz
        new float4( 800f, 1086f, 1473f, 2000f), // 800 Hz      - 2 kHz
        new float4(2000f, 2620f, 3432f, 4500f), // 2 kHz       - 4.5 kHz
        new float4(4500f, 5453f, 6607f, 8000f), // 4.5 kHz     - Nyquist (8 kHz)
    };

    private static readonly float[] BandTiltDb = { 0f, 0f, 3f, 7f, 10f };
    /// <summary>
    /// Tilt converted from dB to linear as 10^(dB/20): 3 dB is about 1.41, 7 dB about 2.24 and 10
    /// dB about 3.16, boosting the upper bands.
    /// </summary>
    private static readonly float[] BandTilt = BuildBandTilt();
    private readonly float4[] bandBins = new float4[SpectrumBands];

    private float[] specBuf;
    private float[] decimBuf;
    private int decimFactor = 1;
    private EchoCanceller aec;
    /// <summary>
    /// True once continuous reading has started for the current session; cleared whenever the mic
    /// or session is lost.
    /// </summary>
    private bool continuousReading;
    private bool warnedPassthrough;
    private float[] rawScratch;

    /// How often to log the canceller's live stats.
    private const float AecStatsLogIntervalSeconds = 5f;
    private float nextAecStatsLog;
    /// <summary>
    /// Starts at 0, and FeedAnalysisWindow only calls with a positive rate, so the first call
    /// always builds.
    /// </summary>
    private int binsBuiltForRate;     // last clip rate the bins were built for
    /// True once the analysis window received samples since the last
    /// spectrum update.
    private bool analysisWindowFed;
    /// <summary>
    /// Runs once in the static initializer that fills BandTilt.
    /// </summary>
    private static float[] BuildBandTilt()
    {
        var tilt = new float[SpectrumBands];
        for (int b = 0; b < SpectrumBands; b++)
            tilt[b] = Mathf.Pow(10f, BandTiltDb[b] / 20f);
        return tilt;
    }

    /// Build per-clip-rate bin positions (Goertzel bins over the decimated
    /// window, capped at 45 % of the analysis rate) and the window buffers.
    /// Rebuilt only when the clip rate changes.
    private void EnsureAnalysisSetup(int clipRate)
    {
        // Rounding picks the decimation factor. At 48 kHz it is 3, giving a 16 kHz rate, a 7200 Hz
        // cap and a bin scale of 0.008, so 8000 Hz is capped to bin 57.6. At 44.1 kHz it is also
        // 3, and at 16 kHz it is 1.
        if (binsBuiltForRate == clipRate) return;
        binsBuiltForRate = clipRate;

        decimFactor = Mathf.Max(1, Mathf.RoundToInt(clipRate / TargetAnalysisRate));
        float analysisRate = clipRate / (float)decimFactor;
        float cap = analysisRate * 0.45f;
        float binScale = SpectrumSamples / analysisRate;
        for (int i = 0; i < SpectrumBands; i++)
        {
            // Bins stay fractional; Goertzel accepts non-integer bin positions.
            bandBins[i] = math.min(BandFreqsHz[i], cap) * binScale;
        }

        // The raw window holds SpectrumSamples times decimFactor samples, such as 384 at 48 kHz,
        // so decimation leaves exactly 128.
        int needed = SpectrumSamples * decimFactor;
        if (specBuf == null || specBuf.Length != needed)
        {
            specBuf = new float[needed];
        }
        if (decimBuf == null || decimBuf.Length != SpectrumSamples)
        {
            decimBuf = new float[SpectrumSamples];
        }
    }

    /// Shifts the newest mic samples into the analysis window.
    private void FeedAnalysisWindow(MicData micData)
    {
        int clipRate = micData.readAudioData.sampleRate;
        if (clipRate <= 0) return; // Microphone clip not ready yet.
        EnsureAnalysisSetup(clipRate);

        var samples = micData.readAudioData.samples;
        int n = specBuf.Length;
        int take = Mathf.Min(samples.Count, n);
        if (take <= 0) return;

        // Older samples shift left by take and the newest go at the end. If a read has more
        // samples than the window, only the last n are kept; for example, 1000 samples into a
        // 384-sample window replaces it entirely.
        Array.Copy(specBuf, take, specBuf, 0, n - take);
        int startIndex = samples.Count - take;
        for (int i = n - take; i < n; i++) specBuf[i] = samples[startIndex++];
        analysisWindowFed = true;
    }

    private void UpdateSpectrum(MicData micData)
    {
        var spectrum = micData.micSpectrum;
        if (spectrum == null || spectrum.Length != SpectrumBands)
            spectrum = micData.micSpectrum = new float[SpectrumBands];

        // Only analyze when the window was fed since the last update.
        bool feedFrame = analysisWindowFed;
        // The flag is consumed every call, so a frame without new samples counts as dormant.
        analysisWindowFed = false;

        // Push-to-talk is dormant while not speaking; either mode is dormant without fresh
        // samples.
        bool dormant = (micData.micState != MicData.MicState.USER_SPEAKING && !micData.continuousMode) || !feedFrame;
        if (dormant)
        {
            // Skip the Goertzel work, decay to zero.
            for (int i = 0; i < spectrum.Length; i++)
                spectrum[i] = smoothSpectrum[i] = Mathf.Lerp(smoothSpectrum[i], 0f, Time.unscaledDeltaTime * 8f);
            levelNormalizer.Update(0f, Time.unscaledDeltaTime); // don't freeze the reference mid-silence
            return;
        }

        float[] analysisSamples;
        if (decimFactor == 1)
        {
            analysisSamples = specBuf;
        }
        else
        {
            // Box-average decimation: each output sample is the mean of decimFactor consecutive
            // raw samples.
            float inv = 1f / decimFactor;
            int dst = 0, src = 0;
            for (int i = 0; i < SpectrumSamples; i++)
            {
                float sum = 0f;
                for (int k = 0; k < decimFactor; k++) sum += specBuf[src++];
                decimBuf[dst++] = sum * inv;
            }
            analysisSamples = decimBuf;
        }

        // Goertzel per band, run over all four bins of the band at once in
        // one float4, normalized by the window length.
        float smoothSpeed = Time.unscaledDeltaTime * 20f;
        // The smoothing factor is 20 times delta time, about 0.33 at 60 fps; Lerp clamps it to 1
        // on long frames.
        float frameMaxMagnitude = 0f;

        for (int i = 0; i < SpectrumBands; i++)
        {
            float4 bins = bandBins[i];
            // The angular step per sample is 2π·k/N for each fractional bin k.
            float4 w = math.TAU * bins * (1f / SpectrumSamples);
            float4 coeff = 2f * math.cos(w);
            float4 s1 = 0f, s2 = 0f;
            for (int n = 0; n < SpectrumSamples; n++)
            {
                float4 s0 = analysisSamples[n] + coeff * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            // Standard Goertzel magnitude from the last two states, divided by the 128-sample
            // window length.
            float4 mag = math.sqrt(s1 * s1 + s2 * s2 - coeff * s1 * s2) * (1f / SpectrumSamples);
            // The band value is the plain mean of its four bin magnitudes.
            float magnitude = (mag.x + mag.y + mag.z + mag.w) * 0.25f;

            magnitude *= BandTilt[i];
            bandMagnitude[i] = magnitude;

            // Track the highest magnitude across all bands for this frame
            if (magnitude > frameMaxMagnitude)
                frameMaxMagnitude = magnitude;
        }

        // Update the level reference with this frame's band maximum.
        levelNormalizer.Update(frameMaxMagnitude, Time.unscaledDeltaTime);

        // Normalize each band against the shared reference, apply smoothing,
        // and write to output.
        for (int i = 0; i < SpectrumBands; i++)
        {
            // All bands are normalized against one shared reference, which keeps their relative
            // levels.
            float normalized = levelNormalizer.Normalize(bandMagnitude[i]);

            // Apply smoothing
            smoothSpectrum[i] = Mathf.Lerp(smoothSpectrum[i], normalized, smoothSpeed);

            // Output the smoothed value
            spectrum[i] = smoothSpectrum[i];
        }
    }
}

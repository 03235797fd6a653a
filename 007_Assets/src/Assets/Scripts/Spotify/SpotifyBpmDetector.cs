using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Real-time BPM detector for continuous audio streams (wall-clock anchored).
/// STFT spectral flux at a ~100 Hz onset rate, autocorrelation candidates, multi-band beat grid scoring, median smoothing.
/// </summary>
public class SpotifyBpmDetector
{
    // === Constants ===

    private const float MinBpm = 50f;
    private const float MaxBpm = 160f;

    // STFT: Hann window + FFT for frequency-band-specific onset detection
    private const int StftSize = 1024;
    /// <summary>
    /// With hop = sampleRate / 100, one onset frame is about 10 ms. GridTolerance 4 is then ±40 ms
    /// and ShortWindowSec is 400 frames.
    /// </summary>
    private const int TargetOnsetRateHz = 100;

    // STFT low band: 40-200 Hz (bin range computed in Init)
    private const float LowBandMinHz = 40f;
    private const float LowBandMaxHz = 200f;
    /// <summary>
    /// Low-band flux is added on top of full flux, which already holds those bins, so bass onsets
    /// count 1.5 times.
    /// </summary>
    private const float LowBandWeight = 0.5f;

    // STFT mid band: 200Hz-1kHz
    private const float MidBandMinHz = 200f;
    private const float MidBandMaxHz = 1000f;

    // STFT high band: 1k-8kHz
    private const float HighBandMinHz = 1000f;
    private const float HighBandMaxHz = 8000f;

    // Level B: Tatum / continuous periodicity
    private const float TatumMaxBpm = 400f;     // tatum search range (max ~400BPM)
    /// <summary>
    /// Compared with the high-band autocorrelation peak divided by its lag-0 value, i.e. a fraction
    /// of that band's energy.
    /// </summary>
    private const float TatumConfidence = 0.3f; // minimum tatum peak confidence for modifier
    private const float TatumRatio2Bonus = 1.15f;   // 2x multiple bonus (half-note feel)
    private const float TatumRatio1Penalty = 0.85f; // 1x (same tempo) slight penalty
    private const float TatumRatio4Penalty = 0.90f;  // 4x (double-time feel) slight penalty

    // Analysis window
    private const float ShortWindowSec = 4.0f;
    private const float LongWindowSec = 10.0f;
    private const float UpdateIntervalSec = 0.25f;

    // Tempo
    private const int TopK = 3;
    /// <summary>
    /// Members are compared with the lowest value of their cluster, not a running mean, so a
    /// cluster seeded at 100 BPM takes values below 103.
    /// </summary>
    private const float ClusterPct = 0.03f;

    // Beat grid scoring
    private const int GridTolerance = 4;
    /// <summary>
    /// Also scales maxOnsetFrames in Init: 10 s × 100 Hz × 1.3 keeps 1300 frames, 300 more than the
    /// long window reads.
    /// </summary>
    private const float MissPenaltyLambda = 1.3f;
    private const int MinMissPeaks = 30;
    /// <summary>
    /// numMissPeaks is len / 15 clamped to these bounds; a full 1000-frame window gives 66.
    /// </summary>
    private const int MaxMissPeaks = 80;

    // Onset peak detection
    private const float PeakMinDistSec = 0.2f;

    // Median tracking
    private const int MedianWindowSize = 9;

    // Tempo prior
    private const float TempoCenter = 110f;
    /// <summary>
    /// Width of the tempo prior. The same constant is the 60 in every BPM/lag conversion below (lag
    /// = onsetRate × 60 / bpm), so changing it moves those too.
    /// </summary>
    private const float TempoSigma = 60f;

    // Smoothing half-width (5-sample: radius 2)
    private const int SmoothHalf = 2;

    /// <summary>
    /// Static and shared by all instances; only differences between readings are used.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    // === Instance Fields ===

    private int sampleRate;
    private int stftHop; // default hop: 100Hz onset rate
    private float onsetRate; // hops per second = sampleRate / stftHop

    // STFT: Hann window + FFT for frequency-band-specific onset detection
    private float[] ringBuffer;
    /// <summary>
    /// Next write index, which is also the oldest sample once the buffer has filled.
    /// </summary>
    private int ringPos;
    private int hopCounter;
    private float[] hannWindow;
    private float[] prevMag;
    private float[] fftR;
    private float[] fftI;
    private int numBins;
    // STFT bin index ranges per band (computed in Init)
    private int lowBinStart, lowBinEnd;
    private int midBinStart, midBinEnd;
    private int highBinStart, highBinEnd;

    // STFT state
    private bool firstFrame;

    // pre-allocated lists (avoid GC allocation on audio thread)
    private readonly List<float> fullOnset = new();
    /// <summary>
    /// All four onset lists are appended and trimmed together, so index i is the same frame in
    /// each; Analyze and FindTatumBpm rely on that.
    /// </summary>
    private readonly List<float> lowOnset = new();
    private readonly List<float> midOnset = new();       // mid-band onset history
    private readonly List<float> highOnset = new();      // high-band onset history
    private readonly List<float> bpmHistory = new();     // recent best BPMs for the median

    // max history in onset frame count (LongWindowSec + margin)
    private int maxOnsetFrames;

    // wall-clock time of the last analysis
    private float lastUpdateTime;

    // === Public Properties ===

    /// <summary>Current BPM estimate</summary>
    public float CurrentBpm { get; private set; } // median of recent estimates, set by Analyze()

    /// <summary>Whether a valid BPM estimate is available</summary>
    public bool HasResult { get; private set; } // set by Analyze() once a candidate is found

    // === Methods ===

    /// <summary>
    /// Feed audio samples for BPM detection.
    /// inputSampleRate: hint for sample rate if unknown (e.g. first call).
    /// </summary>
    public void Feed(float[] samples, int inputSampleRate)
    {
        // The sample rate comes only from the first call. Reset keeps ringBuffer, so a later call
        // with another inputSampleRate keeps the first hop and bin ranges.
        if (ringBuffer == null)
        {
            Init(inputSampleRate);
        }

        for (int i = 0; i < samples.Length; i++)
        {
            ringBuffer[ringPos] = samples[i];
            ringPos = (ringPos + 1) % StftSize;
            hopCounter++;

            // One frame per stftHop samples over the last 1024: at 48 kHz a 480-sample hop
            // overlaps frames by about 53%.
            if (hopCounter >= stftHop)
            {
                hopCounter = 0;
                ProcessFrame();
            }
        }

        // remove old entries from front (keeps memory bounded)
        if (fullOnset.Count > maxOnsetFrames)
        {
            // Trim runs once per Feed call, so during a long call the lists can briefly exceed
            // maxOnsetFrames.
            int remove = fullOnset.Count - maxOnsetFrames;
            fullOnset.RemoveRange(0, remove);
            lowOnset.RemoveRange(0, remove);
            midOnset.RemoveRange(0, remove);
            highOnset.RemoveRange(0, remove);
        }

        // re-analyze every ~250ms of wall time
        float now = (float)Clock.Elapsed.TotalSeconds;
        // Needs 4 s of onset history first. After Reset lastUpdateTime is 0, so the time check
        // passes as soon as the history is long enough.
        if (fullOnset.Count >= (int)(ShortWindowSec * onsetRate)
            && (now - lastUpdateTime) >= UpdateIntervalSec)
        {
            lastUpdateTime = now;
            Analyze();
        }
    }

    /// <summary>
    /// Reset all state for a new song segment.
    /// </summary>
    public void Reset()
    {
        // Keeps sampleRate, hop and buffers. firstFrame makes the next frame re-seed prevMag
        // rather than produce a flux spike against the cleared magnitudes.
        fullOnset.Clear();
        lowOnset.Clear();
        midOnset.Clear();
        highOnset.Clear();
        if (ringBuffer != null) Array.Clear(ringBuffer, 0, ringBuffer.Length);
        if (prevMag != null) Array.Clear(prevMag, 0, prevMag.Length);
        ringPos = 0;
        hopCounter = 0;
        firstFrame = true;
        bpmHistory.Clear();
        HasResult = false;
        CurrentBpm = 0f;
        lastUpdateTime = 0f;
    }

    /// <summary>
    /// Init for a new sample rate.
    /// </summary>
    private void Init(int sr)
    {
        sampleRate = sr;
        // Max(1, …) keeps the hop nonzero for sample rates below 100 Hz.
        stftHop = Math.Max(1, sr / TargetOnsetRateHz);
        onsetRate = sr / (float)stftHop;
        maxOnsetFrames = (int)(LongWindowSec * onsetRate * MissPenaltyLambda);

        // STFT buffers
        numBins = StftSize / 2 + 1;
        ringBuffer = new float[StftSize];
        hannWindow = new float[StftSize];
        prevMag = new float[numBins];
        fftR = new float[StftSize];
        fftI = new float[StftSize];

        // Precompute Hann window: w[n] = 0.5 * (1 - cos(2pi*n/(N-1)))
        for (int i = 0; i < StftSize; i++)
        {
            hannWindow[i] = 0.5f * (1f - Mathf.Cos(2f * Mathf.PI * i / (StftSize - 1f)));
        }

        // Bin ranges per band (DC bin 0 excluded to avoid digital offset detection)
        lowBinStart = Math.Max(1, (int)(LowBandMinHz * StftSize / sr));
        // Bin k is k × sr / 1024 Hz; at 48 kHz the bands are bins 1–4, 4–21 and 21–170. Edge bins
        // count in two bands, and the Min clips the high band when 8 kHz is above Nyquist.
        lowBinEnd = Math.Min(numBins - 1, (int)(LowBandMaxHz * StftSize / sr));
        midBinStart = Math.Max(1, (int)(MidBandMinHz * StftSize / sr));
        midBinEnd = Math.Min(numBins - 1, (int)(MidBandMaxHz * StftSize / sr));
        highBinStart = Math.Max(1, (int)(HighBandMinHz * StftSize / sr));
        highBinEnd = Math.Min(numBins - 1, (int)(HighBandMaxHz * StftSize / sr));
        firstFrame = true;
    }

    /// <summary>
    /// Process one STFT frame: windowed FFT + spectral flux.
    /// </summary>
    private void ProcessFrame()
    {
        // Copy ring buffer to FFT input with windowing
        for (int i = 0; i < StftSize; i++)
        {
            // Starting at ringPos orders samples oldest to newest so the Hann taper lines up with
            // time; before 1024 samples arrive the older part is zeros.
            int srcIdx = (ringPos + i) % StftSize;
            fftR[i] = ringBuffer[srcIdx] * hannWindow[i];
            fftI[i] = 0f;
        }

        // Radix-2 Cooley-Tukey FFT
        Fft(fftR, fftI, StftSize);

        // The first frame only seeds prevMag and appends nothing, so the onset lists start one hop
        // after the audio.
        if (firstFrame)
        {
            // Initialize prevMag with first frame (flux = 0)
            for (int b = 0; b < numBins; b++)
            {
                prevMag[b] = Mathf.Sqrt(fftR[b] * fftR[b] + fftI[b] * fftI[b]);
            }

            firstFrame = false;
            return;
        }

        // Compute spectral flux (full + low band + mid band + high band)
        float flux = 0f;
        float lowFlux = 0f;
        float midFlux = 0f;
        float highFlux = 0f;
        for (int b = 0; b < numBins; b++)
        {
            float mag = Mathf.Sqrt(fftR[b] * fftR[b] + fftI[b] * fftI[b]);
            float diff = mag - prevMag[b];
            prevMag[b] = mag;

            // Only rises in magnitude count, so decaying notes add nothing and attacks dominate.
            if (diff > 0f)
            {
                flux += diff;

                if (b >= lowBinStart && b <= lowBinEnd)
                {
                    lowFlux += diff;
                }

                if (b >= midBinStart && b <= midBinEnd)
                {
                    midFlux += diff;
                }

                if (b >= highBinStart && b <= highBinEnd)
                {
                    highFlux += diff;
                }
            }
        }

        fullOnset.Add(flux);
        lowOnset.Add(lowFlux);
        midOnset.Add(midFlux);
        highOnset.Add(highFlux);
    }

    // === Analysis Methods ===

    private void Analyze()
    {
        int total = fullOnset.Count;

        // Both windows end at the newest frame; longLen stays below 1000 frames until 10 s of
        // history exist.
        int shortLen = Math.Min(total, (int)(ShortWindowSec * onsetRate));
        int longLen = Math.Min(total, (int)(LongWindowSec * onsetRate));

        // combined onset: full + 0.5 * LOW (bass/kick emphasis)
        var combined = new float[total];
        // Built over the whole history and smoothed, but only the last longLen frames are read;
        // frame 0 is the oldest.
        for (int i = 0; i < total; i++)
        {
            combined[i] = fullOnset[i] + LowBandWeight * lowOnset[i];
        }

        // Smoothing (5-sample window = radius 2)
        Smooth(combined, SmoothHalf);

        // Candidate generation: short + long window (frame index 0 = oldest)
        float[] shortCands = FindTopPeaks(combined, total - shortLen, shortLen);

        float[] longCands = FindTopPeaks(combined, total - longLen, longLen);

        // generate + expand + deduplicate candidates
        var expanded = new List<float>();
        foreach (float bpm in shortCands)
        {
            ExpandCandidate(expanded, bpm);
        }

        foreach (float bpm in longCands)
        {
            ExpandCandidate(expanded, bpm);
        }

        // Early returns keep the previous CurrentBpm and HasResult, so the last estimate is held.
        if (expanded.Count == 0)
        {
            return;
        }


        // Cluster: 3% tolerance, pick largest cluster's median
        var clusters = Cluster(expanded);
        if (clusters.Count == 0)
        {
            return;
        }


        // onset peak detection (local peaks above threshold)
        int onsetStart = total - longLen;
        int minDist = Math.Max(1, (int)(onsetRate * PeakMinDistSec));
        var onsetPeaks = FindOnsetPeaks(combined, onsetStart, longLen, minDist);


        FindTatumBpm(total - longLen, longLen, out float tatumBpm, out float tatumConf);

        float bestScore = float.MinValue;
        float bestBpm = 0f;
        float secondFitness = float.MinValue; // runner-up score
        for (int c = 0; c < clusters.Count; c++)
        {
            float bpm = clusters[c].bpm;
            int count = clusters[c].count;

            // use long window for scoring
            ScoreBeatGrid(combined, onsetStart, longLen, bpm, onsetPeaks,
                out float H, out float P, out _);

            float fitness = H - MissPenaltyLambda * P;

            // Octave ambiguity resolution: tempo prior (Gaussian)
            float tw = TempoWeight(bpm);

            // Cluster size tiebreak
            float tiebreak = 1f + 0.1f * count;

            // Level B: tatum modifier (integer-multiple proximity bonus)
            float tm = TatumModifier(bpm, tatumBpm, tatumConf);

            float modifier = tw * tiebreak * tm;
            // Negative fitness is divided so a larger modifier still raises the score: fitness
            // -0.4 with modifier 2 gives -0.2, not -0.8.
            float score = fitness >= 0f ? fitness * modifier : fitness / modifier;

            if (score > bestScore)
            {
                secondFitness = bestScore;
                bestScore = score;
                bestBpm = bpm;
            }
            else if (score > secondFitness)
            {
                secondFitness = score;
            }
        }

        // Stays 0 only if no cluster's score compared above float.MinValue, e.g. all NaN.
        if (bestBpm <= 0f)
        {
            return;
        }

        // Median of the last 9 winners: a single outlier never moves CurrentBpm, and a new tempo
        // takes over once it holds 5 slots, about 1.25 s at the 0.25 s cadence.
        bpmHistory.Add(bestBpm);
        if (bpmHistory.Count > MedianWindowSize)
        {
            bpmHistory.RemoveAt(0);
        }

        CurrentBpm = ComputeMedian(bpmHistory);
        HasResult = true;
    }

    // === Tempo Candidate Methods ===

    /// <summary>
    /// Autocorrelation candidate generation.
    /// Mean-removed autocorrelation with lag bounds from MaxBpm/MinBpm.
    /// Returns top 3 peaks by weighted score (raw × tempoWeight).
    /// </summary>
    private float[] FindTopPeaks(float[] onset, int start, int len)
    {
        // Lag in onset frames per beat: at 100 Hz minLag = 6000 / 160 = 37 and maxLag = 6000 / 50
        // = 120, capped at half the window so every lag has at least len/2 pairs.
        int minLag = Math.Max(1, (int)(onsetRate * TempoSigma / MaxBpm));
        int maxLag = Math.Min(len / 2, (int)(onsetRate * TempoSigma / MinBpm));

        if (minLag >= maxLag)
        {
            return Array.Empty<float>();
        }

        // compute window mean for baseline subtraction
        float mean = 0f;
        for (int i = start; i < start + len; i++)
        {
            mean += onset[i];
        }
        mean /= len;

        // mean-removed autocorrelation
        var corr = new float[maxLag + 1];
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            float sum = 0f;
            int pairs = len - lag;

            for (int i = 0; i < pairs; i++)
            {
                sum += (onset[start + i] - mean) * (onset[start + i + lag] - mean);
            }

            // Dividing by the pair count removes the bias toward short lags, which have more
            // terms.
            corr[lag] = sum / pairs;
        }

        // peak detection: corr[lag] > corr[lag-1] && corr[lag] > corr[lag+1]
        // apply tempoWeight, keep top 3
        var peaks = new List<(float bpm, float weightedScore)>();

        // End lags lack a neighbour and never count as peaks; non-positive correlations are
        // skipped.
        for (int lag = minLag + 1; lag < maxLag; lag++)
        {
            if (corr[lag] <= 0f || corr[lag] <= corr[lag - 1] || corr[lag] <= corr[lag + 1])
            {
                continue;
            }

            // Lag 50 at 100 Hz gives 120 BPM; lag 37 gives about 162, which ExpandCandidate keeps
            // only halved.
            float bpm = TempoSigma * onsetRate / lag;
            float weighted = corr[lag] * TempoWeight(bpm);
            peaks.Add((bpm, weighted));
        }

        // Ranked by weighted score, but the raw BPM is returned; fewer than 3, or none, if few
        // peaks exist.
        peaks.Sort((a, b) => b.weightedScore.CompareTo(a.weightedScore));

        int count = Math.Min(TopK, peaks.Count);
        var result = new float[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = peaks[i].bpm;
        }

        return result;
    }

    // === Multi-Band Beat Grid Scoring ===

    /// <summary>
    /// Onset peak picking:
    /// threshold = mean + 1.5*std, local max, min distance.
    /// </summary>
    private static List<(int frame, float strength)> FindOnsetPeaks(
        float[] onset, int start, int len, int minDist)
    {
        float mean = 0f;
        for (int i = start; i < start + len; i++)
        {
            mean += onset[i];
        }

        mean /= len;

        float variance = 0f;
        for (int i = start; i < start + len; i++)
        {
            float d = onset[i] - mean;
            variance += d * d;
        }

        float std = Mathf.Sqrt(variance / len);
        // A constant signal gives std 0 and no peak, since none exceeds the mean.
        float threshold = mean + 1.5f * std;

        // local peak detection
        var peaks = new List<(int frame, float strength)>();
        for (int i = 1; i < len - 1; i++)
        {
            float val = onset[start + i];
            // >= lets both frames of a flat top qualify; min-distance pruning keeps one.
            if (val > threshold && val >= onset[start + i - 1] && val >= onset[start + i + 1])
            {
                peaks.Add((i, val));
            }
        }

        // sort by strength descending, min-distance pruning
        peaks.Sort((a, b) => b.strength.CompareTo(a.strength));
        var filtered = new List<(int frame, float strength)>();
        foreach (var (frame, strength) in peaks)
        {
            bool tooClose = false;
            for (int j = 0; j < filtered.Count; j++)
            {
                if (Math.Abs(frame - filtered[j].frame) < minDist)
                {
                    tooClose = true;
                    break;
                }
            }

            if (!tooClose)
            {
                filtered.Add((frame, strength));
            }
        }

        return filtered;
    }

    /// <summary>
    /// Multi-band beat grid evaluation: H (beat coverage) minus lambda*P (miss penalty).
    /// Returns H, P, and best phase for debug output.
    /// </summary>
    private void ScoreBeatGrid(float[] onset, int start, int len, float bpm,
        List<(int frame, float strength)> onsetPeaks,
        out float H, out float P, out int bestPhase)
    {
        // Fractional frames per beat: 120 BPM at 100 Hz gives 50, so a 1000-frame window holds 20
        // beats.
        float beatPeriodSamples = onsetRate * TempoSigma / bpm; // samples
        int beatCount = (int)(len / beatPeriodSamples);

        H = 0f;
        P = 0f;
        bestPhase = 0;

        // Fewer than 3 beats leaves H = P = 0, so fitness is 0.
        if (beatCount < 3)
        {
            return;
        }

        // phase optimization: test each offset within one beat period
        int phaseRange = Math.Max(1, (int)beatPeriodSamples);
        float bestPhaseSum = 0f;

        for (int phase = 0; phase < phaseRange; phase++)
        {
            float phaseSum = 0f;

            for (int b = 0; b < beatCount; b++)
            {
                int beatPos = (int)(phase + b * beatPeriodSamples);

                float gridMax = 0f;
                for (int d = -GridTolerance; d <= GridTolerance; d++)
                {
                    // Can read up to 4 frames before start; only the array bounds are checked.
                    int checkPos = start + beatPos + d;
                    if (checkPos >= 0 && checkPos < onset.Length)
                    {
                        gridMax = Math.Max(gridMax, onset[checkPos]);
                    }
                }

                phaseSum += gridMax;
            }

            if (phaseSum > bestPhaseSum)
            {
                bestPhaseSum = phaseSum;
                bestPhase = phase;
            }
        }

        H = bestPhaseSum / beatCount;

        // P: miss penalty (avg peak strength NOT on any beat grid)
        bool[] onGrid = new bool[len];
        for (int b = 0; b < beatCount; b++)
        {
            int beatPos = (int)(bestPhase + b * beatPeriodSamples);
            int s = Math.Max(0, beatPos - GridTolerance);
            int e = Math.Min(len - 1, beatPos + GridTolerance);
            for (int i = s; i <= e; i++)
            {
                onGrid[i] = true;
            }
        }

        int numMissPeaks = Mathf.Clamp(len / 15, MinMissPeaks, MaxMissPeaks);
        int missCount = 0;
        float missSum = 0f;
        // onsetPeaks is sorted strongest first, so P averages the strongest off-grid peaks; as an
        // average it does not grow with their number.
        for (int i = 0; i < onsetPeaks.Count && missCount < numMissPeaks; i++)
        {
            int frame = onsetPeaks[i].frame;
            if (frame >= 0 && frame < len && !onGrid[frame])
            {
                missSum += onsetPeaks[i].strength;
                missCount++;
            }
        }

        P = missCount > 0 ? missSum / missCount : 0f;
    }

    // === Level B: Tatum Detection (continuous autocorrelation) ===

    /// <summary>
    /// Finds the tatum (subdivision) in y(t) = onsetHigh(t) using mean-removed autocorrelation.
    /// Returns tatum BPM and peak confidence for use as modifier in scoring.
    /// </summary>
    private void FindTatumBpm(int start, int len, out float tatumBpm, out float tatumConf)
    {
        tatumBpm = 0f;
        tatumConf = 0f;

        // Lags 15 to 120 at 100 Hz, i.e. 400 down to 50 BPM, on the high-band onset only.
        int minLag = Math.Max(1, (int)(onsetRate * TempoSigma / TatumMaxBpm));
        int maxLag = Math.Min(len / 2, (int)(onsetRate * TempoSigma / MinBpm));

        if (minLag >= maxLag)
        {
            return;
        }

        // window mean
        float mean = 0f;
        for (int i = start; i < start + len; i++)
        {
            mean += highOnset[i];
        }

        mean /= len;

        // mean-removed autocorrelation
        var corr = new float[maxLag + 1];
        // Starts at lag 0 so corr[0] is the variance used to normalise confidence.
        for (int lag = 0; lag <= maxLag; lag++)
        {
            float sum = 0f;
            int pairs = len - lag;

            for (int i = 0; i < pairs; i++)
            {
                sum += (highOnset[start + i] - mean) * (highOnset[start + i + lag] - mean);
            }

            corr[lag] = sum / pairs;
        }

        // normalize by energy at lag 0
        float energyLag0 = corr[0];
        // A flat high band yields no tatum, and TatumModifier then returns 1.
        if (energyLag0 < 1e-10f)
        {
            return;
        }


        // find peak in tatum range
        float peakVal = 0f;
        int bestLag = 0;
        for (int lag = minLag + 1; lag < maxLag; lag++)
        {
            if (corr[lag] > 0f && corr[lag] > corr[lag - 1] && corr[lag] > corr[lag + 1] && corr[lag] > peakVal)
            {
                peakVal = corr[lag];
                bestLag = lag;
            }
        }


        if (bestLag <= 0)
        {
            return;
        }

        tatumBpm = TempoSigma * onsetRate / bestLag;
        tatumConf = peakVal / energyLag0;
    }

    /// <summary>
    /// Returns a multiplier based on the ratio between tatum (subdivision) and beat.
    /// </summary>
    private static float TatumModifier(float beatBpm, float tatumBpm, float tatumConf)
    {
        if (tatumConf < TatumConfidence || tatumBpm <= 0f || beatBpm <= 0f)
        {
            return 1f;
        }

        // Tatum 240 with beat 120 gives ratio 2.0 and the 1.15 bonus; with beat 60 the ratio is
        // 4.0 and 0.90 applies. Ratios outside the three bands return 1.
        float ratio = tatumBpm / beatBpm;

        // 2x: eighth note subdivision → half-note feel confirmed
        if (ratio > 1.7f && ratio < 2.3f)
        {
            return TatumRatio2Bonus;
        }

        // 1x: quarter note subdivision → beat and tatum same tempo
        if (ratio > 0.85f && ratio < 1.15f)
        {
            return TatumRatio1Penalty;
        }

        // 4x: sixteenth note subdivision → double-time feel (beat should be slower)
        if (ratio > 3.2f && ratio < 4.8f)
        {
            return TatumRatio4Penalty;
        }

        return 1f;
    }

    // === Candidate Helpers ===

    private static void ExpandCandidate(List<float> list, float bpm)
    {
        // Adds the value, its half and its double where each lies in 50–160 BPM: 150 adds 150 and
        // 75. Near-equal values are merged later by Cluster.
        if (bpm >= MinBpm && bpm <= MaxBpm)
        {
            list.Add(bpm);
        }

        float half = bpm * 0.5f;
        if (half >= MinBpm && half <= MaxBpm)
        {
            list.Add(half);
        }

        float dbl = bpm * 2f;
        if (dbl >= MinBpm && dbl <= MaxBpm)
        {
            list.Add(dbl);
        }
    }

    /// <summary>
    /// Clusters sorted BPMs within ClusterPct tolerance.
    /// Returns list of (mean BPM, member count).
    /// </summary>
    private static List<(float bpm, int count)> Cluster(List<float> candidates)
    {
        // Sorts the caller's list in place.
        candidates.Sort();
        var clusters = new List<(float bpm, int count)>();

        int i = 0;
        while (i < candidates.Count)
        {
            float seed = candidates[i];
            float sum = seed;
            int count = 1;
            int j = i + 1;

            while (j < candidates.Count)
            {
                float next = candidates[j];
                if ((next - seed) / seed < ClusterPct)
                {
                    sum += next;
                    count++;
                    j++;
                }
                else
                {
                    break;
                }
            }

            // Mean of the members; count feeds the 1 + 0.1 × count tiebreak in Analyze.
            clusters.Add((sum / count, count));
            i = j;
        }

        return clusters;
    }

    // === Utility Methods ===

    private static void Smooth(float[] data, int halfW)
    {
        int n = data.Length;
        if (n < halfW * 2 + 1)
        {
            return;
        }

        // Separate output so every average sees unsmoothed inputs.
        var smoothed = new float[n];
        for (int i = 0; i < n; i++)
        {
            float sum = 0f;
            int count = 0;
            // Edges average fewer samples instead of padding with zeros, so end values are not
            // pulled down.
            int lo = Math.Max(0, i - halfW);
            int hi = Math.Min(n - 1, i + halfW);

            for (int j = lo; j <= hi; j++)
            {
                sum += data[j];
                count++;
            }

            smoothed[i] = sum / count;
        }

        Array.Copy(smoothed, data, n);
    }

    private static float ComputeMedian(List<float> values)
    {
        // Sorts a copy so bpmHistory keeps the oldest-first order that RemoveAt(0) needs. Analyze
        // calls this only after Add, so the list is never empty.
        var copy = new float[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            copy[i] = values[i];
        }

        Array.Sort(copy);
        int mid = copy.Length / 2;
        if (copy.Length % 2 == 1)
        {
            return copy[mid];
        }

        return (copy[mid - 1] + copy[mid]) * 0.5f;
    }

    private static float TempoWeight(float bpm)
    {
        float x = (bpm - TempoCenter) / TempoSigma;
        // 1 at 110 BPM, 0.88 at 80, 0.71 at 160, 0.61 at 50.
        return Mathf.Exp(-0.5f * x * x);
    }

    /// <summary>
    /// Radix-2 Cooley-Tukey FFT in-place.
    /// </summary>
    private static void Fft(float[] real, float[] imag, int n)
    {
        // n must be a power of two (1024 here); levels is n/2, the top bit for the bit-reversed
        // counter.
        int levels = n >> 1;

        // bit-reversal permutation
        int j = 0;
        for (int i = 0; i < n - 1; i++)
        {
            if (i < j)
            {
                float tmpR = real[i];
                real[i] = real[j];
                real[j] = tmpR;

                float tmpI = imag[i];
                imag[i] = imag[j];
                imag[j] = tmpI;
            }

            int m = levels;
            while (m <= j)
            {
                j -= m;
                m >>= 1;
            }

            j += m;
        }

        // butterfly computation
        for (int size = 2; size <= n; size <<= 1)
        {
            int half = size >> 1;
            // Negative angle gives the forward transform. There is no 1/n scaling, so magnitudes
            // and flux scale with the window size.
            float angle = -2f * Mathf.PI / size;
            float wCos = Mathf.Cos(angle);
            float wSin = Mathf.Sin(angle);

            for (int start = 0; start < n; start += size)
            {
                float curCos = 1f;
                float curSin = 0f;

                for (int k = 0; k < half; k++)
                {
                    int i1 = start + k;
                    int i2 = i1 + half;

                    float tr = curCos * real[i2] - curSin * imag[i2];
                    float ti = curCos * imag[i2] + curSin * real[i2];

                    real[i2] = real[i1] - tr;
                    imag[i2] = imag[i1] - ti;
                    real[i1] += tr;
                    imag[i1] += ti;

                    // Rotates the twiddle by recurrence instead of calling Cos/Sin per k; rounding
                    // error builds over up to 512 steps.
                    float nextCos = curCos * wCos - curSin * wSin;
                    curSin = curCos * wSin + curSin * wCos;
                    curCos = nextCos;
                }
            }
        }
    }
}

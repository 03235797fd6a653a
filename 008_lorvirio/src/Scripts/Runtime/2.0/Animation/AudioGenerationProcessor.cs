using System;
using System.Collections.Generic;

/// <summary>
/// Managed counterpart of AudioBatchProcessorCPP for server generation: buffers the streamed audio of the
/// current speech and cuts it into generation-sized batches (BATCH_FRAMES
/// animation frames each). Audio at another sample rate is resampled to the input rate first.
/// </summary>
public class AudioGenerationProcessor {
	// CharacterAnimationData.FPS and LocalGenerationSchedulerLogic.DEFAULT_BATCH_FRAMES
	private const int ANIMATION_FPS = 30;
	private const int BATCH_FRAMES = 12;

	public event Action<AudioBatch> OnAudioDataReadyBatch;

	private readonly int inputSampleRate;
	private readonly int batchSamples;
	private readonly int frameSamples;
	private readonly List<float> buffer = new List<float>();

	private string speechID;
	private int sampleRate;
	private bool firstBatchSent;
	private bool allAudioReceived;

	public AudioGenerationProcessor(int inputSampleRate) {
		this.inputSampleRate = inputSampleRate;
		frameSamples = Math.Max(1, inputSampleRate / ANIMATION_FPS);
		batchSamples = frameSamples * BATCH_FRAMES;
		sampleRate = inputSampleRate;
	}

	public void ProcessAudioDelta(string speechID, float[] samples, int sampleRate = 0) {
		if (speechID == null || samples == null) {
			return;
		}
		if (speechID != this.speechID) {
			Reset();
			this.speechID = speechID;
		}
		if (allAudioReceived) {
			return;
		}
		if (sampleRate > 0) {
			this.sampleRate = sampleRate;
		}

		if (this.sampleRate == inputSampleRate) {
			buffer.AddRange(samples);
		} else {
			float[] resampled = new float[(int)Math.Ceiling(samples.Length * (double)inputSampleRate / this.sampleRate) + 8];
			int written = SimpleAudioResampler.ResampleLinear(samples, this.sampleRate, resampled, inputSampleRate);
			buffer.AddRange(new ArraySegment<float>(resampled, 0, written));
		}

		// a full batch is sent once more audio follows it, so the last batch is never empty
		while (buffer.Count > batchSamples) {
			SendBatch(batchSamples, false);
		}
	}

	public void ProcessAllAudioReceived(string speechID) {
		if (speechID == null || speechID != this.speechID || allAudioReceived) {
			return;
		}
		allAudioReceived = true;
		if (buffer.Count > 0) {
			SendBatch(buffer.Count, true);
		}
	}

	public void Reset() {
		buffer.Clear();
		speechID = null;
		sampleRate = inputSampleRate;
		firstBatchSent = false;
		allAudioReceived = false;
	}

	private void SendBatch(int count, bool isLast) {
		// whole animation frames: the tail of the last batch is padded with silence
		int length = (count + frameSamples - 1) / frameSamples * frameSamples;
		float[] audio = new float[length];
		buffer.CopyTo(0, audio, 0, count);
		buffer.RemoveRange(0, count);

		bool isFirst = !firstBatchSent;
		firstBatchSent = true;
		OnAudioDataReadyBatch?.Invoke(new AudioBatch(audio, length, inputSampleRate, audio, length, null,
			isFirst, isLast, speechID, useRentedArrayPool: false));
	}
}

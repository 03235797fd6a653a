using Xunit;

// The protobuf frames of the voice conversation with the Pipecat server (J5).
public class PipecatFramesTests
{
    [Fact]
    public void AudioAndMessageFramesReadBackAsWritten()
    {
        var pcm = new byte[300];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (byte)i;
        var audio = PipecatFrames.Deserialize(PipecatFrames.SerializeAudioFrame(pcm, 10, 200, 16000, 1));
        Assert.Equal(PipecatFrames.FrameType.Audio, audio.type);
        Assert.Equal(pcm[10..210], audio.audio.pcmBytes);
        Assert.Equal(16000u, audio.audio.sampleRate);
        Assert.Equal(1u, audio.audio.numChannels);

        const string json = "{\"label\":\"rtvi-ai\",\"type\":\"client-message\",\"data\":{\"t\":\"é\"}}";
        var message = PipecatFrames.Deserialize(PipecatFrames.SerializeMessageFrame(json));
        Assert.Equal(PipecatFrames.FrameType.Message, message.type);
        Assert.Equal(json, message.messageJson);
    }
}

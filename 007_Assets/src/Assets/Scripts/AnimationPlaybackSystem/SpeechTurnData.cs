namespace Animation
{
    /// <summary>
    /// Per-turn speech state. Lookahead, top-up and hold values are tuning knobs read elsewhere.
    /// </summary>
    public class SpeechTurnData 
    {
        public int lastFrameNumber;
        public string lastFullyGeneratedSpeechId;
        public string playingSpeechId;
        public bool interruptPending;

        // takes ownership of incoming batches + tracks how much is buffered ahead
        public int targetLookaheadFrames = 30;
        // don't flush a top-up until at least this many new frames arrived.
        public int minFramesPerTopUp = 4;
        // safety valve: flush after this many seconds regardless of frame count.
        public float maxHoldSec = 3.0f;

        /// <summary>
        /// The reference is readonly, so this GeneratedTurnData lives as long as its owner; reset
        /// its fields rather than replacing it.
        /// </summary>
        public readonly GeneratedTurnData generated = new();
        // last frame of the current turn
        public int turnEndFrameNumber = -1;
    }
    
    /// <summary>
    /// Bookkeeping for the turn being generated and received in batches.
    /// </summary>
    public class GeneratedTurnData
    {
        public AccumulatedSpeechData accumulatedSpeechData;
        public AccumulatedAnimationData accumulatedTailData;
        public string generatedSpeechId;
        public bool firstApplyPending;
        public bool lastBatchReceived;
        public bool forInterrupt;
        // sound-stream batches:
        public float receivedSec;
        public float lastBatchWaitSec;
        public float lastBatchSec;
        // turn track bookkeeping:
        public bool underrunLogged;
        public float holdStartTime = -1f;
    }
}

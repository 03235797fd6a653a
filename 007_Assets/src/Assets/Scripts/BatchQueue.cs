using System.Collections.Generic;

/// <summary>
/// Manages the ordering of audio batches through the pipeline. Batches enter the
/// queue in FIFO order and are dispatched to workers. Some batches skip body
/// generation (no emote), creating a gap in the body result stream.
///
/// Face and body have independent ordering constraints: face orders only wait for
/// the batch's face context, while body orders wait for the batch's body context.
/// A body skip marks the order as complete and pushes an empty context so
/// BodyOrder positions remain aligned with batch indices.
/// </summary>
public class BatchQueue
{
    /// <summary>
    /// These five lists are parallel by batch position: entry i of each belongs to audioBatches[i].
    /// Each context list holds one entry more than its order list, the context for the next batch
    /// still to be ordered.
    /// </summary>
    private readonly List<AudioBatch> audioBatches = new List<AudioBatch>();
    private readonly List<FaceContext> faceContexts = new List<FaceContext>();
    private readonly List<BodyContext> bodyContexts = new List<BodyContext>();
    private readonly List<FaceOrder> faceOrders = new List<FaceOrder>();
    private readonly List<BodyOrder> bodyOrders = new List<BodyOrder>();

    /// <summary>
    /// Becomes true after AddPendingContexts seeds the first pending pair. MarkFaceOrdered and
    /// MarkBodyOrdered then push the following contexts, so that call is needed only while the
    /// lists are empty.
    /// </summary>
    public bool ContextsRequested => faceContexts.Count > 0;
    public int NotDispatchedCount => audioBatches.Count;
    public int OrderedCount => faceOrders.Count;

    public void Clear()
    {
        foreach (var b in audioBatches) b.Dispose();
        audioBatches.Clear();

        foreach (var c in faceContexts) c.Dispose();
        faceContexts.Clear();
        foreach (var c in bodyContexts) c.Dispose();
        bodyContexts.Clear();

        foreach (var o in faceOrders) o.Dispose();
        faceOrders.Clear();
        foreach (var o in bodyOrders) o.Dispose();
        bodyOrders.Clear();
    }

    public void AddAudioBatch(AudioBatch batch)
    {
        audioBatches.Add(batch);
    }

    public void AddPendingContexts(ulong faceContextRequestID, ulong bodyContextRequestID)
    {
        faceContexts.Add(new FaceContext(faceContextRequestID));
        bodyContexts.Add(new BodyContext(bodyContextRequestID));
    }

    /// <summary>
    /// Resolves a pending face context by request ID. Returns false if not found.
    /// </summary>
    public bool TryResolveFaceContext(ulong requestID, FaceGenerationContextCPP context)
    {
        // Only pending entries match. A context cleared by Dispose or already resolved is ignored,
        // so a late or repeated response returns false.
        foreach (var fc in faceContexts)
        {
            if (!fc.faceContextPending || fc.faceContextRequestID != requestID) continue;
            fc.faceContext = context;
            fc.faceContextPending = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves a pending body context by request ID. Returns false if not found.
    /// </summary>
    public bool TryResolveBodyContext(ulong requestID, BodyGenerationContextCPP context)
    {
        foreach (var bc in bodyContexts)
        {
            if (!bc.bodyContextPending || bc.bodyContextRequestID != requestID) continue;
            bc.bodyContext = context;
            bc.bodyContextPending = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Face generation has no ordering constraints on body — it only waits on
    /// the face context of the batch to be ordered.
    /// </summary>
    public bool TryGetNextFaceToOrder(out AudioBatch audioBatch, out FaceGenerationContextCPP faceContext)
    {
        audioBatch = default(AudioBatch);
        faceContext = null;

        int orderIndex = faceOrders.Count;
        // Both checks are needed because face can get ahead of queued audio. For example, two face
        // orders leave faceContexts with three entries, and entry 2 waits for a third batch.
        if (audioBatches.Count <= orderIndex || faceContexts.Count <= orderIndex)
            return false;

        // Must wait for the batch's face context. No body wait.
        if (faceContexts[orderIndex].faceContextPending)
            return false;

        audioBatch = audioBatches[orderIndex];
        faceContext = faceContexts[orderIndex].faceContext;
        return true;
    }

    /// <summary>
    /// Records a face order and stores the post-batch face context as the
    /// context for the next batch.
    /// </summary>
    public void MarkFaceOrdered(FaceGenerationContextCPP postBatchContext)
    {
        faceOrders.Add(new FaceOrder());
        // Goes in at index faceOrders.Count, which is the slot of the next batch. The context this
        // batch used stays at its index until its result arrives.
        faceContexts.Add(new FaceContext(postBatchContext));
    }

    // --- Body ---

    /// <summary>
    /// True when the next batch has been face-ordered but not body-ordered, and a
    /// body context entry (resolved or pending) exists for it.
    /// </summary>
    public bool HasBodyToDecide => bodyOrders.Count < faceOrders.Count && bodyOrders.Count < bodyContexts.Count;
    public int NextBodyIndex => bodyOrders.Count;
    public bool IsNextBodyContextPending => bodyContexts[bodyOrders.Count].bodyContextPending;
    public bool NextBodyNeedsReseed => bodyContexts[bodyOrders.Count].NeedsReseed;

    /// <summary>
    /// Body must wait for the specific batch's body context, and uses that
    /// batch's audio data.
    /// </summary>
    public bool TryGetNextBodyToOrder(out AudioBatch audioBatch, out BodyGenerationContextCPP bodyContext)
    {
        audioBatch = default(AudioBatch);
        bodyContext = null;

        int orderIndex = bodyOrders.Count;
        var bc = bodyContexts[orderIndex];

        // A null, non-pending context comes from a skip. The caller must reseed through
        // SetNextBodyContextPending before this can succeed.
        if (bc.bodyContextPending || bc.bodyContext is null)
            return false;

        audioBatch = audioBatches[orderIndex];
        bodyContext = bc.bodyContext;
        return true;
    }

    public void MarkBodyOrdered(BodyGenerationContextCPP postBatchContext)
    {
        bodyOrders.Add(new BodyOrder());
        bodyContexts.Add(new BodyContext(postBatchContext));
    }

    /// <summary>
    /// Records a body "order" for a batch that predicted body skip (no emote).
    /// Marks the order as complete so PopHead doesn't wait for a result that was
    /// never requested, and pushes a null context to keep contexts count aligned.
    /// </summary>
    public void MarkBodySkipped()
    {
        int idx = bodyOrders.Count;
        // Setting bodyResultReceived makes FirstWithoutBodyResult step past this entry. Incoming
        // body results then land on batches that actually requested one.
        bodyOrders.Add(new BodyOrder { bodySkipped = true, bodyResultReceived = true });
        bodyContexts[idx].Dispose();
        // The null entry makes NeedsReseed true for the next batch.
        bodyContexts.Add(new BodyContext((BodyGenerationContextCPP)null));
    }

    public void SetNextBodyContextPending(ulong requestID)
    {
        var bc = bodyContexts[bodyOrders.Count];
        bc.bodyContextRequestID = requestID;
        bc.bodyContextPending = true;
    }

    public bool TrySetFaceResult(FaceBatchResult result)
    {
        // Results are matched by arrival order, so they must come back in the order the batches
        // were ordered.
        int idx = FirstWithoutFaceResult();
        if (idx < 0) return false;
        faceOrders[idx].faceResult = result;
        faceOrders[idx].faceResultReceived = true;
        // Frees the input context of this batch only. The post-batch context for the next batch
        // sits at idx + 1 and is kept.
        faceContexts[idx].Dispose();
        return true;
    }

    public bool TrySetBodyResult(BodyBatchResult result)
    {
        int idx = FirstWithoutBodyResult();
        if (idx < 0) return false;
        bodyOrders[idx].bodyResult = result;
        bodyOrders[idx].bodyResultReceived = true;
        bodyContexts[idx].Dispose();
        return true;
    }

    // --- Dispatch ---

    public bool IsHeadComplete()
    {
        return faceOrders.Count > 0 && bodyOrders.Count > 0 &&
               faceOrders[0].faceResultReceived && bodyOrders[0].bodyResultReceived;
    }

    /// <summary>
    /// Call only when IsHeadComplete is true. The contexts were already disposed when the results
    /// arrived, so they are just removed. The result data is not freed here: it is handed to the
    /// caller through the out parameters.
    /// </summary>
    public void PopHead(out FaceBatchResult faceResult, out BodyBatchResult bodyResult, out bool bodySkipped)
    {
        faceResult = faceOrders[0].faceResult;
        bodyResult = bodyOrders[0].bodyResult;
        bodySkipped = bodyOrders[0].bodySkipped;

        audioBatches[0].Dispose();
        audioBatches.RemoveAt(0);
        faceContexts.RemoveAt(0);
        bodyContexts.RemoveAt(0);
        faceOrders.RemoveAt(0);
        bodyOrders.RemoveAt(0);
    }

    private int FirstWithoutFaceResult()
    {
        for (int i = 0; i < faceOrders.Count; i++)
            if (!faceOrders[i].faceResultReceived) return i;
        return -1;
    }

    private int FirstWithoutBodyResult()
    {
        for (int i = 0; i < bodyOrders.Count; i++)
            if (!bodyOrders[i].bodyResultReceived) return i;
        return -1;
    }
}

public class FaceContext
{
    public FaceGenerationContextCPP faceContext;
    public bool faceContextPending;
    public ulong faceContextRequestID;

    public FaceContext(FaceGenerationContextCPP faceContext) { this.faceContext = faceContext; }

    public FaceContext(ulong faceContextRequestID)
    {
        this.faceContextRequestID = faceContextRequestID;
        faceContextPending = true;
    }

    public void Dispose()
    {
        faceContext?.Dispose();
        faceContext = null;
        faceContextPending = false;
    }
}

public class BodyContext
{
    public BodyGenerationContextCPP bodyContext;
    public bool bodyContextPending;
    public ulong bodyContextRequestID;

    public bool NeedsReseed => bodyContext is null && !bodyContextPending;

    public BodyContext(BodyGenerationContextCPP bodyContext) { this.bodyContext = bodyContext; }

    public BodyContext(ulong bodyContextRequestID)
    {
        this.bodyContextRequestID = bodyContextRequestID;
        bodyContextPending = true;
    }

    public void Dispose()
    {
        bodyContext?.Dispose();
        bodyContext = null;
        bodyContextPending = false;
    }
}

public class FaceOrder
{
    public FaceBatchResult faceResult;
    public bool faceResultReceived;

    public void Dispose()
    {
        // Resetting the flag keeps a second Dispose from freeing the arrays twice.
        if (faceResultReceived) { faceResult.FreeDataArrays(); faceResultReceived = false; }
    }
}

public class BodyOrder
{
    public BodyBatchResult bodyResult;
    public bool bodyResultReceived;
    public bool bodySkipped;

    public void Dispose()
    {
        if (bodyResultReceived) { bodyResult.FreeDataArrays(); bodyResultReceived = false; }
    }
}

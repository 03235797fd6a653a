using System;

/// <summary>
/// Obnenix Actions Submit payload shapes.
/// Container refactor (2026-05-05) — Unified Chat unified Submit payload:
///   { text, attachments: [{ kind, mimeType, dataBase64, name?, size? }, ...] }
/// Legacy flat shape (preset_id/apply_only/dressup/dressup_item_id/appearance_complete) is gone — the
/// Electron side is the only source of truth for the event vocabulary now (see
/// chat-container.js bridge contract: USER_INPUT events + GET_STATE snapshot).
/// </summary>
[Serializable]
public class SubmitAttachment
{
    public string kind;       // "image" | "video" | "audio"
    public string mimeType;   // e.g. "image/png", "video/mp4", "audio/webm"
    public string dataBase64; // Base64-encoded bytes — no data: URL prefix
    public string name;       // optional original filename — safe to omit
    /// <summary>
    /// A long cannot be null, so an omitted size reads as 0.
    /// </summary>
    public long   size;       // optional byte size — safe to omit
}

[Serializable]
public class SubmitTextPayload
{
    public string text;
    /// <summary>
    /// Public fields on a [Serializable] class are what field-based serializers such as JsonUtility
    /// read and write.
    /// </summary>
    public SubmitAttachment[] attachments;
}

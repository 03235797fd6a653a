using System;
using System.IO.MemoryMappedFiles;
using UnityEngine;

/// <summary>
/// [v540] Windows shared-memory IPC for login-window drag synchronization.
///
/// Producer: LoginDlg.cs::SendDragStartWithRestoredPosition() when AC dll drag
/// activates differently from React mouseDown — fires only on AC supported
/// content (Unity / native iframe), NOT on DOM content (Spine / Vite HTTP load)
/// which delivers via the 6-step JSON path instead.
///
/// Consumer: LoginDlg.cs::CheckWindowsMoveChange() polled at 16ms (60Hz) ONLY
/// while RDC is actively dragging. Separate Coroutine, separate cadence, no
/// cross-contamination with the idle 3s position-poll loop.
///
/// 64-byte segment, native endian (x64 = little-endian); field layout below.
/// </summary>
public static class LoginDragShm
{
    private const string ShmName = "Local\\AnimateLoginDrag";
    /// <summary>
    /// Both sides must agree on this size, because the view always maps the full 64 bytes.
    /// </summary>
    private const int ShmSize = 64;

    // 2026-05-17: original int-only 16B (Win→Unity direction, ±15m-min lifetime).
    // Extended to 64B for v520 always-on position publish + bonus metadata so
    // both directions use the same segment with no create/close race concern.
    // Layout (offsets in 32-bit ints):
    //   0: seq             — incremented on each write; Unity detects new
    //   1: x               — Electron/Unity RW canvas window left edge (physical px)
    //   2: y               — top edge, with Electron frame ON (includes title bar)
    //   3: w               — RW canvas width  (physical px)
    //   4: h               — RW canvas height (physical px)
    //   5: sent_unix_ms_lo — sender's DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    //                        low 32 bits (for end-to-end IPC latency diagnostics)
    //   6: sent_unix_ms_hi — same value, high 32 bits
    // Indices 7..15 reserved for future visible-rect (composite-only,
    // non-rendered actor extents — see comment in ObnenixPresetSyncService.cs).
    private const int IntCount = 7;

    static MemoryMappedFile mmf;
    static MemoryMappedViewAccessor accessor;
    /// <summary>
    /// Starts at 0, the value of an unwritten segment, so TryReadNew reports nothing until the
    /// producer publishes a nonzero seq.
    /// </summary>
    static int lastSeq;

    public struct Snapshot
    {
        public int x, y, w, h;
        /// <summary>
        /// DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() at sender process.
        /// 0 when sender did not populate the field (older sender, or active-mover's
        /// keep-alive writes which re-publish seq/x/y but not the timestamp).
        /// </summary>
        public long sentUnixMs;
    }

    /// <summary>Unconditionally read the current shared state. Return false if
    /// SM is empty or inaccessible.</summary>
    public static bool TryReadCurrent(out Snapshot s)
    {
        s = default;
        if (!EnsureOpen()) return false;
        // A newly created segment is zero-filled, so seq 0 reliably means no publish yet.
        int seq = accessor.ReadInt32(0);
        if (seq == 0) return false;  // never written by producer
        // Byte offset is the int index × 4, following the layout above.
        int x = accessor.ReadInt32(1 * 4);
        int y = accessor.ReadInt32(2 * 4);
        int w = accessor.ReadInt32(3 * 4);
        int h = accessor.ReadInt32(4 * 4);
        int lo = accessor.ReadInt32(5 * 4);
        int hi = accessor.ReadInt32(6 * 4);
        s.x = x; s.y = y; s.w = w; s.h = h;
        // lo goes through uint so its sign bit does not spill into the high word. Example: hi
        // 0x190 and lo -1 give 0x190_FFFFFFFF.
        s.sentUnixMs = ((long)(uint)hi << 32) | (uint)lo;
        return true;
    }

    /// <summary>Read only if seq has changed since the last TryReadNew call.
    /// Returns false if no new data — cheap to call every frame / 16ms.</summary>
    public static bool TryReadNew(out Snapshot s)
    {
        s = default;
        if (!EnsureOpen()) return false;
        int curSeq = accessor.ReadInt32(0);
        // Any change counts, including a wrap or a decrease; only equality is skipped.
        if (curSeq == lastSeq) return false;
        int x = accessor.ReadInt32(1 * 4);
        int y = accessor.ReadInt32(2 * 4);
        int w = accessor.ReadInt32(3 * 4);
        int h = accessor.ReadInt32(4 * 4);
        int lo = accessor.ReadInt32(5 * 4);
        int hi = accessor.ReadInt32(6 * 4);
        // lastSeq is shared by every TryReadNew caller, so one caller consuming a change hides it
        // from the others. TryReadCurrent never moves it.
        lastSeq = curSeq;
        s.x = x; s.y = y; s.w = w; s.h = h;
        s.sentUnixMs = ((long)(uint)hi << 32) | (uint)lo;
        return true;
    }

    /// <summary>Best-effort cleanup (Unity quit). Ignored if already closed.</summary>
    public static void Close()
    {
        try { accessor?.Dispose(); } catch { /* ignore */ }
        try { mmf?.Dispose(); } catch { /* ignore */ }
        // Nulled so the next read reopens the segment through EnsureOpen.
        accessor = null;
        mmf = null;
    }

    static bool EnsureOpen()
    {
        // Once open, the accessor is reused until Close.
        if (accessor != null) return true;
        try
        {
            try
            {
                mmf = MemoryMappedFile.OpenExisting(ShmName);
            }
            catch (System.IO.FileNotFoundException)
            {
                // 2026-05-17: producer/consumer order doesn't matter on Unity side —
                // whoever touches the name first creates the 64B segment, the other
                // side opens the same name. CreateOrOpen avoids the old "log + return
                // false" branch that left drag-sync permanently disabled when Win
                // hadn't created the 16B segment yet.
                mmf = MemoryMappedFile.CreateOrOpen(ShmName, ShmSize);
            }
            // Full 64B view regardless of which side created it — Unity is the only
            // reader/writer pair now, and both directions use the extended layout.
            accessor = mmf.CreateViewAccessor(0, ShmSize);
            return true;
        }
        catch (Exception e)
        {
            if (mmf == null) return false;
            Debug.LogWarning($"[LoginDragShm] Open failed: {e.Message}");
            return false;
        }
    }
}

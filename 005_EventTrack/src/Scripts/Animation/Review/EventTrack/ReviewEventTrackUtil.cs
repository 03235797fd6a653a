/// <summary>
/// Writes events into a track's ring buffer, then scans it newest to oldest for an id, returning
/// that event's frame if the latest match at or before the queried frame is a start.
/// </summary>
public static class ReviewEventTrackUtil
{
    public const int NONE = -1;

    public static ReviewEventTrack Create(int capacity)
    {
        return new ReviewEventTrack()
        {
            capacity = capacity,
            frames = new int[capacity],
            ids = new int[capacity],
            starts = new bool[capacity],
        };
    }

    public static void Record(
        ReviewEventTrack track,
        int frame,
        int id,
        bool start)
    {
        int h = track.head;

        track.frames[h] = frame;
        track.ids[h] = id;
        track.starts[h] = start;

        // Wraps head to zero at capacity, so a full track overwrites its oldest slot.
        track.head = (track.head + 1) % track.capacity;

        if (track.count < track.capacity)
        {
            track.count++;
        }
    }
    public static int FindActiveStart(
        ReviewEventTrack track,
        float frame,
        int id)
    {
        for (int i = track.count - 1; i >= 0; i--)
        {
            // Maps logical index i (0 is oldest) to a slot; e.g. capacity 4, head 1, count 4, i 3
            // gives slot 0, the newest.
            int idx =
                (track.head - track.count + i + track.capacity) % track.capacity;

            if (track.ids[idx] != id)
                continue;

            // The first match at or before the frame decides, so an end there yields NONE.
            if (!(track.frames[idx] > frame))
            {
                return track.starts[idx] ? track.frames[idx] : NONE;
            }
        }

        return NONE;
    }
}

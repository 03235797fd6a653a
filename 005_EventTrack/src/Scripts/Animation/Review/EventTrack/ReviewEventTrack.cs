/// <summary>
/// Fixed-size ring buffer of events stored as parallel arrays.
/// </summary>
public class ReviewEventTrack
{
    public int capacity;

    public int[] frames;

    public int[] ids;

    public bool[] starts;

    public int count;

    public int head;
}

using System.Collections.Generic;

/// <summary>
/// Holds the last few server trace headers by animation trace group.
/// Bounded to <see cref="Capacity"/> entries; the oldest group is dropped first.
/// </summary>
public static class RemoteTraces
{
    public const int Capacity = 16;

    static readonly Dictionary<string, string> headers = new Dictionary<string, string>();
    static readonly Queue<string> order = new Queue<string>();
    static readonly object gate = new object();

    public static void Register(string traceGroupId, string sentryTrace)
    {
        if (string.IsNullOrEmpty(traceGroupId) || string.IsNullOrEmpty(sentryTrace))
        {
            return;
        }
        lock (gate)
        {
            if (!headers.ContainsKey(traceGroupId))
            {
                order.Enqueue(traceGroupId);
                while (order.Count > Capacity)
                {
                    headers.Remove(order.Dequeue());
                }
            }
            headers[traceGroupId] = sentryTrace;
        }
    }

    public static string Find(string traceGroupId)
    {
        if (string.IsNullOrEmpty(traceGroupId))
        {
            return null;
        }
        lock (gate)
        {
            return headers.TryGetValue(traceGroupId, out var header) ? header : null;
        }
    }

    public static void Clear()
    {
        lock (gate)
        {
            headers.Clear();
            order.Clear();
        }
    }
}

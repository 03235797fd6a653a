/*
 * Keeps a fade history for each background id. AddTimestamp appends an entry stamped with a frame,
 * creating the id's list the first time. TryUpdateLastTimestamp rewrites the fade progress and
 * time alive of the newest entry. RemoveID drops the whole history.
 */
using System.Collections.Generic;

public class BackgroundsTimestamps
{
    public readonly Dictionary<SceneBackgroundsData.BackgroundID, List<StateTimestamp>> idToTimestamps =
        new Dictionary<SceneBackgroundsData.BackgroundID, List<StateTimestamp>>();

    public void AddTimestamp(SceneBackgroundsData.BackgroundID id, float fadeProgress, float timeAlive,
        bool fadeIn, int currentFrame)
    {
        if (!idToTimestamps.TryGetValue(id, out var timestamps))
        {
            timestamps = new List<StateTimestamp>();
            idToTimestamps.Add(id, timestamps);
        }

        timestamps.Add(new StateTimestamp()
        {
            frame = currentFrame,
            fadeProgress = fadeProgress,
            timeAlive = timeAlive,
            fadeIn = fadeIn,
        });
    }

    public void TryUpdateLastTimestamp(SceneBackgroundsData.BackgroundID id, float fadeProgress, float timeAlive)
    {
        if (!idToTimestamps.TryGetValue(id, out var timestamps))
            return;
        
        // AddTimestamp is the only place that creates a list, and it always adds an entry, so any
        // list found here has a last element. StateTimestamp is a struct, so this is a copy, and
        // it must be written back below or the change is lost.
        var timestamp = timestamps[^1];
        timestamp.fadeProgress = fadeProgress;
        timestamp.timeAlive = timeAlive;
        timestamps[^1] = timestamp;
    }

    public void RemoveID(SceneBackgroundsData.BackgroundID id)
    {
        idToTimestamps.Remove(id);
    }

    public struct StateTimestamp
    {
        public int frame;
        public float fadeProgress;
        public float timeAlive;
        public bool fadeIn;
    }
}

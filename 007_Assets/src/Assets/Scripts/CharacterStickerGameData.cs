/*
 * AddTimestamp appends a sticker state stamped with the current currentFrame. The list stays
 * sorted by frame only if currentFrame never decreases between calls.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterStickerGameData
{
    public readonly List<StateTimestamp> stateTimestamps = new();
    
    public int currentFrame;
    
    public void AddTimestamp(Sticker.State state) {
        stateTimestamps.Add(new StateTimestamp {
            frame = currentFrame,
            stickerState = state
        });
    }

    public struct StateTimestamp {
        public int frame;
        public Sticker.State stickerState;
    }
}

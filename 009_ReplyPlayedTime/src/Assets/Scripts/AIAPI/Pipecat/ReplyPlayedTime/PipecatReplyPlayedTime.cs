/*
 * Records the player's cumulative played seconds when a reply starts, then turns the later
 * cumulative total into milliseconds played for that same reply.
 */
using System;

public class PipecatReplyPlayedTime
{
    public string replyId;
    public double? secondsAtReplyStart;

    public static void MarkReplyStart(PipecatReplyPlayedTime playedTime, string id, double? playerTotalPlayedSeconds)
    {
        playedTime.replyId = id;
        playedTime.secondsAtReplyStart = playerTotalPlayedSeconds;
    }

    public static long? PlayedMs(PipecatReplyPlayedTime playedTime, string id, double? playerTotalPlayedSeconds)
    {
        // A different reply id gives 0, while missing or backwards totals give null.
        if (id != playedTime.replyId)
            return 0;
            
        double? replyStart = playedTime.secondsAtReplyStart;
        if (playerTotalPlayedSeconds == null || replyStart == null || playerTotalPlayedSeconds < replyStart)
        {
            return null;
        }

        // For example, a start of 12.5 s and a current total of 14.2 s give 1700 ms.
        return (long)Math.Round((playerTotalPlayedSeconds.Value - replyStart.Value) * 1000);
    }
}

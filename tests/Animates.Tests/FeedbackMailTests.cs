using System;
using UnityEngine.StandIn;
using Xunit;

// J29: with no mailto handler registered, feedback opens the web compose page with the session details.
public class FeedbackMailTests
{
    [Fact]
    public void WithoutAMailHandlerTheWebComposeOpens()
    {
        Player.Reset();
        FeedbackMail.Open("user-1", "a@b.c", "yuki", "Compact");
        string url = Uri.UnescapeDataString(Assert.Single(Player.OpenedURLs));
        Assert.StartsWith("https://mail.google.com/", url);
        Assert.Contains("to=" + FeedbackMail.Address, url);
        Assert.Contains("User: user-1 (a@b.c)", url);
        Assert.Contains("Character: yuki", url);
        Assert.Contains("View mode: Compact", url);
    }
}

using System.Threading;
using UnityEngine.StandIn;
using Xunit;

// J1: a second copy of the app quits at boot; the first keeps the mutex until it quits.
public class SingleInstanceTests
{
    const string MutexName = "Local\\RaldaBex.Animate.SingleInstance";

    static bool HeldElsewhere()
    {
        bool acquired = false;
        var t = new Thread(() =>
        {
            using var m = new Mutex(false, MutexName);
            acquired = m.WaitOne(0);
            if (acquired) m.ReleaseMutex();
        });
        t.Start();
        t.Join();
        return !acquired;
    }

    [Fact]
    public void SecondInstanceQuitsAndFirstHoldsUntilQuit()
    {
        using var ready = new ManualResetEventSlim();
        using var done = new ManualResetEventSlim();
        bool otherHolds = false;
        var other = new Thread(() =>
        {
            using var m = new Mutex(false, MutexName);
            otherHolds = m.WaitOne(5000);
            ready.Set();
            if (!otherHolds) return;
            done.Wait();
            m.ReleaseMutex();
        });
        other.Start();
        ready.Wait();
        Assert.True(otherHolds, "an earlier boot in this process still holds the mutex");
        Player.Reset();
        Player.Boot(typeof(SingleInstanceMutex).Assembly);
        Assert.True(Player.QuitRequested);
        Assert.Equal(2, Player.ExitCode);
        done.Set();
        other.Join();

        Player.Reset();
        Player.Boot(typeof(SingleInstanceMutex).Assembly);
        Assert.False(Player.QuitRequested);
        Assert.True(HeldElsewhere());
        UnityEngine.Application.Quit();
        Player.Run(1);
        Assert.False(HeldElsewhere());
    }
}

using System;
using System.IO;
using System.Threading;
using UnityEngine.StandIn;
using Xunit;

// J1: a second copy of the app quits at boot (the desktop start exits 2); the first keeps the mutex until it quits.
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

    // The desktop start as `player desktop <args>` runs it (its console restored after); returns its exit code.
    internal static int RunDesktop(params string[] args)
    {
        TextWriter output = Console.Out, error = Console.Error;
        try
        {
            return Desktop.Run(args);
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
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
        Assert.Equal(2, RunDesktop("--frames", "30")); // the desktop start exits with the guard's code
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

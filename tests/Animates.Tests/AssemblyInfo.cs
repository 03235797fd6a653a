// The stand-in engine is one process-wide player: tests that drive it must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The engine stand-in, the plug-in and Harmony hold process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The readers keep scan state in static members and one scan database: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

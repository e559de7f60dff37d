using Xunit;

// Harmony patches and the plug-in's statics are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The game keeps its state in singletons (Settings, PersistedBetweenLevels, the asset reader) and the
// save folder is chosen through an environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests share the agent's real data folder and the console stand-in, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The TCP tests share one listener manager and one domain setting; run the classes one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The tests share the payload's static App and the Revit stand-in's process-wide state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

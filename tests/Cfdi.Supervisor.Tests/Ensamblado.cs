// Windows Forms keeps one UI thread per test; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

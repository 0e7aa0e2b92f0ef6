// The database and the process environment are shared by the tests that run the programs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program keeps its data folder, its log folder and the crash endpoint in statics and
// environment variables, so test classes that point them elsewhere must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The app is one process-wide singleton (Application.Current, DependencyService, the phone).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

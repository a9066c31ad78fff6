using Xunit;

// ClientWarningManager, ExceptionHandlingClient and ParameterLogger are singletons shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

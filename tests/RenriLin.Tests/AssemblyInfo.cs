using Xunit;

// The program's parts are singletons (DeviceController, AudioSource, the settings): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

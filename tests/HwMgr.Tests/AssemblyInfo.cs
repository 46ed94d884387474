using Xunit;

// HardwareManager, UsbScanner and the suffix table are process-wide singletons, so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

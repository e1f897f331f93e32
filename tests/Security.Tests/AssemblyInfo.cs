using Xunit;

// The tests share the /dev and /sys stand-ins, the FPGA application and static state
// (InterposerControl.Instance), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

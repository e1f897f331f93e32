using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlbeRo.LumenX.Fpga;
using AlbeRo.Viper.DriverInterface.Driver;
using Xunit;

namespace Security.Tests.LumenX
{
    public class ReadyTests
    {
        private readonly IReady _ready = new Ready();

        [Fact]
        public void ReadyTalksToTheFpgaApplication()
        {
            Assert.True(_ready.IsReady("fpga0"));
            Assert.True(_ready.IsReady("fpga0", 3));

            _ready.Put("/lib/firmware/lumenx.bit");
            Assert.Equal("/lib/firmware/lumenx.bit", File.ReadAllText("/tmp/put_arg"));
            string info = _ready.Info("fpga0");
            Assert.Contains("fpga0", info);
            Assert.Contains("/lib/firmware/lumenx.bit", info);

            // Writes three bytes at offset 16 and expects the same three bytes back from a read of
            // length 3 at that offset.
            Assert.True(_ready.WriteStore("fpga0", 16, new byte[] { 1, 128, 255 }));
            Assert.Equal(new byte[] { 1, 128, 255 }, _ready.ReadStore("fpga0", 16, 3));
            // All 300 bytes must come back as 255, so a reply cut short anywhere fails the
            // comparison.
            Assert.Equal(Enumerable.Repeat((byte)255, 300), _ready.ReadStore("fpga0", 1000, 300));   // a reply of over 1024 bytes
        }

        [Fact]
        public void ASilentServiceTimesOut()
        {
            using (new TcpClient("127.0.0.1", 32000))          // the service waits on a client that sends nothing
            {
                var ready = Task.Run(() => _ready.IsReady("fpga0"));
                // The 20-second wait bounds the test: while the other client holds the service,
                // IsReady has to give up by itself and return false rather than hang.
                Assert.True(ready.Wait(TimeSpan.FromSeconds(20)));
                Assert.False(ready.Result);
            }
            // Once the blocking client is disposed, the service answers again.
            Assert.True(_ready.IsReady("fpga0", 3));
        }

        [Fact]
        public void ErrorRepliesAreRejected()
        {
            // For an unknown device, both IsReady overloads and WriteStore return false and
            // ReadStore returns an empty array, with no exception thrown.
            Assert.False(_ready.IsReady("fpga9"));
            Assert.False(_ready.IsReady("fpga9", 0));
            Assert.False(_ready.WriteStore("fpga9", 0, new byte[] { 1 }));
            Assert.Empty(_ready.ReadStore("fpga9", 0, 1));
            // A null payload is refused with false even for a known device.
            Assert.False(_ready.WriteStore("fpga0", 0, null));
        }
    }
}

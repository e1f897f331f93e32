/*
 * Checks the Linux providers against the device nodes: which nodes discovery requires, which
 * features follow from the version registers, how a register maps 32-bit words and bit fields, how
 * DUT transfers set the distributer's select word, and how version registers decode. Tests that
 * write the version or distributer node zero those words in finally blocks so other tests see
 * zeros. WithNodeMissing renames a node away and back so discovery can be run without it.
 */
using System;
using System.IO;
using System.Linq;
using AlbeRo.LumenX.LinuxHardware;
using Xunit;

namespace Security.Tests.LumenX
{
    public class LinuxHardwareTests
    {
        private const string Version = "/dev/fenbeno_mmap_fpgaversion0";
        private const string Distributer = "/dev/fenbeno_mmap_distributer0";

        /// <summary>
        /// Renaming keeps the node's content, and the finally block puts it back even when the
        /// assertion fails.
        /// </summary>
        private static void WithNodeMissing(string node, Action action)
        {
            File.Move(node, node + ".away");
            try { action(); }
            finally { File.Move(node + ".away", node); }
        }

        [Fact]
        public void ProvidersFindTheNodesAndFeatures()
        {
            // With these words both 100 MHz features are reported; changing only word 1 below
            // removes the DUT feature entirely.
            Board.WriteWord(Version, 1, 0x00000003);   // eMMC, revision 3
            Board.WriteWord(Version, 6, 0x00020001);   // DUT PHY 2.1
            Board.WriteWord(Version, 2, 0x00020000);   // cache PHY 2.0
            try
            {
                var dut = new LinuxDutProvider();
                // The DUT provider exposes ids 1 to 8; the ids are sorted first so enumeration
                // order does not matter.
                Assert.Equal(Enumerable.Range(1, 8), dut.GetDuts().Cast<LinuxHardware>().Select(d => d.Id).OrderBy(i => i));
                Assert.NotNull(dut.GetCrcControl());
                Assert.Equal(0x00020001u, dut.GetFpgaVersionData().DutPhyVersion);
                Assert.True((bool)dut.GetDiscoverableFeatures()["Duts100MHzCapable"]);

                // shiftchain is preferred over gpio when both exist
                dut.GetHardwareShiftChainControl().GetRegister(5).Write(0xA5A5A5A5);
                // The register write lands in word 5 of the shiftchain node and leaves gpio0
                // untouched.
                Assert.Equal(0xA5A5A5A5u, Board.ReadWord("/dev/fenbeno_mmap_shiftchain0", 5));
                Assert.Equal(0u, Board.ReadWord("/dev/fenbeno_mmap_gpio0", 5));
                dut.Dispose();

                var cache = new LinuxCacheProvider();
                // The cache provider exposes a single device, id 1.
                Assert.Equal(new[] { 1 }, cache.GetDuts().Cast<LinuxHardware>().Select(d => d.Id));
                Assert.True((bool)cache.GetDiscoverableFeatures()["Cache100MHzCapable"]);

                Board.WriteWord(Version, 1, 0x00020000);   // I2C type: no DUT feature
                Assert.Empty(new LinuxDutProvider().GetDiscoverableFeatures());
            }
            finally
            {
                Board.WriteWord(Version, 1, 0);
                Board.WriteWord(Version, 2, 0);
                Board.WriteWord(Version, 6, 0);
            }
            // A missing version or CRC node gives null from the getter instead of failing
            // construction.
            WithNodeMissing(Version, () => Assert.Null(new LinuxDutProvider().GetFpgaVersionData()));
            WithNodeMissing("/dev/fenbeno_mmap_crcengine0", () => Assert.Null(new LinuxDutProvider().GetCrcControl()));
        }

        [Fact]
        public void DiscoveryFailsWhenARequiredNodeIsMissing()
        {
            // dut_dma0 and cache1 are required; gpio0 and shiftchain0 only fail discovery when
            // both are gone.
            WithNodeMissing("/dev/fenbeno_dut_dma0", () => Assert.Throws<InvalidOperationException>(() => new LinuxDutProvider()));
            WithNodeMissing("/dev/fenbeno_mmap_cache1", () => Assert.Throws<InvalidOperationException>(() => new LinuxCacheProvider()));
            WithNodeMissing("/dev/fenbeno_mmap_gpio0", () =>
                WithNodeMissing("/dev/fenbeno_mmap_shiftchain0", () => Assert.Throws<InvalidOperationException>(() => new LinuxDutProvider())));
            WithNodeMissing("/dev/fenbeno_mmap_shiftchain0", () =>
            {
                // Without shiftchain0 the control falls back to gpio0; word 7 is zeroed
                // afterwards.
                new LinuxDutProvider().GetHardwareShiftChainControl().GetRegister(7).Write(7);
                Assert.Equal(7u, Board.ReadWord("/dev/fenbeno_mmap_gpio0", 7));
                Board.WriteWord("/dev/fenbeno_mmap_gpio0", 7, 0);
            });
        }

        [Fact]
        public void RegistersReadAndWriteTheMapping()
        {
            var hw = new LinuxHardware("/dev/fenbeno_mmap_crcengine0");
            var reg = hw.GetRegister(3);
            reg.Write(0x12345678);
            Assert.Equal(0x12345678u, Board.ReadWord("/dev/fenbeno_mmap_crcengine0", 3));
            // ReadBitMask takes start and width: (0x12345678 >> 12) & 0xFF = 0x45.
            Assert.Equal(0x45u, reg.ReadBitMask(12, 8));
            // Bits 4-11 (0x67) become 0xFF, turning 0x12345678 into 0x12345FF8.
            reg.WriteBitMask(0x1FF, 4, 8);                       // bits above the field are dropped
            Assert.Equal(0x12345FF8u, reg.Read());
            // A full 32-bit width clears the whole word.
            reg.WriteBitMask(0, 0, 32);
            Assert.Equal(0u, reg.Read());
            // Word indices run from 0 to 1023; 1024 is refused.
            hw.GetRegister(1023).Write(1);
            hw.GetRegister(1023).Write(0);
            Assert.Throws<ArgumentOutOfRangeException>(() => hw.GetRegister(1024));
        }

        [Fact]
        public void DutDataGoesThroughTheDistributer()
        {
            var provider = new LinuxDutProvider();
            var dutData = provider.GetDutData();
            Assert.Equal(8, dutData.Duts.Count);
            var data = new byte[] { 9, 8, 7, 6, 5 };
            dutData.WriteToDuts(new[] { 1, 3, 8 }, data, data.Length);
            // Ids 1, 3 and 8 set bits 0, 2 and 7 of word 0: 0x01 + 0x04 + 0x80 = 0x85.
            Assert.Equal(0x85u, Board.ReadWord(Distributer, 0));

            var read = new byte[5];
            dutData.ReadFromDut(2, read);
            Assert.Equal(data, read);
            // A read puts the DUT id into bits 8-15 and keeps the write mask, giving 0x0285; a
            // count of 2 fills only the first two bytes.
            Assert.Equal(0x0285u, Board.ReadWord(Distributer, 0));
            var part = new byte[5];
            dutData.ReadFromDut(4, part, 2);
            Assert.Equal(new byte[] { 9, 8, 0, 0, 0 }, part);
            Assert.Equal(0x0485u, Board.ReadWord(Distributer, 0));

            // Ids outside 1 to 8 are refused; an empty list clears the mask but keeps the last
            // read id, leaving 0x0400.
            Assert.Throws<InvalidOperationException>(() => dutData.WriteToDuts(new[] { 9 }, data, 1));
            Assert.Throws<InvalidOperationException>(() => dutData.ReadFromDut(0, read));
            dutData.WriteToDuts(new int[0], data, 0);
            Assert.Equal(0x0400u, Board.ReadWord(Distributer, 0));
            provider.Dispose();
            Board.WriteWord(Distributer, 0, 0);
        }

        [Fact]
        public void CacheSideUsesOneDmaStream()
        {
            // The cache side accepts id 42, round-trips the bytes and leaves the distributer word
            // at 0.
            var dutData = new LinuxCacheProvider().GetDutData();
            dutData.WriteToDuts(new[] { 42 }, new byte[] { 1, 2, 3 }, 3);
            var read = new byte[3];
            dutData.ReadFromDut(42, read, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, read);
            Assert.Equal(0u, Board.ReadWord(Distributer, 0));
        }

        [Fact]
        public void VersionDataDecodesEightRegisters()
        {
            // Word 0 is the whole FPGA id; each later word splits into upper and lower 16 bits,
            // e.g. word 1 gives type 2, which decodes to I2C, and revision 7.
            uint[] regs = { 0xCAFE0001, 0x00020007, 0x00030004, 0x00050006, 0x00070008, 0x0009000A, 0x000B000C, 0x000D000E };
            for (int i = 0; i < 8; i++) Board.WriteWord(Version, i, regs[i]);
            try
            {
                var v = new LinuxFpgaVersionData(Version);
                Assert.Equal(0xCAFE0001u, v.FpgaId);
                Assert.Equal(FpgaTypeIds.I2C, v.TypeId);
                Assert.Equal(7u, v.Revision);
                Assert.Equal((3u, 4u), (v.CachePhyMajorVersion, v.CachePhyMinorVersion));
                Assert.Equal((5u, 6u), (v.CacheDatastreamVersion, v.CacheDatastreamCapabilities));
                Assert.Equal((7u, 8u), (v.ShiftchainMajorVersion, v.ShiftchainMinorVersion));
                Assert.Equal((9u, 10u), (v.DistributorMajorVersion, v.DistributorMinorVersion));
                Assert.Equal((11u, 12u), (v.DutPhyMajorVersion, v.DutPhyMinorVersion));
                Assert.Equal((13u, 14u), (v.DutDatastreamMajorVersion, v.DutDatastreamMinorVersion));
            }
            finally
            {
                for (int i = 0; i < 8; i++) Board.WriteWord(Version, i, 0);
            }
        }
    }
}

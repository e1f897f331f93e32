/*
 * Tests ShiftChain, which keeps a 16-bit image of a serial shift chain (two bytes here) and moves
 * it over four GPIO lines: bit 0 clock, bit 1 load, bit 2 data-in and bit 3 data-out of register
 * word 0. The first test runs the chain over the hardware that LinuxDutProvider finds and reads
 * line directions and levels back through Board. The second uses an in-memory register model that
 * records each clocked data-out bit and feeds queued data-in bits, which pins down the bit order
 * and the single load pulse.
 */
using System.Collections.Generic;
using AlbeRo.LumenX.Fpga;
using AlbeRo.LumenX.LinuxHardware;
using AlbeRo.Viper.DriverInterface.Driver;
using Xunit;

namespace Security.Tests.LumenX
{
    public class ShiftChainTests
    {
        /// <summary>
        /// GPIO registers that behave like a shift register behind the four lines: on each rising
        /// clock edge the data-out level is recorded, and the data-in line shows the next queued bit.
        /// </summary>
        private class ShiftRegisterHardware : IHardware
        {
            /// <summary>
            /// Data-out levels sampled at each rising clock edge, in order.
            /// </summary>
            public readonly List<bool> Clocked = new List<bool>();
            /// <summary>
            /// Bits the data-in line shows next; the head is visible on reads and is dropped at
            /// each rising clock edge.
            /// </summary>
            public readonly Queue<bool> DataIn = new Queue<bool>();
            /// <summary>
            /// Counts high-to-low transitions of the load line.
            /// </summary>
            public int LoadPulses;
            /// <summary>
            /// Word 0 models the line levels; writes to any other word are only stored.
            /// </summary>
            public readonly uint[] Words = new uint[2];

            /// <summary>
            /// Each call returns a fresh view over the shared Words array, so registers fetched
            /// separately see the same state.
            /// </summary>
            public IRegister GetRegister(int wordOffset) => new Register(this, wordOffset);

            private class Register : IRegister
            {
                private readonly ShiftRegisterHardware _hw;
                private readonly int _word;
                public Register(ShiftRegisterHardware hw, int word) { _hw = hw; _word = word; }

                public uint Read()
                {
                    uint v = _hw.Words[_word];
                    // Bit 2 is overridden with the head of DataIn (low when the queue is empty),
                    // so the chain reads what the model queued, not what was last written.
                    if (_word == 0)
                        v = (v & ~4u) | (_hw.DataIn.Count > 0 && _hw.DataIn.Peek() ? 4u : 0u);
                    return v;
                }

                public void Write(uint value)
                {
                    uint old = _hw.Words[_word];
                    _hw.Words[_word] = value;
                    if (_word != 0) return;
                    // A rising edge on the clock records data-out and advances data-in; for
                    // example, old 0x0 and new 0x9 records true.
                    if ((old & 1) == 0 && (value & 1) != 0)
                    {
                        _hw.Clocked.Add((value & 8) != 0);
                        if (_hw.DataIn.Count > 0) _hw.DataIn.Dequeue();
                    }
                    // A falling edge on the load line counts one load pulse.
                    if ((old & 2) != 0 && (value & 2) == 0) _hw.LoadPulses++;
                }

                /// <summary>
                /// Example: startBit 2 and bitLength 1 give (Read() &gt;&gt; 2) &amp; 1, the
                /// data-in level.
                /// </summary>
                public uint ReadBitMask(int startBit, int bitLength) => (Read() >> startBit) & (uint.MaxValue >> (32 - bitLength));

                public void WriteBitMask(uint value, int startBit, int bitLength)
                {
                    // Read-modify-write starts from Words rather than Read(), so the data-in
                    // overlay is never written back; for value 1, start 2 and length 1 the mask is
                    // 0x4.
                    uint mask = (uint.MaxValue >> (32 - bitLength)) << startBit;
                    Write((_hw.Words[_word] & ~mask) | ((value << startBit) & mask));
                }
            }
        }

        [Fact]
        public void ShiftChainOverTheDiscoveredNodeDrivesTheLinesAndReadsDataIn()
        {
            var hw = new LinuxDutProvider().GetHardwareShiftChainControl();
            // Two bytes give bit indexes 0 to 15, read as bytes starting at bit 0 and bit 8.
            var chain = new ShiftChain(hw, 2);
            Assert.Equal(4u, Board.ReadWord(Board.ShiftChainNode, 1));      // only data-in is an input
            Assert.Equal(2u, Board.ReadWord(Board.ShiftChainNode, 0) & 0xB); // load high, clock and data-out low

            chain.SetShiftChainValue(3, true);
            chain.SetShiftChainValue(9, true);
            Assert.True(chain.GetShiftChainValue(9));
            // Bit 9 is the second bit of the byte starting at bit 8, so that byte reads 0x02.
            Assert.Equal(0x02, chain.GetShiftChainByte(8));
            chain.SetShiftChainValue(9, false);
            Assert.Equal(0x00, chain.GetShiftChainByte(8));

            hw.GetRegister(0).WriteBitMask(1, 2, 1);   // the data-in line reads high
            // With data-in held high, the bits read back come in set, overwriting bits 3 and 9
            // along with all the others, so both bytes read 0xFF.
            chain.UpdateChain();
            Assert.Equal(0xFF, chain.GetShiftChainByte(0));
            Assert.Equal(0xFF, chain.GetShiftChainByte(8));
            hw.GetRegister(0).WriteBitMask(0, 2, 1);
            chain.Clear();
            // Clear resets the stored bits, so bit 3, set before the update, now reads false.
            Assert.False(chain.GetShiftChainValue(3));
            chain.Dispose();
            // After Dispose both calls throw ArgumentException; bit 16 would also lie past the
            // 16-bit chain.
            Assert.Throws<System.ArgumentException>(() => chain.GetShiftChainByte(4));
            Assert.Throws<System.ArgumentException>(() => chain.SetShiftChainValue(16, true));
        }

        [Fact]
        public void UpdateChainClocksByteZeroFirstLeastSignificantBitFirstThenLoads()
        {
            var hw = new ShiftRegisterHardware();
            var chain = new ShiftChain(hw, 2);
            // Drops whatever construction clocked, so only this update's bits are compared.
            hw.Clocked.Clear();
            chain.SetShiftChainValue(0, true);
            chain.SetShiftChainValue(2, true);
            chain.SetShiftChainValue(15, true);

            // skipRead: true drives the bits out without sampling data-in.
            chain.UpdateChain(skipRead: true);

            var expected = new bool[16];
            expected[0] = expected[2] = expected[15] = true;
            // Sixteen edges in bit order: bit 0 of byte zero goes out first and bit 15 goes out
            // last.
            Assert.Equal(expected, hw.Clocked);
            Assert.Equal(1, hw.LoadPulses);
            // The load line is left high after its one pulse, the same idle level the first test
            // reads.
            Assert.Equal(2u, hw.Words[0] & 2u);

            // Read back: the first bit on the data-in line lands in bit 0 of byte 0.
            foreach (bool b in new[] { false, true, true, false, false, false, false, false, true })
                hw.DataIn.Enqueue(b);
            // skipWrite: true only samples. The nine queued bits F,T,T,F,F,F,F,F,T make 0x06 in
            // byte 0 and 0x01 in byte 8, because the remaining clocks find the queue empty and
            // read low. The load count stays at one.
            chain.UpdateChain(skipWrite: true);
            Assert.Equal(0x06, chain.GetShiftChainByte(0));
            Assert.Equal(0x01, chain.GetShiftChainByte(8));
            Assert.Equal(1, hw.LoadPulses);
        }
    }
}

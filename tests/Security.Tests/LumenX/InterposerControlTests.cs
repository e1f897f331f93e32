/*
 * Drives the shared interposer controller against the shift-chain node and IIO files, checking
 * which raw chain positions each LED, select, power and supply call sets, how voltages and limits
 * turn into DAC words, and how ADC readings are scaled. xUnit builds a new instance per test, so
 * the constructor resets the chain, bit inversion and offset before each test; all tests still
 * share the one controller from Board. Where the controller polls for a hardware response (power
 * good, comparator, over-current), a Board.Background thread watches the chain or DAC file and
 * flips the polled input bit once the expected output appears.
 */
using System;
using System.Linq;
using AlbeRo.LumenX.Fpga;
using ViperExceptions;
using Xunit;

namespace Security.Tests.LumenX
{
    public class InterposerControlTests
    {
        // Bit of each socket 1..8 within an 8-bit group, as the interposer is wired.
        private static readonly int[] SocketBit = { 5, 1, 2, 3, 7, 0, 6, 4 };

        /// <summary>
        /// Board's Lazy builds the controller once per process, so this field only aliases the same
        /// object in every test instance.
        /// </summary>
        private readonly InterposerControl _ic = Board.Interposer;

        public InterposerControlTests()
        {
            // Without clearing, input bits set by an earlier test (power good, detect, comparator)
            // would still be high and change what the next test's calls see.
            Board.Chain.Clear();
            // Inversion lives on the shared controller and the offset is static, so a test that
            // failed before restoring them would otherwise mirror or shift every later test's
            // bits.
            _ic.InvertShiftChainBits = false;
            InterposerControl.ShiftChainOffset = 0;
        }

        /// <summary>
        /// Reads the physical position straight from the chain, without the controller's inversion
        /// or offset, so asserts name raw positions.
        /// </summary>
        private static bool Bit(int n) => Board.Chain.GetShiftChainValue(n);

        private static void SetBit(int n, bool value) => Board.Chain.SetShiftChainValue(n, value);

        [Fact]
        public void InterposerSetsLedsPowerAndSelectBitsOnTheChain()
        {
            // SetDefaults leaves 32-35 high, the active-low VPP group 56-63 high, the VCC and VIO
            // enable groups 40-55 low, and 80-87 high.
            _ic.SetDefaults();
            Assert.True(Bit(32) && Bit(33) && Bit(34) && Bit(35));
            Assert.True(Enumerable.Range(56, 8).All(Bit));             // VPP off (active low)
            Assert.False(Enumerable.Range(40, 16).Any(Bit));
            Assert.True(Bit(80) && Bit(81) && Bit(82) && Bit(83));
            Assert.True(Bit(84) && Bit(85) && Bit(86) && Bit(87));      // interposer LEDs off (active low)
            _ic.ChangeInterposerLed(InterposerControl.Led.White, true);
            Assert.False(Bit(86));
            _ic.ChangeInterposerLed(InterposerControl.Led.White, false);
            Assert.True(Bit(86));

            // Socket 2's bit in a group is SocketBit[1] = 1 and the red group starts at 8, so the
            // LED lands at 8 + 1 = 9.
            _ic.ChangeLed(2, InterposerControl.Led.Red, true);
            Assert.True(Bit(9));
            Assert.True(_ic.ReadLed(2, InterposerControl.Led.Red));
            Assert.False(_ic.ReadLed(1, InterposerControl.Led.Red));
            _ic.ChangeLed(0, InterposerControl.Led.Green, true);       // socket 0 is ignored

            // Socket 1 maps to bit 5, so selecting its DUT chain sets 72 + 5.
            _ic.SelectDutShiftChain(1);
            Assert.True(Bit(72 + 5));
            _ic.ResetInterposerI2cMux();
            Assert.True(Bit(34));

            // Socket 1's detect bit is high, so it reads absent; socket 2's bit stays 0 and reads
            // present, socket 0 reports present and -1 throws.
            SetBit(88 + 5, true);                                        // detect is active low
            Assert.False(_ic.CheckAdapterPresence(1));
            Assert.True(_ic.CheckAdapterPresence(2));
            Assert.True(_ic.CheckAdapterPresence(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => _ic.CheckAdapterPresence(-1));

            // With socket 2's power-good input at 120 + 1 high, enabling its adapter drives 64 + 1
            // low; socket 3's input at 120 + 2 is still low, so that call throws a plain
            // Exception.
            SetBit(120 + 1, true);
            _ic.SetAdapterPower(2, true);
            Assert.False(Bit(64 + 1));
            Assert.Throws<Exception>(() => _ic.SetAdapterPower(3, true));   // power-good low: fault

            // Socket 4 maps to bit 3, so its VPP enable is 56 + 3, pulled low to switch VPP on.
            _ic.SetVppSupply(4, true);
            Assert.False(Bit(56 + 3));

            // Socket 1's VCC power-good input (96 + 5) is set before enabling so SetVccSupply
            // finds it high; with it high, CheckOC_VCC reports no over-current and ResetOC_VCC
            // succeeds.
            SetBit(96 + 5, true);
            _ic.SetVccSupply(1, true);
            Assert.True(Bit(40 + 5));
            Assert.False(_ic.CheckOC_VCC(1));
            Assert.True(_ic.ResetOC_VCC(1));
            // VIO power good for socket 1 is read at 104 + 5, one group above VCC's.
            SetBit(104 + 5, true);
            _ic.SetVioSupply(1, true);
            Assert.True(Bit(48 + 5));
            Assert.True(_ic.ResetOC_VIO(1));
            _ic.SetVioSupply(1, false);
            Assert.False(Bit(48 + 5));
            SetBit(104 + 5, false);                                     // VIO over-current: the reset cycles VIO, not VCC
            _ic.SetVccSupply(1, false);
            // The helper thread raises VIO power good only after VIO enable (48 + 5) goes high
            // again, so the reset succeeds only if it re-enables VIO; VCC enable (40 + 5) staying
            // low shows VCC was left off.
            using (Board.Background(() => { if (Bit(48 + 5)) SetBit(104 + 5, true); }))
                Assert.True(_ic.ResetOC_VIO(1));
            Assert.False(Bit(40 + 5));

            // Bit 128 does not show in the result: the inverted test gets the same 0x41 from only
            // the mirrors of 129 and 135.
            SetBit(128, true);
            SetBit(129, true);
            SetBit(135, true);
            Assert.Equal(0x41, _ic.ReadJ10ShiftChainInputs());

            // The socket 2 state reflects the red LED, adapter power good and adapter enable set
            // earlier in this test, and VPP that was never enabled for it.
            var state = _ic.GetDutHwState(2);
            Assert.True(state.RedLed);
            Assert.True(state.AdapterPowerOk);
            Assert.True(state.AdapterPowerEnable);
            Assert.False(state.VppEnable);
            Assert.Equal(3200f, state.VccVoltage);
            Assert.True(Bit(37) && !Bit(38) && !Bit(39));              // readback mux on socket 2's bit (1)
        }

        [Fact]
        public void PowerGoodThatNeverComesThrowsTheSupplyError()
        {
            // Socket 3's VCC power-good input (96 + 2) is never raised, so with 5 as the third
            // argument the call ends in a ViperException carrying VCCSetError and the FPGA
            // facility; VIO fails the same way with VIOSetError.
            var vcc = Assert.Throws<ViperException>(() => _ic.SetVccSupply(3, true, 5));
            Assert.Equal(ErrorCodes.VCCSetError, vcc.ErrorCode);
            Assert.Equal(ViperException.Facilities.FPGA, vcc.Facility);
            var vio = Assert.Throws<ViperException>(() => _ic.SetVioSupply(3, true, 5));
            Assert.Equal(ErrorCodes.VIOSetError, vio.ErrorCode);
            // Resetting VCC over-current on socket 3 also ends in a ViperException while its power
            // good stays low.
            Assert.Throws<ViperException>(() => _ic.ResetOC_VCC(3));
            _ic.SetVccSupply(0, true);                                  // socket 0: nothing happens
        }

        [Fact]
        public void EverySocketHasItsOwnBitInEachGroup()
        {
            // Clearing per socket and counting all 168 positions proves each white LED call sets
            // exactly one bit, at 24 + SocketBit[socket - 1]; socket 5, for instance, gives 24 + 7
            // = 31.
            for (int socket = 1; socket <= 8; socket++)
            {
                Board.Chain.Clear();
                _ic.ChangeLed(socket, InterposerControl.Led.White, true);
                Assert.True(Bit(24 + SocketBit[socket - 1]));
                Assert.Equal(1, Enumerable.Range(0, 168).Count(Bit));
            }
        }

        [Fact]
        public void InvertedChainMirrorsBitsAndOffsetShiftsThem()
        {
            // With inversion, logical position n is physical 167 - n: socket 6 maps to bit 0 of
            // the green group, which starts at 0, so it lands at 167, and ReadLed mirrors the same
            // way.
            _ic.InvertShiftChainBits = true;
            _ic.ChangeLed(6, InterposerControl.Led.Green, true);         // logical bit 0
            Assert.True(Bit(167));
            Assert.True(_ic.ReadLed(6, InterposerControl.Led.Green));
            Assert.False(_ic.ReadLed(1, InterposerControl.Led.Green));
            // Logical inputs 129 and 135 are written at their mirrored places 38 and 32 and still
            // read back as 0x41.
            SetBit(167 - 129, true);
            SetBit(167 - 135, true);
            Assert.Equal(0x41, _ic.ReadJ10ShiftChainInputs());
            // Print writes to Console, so output is captured in a StringWriter and stdout is
            // restored in finally even if Print throws.
            var stdout = Console.Out;
            var printed = new System.IO.StringWriter();
            Console.SetOut(printed);
            try { Board.Chain.Print(); } finally { Console.SetOut(stdout); }
            // The 168 characters are physical positions 0 to 167 in order: 32 and 38 from the
            // inputs above and 167 from the LED.
            Assert.Equal(new string('0', 32) + "10000010" + new string('0', 127) + "1", printed.ToString().Trim());
            // Inversion is turned off and the chain cleared so the mirrored bits do not touch the
            // offset checks below.
            _ic.InvertShiftChainBits = false;
            Board.Chain.Clear();

            // An offset of 8 moves logical 0 to physical 8; it is static, so it is put back to 0
            // right after.
            InterposerControl.ShiftChainOffset = 8;
            _ic.ChangeLed(6, InterposerControl.Led.Green, true);
            Assert.True(Bit(8));
            Assert.False(Bit(0));
            InterposerControl.ShiftChainOffset = 0;
        }

        [Fact]
        public void SupplyVoltagesBecomeInvertedDacCodes()
        {
            _ic.SetVccSupplyVoltage(1, 3.3f);
            // In the quad DAC word the channel sits in bits 17-18 (VCC 0, VCC limit 1, VIO 2, VIO
            // limit 3) and the code in the low 12 bits; higher voltage means a lower code, e.g.
            // 3.3 V gives 291 and 2.5 V gives 1432.
            Assert.Equal(0x400000u | 0x8000u | 291u, Board.ReadIio(Board.QuadDac));
            Assert.False(Bit(35));                                     // LDAC low
            // The LDAC pulse leaves bit 32 high.
            Assert.True(Bit(32));
            // The raw setters and VADJ each write a plain code to their own single-channel file on
            // iio:device2, 3 and 4.
            _ic.SetVccRawVoltage(3.9f);
            Assert.Equal(51u, Board.ReadIio("/sys/bus/iio/devices/iio:device2/out_voltage0_raw"));
            _ic.SetVioRawVoltage(1.9f);                                // clamped 1 mV inside the range: code 1
            Assert.Equal(1022u, Board.ReadIio("/sys/bus/iio/devices/iio:device3/out_voltage0_raw"));
            _ic.SetVioSupplyVoltage(1, 2.5f);
            Assert.Equal(0x400000u | 0x8000u | (2u << 17) | 1432u, Board.ReadIio(Board.QuadDac));
            _ic.SetVadjSupplyVoltage(3.0f);
            Assert.Equal(152u, Board.ReadIio("/sys/bus/iio/devices/iio:device4/out_voltage0_raw"));
        }

        [Fact]
        public void OverCurrentLimitIsRangeCheckedAndWrittenToItsChannel()
        {
            _ic.SetVccOCLimit(1000);                                   // 0.8 + 1000/500 = 2.8 V
            // The VIO limit codes fall as the voltage rises: 0.82 V gives 3828 and 0.98 V gives
            // 3600.
            Assert.Equal(0x400000u | 0x8000u | (1u << 17) | 1004u, Board.ReadIio(Board.QuadDac));
            Assert.Equal(1000, _ic.CurrentVccOC_Threshold);
            _ic.SetVioOCLimit(30);                                     // 0.86 - 0.04 = 0.82 V
            Assert.Equal(0x400000u | 0x8000u | (3u << 17) | 3828u, Board.ReadIio(Board.QuadDac));
            _ic.SetVioOCLimit(100);                                    // 1.0 - 0.02 = 0.98 V
            Assert.Equal(0x400000u | 0x8000u | (3u << 17) | 3600u, Board.ReadIio(Board.QuadDac));
            // 21 mA is refused for VCC and 1001 mA for VIO, and the refused call leaves
            // CurrentVioOC_Threshold at the last accepted 100.
            Assert.Throws<ArgumentOutOfRangeException>(() => _ic.SetVccOCLimit(21));
            Assert.Throws<ArgumentOutOfRangeException>(() => _ic.SetVioOCLimit(1001));
            Assert.Equal(100, _ic.CurrentVioOC_Threshold);
        }

        [Fact]
        public void AdcReadingsAreScaledByBand()
        {
            // GetADC reads channel 0 for VCC and 2 for VIO and divides by a factor picked by the
            // raw value: VCC 601 uses 0.25 but 600 uses 0.24; VIO 701 uses 0.25, 451 uses 0.24 and
            // 450 uses 0.23.
            const string dir = "/sys/bus/iio/devices/iio:device0/";
            Board.WriteIio(dir + "in_voltage0_raw", 601);
            Assert.Equal(601 / 0.25, InterposerControl.GetADC(InterposerControl.ADC_NAME.ADC_VCC), 3);
            Board.WriteIio(dir + "in_voltage0_raw", 600);
            Assert.Equal(600 / 0.24, InterposerControl.GetADC(InterposerControl.ADC_NAME.ADC_VCC), 2);
            Board.WriteIio(dir + "in_voltage2_raw", 701);
            Assert.Equal(701 / 0.25, InterposerControl.GetADC(InterposerControl.ADC_NAME.ADC_VIO), 2);
            Board.WriteIio(dir + "in_voltage2_raw", 451);
            Assert.Equal(451 / 0.24, InterposerControl.GetADC(InterposerControl.ADC_NAME.ADC_VIO), 2);
            Board.WriteIio(dir + "in_voltage2_raw", 450);
            Assert.Equal(450 / 0.23, InterposerControl.GetADC(InterposerControl.ADC_NAME.ADC_VIO), 2);
            Board.WriteIio(dir + "in_voltage1_raw", 120);
            // Currents come back unscaled from channels 1 and 3.
            Assert.Equal(120, _ic.GetVccI(1));
            Board.WriteIio(dir + "in_voltage3_raw", 60);
            Assert.Equal(60, _ic.GetVioI(1));
            Board.WriteIio(dir + "in_voltage0_raw", 800);
            Board.WriteIio(dir + "in_voltage2_raw", 720);
            // A name outside the enum yields -1 rather than an exception.
            Assert.Equal(-1, InterposerControl.GetADC((InterposerControl.ADC_NAME)9));
        }

        [Fact]
        public void ThresholdRampStopsWhereTheComparatorFlips()
        {
            // Both power-good inputs for socket 1 are raised so the supply calls made during the
            // ramp find them high.
            SetBit(96 + 5, true);                                      // socket 1 VCC power good
            SetBit(104 + 5, true);
            // The DUT's comparator: REFH of socket 1 reads high once VCC is at 2.5 V or more (code <= 1432).
            using (Board.Background(() =>
            {
                uint word = Board.ReadIio(Board.QuadDac);
                // Only VCC words (channel 0) at or below code 1432 trip the comparator bit 136 +
                // 5.
                if ((word >> 17 & 3) == 0 && (word & 0xFFF) <= 1432) SetBit(136 + 5, true);
            }))
            {
                // Starting at 2.0 V and ramping up, the value found must sit within about one step
                // of the 2.5 V flip.
                double found = _ic.detectDutVccThreshold(1, 2.0f, InterposerControl.voltageDirection.LowtoHigh, InterposerControl.VoltageThreshold.High, 100, 50);
                Assert.InRange(found, 2.49, 2.61);
            }
            Assert.Throws<ArgumentException>(() => _ic.detectDutVccThreshold(1, 2.6f, InterposerControl.voltageDirection.LowtoHigh, InterposerControl.VoltageThreshold.High, 100));
            // The comparator bit 136 + 5 is still high from the ramp and nothing clears it, and
            // the same search now throws a plain Exception.
            Assert.Throws<Exception>(() => _ic.detectDutVccThreshold(1, 2.0f, InterposerControl.voltageDirection.LowtoHigh, InterposerControl.VoltageThreshold.High, 100));
            SetBit(136 + 5, false);
            // With the comparator low and no thread to raise it, the VIO search returns -1.
            Assert.Equal(-1, _ic.detectDutVioThreshold(1, 1.0f, InterposerControl.voltageDirection.LowtoHigh, InterposerControl.VoltageThreshold.Low, 500, 1));
            // VIO High searched going down: REFH of socket 1 reads low below 2.35 V (code > 1646).
            _ic.SetVioSupplyVoltage(1, 3.0f);
            SetBit(152 + 5, true);
            using (Board.Background(() =>
            {
                uint word = Board.ReadIio(Board.QuadDac);
                if ((word >> 17 & 3) == 2 && (word & 0xFFF) > 1646) SetBit(152 + 5, false);
            }))
                Assert.InRange(_ic.detectDutVioThreshold(1, 3.0f, InterposerControl.voltageDirection.HightoLow, InterposerControl.VoltageThreshold.High, 50, 5), 2.29, 2.36);
            // For a mask holding only socket 1 and no comparator change, the combined search
            // returns 0.0.
            Assert.Equal(0.0, _ic.detectDutThresholds(new[] { true, false, false, false, false, false, false, false }, InterposerControl.VoltageThreshold.Low, 1.0f, 500, 3, 1));

            // MeasureVCCDelay waits for socket 1's latched over-current, then for power good.
            SetBit(96 + 5, false);
            // VCC enable is cleared and the helper raises power good only once it goes high again,
            // so MeasureVCCDelay returns after switching VCC on.
            SetBit(40 + 5, false);
            using (Board.Background(() => { if (Bit(40 + 5)) SetBit(96 + 5, true); }))
                _ic.MeasureVCCDelay(1);
            Assert.True(Bit(96 + 5));
        }
    }
}

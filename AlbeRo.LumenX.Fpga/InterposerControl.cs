/*
 * Drives an interposer board serving up to eight DUT sockets. It sets and reads single bits of a
 * shift chain through IShiftChain, writes DAC values and reads ADC values through Linux sysfs IIO
 * files. A lazily created singleton wraps the IShiftChain placed in InterposerControlHardware, and
 * every bit access goes through WriteShiftChain or ReadShiftChain, which apply the optional
 * mirroring and the static ShiftChainOffset. Sockets 1 to 8 become a bit position inside each
 * 8-bit group through one lookup table, shared by LEDs, supply enables, power-good flags and
 * reference comparators. Supply setters pair a clamped raw pre-regulator DAC with a quad DAC
 * channel, then enable bits and poll power-good flags, and the threshold searches step these DACs
 * while watching comparator bits.
 */
using System;
using System.Linq;
using AlbeRo.Logger;
using System.Threading;
using AlbeRo.LumenX.LinuxHardware;
using AlbeRo.LumenX.LxEvents;

namespace AlbeRo.LumenX.Fpga
{
    /// <summary>
    /// Holds the per-instance IShiftChain, the cached DAC voltages and the last accepted
    /// over-current limits; the constructor is private, so callers reach the object through
    /// Instance.
    /// </summary>
    [Serializable]
    public class InterposerControl : IDisposable
    {
		private static readonly FENBENOLogger _logger = FENBENOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by GetADC and SetDAC so only one thread at a time reads or writes the sysfs
        /// converter files; both take it with Monitor.TryEnter and give up after
        /// I2C_LOCK_TIMEOUT_mS instead of blocking. Being public and static, any other code that
        /// locks it also holds off all converter access.
        /// </summary>
        public static Object i2cLockObject = new Object();
        //Voltage over current settings

        private const int VCC_PG_TIMEOUT_mS = 250;
        /// <summary>
        /// Both power-good timeouts are counted as loop passes in SetVccSupply and SetVioSupply;
        /// each pass includes a reset pulse with a 1 ms sleep, so 250 passes take roughly the named
        /// number of milliseconds.
        /// </summary>
        private const int VIO_PG_TIMEOUT_mS = 250;

        
        /// <summary>
        /// Inclusive range accepted by SetVccOCLimit and SetVioOCLimit; values outside it throw
        /// ArgumentOutOfRangeException before any DAC is written.
        /// </summary>
        private const int MIN_OC_THRESHOLD_mA = 22;
        private const int MAX_OC_THRESHOLD_mA = 1000;

        /// <summary>
        /// Milliseconds GetADC and SetDAC wait for i2cLockObject before returning their failure
        /// value (-1 or false).
        /// </summary>
        internal const int I2C_LOCK_TIMEOUT_mS = 1000;

        /// <summary>
        /// Last values written by the supply-voltage setters, used to skip a DAC write when the
        /// value is unchanged. They start at 0, which no clamped raw value can equal because the
        /// raw range begins at 2.0, so the first raw setting always writes.
        /// </summary>
        private float currentVccRawVoltage = 0;
        private float currentVioRawVoltage = 0;
        private float currentVadjVoltage = 0;

        /// <summary>
        /// Number of sockets the per-DUT arrays and loops cover; it matches the eight entries of
        /// interposerShiftChainDutGroupingBitOffset and the eight bits of each group.
        /// </summary>
        public const int maxSocketCount = 8;
        /// <summary>
        /// Length of the interposer's part of the chain; WriteShiftChain and ReadShiftChain mirror
        /// an offset as 167 minus offset when InvertShiftChainBits is set, so every offset used
        /// here must stay below 168.
        /// </summary>
        public const int InterposerTotalShiftChainLength = 168;

        public enum Led { Green, Red, Yellow, White };
        public enum ADC_NAME { ADC_VCC, ADC_VCC_I, ADC_VIO, ADC_VIO_I };
        /// <summary>
        /// The four QUAD entries are channels 0 to 3 of one 12-bit DAC file in SetDAC; the RAW and
        /// VADJ entries each have their own 10-bit DAC file.
        /// </summary>
        public enum DAC_NAME { DAC_QUAD_VCC, DAC_QUAD_VCC_OC, DAC_QUAD_VIO, DAC_QUAD_VIO_OC, DAC_VCC_RAW, DAC_VIO_RAW, DAC_VADJ };
        /// <summary>
        /// Selects the high (2.5 V) or low (1.25 V) comparator bit groups and nominal level used by
        /// the threshold searches.
        /// </summary>
        public enum VoltageThreshold { Low, High }
        public enum voltageDirection { LowtoHigh, HightoLow };

        /// <summary>
        /// Must be assigned before the first Instance access; Instance reads it once to build the
        /// singleton, so assigning it later has no effect on an instance already created.
        /// </summary>
        public static IShiftChain InterposerControlHardware { get; set; }
        private IShiftChain _shiftChain;

        /// <summary>
        /// Each *_GROUP_OFFSET names the first of eight consecutive bits, one per socket, and a
        /// socket's bit is that offset plus getDutOffset. The four LED groups sit back to back at
        /// 0, 8, 16 and 24, which ChangeLed relies on by computing group number times 8.
        /// </summary>
        private const int GREENLED_GROUP_OFFSET = 0;
        private const int REDLED_GROUP_OFFSET = 8;
        private const int YELLOWLED_GROUP_OFFSET = 16;
        private const int WHITELED_GROUP_OFFSET = 24;

        /// <summary>
        /// Adapter detect bits are read inverted by CheckAdapterPresence: a low bit means an
        /// adapter is present.
        /// </summary>
        private const int ADAPTER_DETECT_GROUP_OFFSET = 88;

        /// <summary>
        /// Single control bits for the shared raw VCC and VIO pre-regulators, set true by
        /// SetDefaults and by the supply-voltage setters.
        /// </summary>
        private const int VCC_RAW_ENABLE_OFFSET = 32;
        private const int VIO_RAW_ENABLE_OFFSET = 33;

        /// <summary>
        /// The enable group is written directly (true turns the rail on), while the power-good
        /// group is read and inverted by CheckOC_VCC, so a low power-good bit counts as an
        /// over-current state.
        /// </summary>
        private const int DUT_VCC_ENABLE_GROUP_OFFSET = 40;
        private const int DUT_VCC_POK_GROUP_OFFSET = 96;

        private const int DUT_VIO_ENABLE_GROUP_OFFSET = 48;
        private const int DUT_VIO_POK_GROUP_OFFSET = 104;

        /// <summary>
        /// VPP enable bits are active low: SetVppSupply writes !value and GetDutHwState reports the
        /// bit inverted.
        /// </summary>
        private const int DUT_VPP_ENABLE_GROUP_OFFSET = 56;
        private const int DUT_VPP_POK_GROUP_OFFSET = 112;

        /// <summary>
        /// Adapter power enable bits are active low too, written as !value by SetAdapterPower;
        /// their power-good bits are read uninverted.
        /// </summary>
        private const int DUT_ADP_PWR_ENABLE_GROUP_OFFSET = 64;
        private const int DUT_ADP_PWR_POK_GROUP_OFFSET = 120;

        /// <summary>
        /// Shares bit 72 with DUT_SHIFTCHAIN_SELECT_GROUP_OFFSET, so GetDutHwState's ShiftEnable
        /// reports the first select bit of that group, not a bit chosen per socket.
        /// </summary>
        private const int DUT_SHIFT_ENABLE = 72;

        /// <summary>
        /// Comparator outputs per socket for the high and low references on each rail, only read,
        /// by the threshold searches and GetDutHwState.
        /// </summary>
        private const int DUT_VCCREFH_GROUP_OFFSET = 136;
        private const int DUT_VCCREFL_GROUP_OFFSET = 144;

        private const int DUT_VIOREFH_GROUP_OFFSET = 152;
        private const int DUT_VIOREFL_GROUP_OFFSET = 160;


        /// <summary>
        /// Written true for normal operation; ResetInterposerI2cMux pulses it false for 100 ms.
        /// </summary>
        private const int I2C_MUX_RESET = 34;
        private const int DUT_SELECT_GLOBAL_ENABLE = 36;

        /// <summary>
        /// Three bits holding getDutOffset of the socket chosen for ADC readback, least significant
        /// in BIT0; written by SelectDutForVoltageReadback and SetDefaults.
        /// </summary>
        private const int DUT_SELECT_BIT0 = 37;
        private const int DUT_SELECT_BIT1 = 38;
        private const int DUT_SELECT_BIT2 = 39;

        /// <summary>
        /// Set true by SetDefaults and driven false by the supply-voltage setters and
        /// MeasureVCCDelay before they write DACs.
        /// </summary>
        private const int DAC_LDAC_ENABLE = 35;


        /// <summary>
        /// The interposer's own four LEDs, active low: ChangeInterposerLed writes !ledValue, so
        /// true in the chain means off.
        /// </summary>
        private const int INTERPOSER_LED1 = 84;
        private const int INTERPOSER_LED2 = 85;
        private const int INTERPOSER_LED3 = 86;
        private const int INTERPOSER_LED4 = 87;



        /// <summary>
        /// Maps socket number minus one to a 1-based bit position inside every 8-bit group;
        /// getDutOffset subtracts one more, so socket 1 uses bit 5 and socket 5 uses bit 7. The
        /// eight values are a permutation of 1 to 8, so each socket gets its own bit.
        /// </summary>
        private static int[] interposerShiftChainDutGroupingBitOffset = { 6, 2, 3, 4, 8, 1, 7, 5 };

        /// <summary>
        /// Start of the per-socket shift-chain select group used by SelectDutShiftChain;
        /// SetDefaults clears it.
        /// </summary>
        private const int DUT_SHIFTCHAIN_SELECT_GROUP_OFFSET = 72;


        /// <summary>
        /// Gate bits that SetDefaults sets true; SelectDutShiftChain re-asserts the shift-chain
        /// gate, and SelectDutForVoltageReadback pulses the calibration gate low for 1 ms.
        /// </summary>
        private const int DUT_SHIFTCHAIN_GLOBAL_ENABLE = 80;


        private const int DUT_CAL_GLOBAL_ENABLE = 81;

        /// <summary>
        /// Power-good latch resets, held true normally; ResetVCCPGState, ResetVIOPGState and
        /// ResetPGState pulse them false for 1 ms to clear a latched flag.
        /// </summary>
        private const int DUT_VCC_PG_RESET = 82;
        private const int DUT_VIO_PG_RESET = 83;

        /// <summary>
        /// ReadJ10ShiftChainInputs reads this byte and drops its lowest bit.
        /// </summary>
        private const int DAC_BUSY_AND_AUXIO_GROUP_OFFSET = 128;


        /// <summary>
        /// Span of the quad DAC channels: SetDAC maps this voltage range linearly onto codes 0 to
        /// 4095, and the threshold searches use the same limits to bound their step counts.
        /// </summary>
        private const float DAC_VCC_minVoltage = 0.633f;
        private const float DAC_VCC_maxVoltage = 3.504f;

        private const float DAC_VIO_minVoltage = 0.633f;
        private const float DAC_VIO_maxVoltage = 3.504f;

        private const int VccDomainRange_mV = 2870;
        private const int VioDomainRange_mV = 2870;

        /// <summary>
        /// Range of the raw pre-regulator DACs; the supply-voltage setters clamp voltage plus
        /// dropout into it before calling SetDAC.
        /// </summary>
        private const float DAC_VCC_RAW_minVoltage = 2.0f;
        private const float DAC_VCC_RAW_maxVoltage = 4.0f;

        private const float DAC_VIO_RAW_minVoltage = 2.0f;
        private const float DAC_VIO_RAW_maxVoltage = 4.0f;

        /// <summary>
        /// Puts every control bit into a known idle state. Writes go to indices computed from the
        /// current InvertShiftChainBits and ShiftChainOffset, so those must be set first for the
        /// bits to land where intended.
        /// </summary>
        public void SetDefaults()
        {
            // Bits 0 to 31 are the four per-socket LED groups, all turned off.
            for (int i = 0; i < VCC_RAW_ENABLE_OFFSET; i++)
                WriteShiftChain(i, false);
            
            // Raw pre-regulators on, I2C mux out of reset and LDAC high.
            WriteShiftChain(VCC_RAW_ENABLE_OFFSET, true);
            WriteShiftChain(VIO_RAW_ENABLE_OFFSET, true);
            
            WriteShiftChain(I2C_MUX_RESET, true); //NOT RESET
            WriteShiftChain(DAC_LDAC_ENABLE, true);
            
            //Setup initial DUT/JIG configuration.
            WriteShiftChain(DUT_SELECT_GLOBAL_ENABLE, false);
            // Readback selector gets the value 1 (only BIT0 set), with DUT_SELECT_GLOBAL_ENABLE
            // written false just above.
            WriteShiftChain(DUT_SELECT_BIT0, true);
            WriteShiftChain(DUT_SELECT_BIT1, false);
            WriteShiftChain(DUT_SELECT_BIT2, false);

            //Assert system control line for DUT outputs.
            for (int i = DUT_VCC_ENABLE_GROUP_OFFSET; i < DUT_VPP_ENABLE_GROUP_OFFSET; i++)
                WriteShiftChain(i, false);

            // Bits 40 to 55 (VCC and VIO enables) were just written false, turning both rails off;
            // bits 56 to 63 are the active-low VPP enables, so writing true keeps VPP off on all
            // sockets.
            for (int i = DUT_VPP_ENABLE_GROUP_OFFSET; i < DUT_ADP_PWR_ENABLE_GROUP_OFFSET; i++)
                WriteShiftChain(i, true);

            // Bits 64 to 79 cover the adapter power enables and the shift-chain select group;
            // since adapter power is active low, writing false leaves it enabled on every socket,
            // as SetAdapterPower(n, true) would, but without the power-good check.
            for (int i = DUT_ADP_PWR_ENABLE_GROUP_OFFSET; i < DUT_SHIFTCHAIN_GLOBAL_ENABLE; i++)
                WriteShiftChain(i, false);
            

            // Both global gates true; the VCC and VIO power-good resets follow as true so no latch
            // is held in reset.
            WriteShiftChain(DUT_SHIFTCHAIN_GLOBAL_ENABLE, true);
            WriteShiftChain(DUT_CAL_GLOBAL_ENABLE, true);
            

            //De-assert power good state resets
            WriteShiftChain(DUT_VCC_PG_RESET, true);
            WriteShiftChain(DUT_VIO_PG_RESET, true);
            
            //Interposer LEDs
            WriteShiftChain(INTERPOSER_LED1, false);
            WriteShiftChain(INTERPOSER_LED2, false);
            WriteShiftChain(INTERPOSER_LED3, false);
            WriteShiftChain(INTERPOSER_LED4, true);
            

            // These calls write !false, that is true, to all four interposer LED bits, so LED1 to
            // LED3 written false just above end up true (off) and LED4 is written true twice.
            ChangeInterposerLed(Led.Yellow, false);
            ChangeInterposerLed(Led.Green, false);
            ChangeInterposerLed(Led.White, false);
            ChangeInterposerLed(Led.Red, false);
            
        }

       
        /// <summary>
        /// Single shared instance, created on the first Instance access; only Instance assigns it,
        /// and Dispose does not clear it.
        /// </summary>
        private static InterposerControl _instance = null;
        public static InterposerControl Instance
        {
            get
            {
                // Checked on every access, so Instance throws while InterposerControlHardware is
                // null even if an instance already exists.
                if (InterposerControlHardware == null)
                {
                    throw new InvalidOperationException("InterposerControlHardware must be set before instance is created");
                }
                else if (_instance == null)
                {
                    _instance = new InterposerControl(InterposerControlHardware);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Last over-current limits accepted by SetVccOCLimit and SetVioOCLimit, in mA; both stay 0
        /// until the first call and are recorded after SetDAC runs, whatever it returned.
        /// </summary>
        private int _currentVioOC_Threshold;
        public int CurrentVioOC_Threshold { get => _currentVioOC_Threshold; }
        
        private int _currentVccOC_Threshold;
        public int CurrentVccOC_Threshold { get => _currentVccOC_Threshold; }

        /// <summary>
        /// Static base added to every shift-chain index after mirroring, so all instances share it;
        /// InvertShiftChainBits is per instance.
        /// </summary>
        public static int ShiftChainOffset { get; set; }
        public bool InvertShiftChainBits { get; set; }

        /// <summary>
        /// Only stores the chain and zeroes the caches; no hardware is touched until SetDefaults or
        /// another method runs.
        /// </summary>
        private InterposerControl(IShiftChain shiftchain)
        {
            _shiftChain = shiftchain;
            currentVccRawVoltage = 0;
            currentVioRawVoltage = 0;
            currentVadjVoltage = 0;
        }

        /// <summary>
        /// Disposes the shift chain that was handed in through InterposerControlHardware.
        /// </summary>
        public void Dispose()
        {
            _shiftChain.Dispose();
        }

        /// <summary>
        /// Turns a socket number 1 to 8 into a bit position 0 to 7 inside any group through the
        /// lookup table, e.g. socket 2 gives 2 - 1 = 1. Socket 0 or a number above 8 indexes
        /// outside the table and throws IndexOutOfRangeException, so callers that accept 0 test it
        /// before calling.
        /// </summary>
        private int getDutOffset(int dutNum)
        {
            return interposerShiftChainDutGroupingBitOffset[dutNum - 1] - 1;
        }

        /// <summary>
        /// Sets the global gate and this socket's select bit at 72 plus getDutOffset; other
        /// sockets' select bits are left as they were.
        /// </summary>
        public void SelectDutShiftChain(int DutNum)
        {
            WriteShiftChain(DUT_SHIFTCHAIN_GLOBAL_ENABLE, true);
            WriteShiftChain(DUT_SHIFTCHAIN_SELECT_GROUP_OFFSET + getDutOffset(DutNum), true);
        }

        /// <summary>
        /// Holds the mux reset line low for 100 ms, then releases it; I2C_MUX_RESET true is the
        /// running state.
        /// </summary>
        public void ResetInterposerI2cMux()
        {
            WriteShiftChain(I2C_MUX_RESET, false);
            Thread.Sleep(100);
            WriteShiftChain(I2C_MUX_RESET, true);

        }

        /// <summary>
        /// Socket 0 is reported present without any read, a negative number throws, and sockets 1
        /// to 8 read the active-low detect bit.
        /// </summary>
        public bool CheckAdapterPresence(int dutNum)
        {
            if (dutNum > 0)
            {
                return !(ReadShiftChain(ADAPTER_DETECT_GROUP_OFFSET + getDutOffset(dutNum)));
            }
            else if (dutNum == 0)
            {
                return true;
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Writes the inverted value because the four interposer LEDs are active low; an undefined
        /// Led value falls to default and writes nothing.
        /// </summary>
        public void ChangeInterposerLed(Led led, bool ledValue)
        {
            switch (led)
            {
                case Led.Green:
                    WriteShiftChain(INTERPOSER_LED1, !ledValue);
                    break;
                case Led.Yellow:
                    WriteShiftChain(INTERPOSER_LED2, !ledValue);
                    break;
                case Led.White:
                    WriteShiftChain(INTERPOSER_LED3, !ledValue);
                    break;
                case Led.Red:
                    WriteShiftChain(INTERPOSER_LED4, !ledValue);
                    break;
                default:
                    break;
            }
            
        }

        /// <summary>
        /// Per-socket LEDs are written uninverted, unlike the interposer LEDs. Socket 0 returns at
        /// once without writing. The bit is group number times 8 plus getDutOffset: Red on socket 2
        /// gives 1 * 8 + 1 = bit 9. An undefined Led value keeps group 0 and so writes the green
        /// bit.
        /// </summary>
        public void ChangeLed(int dutNum, Led led, bool ledValue)
        {
            if (dutNum == 0) return;

            int opGroupNum = 0;

            switch (led)
            {
                case Led.Green:
                    opGroupNum = 0;
                    break;
                case Led.Red:
                    opGroupNum = 1;
                    break;
                case Led.Yellow:
                    opGroupNum = 2;
                    break;
                case Led.White:
                    opGroupNum = 3;
                    break;
            }

            WriteShiftChain(opGroupNum * 8 + getDutOffset(dutNum), ledValue);
        }

        /// <summary>
        /// Reads the whole 8-bit group once and tests this socket's bit: for socket 1 getDutOffset
        /// is 5, so the mask is 1 &lt;&lt; 5 = 32. An undefined Led value leaves op at 0 and
        /// returns false; socket 0 throws from getDutOffset.
        /// </summary>
        public bool ReadLed(int dutNum, Led led)
        {
            byte op = 0;

            switch (led)
            {
                case Led.Green:
                    op = ReadShiftChainByte(GREENLED_GROUP_OFFSET);
                    break;
                case Led.Red:
                    op = ReadShiftChainByte(REDLED_GROUP_OFFSET);
                    break;
                case Led.Yellow:
                    op = ReadShiftChainByte(YELLOWLED_GROUP_OFFSET);
                    break;
                case Led.White:
                    op = ReadShiftChainByte(WHITELED_GROUP_OFFSET);
                    break;
            }

            if (((1 << getDutOffset(dutNum)) & op) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Sets the shared raw VCC pre-regulator to voltage plus dropout, clamped to 2.0..4.0 V,
        /// then sets quad channel 0 to the requested voltage; socket 0 or below does nothing.
        /// Example: 1.8 V with the default 0.6 V dropout gives raw 2.4 V; 3.5 V gives 4.1, clamped
        /// to 4.0; 0.633 V gives 1.233, raised to 2.0.
        /// </summary>
        public void SetVccSupplyVoltage(int dutNum, float voltage, float dropoutVoltage_V = 0.6f)
        {
            if (dutNum > 0)
            {
                // LDAC is driven false before the DAC writes and is still false when the method
                // returns.
                WriteShiftChain(DAC_LDAC_ENABLE, false);

                var _vccRawVoltage = voltage + dropoutVoltage_V;

                if(_vccRawVoltage > DAC_VCC_RAW_maxVoltage)
                {
                    _vccRawVoltage = DAC_VCC_RAW_maxVoltage;
                }
                else if(_vccRawVoltage < DAC_VCC_RAW_minVoltage)
                {
                    _vccRawVoltage = DAC_VCC_RAW_minVoltage;
                }


                //Update Raw Voltage
                if(_vccRawVoltage!= currentVccRawVoltage)
                {
                    // The cache is updated before SetDAC and regardless of its return, so a failed
                    // write is not repeated by a later call with the same value.
                    currentVccRawVoltage = _vccRawVoltage;
                    SetDAC(DAC_NAME.DAC_VCC_RAW, _vccRawVoltage);
                }

                // The raw rail is re-enabled on every call, even when the raw DAC write was
                // skipped.
                WriteShiftChain(VCC_RAW_ENABLE_OFFSET, true);

                // SetDAC clamps this to the quad span 0.633..3.504 V, not to the raw range.
                SetDAC(DAC_NAME.DAC_QUAD_VCC, voltage);
            }
        }

        /// <summary>
        /// Writes the VADJ DAC only when the value differs from the cached one; SetDAC clamps it to
        /// 1.115..3.33 V, but the cache keeps the unclamped request.
        /// </summary>
        public void SetVadjSupplyVoltage(float voltage)
        {
            if(currentVadjVoltage !=voltage)
            {
                currentVadjVoltage = voltage;
                SetDAC(DAC_NAME.DAC_VADJ, voltage);
            }
        }

        /// <summary>
        /// Same sequence as SetVccSupplyVoltage on the VIO raw DAC and quad channel 2, with its own
        /// raw-voltage cache.
        /// </summary>
        public void SetVioSupplyVoltage(int dutNum, float voltage, float dropoutVoltage_V = 0.6f)
        {
            if (dutNum > 0)
            {
                WriteShiftChain(DAC_LDAC_ENABLE, false);

                var _vioRawVoltage = voltage + dropoutVoltage_V;

                if (_vioRawVoltage > DAC_VIO_RAW_maxVoltage)
                {
                    _vioRawVoltage = DAC_VIO_RAW_maxVoltage;
                }
                else if (_vioRawVoltage < DAC_VIO_RAW_minVoltage)
                {
                    _vioRawVoltage = DAC_VIO_RAW_minVoltage;
                }


                //Update Raw Voltage
                if (_vioRawVoltage != currentVioRawVoltage)
                {
                    currentVioRawVoltage = _vioRawVoltage;
                    SetDAC(DAC_NAME.DAC_VIO_RAW, _vioRawVoltage);
                }

                WriteShiftChain(VIO_RAW_ENABLE_OFFSET, true);

                SetDAC(DAC_NAME.DAC_QUAD_VIO, voltage);
            }
        }

        /// <summary>
        /// Converts the mA limit to a DAC voltage with calculateOCLimit and writes quad channel 1;
        /// e.g. 100 mA becomes 0.98 V.
        /// </summary>
        public void SetVccOCLimit(int mA_limit)
        {
            if (mA_limit < MIN_OC_THRESHOLD_mA || mA_limit > MAX_OC_THRESHOLD_mA)
                throw new ArgumentOutOfRangeException("Invalid VCC OverCurrent Threshold Setting.  Atempted value of " + mA_limit.ToString() + " is out of ranges limits of " + MIN_OC_THRESHOLD_mA.ToString() + "," + MAX_OC_THRESHOLD_mA.ToString());

            SetDAC(DAC_NAME.DAC_QUAD_VCC_OC, calculateOCLimit(mA_limit));
            _currentVccOC_Threshold = mA_limit; //return data for testing verification 
        }


        /// <summary>
        /// Linear map of 500 mA per volt on top of 0.8 V, with a fixed correction below 212 mA.
        /// Worked values: 30 mA gives 0.8 + 0.06 - 0.04 = 0.82; 100 mA gives 0.8 + 0.2 - 0.02 =
        /// 0.98; 500 mA gives 1.8; 1000 mA gives 2.8. For the allowed 22..1000 mA the result stays
        /// inside the 0.633..3.504 V quad span.
        /// </summary>
        private float calculateOCLimit(int mALimit)
        {
            //Description from PS_5V_OC_Threshold_Calc_Rev1.xlsx workbook
            //v_ocp=(IMON/0.5+0.8)
            //In Range 25mA - 212mA add -20mV
            //In Range 22mA - 49mA add -40mV
            //*C33 is the IMON resistor

            float dacLimit = .8f + (mALimit / 500f) ;
            // The first test wins, so 22..49 mA take only the -40 mV step and 50..211 mA only -20
            // mV; 212 mA and up are uncorrected.
            if (mALimit < 50) dacLimit -= 0.04f;
            else if (mALimit < 212) dacLimit -= 0.02f;
            
            return dacLimit;
        }

        /// <summary>
        /// Same as SetVccOCLimit, but on quad channel 3.
        /// </summary>
        public void SetVioOCLimit(int mA_limit)
        {
            if (mA_limit < MIN_OC_THRESHOLD_mA || mA_limit > MAX_OC_THRESHOLD_mA)
                throw new ArgumentOutOfRangeException("Invalid VIO OverCurrent Threshold Setting.  Atempted value of " + mA_limit.ToString() + " is out of ranges limits of " + MIN_OC_THRESHOLD_mA.ToString() + "," + MAX_OC_THRESHOLD_mA.ToString());

            SetDAC(DAC_NAME.DAC_QUAD_VIO_OC, calculateOCLimit(mA_limit));
            _currentVioOC_Threshold = mA_limit;
        }

        /// <summary>
        /// Writes the raw DAC with only SetDAC's own clamping and without updating
        /// currentVccRawVoltage, so the setters' cache can then differ from what the DAC holds.
        /// </summary>
        public void SetVccRawVoltage(float voltage)
        {
            SetDAC(DAC_NAME.DAC_VCC_RAW, voltage);
        }

        /// <summary>
        /// Same for the VIO raw DAC; currentVioRawVoltage is left unchanged.
        /// </summary>
        public void SetVioRawVoltage(float voltage)
        {
            SetDAC(DAC_NAME.DAC_VIO_RAW, voltage);
        }

        /// <summary>
        /// Writes the active-low enable and, when turning power on, waits 10 ms and throws if the
        /// socket's adapter power-good bit is still low. Turning power off never checks the flag.
        /// Socket 0 throws IndexOutOfRangeException from getDutOffset.
        /// </summary>
        public void SetAdapterPower(int dutNum, bool value)
        {

            WriteShiftChain(DUT_ADP_PWR_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), !value);

            if (value)
            {
                //Allow time for sense voltage to settle down
                Thread.Sleep(10);
            }

            //Check for fault
            if (value && ReadShiftChain(DUT_ADP_PWR_POK_GROUP_OFFSET + getDutOffset(dutNum)) == false)
            {
                throw new Exception(String.Format("Adaper Power Fault on Dut {0}", dutNum));
            }
        }

        /// <summary>
        /// Direct control of the shared raw rail; no DAC value or cache is touched.
        /// </summary>
        public void SetVccRawSupply(bool value)
        {
            WriteShiftChain(VCC_RAW_ENABLE_OFFSET, value);
        }

        public void SetVioRawSupply(bool value)
        {
            WriteShiftChain(VIO_RAW_ENABLE_OFFSET, value);
        }

        /// <summary>
        /// Turns a socket's VCC on or off; socket 0 or below is ignored. Switching off only logs a
        /// set over-current flag. Switching on clears the power-good latch and polls CheckOC_VCC,
        /// pulsing the reset between polls, for up to timeout_mS passes.
        /// </summary>
        public void SetVccSupply(int dutNum, bool value, int timeout_mS = VCC_PG_TIMEOUT_mS)
        {
            if (dutNum > 0)
            {
                WriteShiftChain(DUT_VCC_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), value);

                if (value == false)
                {
                    if (CheckOC_VCC(dutNum)) _logger.Debug($"VCC overcurrent flag tripped on socket {dutNum}");
                }
                else
                {
                    //Reset power good flag state
                    ResetVCCPGState();

                    // Counts polls: with the default 250 the flag may read as over-current on 251
                    // checks before i drops below zero and the wait gives up.
                    int i = timeout_mS;

                    //Wait til power good flag gets set
                    while (CheckOC_VCC(dutNum))
                    {
                        if (--i < 0) //Timed out waiting for POWER GOOD (PG) flag
                            break;

                        //Reset PG
                        ResetVCCPGState();
                    }

                    // i is negative only after a timeout; if the flag cleared on the last allowed
                    // pass, i is 0 and no exception is thrown.
                    if (i < 0)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.VCCSetError, $"SetVCCSupply on Dut {dutNum} failed. PG flag not set after {timeout_mS}mS.  Possible OverCurrent on Dut {dutNum}.");
                    }
                }
            }
        }


        /// <summary>
        /// Measures the time it takes the pge to go from Oc to False state or True ot False.  Logs results in current successive ways to monitor test introduction of delays
        /// some devices have LDO regualtors that ramp up slowly. 
        /// turn on VCC, wait for OC to latch, then reset OC.  see how long it takes to clear.
        /// </summary>
        /// <param name="dutNum"></param>
        public void MeasureVCCDelay(int dutNum)
        {

            //disconnect device from VCCdut_VCC_ENABLE_GROUP_OFFSET
            WriteShiftChain(DUT_VCC_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), false);



            //Set DAC to hot raw voltage so the OC flag is triggered
            WriteShiftChain(DAC_LDAC_ENABLE, false);
            var _vccRawVoltage = DAC_VCC_RAW_maxVoltage;

            if (_vccRawVoltage > DAC_VCC_RAW_maxVoltage)
            {
                _vccRawVoltage = DAC_VCC_RAW_maxVoltage;
            }
            else if (_vccRawVoltage < DAC_VCC_RAW_minVoltage)
            {
                _vccRawVoltage = DAC_VCC_RAW_minVoltage;
            }
            // Writes the raw DAC directly without updating currentVccRawVoltage, then enables the
            // raw rail and sets quad channel 0 to 3.3 V while the socket's VCC enable is off.
            SetDAC(DAC_NAME.DAC_VCC_RAW, _vccRawVoltage);
            WriteShiftChain(VCC_RAW_ENABLE_OFFSET, true);
            SetDAC(DAC_NAME.DAC_QUAD_VCC, 3.3f);
            
            //Time to latch
            Thread.Sleep(1000);

            

            // This wait and the one below have no timeout, so the call blocks until the hardware
            // changes state.
            while (false ==CheckOC_VCC(dutNum))
            {
                _logger.Debug("VCC OC == false, bad test setup....please force OC to latch first, then we'll proceed");
                Thread.Sleep(1000);
            }

            //Start time
            DateTime start = DateTime.Now;

            // Timing starts just before the socket's VCC is enabled and its latch reset.
            WriteShiftChain(DUT_VCC_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), true);
            ResetVCCPGState();

            // Busy loop: each pass is only the reset pulse with its 1 ms sleep, so the elapsed
            // time resolves to about a millisecond plus the granularity of DateTime.Now.
            while (true == CheckOC_VCC(dutNum))
            {

                ResetVCCPGState();
            }
            DateTime end = DateTime.Now;

            // The result is only logged; VCC stays enabled on the socket when the method returns.
            _logger.Debug("Elapsed Time for PG: {0}", (end - start).TotalMilliseconds);
        }


        /// <summary>
        /// VIO counterpart of SetVccSupply, using the VIO enable group, the VIO power-good reset
        /// and CheckOC_VIO, with the same pass counting.
        /// </summary>
        public void SetVioSupply(int dutNum, bool value, int timeout_mS = VIO_PG_TIMEOUT_mS)
        {
            if (dutNum > 0)
            {
                WriteShiftChain(DUT_VIO_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), value);

                if (value == false)
                {
                    if (CheckOC_VIO(dutNum)) _logger.Debug($"VIO overcurrent flag tripped on socket {dutNum}");
                }
                else
                {
                    //Reset power good flag state
                    ResetVIOPGState();

                    int i = timeout_mS;

                    //Wait til power good flag gets set
                    while (CheckOC_VIO(dutNum))
                    {
                        if (--i < 0) //Timed out waiting for POWER GOOD (PG) flag
                            break;

                        //Reset PG
                        ResetVIOPGState();
                    }

                    if (i < 0)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.VIOSetError, $"SetVioSupply on Dut {dutNum} failed. PG flag not set after {timeout_mS}mS.  Possible OverCurrent on Dut {dutNum}.");
                    }
                }
            }
        }

        /// <summary>
        /// Active-low enable: value true writes false. Every call then blocks 500 ms, whether
        /// turning VPP on or off; socket 0 or below does nothing.
        /// </summary>
        public void SetVppSupply(int dutNum, bool value)
        {
            if (dutNum > 0)
            {
                WriteShiftChain(DUT_VPP_ENABLE_GROUP_OFFSET + getDutOffset(dutNum), !value);
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Points the shared readback path at one socket: pulses the calibration gate low for 1 ms,
        /// writes getDutOffset as a 3-bit number onto the select bits, drives the global select
        /// line false and waits 30 ms before any ADC read. Socket 3 has offset 2, so BIT0 false,
        /// BIT1 true, BIT2 false.
        /// </summary>
        public void SelectDutForVoltageReadback(int dutNum)
        {
            WriteShiftChain(DUT_CAL_GLOBAL_ENABLE, false);
            Thread.Sleep(1);
            WriteShiftChain(DUT_CAL_GLOBAL_ENABLE, true);

            WriteShiftChain(DUT_SELECT_BIT0, (getDutOffset(dutNum) & 1) == 0 ? false : true);
            WriteShiftChain(DUT_SELECT_BIT1, (getDutOffset(dutNum) & 2) == 0 ? false : true);
            WriteShiftChain(DUT_SELECT_BIT2, (getDutOffset(dutNum) & 4) == 0 ? false : true);

            WriteShiftChain(DUT_SELECT_GLOBAL_ENABLE, false);
            Thread.Sleep(30);
        }

        /// <summary>
        /// Readback selection must come first because the ADC files are shared by all sockets; the
        /// raw reading is returned unscaled because GetADC applies a factor of 1 to current
        /// channels, and -1 comes back if the lock or the read fails.
        /// </summary>
        public double GetVccI(int dutNum)
        {
            SelectDutForVoltageReadback(dutNum);
            return GetADC(ADC_NAME.ADC_VCC_I);
        }

        public double GetVioI(int dutNum)
        {
            SelectDutForVoltageReadback(dutNum);
            return GetADC(ADC_NAME.ADC_VIO_I);
        }

        //Reset both OC_VCC and OC_VIO fault
        private void ResetPGState()
        {
            // Both latches are held in reset for the same 1 ms, so clearing one rail also clears
            // the other rail's latched flag.
            WriteShiftChain(DUT_VCC_PG_RESET, false);
            WriteShiftChain(DUT_VIO_PG_RESET, false);
            Thread.Sleep(1);
            WriteShiftChain(DUT_VCC_PG_RESET, true);
            WriteShiftChain(DUT_VIO_PG_RESET, true);
        }

        //Reset OC_VCC fault
        private void ResetVCCPGState()
        {
            // Used between power-good polls in SetVccSupply, where its 1 ms hold sets the length
            // of one timeout pass.
            WriteShiftChain(DUT_VCC_PG_RESET, false);
            Thread.Sleep(1);
            WriteShiftChain(DUT_VCC_PG_RESET, true);
        }

        //Reset OC_VIO fault
        private void ResetVIOPGState()
        {
            WriteShiftChain(DUT_VIO_PG_RESET, false);
            Thread.Sleep(1);
            WriteShiftChain(DUT_VIO_PG_RESET, true);
        }
        
        /// <summary>
        /// True means over-current: the socket's power-good bit reads low.
        /// </summary>
        public bool CheckOC_VCC(int dutNum)
        {
            return !ReadShiftChain(DUT_VCC_POK_GROUP_OFFSET + getDutOffset(dutNum));
        }

        public bool CheckOC_VIO(int dutNum)
        {
            return !ReadShiftChain(DUT_VIO_POK_GROUP_OFFSET + getDutOffset(dutNum));
        }

        /// <summary>
        /// Returns true at once if no over-current is seen. Otherwise sets the lowest quad voltage,
        /// turns VCC on, clears both latches, turns VCC off and reports whether the flag is now
        /// clear. SetVccSupply(true) throws ViperException if power-good does not appear in time,
        /// so this method can throw instead of returning false.
        /// </summary>
        public bool ResetOC_VCC(int dutNum)
        {
            if (!CheckOC_VCC(dutNum)) return true;

            //Set Voltage to lowest DAC setting, cycles supplies and checks for OC
            SetVccSupplyVoltage(dutNum, DAC_VCC_minVoltage, 0.6f);

            SetVccSupply(dutNum, true);
            Thread.Sleep(50);

            //Reset the PG state
            ResetPGState();
            Thread.Sleep(50);

            SetVccSupply(dutNum, false);

            if (!CheckOC_VCC(dutNum))
                return true;
            else
                return false;
        }

        /// <summary>
        /// VIO counterpart; VADJ is also requested at 0.633 V, which SetDAC raises to 1.116 V
        /// because its VADJ minimum is 1.115 V, while the VADJ cache keeps 0.633.
        /// </summary>
        public bool ResetOC_VIO(int dutNum)
        {
            if (!CheckOC_VIO(dutNum)) return true;

            //Set Voltage to lowest DAC setting, cycles supplies and checks for OC
            SetVioSupplyVoltage(dutNum, DAC_VIO_minVoltage, 0.6f);
            SetVadjSupplyVoltage(DAC_VIO_minVoltage);

            SetVioSupply(dutNum, true);
            Thread.Sleep(50);

            //Reset the PG state
            ResetPGState();
            Thread.Sleep(50);

            SetVioSupply(dutNum, false);

            if (!CheckOC_VIO(dutNum))
                return true;
            else
                return false;
        }

        

        /// <summary>
        /// Snapshot of one socket's bits and two ADC readings, filled by GetDutHwState; its
        /// properties are plain values with no link back to the hardware.
        /// </summary>
        public class HwDutState
        {
            public bool GreenLed { get; set; }
            public bool RedLed { get; set; }
            public bool VccEnable { get; set; }
            public bool VccPowerOk { get; set; }
            public float VccVoltage { get; set; }
            public bool VioEnable { get; set; }
            public bool VioPowerOk { get; set; }
            public float VioVoltage { get; set; }
            public bool YellowLed { get; set; }
            public bool WhiteLed { get; set; }
            public bool AdapterPowerEnable { get; set; }
            public bool AdapterPowerOk { get; set; }
            public bool VppEnable { get; set; }
            public bool VppPowerOk { get; set; }
            public bool AdapterPresent { get; set; }
            public bool VccRefL { get; set; }
            public bool VccRefH { get; set; }
            public bool VioRefL { get; set; }
            public bool VioRefH { get; set; }
            public bool ShiftEnable { get; set; }
        }

        /// <summary>
        /// The rail is selected for readback first, so the two ADC readings at the end belong to
        /// this socket. The VPP and adapter-power enables are reported inverted because their bits
        /// are active low.
        /// </summary>
        public HwDutState GetDutHwState(int dutNum)
        {
            SelectDutForVoltageReadback(dutNum);

            // Object initializer members are evaluated in the order written, so every bit read
            // happens before the two ADC reads at the end; each voltage is GetADC's scaled value,
            // or -1 on failure, cast to float.
            return new HwDutState
            {
                GreenLed = ReadLed(dutNum, Led.Green),
                RedLed = ReadLed(dutNum, Led.Red),
                YellowLed = ReadLed(dutNum, Led.Yellow),
                WhiteLed = ReadLed(dutNum, Led.White),
                VccEnable = ReadShiftChain(DUT_VCC_ENABLE_GROUP_OFFSET + getDutOffset(dutNum)),
                VccPowerOk = ReadShiftChain(DUT_VCC_POK_GROUP_OFFSET + getDutOffset(dutNum)),
                VioEnable = ReadShiftChain(DUT_VIO_ENABLE_GROUP_OFFSET + getDutOffset(dutNum)),
                VioPowerOk = ReadShiftChain(DUT_VIO_POK_GROUP_OFFSET + getDutOffset(dutNum)),
                VppEnable = ReadShiftChain(DUT_VPP_ENABLE_GROUP_OFFSET + getDutOffset(dutNum)) == false,
                VppPowerOk = ReadShiftChain(DUT_VPP_POK_GROUP_OFFSET + getDutOffset(dutNum)),
                AdapterPowerEnable = ReadShiftChain(DUT_ADP_PWR_ENABLE_GROUP_OFFSET + getDutOffset(dutNum)) == false,
                AdapterPowerOk = ReadShiftChain(DUT_ADP_PWR_POK_GROUP_OFFSET + getDutOffset(dutNum)),
                ShiftEnable = ReadShiftChain(DUT_SHIFT_ENABLE),
                VccRefH = ReadShiftChain(DUT_VCCREFH_GROUP_OFFSET + getDutOffset(dutNum)),
                VccRefL = ReadShiftChain(DUT_VCCREFL_GROUP_OFFSET + getDutOffset(dutNum)),
                VioRefH = ReadShiftChain(DUT_VIOREFH_GROUP_OFFSET + getDutOffset(dutNum)),
                VioRefL = ReadShiftChain(DUT_VIOREFL_GROUP_OFFSET + getDutOffset(dutNum)),
                AdapterPresent = CheckAdapterPresence(dutNum),
                VccVoltage = (float)GetADC(ADC_NAME.ADC_VCC),
                VioVoltage = (float)GetADC(ADC_NAME.ADC_VIO),
            };
        }

        /// <summary>
        /// Returns the upper seven bits of the byte at offset 128, shifted down: a byte of
        /// 0b10110110 comes back as 0b01011011. On a mirrored chain ReadShiftChainByte assembles
        /// the byte bit by bit.
        /// </summary>
        public byte ReadJ10ShiftChainInputs()
        {
            return (byte)(ReadShiftChainByte(DAC_BUSY_AND_AUXIO_GROUP_OFFSET) >> 1);
        }

        /// <summary>
        /// Sweeps the shared VCC, VIO and VADJ DACs upward from startingVoltage in dacSteps_mV
        /// steps, watching each selected socket's high or low comparator bits, and logs the first
        /// voltage at which each bit changed from its starting state. Results are only logged and
        /// the method returns 0.0. socketmask is indexed 0 to 7 for sockets 1 to 8, so it needs at
        /// least eight entries.
        /// </summary>
        public double detectDutThresholds(bool[] socketmask, VoltageThreshold threshold, float startingVoltage, int dacSteps_mV, int numberofSteps, int interStepSettleTime_ms = 10)
        {

            // -1 marks a socket whose crossing voltage was never recorded.
            float[] vccDropoutVoltage = new float[maxSocketCount];
            float[] vioDropoutVoltage = new float[maxSocketCount];
            float dutThresholdVoltage;


            for (int i = 0; i < vccDropoutVoltage.Length; i++)
            {
                vccDropoutVoltage[i] = -1;
                vioDropoutVoltage[i] = -1;
            }

            float testStartingVoltage = startingVoltage;

            Boolean[] vccDone = new Boolean[maxSocketCount];
            Boolean[] vioDone = new Boolean[maxSocketCount];

            Boolean[] vccFound = new Boolean[maxSocketCount];
            Boolean[] vioFound = new Boolean[maxSocketCount];

            int start_Shiftoffset = 0;
            int end_Shiftoffset = 0;


            Boolean _testInProcess = false;
            Boolean _alldone = true;

            // start_Shiftoffset and end_Shiftoffset are the VCC and VIO comparator groups, not the
            // ends of a range; dutThresholdVoltage is the nominal level used in the logged
            // deviation.
            if (threshold == VoltageThreshold.High)
            {
                start_Shiftoffset = DUT_VCCREFH_GROUP_OFFSET;
                end_Shiftoffset = DUT_VIOREFH_GROUP_OFFSET;
                dutThresholdVoltage = 2.5f;
            }
            else if (threshold == VoltageThreshold.Low)
            {
                start_Shiftoffset = DUT_VCCREFL_GROUP_OFFSET;
                end_Shiftoffset = DUT_VIOREFL_GROUP_OFFSET;
                dutThresholdVoltage = 1.25f;
            }
            else
            {
                throw new Exception("Unknown threshold");
            }



            int j;
            //Use first socket for DAC reference
            SetVccSupplyVoltage(1,startingVoltage);
            // Socket 1 is passed only to satisfy the positive-number check; the DACs it sets are
            // shared by all sockets.
            SetVioSupplyVoltage(1,startingVoltage);
            SetVadjSupplyVoltage(startingVoltage);

            //Turn on devices  / all processing engines
            for (int i = 0; i < vccDone.Length; i++)
            {
                // Only masked-in sockets are powered and tracked; SetVccSupply and SetVioSupply
                // can throw here if a socket's power-good does not appear.
                if (socketmask[i] == true)
                {
                    SetVccSupply(i+1, true);
                    SetVioSupply(i+1, true);

                    vccDone[i] = false;
                    vioDone[i] = false;
                    _alldone = false;
                }
                else
                {
                    // Unselected sockets start done, so they never hold _alldone false and are
                    // never logged, being done with their dropout still -1.
                    vccDone[i] = true;
                    vioDone[i] = true;
                }
            }

            //Settle Time
            System.Threading.Thread.Sleep(100);

            //Read initial state
            bool[] vccThreshold_Initial_State = new bool[maxSocketCount];
            bool[] vioThreshold_Initial_State = new bool[maxSocketCount];
            // Baseline taken for all eight sockets after the 100 ms settle; a crossing is any
            // later read that differs from it, whichever way the bit flips.
            for (int i = 0; i < vccThreshold_Initial_State.Length; i++)
            {
                vccThreshold_Initial_State[i] = ReadShiftChain(start_Shiftoffset + getDutOffset(i + 1));
                vioThreshold_Initial_State[i] = ReadShiftChain(end_Shiftoffset + getDutOffset(i + 1));
            }

            // Stops after numberofSteps or once every socket is done; if no socket was selected,
            // _alldone stays true and no step runs.
            for (j = 0; j < numberofSteps && (_alldone == false); j++)
            {
                // The step is applied before the first comparison, so startingVoltage itself is
                // only the baseline: 1.0 V with 10 mV steps tests 1.01, 1.02 and so on.
                testStartingVoltage += (float)dacSteps_mV / 1000;
                //Update Voltage Settings

                SetVccSupplyVoltage(1, testStartingVoltage);
                SetVioSupplyVoltage(1, testStartingVoltage);
                SetVadjSupplyVoltage(testStartingVoltage);
             

                System.Threading.Thread.Sleep(interStepSettleTime_ms);

                for (int i = 0; i < maxSocketCount; i++)
                {
                    if (vccDone[i] == false &&  vccThreshold_Initial_State[i] != (ReadShiftChain(start_Shiftoffset + getDutOffset(i + 1))))
                    {
                        vccDone[i] = true;
                        vccDropoutVoltage[i] = testStartingVoltage;
                        _testInProcess = true;
                    }
                    if (vioDone[i] == false && vioThreshold_Initial_State[i] != (ReadShiftChain(end_Shiftoffset + getDutOffset(i + 1))))
                    {
                        vioDone[i] = true;
                        vioDropoutVoltage[i] = testStartingVoltage;
                        _testInProcess = true;
                    }


                    // Rechecked inside the socket loop right after each new crossing, so _alldone
                    // can turn true mid-loop; the remaining sockets are still scanned in that
                    // step.
                    if (_testInProcess)
                    {
                        _alldone = true;

                        _testInProcess = false;

                        for (int k = 0; k < maxSocketCount; k++)
                        {
                            if (vccDone[k] == false)
                            {
                                _alldone = false;
                                break;
                            }
                            else if (vioDone[k] == false)
                            {
                                _alldone = false;
                                break;
                            }
                        }
                    }
                }
            }

            _logger.Debug("Test starting voltage = {0:0.000}, step size {1}mV",startingVoltage, dacSteps_mV);
            for (int i = 0; i < maxSocketCount; i++)
            {

                if (vccDone[i] == true && vccDropoutVoltage[i] > 0)
                {
                  
                    // Reflects the crossing around the nominal level: with the 2.5 V threshold and
                    // a crossing at 2.45 V the logged value is 2.5 + 0.05 = 2.55 V, a +2.00%
                    // deviation.
                    float _vccsocketDetectedVoltage = dutThresholdVoltage + (dutThresholdVoltage - vccDropoutVoltage[i]);
                    float _vccsocketDetectedVoltage_percentDeviation = ((_vccsocketDetectedVoltage / dutThresholdVoltage) - 1) * 100;
                    _logger.Debug("VCC dut {0} voltage = {1:0.000} percent {2:0.00}%", i + 1, _vccsocketDetectedVoltage, _vccsocketDetectedVoltage_percentDeviation);

                    
                }
                else if (vccDone[i] == false)
                {

                    _logger.Debug("VCC dut {0} voltage = not found", i + 1);
                }

                if (vioDone[i] == true && vioDropoutVoltage[i] > 0)
                {
                    
                    float _viosocketDetectedVoltage = dutThresholdVoltage + (dutThresholdVoltage - vioDropoutVoltage[i]);
                    float _viosocketDetectedVoltage_percentDeviation = ((_viosocketDetectedVoltage / dutThresholdVoltage) - 1) * 100;
                    _logger.Debug("VIO dut {0} voltage = {1:0.000} percent {2:0.00}%", i + 1, _viosocketDetectedVoltage, _viosocketDetectedVoltage_percentDeviation);
                    

                }
                else if (vioDone[i] == false)
                {
                    _logger.Debug("VIO dut {0} voltage = not found", i + 1);
                }


            }

            return 0.0;
        }
        
        /// <summary>
        /// Finds the DAC voltage at which one socket's VCC high (2.5 V) or low (1.25 V) comparator
        /// bit flips, stepping up or down from startingVoltage. The start must lie on the correct
        /// side of the nominal level and the bit must start low when going up or high when going
        /// down, or an exception is thrown. Returns the first stepped voltage that flips the bit,
        /// after logging the VCC ADC for that socket, or -1 if the steps run out.
        /// </summary>
        public double detectDutVccThreshold(int dutNum, float startingVoltage, voltageDirection direction, VoltageThreshold threshold, int dacSteps_mV, int interStepSettleTime_ms = 10)
        {
            //Set Voltage no load.

            int numSteps;

            if (threshold == VoltageThreshold.High)
            {
                if (direction == voltageDirection.LowtoHigh && startingVoltage > 2.5f)
                {
                    throw new ArgumentException();
                }
                else if (direction == voltageDirection.HightoLow && startingVoltage < 2.5f)
                {
                    throw new ArgumentException();
                }

                SetVccSupplyVoltage(dutNum, startingVoltage);
                SetVccSupply(dutNum, true);

                if (direction == voltageDirection.LowtoHigh)
                {
                    if (ReadShiftChain(DUT_VCCREFH_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                    {
                        throw new Exception("VCCH invalid faldkjfa;lkfjaf");
                    }
                    // Integer step count to the top of the quad span; 0 for dacSteps_mV throws
                    // DivideByZeroException, and a negative value gives a negative count, so the
                    // loop does not run and -1 is returned.
                    numSteps = ((int)(DAC_VCC_maxVoltage * 1000) - (int)(startingVoltage * 1000)) / dacSteps_mV;
                }
                else
                {
                    if (ReadShiftChain(DUT_VCCREFH_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                    {
                        throw new Exception("VCHC invalid faldkjfa;lkfjaf");
                    }
                    // Going down, the count runs to the quad minimum: from 3.0 V in 20 mV steps it
                    // is (3000 - 633) / 20 = 118, truncated.
                    numSteps = ((int)(startingVoltage * 1000) - (int)(DAC_VCC_minVoltage * 1000)) / dacSteps_mV;
                }

                //Step through voltage levels with defined delay between steps
                double localVolVCCh = startingVoltage;
                for (int i = 0; i < numSteps; i++)
                {
                    // Each step calls SetVccSupplyVoltage, so the raw rail follows the new voltage
                    // plus the 0.6 V dropout.
                    localVolVCCh = stepVccDacCalVoltage(dutNum, localVolVCCh, direction, dacSteps_mV);
                    Thread.Sleep(interStepSettleTime_ms);

                    if (direction == voltageDirection.LowtoHigh)
                    {
                        if (ReadShiftChain(DUT_VCCREFH_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VCC = {0}", GetADC(ADC_NAME.ADC_VCC));
                            return localVolVCCh;
                        }
                    }
                    else
                    {
                        if (ReadShiftChain(DUT_VCCREFH_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VCC = {0}", GetADC(ADC_NAME.ADC_VCC));
                            return localVolVCCh;
                        }
                    }
                }

                return -1;

            }
            else if (threshold == VoltageThreshold.Low)
            {
                if (direction == voltageDirection.LowtoHigh && startingVoltage > 1.25f)
                {
                    throw new ArgumentException();
                }
                else if (direction == voltageDirection.HightoLow && startingVoltage < 1.25f)
                {
                    throw new ArgumentException();
                }

                SetVccSupplyVoltage(dutNum, startingVoltage);
                SetVccSupply(dutNum, true);
                // The low-threshold branch waits an extra second after power-on before checking
                // the starting state; the high branch does not.
                Thread.Sleep(1000);

                if (direction == voltageDirection.LowtoHigh)
                {
                    if (ReadShiftChain(DUT_VCCREFL_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                    {
                        throw new Exception("VCCL invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(DAC_VCC_maxVoltage * 1000) - (int)(startingVoltage * 1000)) / dacSteps_mV;
                }
                else
                {
                    if (ReadShiftChain(DUT_VCCREFL_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                    {
                        throw new Exception("VCCL invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(startingVoltage * 1000) - (int)(DAC_VCC_minVoltage * 1000)) / dacSteps_mV;
                }



                //Step through voltage levels with defined delay between steps
                //Start to the max / min voltage range
                double localVolVCCl = startingVoltage;
                for (int i = 0; i < numSteps; i++)
                {
                    localVolVCCl = stepVccDacCalVoltage(dutNum, localVolVCCl, direction, dacSteps_mV);
                    Thread.Sleep(interStepSettleTime_ms);

                    if (direction == voltageDirection.LowtoHigh)
                    {
                        if (ReadShiftChain(DUT_VCCREFL_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VCC = {0}", GetADC(ADC_NAME.ADC_VCC));
                            return localVolVCCl;
                        }
                    }
                    else
                    {
                        if (ReadShiftChain(DUT_VCCREFL_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VCC = {0}", GetADC(ADC_NAME.ADC_VCC));
                            return localVolVCCl;
                        }
                    }
                }


                return -1;
            }

            // Reached only for a VoltageThreshold value other than High or Low.
            return -1;
        }

        /// <summary>
        /// Moves the voltage one step in the given direction and applies it to the socket: 2.0 V
        /// with 10 mV up gives 2.01 V. Returns the unclamped value, so the caller's running voltage
        /// can go past what SetDAC actually writes.
        /// </summary>
        double stepVccDacCalVoltage(int dutNum, double startingVoltage, voltageDirection dir, int dacSteps_mV)
        {
            double localVol;

            if (dir == voltageDirection.LowtoHigh)
            {
                localVol = startingVoltage + ((float)dacSteps_mV / 1000);
            }
            else if (dir == voltageDirection.HightoLow)
            {
                localVol = startingVoltage - ((float)dacSteps_mV / 1000);
            }
            else
            {
                throw new ArgumentException("Invalid voltageDirection Parameter");
            }

            SetVccSupplyVoltage(dutNum, (float)localVol);
            return localVol;
        }

        /// <summary>
        /// VIO version of detectDutVccThreshold; VADJ is set to the start voltage and then follows
        /// every step through stepVioDacCalVoltage, and on a hit the VIO ADC channel is read and
        /// logged.
        /// </summary>
        public double detectDutVioThreshold(int dutNum, float startingVoltage, voltageDirection direction, VoltageThreshold threshold, int dacSteps_mV, int interStepSettleTime_ms = 10)
        {
            int numSteps;

            if (threshold == VoltageThreshold.High)
            {
                if (direction == voltageDirection.LowtoHigh && startingVoltage > 2.5f)
                {
                    throw new ArgumentException();
                }
                else if (direction == voltageDirection.HightoLow && startingVoltage < 2.5f)
                {
                    throw new ArgumentException();
                }

                SetVioSupplyVoltage(dutNum, startingVoltage);
                SetVioSupply(dutNum, true);
                
                // In the high branch VADJ is set after the VIO supply is switched on; in the low
                // branch it is set before.
                SetVadjSupplyVoltage(startingVoltage);

                if (direction == voltageDirection.LowtoHigh)
                {
                    if (ReadShiftChain(DUT_VIOREFH_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                    {
                        throw new Exception("VIOH invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(DAC_VIO_maxVoltage * 1000) - (int)(startingVoltage * 1000)) / dacSteps_mV;
                }
                else
                {
                    if (ReadShiftChain(DUT_VIOREFH_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                    {
                        throw new Exception("VIOL invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(startingVoltage * 1000) - (int)(DAC_VIO_minVoltage * 1000)) / dacSteps_mV;
                }

                //Start to the max / min voltage range
                double localVolVIOh = startingVoltage;
                for (int i = 0; i < numSteps; i++)
                {
                    localVolVIOh = stepVioDacCalVoltage(dutNum, localVolVIOh, direction, dacSteps_mV);
                    Thread.Sleep(interStepSettleTime_ms);

                    if (direction == voltageDirection.LowtoHigh)
                    {
                        if (ReadShiftChain(DUT_VIOREFH_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VIO = {0}", GetADC(ADC_NAME.ADC_VIO));
                            return localVolVIOh;
                        }
                    }
                    else
                    {
                        if (ReadShiftChain(DUT_VIOREFH_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VIO = {0}", GetADC(ADC_NAME.ADC_VIO));
                            return localVolVIOh;
                        }
                    }
                }
                return -1;

            }
            else if (threshold == VoltageThreshold.Low)
            {
                if (direction == voltageDirection.LowtoHigh && startingVoltage > 1.25f)
                {
                    throw new ArgumentException();
                }
                else if (direction == voltageDirection.HightoLow && startingVoltage < 1.25f)
                {
                    throw new ArgumentException();
                }

                SetVioSupplyVoltage(dutNum, startingVoltage);
                SetVadjSupplyVoltage(startingVoltage);

                SetVioSupply(dutNum, true);
                Thread.Sleep(1000);

                if (direction == voltageDirection.LowtoHigh)
                {
                    if (ReadShiftChain(DUT_VIOREFL_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                    {
                        throw new Exception("VIOL invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(DAC_VIO_maxVoltage * 1000) - (int)(startingVoltage * 1000)) / dacSteps_mV;
                }
                else
                {
                    if (ReadShiftChain(DUT_VIOREFL_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                    {
                        throw new Exception("VIOL invalid faldkjfa;lkfjaf");
                    }
                    numSteps = ((int)(startingVoltage * 1000) - (int)(DAC_VIO_minVoltage * 1000)) / dacSteps_mV;
                }

                //Start to the max / min voltage range
                double localVolVIOl = startingVoltage;
                for (int i = 0; i < numSteps; i++)
                {
                    localVolVIOl = stepVioDacCalVoltage(dutNum, localVolVIOl, direction, dacSteps_mV);
                    Thread.Sleep(interStepSettleTime_ms);

                    if (direction == voltageDirection.LowtoHigh)
                    {
                        if (ReadShiftChain(DUT_VIOREFL_GROUP_OFFSET + getDutOffset(dutNum)) == true)
                        {
                            SelectDutForVoltageReadback(dutNum);
                            _logger.Debug("ADC @ VIO = {0}", GetADC(ADC_NAME.ADC_VIO));
                            return localVolVIOl;
                        }
                    }
                    else
                    {
                        if (ReadShiftChain(DUT_VIOREFL_GROUP_OFFSET + getDutOffset(dutNum)) == false)
                        {
                            SelectDutForVoltageReadback(dutNum);

                            _logger.Debug("ADC @ VCC = {0}", GetADC(ADC_NAME.ADC_VIO));

                            return localVolVIOl;
                        }
                    }
                }

                
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Like stepVccDacCalVoltage, but each step also writes VADJ, which goes through its change
        /// cache and SetDAC's 1.115..3.33 V clamp.
        /// </summary>
        double stepVioDacCalVoltage(int dutNum, double startingVoltage, voltageDirection dir, int dacSteps_mV)
        {
            double localVol;

            if (dir == voltageDirection.LowtoHigh)
            {
                localVol = startingVoltage + ((float)dacSteps_mV / 1000);
            }
            else if (dir == voltageDirection.HightoLow)
            {
                localVol = startingVoltage - ((float)dacSteps_mV / 1000);
            }
            else
            {
                throw new ArgumentException("Invalid voltageDirection Parameter");
            }

            SetVioSupplyVoltage(dutNum, (float)localVol);
            SetVadjSupplyVoltage((float)localVol);
            return localVol;
        }



        /// <summary>
        /// All bit writes pass through here: the offset is mirrored to 167 - offset when
        /// InvertShiftChainBits is set, then ShiftChainOffset is added. Offset 32 on a mirrored
        /// chain with ShiftChainOffset 168 becomes 135 + 168 = 303.
        /// </summary>
        private void WriteShiftChain(int offset, bool value)
        {
            int index = offset;

            if (InvertShiftChainBits) index = InterposerTotalShiftChainLength - offset - 1;

            _shiftChain.SetShiftChainValue(index + ShiftChainOffset, value);
        }

        /// <summary>
        /// Uses the same index mapping as WriteShiftChain, so reading a bit returns the position
        /// that writing it set.
        /// </summary>
        private bool ReadShiftChain(int offset)
        {
            int index = offset;

            if (InvertShiftChainBits) index = InterposerTotalShiftChainLength - offset - 1;

            return _shiftChain.GetShiftChainValue(index + ShiftChainOffset);
        }

        /// <summary>
        /// On a straight chain the eight bits starting at offset plus ShiftChainOffset are fetched
        /// in one GetShiftChainByte call.
        /// </summary>
        private byte ReadShiftChainByte(int offset)
        {
            if (!InvertShiftChainBits) return _shiftChain.GetShiftChainByte(offset + ShiftChainOffset);

            // On a reversed chain each bit is mirrored on its own, as WriteShiftChain does.
            byte value = 0;
            // Bit b of the result comes from offset + b, so bit 0 holds the lowest offset in the
            // group.
            for (int b = 0; b < 8; ++b)
                if (ReadShiftChain(offset + b)) value |= (byte)(1 << b);
            return value;
        }

        /*----------------------------ADC/DAC Control----------------------------*/
        public static string GetVccAdcName() { return "/sys/bus/iio/devices/iio:device0/in_voltage0_raw"; }
        /// <summary>
        /// Sysfs IIO channel files: four ADC inputs on one device, the quad DAC on another, and one
        /// device each for the raw VCC, raw VIO and VADJ DACs.
        /// </summary>
        public static string GetVccIAdcName() { return "/sys/bus/iio/devices/iio:device0/in_voltage1_raw"; }
        public static string GetVioAdcName() { return "/sys/bus/iio/devices/iio:device0/in_voltage2_raw"; }
        public static string GetVioIAdcName() { return "/sys/bus/iio/devices/iio:device0/in_voltage3_raw"; }
        public static string GetQuadDacName() { return "/sys/bus/iio/devices/iio:device1/out_voltage0_raw"; }
        public static string GetVccRawDacName() { return "/sys/bus/iio/devices/iio:device2/out_voltage0_raw"; }
        public static string GetVioRawDacName() { return "/sys/bus/iio/devices/iio:device3/out_voltage0_raw"; }
        public static string GetVAdjDacName() { return "/sys/bus/iio/devices/iio:device4/out_voltage0_raw"; }

        /// <summary>
        /// Static method to Access the ADC using the Id and Configured location
        /// </summary>
        /// <param name="adcId"></param>
        /// <returns>Current value as a double</returns>
        public static double GetADC(ADC_NAME adc)
        {
            // Returns the raw sysfs reading divided by a factor that depends on its range for the
            // two voltage channels, and unscaled for the current channels; an unknown channel,
            // lock timeout or read error all return -1.
            string location =  string.Empty;
            float convertFactor = 1.0F;

            switch (adc)
            {
                case ADC_NAME.ADC_VCC:
                    location = GetVccAdcName();
                    break;
                case ADC_NAME.ADC_VCC_I:
                    location = GetVccIAdcName();
                    break;
                case ADC_NAME.ADC_VIO:
                    location = GetVioAdcName();
                    break;
                case ADC_NAME.ADC_VIO_I:
                    location = GetVioIAdcName();
                    break;
                default:
					_logger.Error("GetADC: Unknown ADC id");
                    return -1;
            }

            string value = string.Empty;

            try
            {
                
                // Waits up to 1000 ms for the lock that SetDAC also uses. If the wait fails, the
                // method returns -1 instead of a reading.
                if(!System.Threading.Monitor.TryEnter(i2cLockObject, I2C_LOCK_TIMEOUT_mS))
                {
                    //Unable to get lock of I2C object.
                    //Possibly due to another thread using it
					_logger.Error("GetADC: Could not get access to I2C bus.");
                    return -1;
                }

                using (System.IO.StreamReader sr = new System.IO.StreamReader(location))
                {
                    value = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("EXCEPTION: GetADC(): {0} {1}", ex.Message, ex.StackTrace ?? string.Empty);
                return -1;
            }
            finally
            {
                //Release monitor
                if (System.Threading.Monitor.IsEntered(i2cLockObject))
                    System.Threading.Monitor.Exit(i2cLockObject);
            }

                // The factor depends on the reading itself. VCC raw 800 is above 600, so 800 /
                // 0.25 = 3200; raw 500 gives 500 / 0.24 ≈ 2083.3. VIO uses 0.25 above 700, 0.24
                // above 450 and 0.23 otherwise.
                switch (adc)
            {
                case ADC_NAME.ADC_VCC:
                    if (Convert.ToInt32(value) > 600)
                    {
                        convertFactor = 0.25F;
                    }
                    else
                    {
                        convertFactor = 0.24F;
                    }
                    break;
                case ADC_NAME.ADC_VIO:
                    if (Convert.ToInt32(value) > 700)
                    {
                        convertFactor = 0.25F;
                    }
                    else if (Convert.ToInt32(value) > 450)
                    {
                        convertFactor = 0.24F;
                    }
                    else
                    {
                        convertFactor = 0.23F;
                    }
                    break;
                // Current channels keep the factor 1.0, so the raw value is returned as is.
                case ADC_NAME.ADC_VCC_I:
                case ADC_NAME.ADC_VIO_I:
                    break;
                default:
                    _logger.Error("GetADC: Unknown ADC id");
                    return -1;
            }

            double current = Convert.ToDouble(value) / convertFactor;
            return current ;
        }

        /// <summary>
        /// Static method to access the DAC using Id and configured location
        /// </summary>
        /// <param name="voltage"></param>
        public static bool SetDAC(DAC_NAME dac, float voltage)
        {
            // Picks the file, range and resolution for the DAC, clamps the voltage, converts it to
            // a complemented code and writes it as decimal text. Returns false on an unknown id,
            // lock timeout or write error, and true without writing on a platform other than Unix.
            string location = string.Empty;
            float minVoltage = 0.0f, maxVoltage =1.0f;
            int dacResolution = 10, channel = 0;
            // inverted is never changed, so every DAC gets the complemented code.
            bool inverted = true;
            uint value =0, voltageSetting=0;

            switch (dac)
            {
                case DAC_NAME.DAC_QUAD_VCC:
                    location = GetQuadDacName();
                    channel = 0;
                    minVoltage = DAC_VCC_minVoltage;
                    maxVoltage = DAC_VCC_maxVoltage;
                    dacResolution = 12;
                    break;
                case DAC_NAME.DAC_QUAD_VCC_OC:
                    location = GetQuadDacName();
                    channel = 1;
                    minVoltage = DAC_VCC_minVoltage;
                    maxVoltage = DAC_VCC_maxVoltage; 
                    dacResolution = 12;
                    break;
                case DAC_NAME.DAC_QUAD_VIO:
                    location = GetQuadDacName();
                    channel = 2;
                    minVoltage = DAC_VIO_minVoltage;
                    maxVoltage = DAC_VIO_maxVoltage;
                    dacResolution = 12;
                    break;
                case DAC_NAME.DAC_QUAD_VIO_OC:
                    location = GetQuadDacName();
                    channel = 3;
                    minVoltage = DAC_VIO_minVoltage;
                    maxVoltage = DAC_VIO_maxVoltage;
                    dacResolution = 12;
                    break;
                case DAC_NAME.DAC_VCC_RAW:
                    location = GetVccRawDacName();
                    minVoltage = DAC_VCC_RAW_minVoltage;
                    maxVoltage = DAC_VCC_RAW_maxVoltage;
                    break;
                case DAC_NAME.DAC_VIO_RAW:
                    location = GetVioRawDacName();
                    minVoltage = DAC_VIO_RAW_minVoltage;
                    maxVoltage = DAC_VIO_RAW_maxVoltage;
                    break;
                case DAC_NAME.DAC_VADJ:
                    location = GetVAdjDacName();
                    minVoltage = 1.115f;
                    maxVoltage = 3.33f;
                    break;
                default:
                    _logger.Error("SetDAC: Unknown DAC id");
                    return false;
            }

            // Inform voltage setting is out of range.
            if (voltage < minVoltage)
            {
                _logger.Debug("Voltage Out of Range: Requested voltage ({0}) is limited to {1}", voltage, minVoltage);
                // Out-of-range requests land 1 mV inside the limit: 0.5 V on a quad channel
                // becomes 0.634 V.
                voltage = minVoltage + 0.001f;
            }

            if (voltage > maxVoltage)
            {
                _logger.Debug("Voltage Out of Range: Requested voltage ({0}) is limited to {1}", voltage, maxVoltage);
                voltage = maxVoltage - 0.001f;
            }

            // Full scale is 4095 for the 12-bit quad DAC and 1023 for the 10-bit raw and VADJ
            // DACs.
            uint dacMaximumValue = (uint)(1 << dacResolution) - 1;
            // Linear map, with Convert.ToUInt32 rounding to nearest and ties to even. Quad VCC at
            // 2.0 V: 4095 * 1.367 / 2.871 ≈ 1949.8, rounded to 1950, and after complementing 4095
            // - 1950 = 2145. Raw VCC at 2.4 V: 1023 * 0.2 = 204.6, rounded to 205, complemented to
            // 818.
            voltageSetting = Convert.ToUInt32((float)dacMaximumValue * (voltage - minVoltage) / (maxVoltage - minVoltage));
            
            if (inverted)
                voltageSetting = dacMaximumValue - voltageSetting;


            //Command
            //| X | X | Action | Quad  | Value | vlt0/vlt1/neg| Power 0/1 | Slave Addr 11| Slave Addr 10
            //      A1   A0
            //    0   0 Write & update (power up)
            //    0   1 reset
            //    1   0 Write & update (power down)
            //    1   1 nop
            //
            switch (dac)
            {
                case DAC_NAME.DAC_QUAD_VCC:
                case DAC_NAME.DAC_QUAD_VCC_OC:
                case DAC_NAME.DAC_QUAD_VIO:
                case DAC_NAME.DAC_QUAD_VIO_OC:
                    {
                        int commandWrite = 0x400000;
                        uint powerUp = 0x8000;

                        // The channel goes into bits 17 and up and the code into the low bits, so
                        // 2145 on channel 0 becomes 0x400000 + 0x8000 + 2145 = 4229217; channel 2
                        // adds 2 << 17 = 262144.
                        value = (uint)(commandWrite | powerUp | ((uint)channel << 17) | voltageSetting);
                        break;
                    }
                case DAC_NAME.DAC_VCC_RAW:
                case DAC_NAME.DAC_VIO_RAW:
                case DAC_NAME.DAC_VADJ:
                    {
                        // Single-channel DACs take the bare code.
                        value = voltageSetting;
                        break;
                    }
                default:
                    _logger.Error("SetDAC: Unknown DAC id");
                    return false;
            }

            string dacvalue = string.Format("{0}", value);


            // On other platforms the conversion and range logging still run, but nothing is
            // written and success is reported.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
               return true;

            try
            {
                //On Acquire
                System.Threading.Monitor.TryEnter(i2cLockObject, I2C_LOCK_TIMEOUT_mS); //purge adc call since it was also seeing i2c issues.

                // Monitor.IsEntered reports whether this thread holds the lock after the timed
                // TryEnter; if not, false is returned and the finally block skips the Exit.
                if(!System.Threading.Monitor.IsEntered(i2cLockObject))
                {
                    //Unable to get lock on i2c object
					_logger.Error("SetDAC: Could not get access to I2C bus.");
                    return false;
                }

                // StreamWriter opens the sysfs file for writing, and disposing it flushes the
                // decimal text.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(location))
                {
                    sw.Write(dacvalue);
                }
            }
            catch (Exception ex)
            {
				_logger.Error("EXCEPTION: SetDAC(): {0} {1}", ex.Message, ex.StackTrace ?? string.Empty);
                return false;
            }
            finally
            {
                //on Release
                if (System.Threading.Monitor.IsEntered(i2cLockObject))
                    System.Threading.Monitor.Exit(i2cLockObject);
            }


            return true;
        }
    }
}

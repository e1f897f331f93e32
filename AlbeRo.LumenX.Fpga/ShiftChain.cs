using System;
using System.ComponentModel;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
///<summary>
/// Shift Chain Object.
/// A Shift chain is a series of registers connected to a series of control lines.
/// By controlling clock and data lines buffered by a daisy chained set of D or SR flip flops
/// you can control a series of control lines such as relays or other positions.
/// This machine uses GPIO pins on Arcturus to enable control of 120 bit positions.
/// The Board however has 2 such chains daisy chained resulting in 240 bit positions.
///</summary>
namespace AlbeRo.LumenX.Fpga
{
    [ErrorCodeDeclaration(FacilityType = ViperException.Facilities.FPGA)]
    public enum ErrorCodes
    {
        [Description("VCC PG Flag invalid, after SetVCC operation")]
        VCCSetError,
        [Description("VIO PG Flag invalid, after SetVIO operation")]
        VIOSetError,
        [Description("An unknown exception occurred")]
        UnknownException = 999
    }

    /// <summary>
    /// Shift Chain Object.
    /// </summary>
    public class ShiftChain : IShiftChain, IDisposable
    {
        private const int ShiftClkGpioPin = 0;
        private const int ShiftLoadGpioPin = 1;
        private const int DataInGpioPin = 2;
        private const int DataOutGpioPin = 3;

        /// <summary>
        /// All shift chain I/O goes through these four GPIO lines: a clock, a load strobe, one
        /// serial data input and one serial data output.
        /// </summary>
        private Gpio _gpio;
        /// <summary>
        /// This buffer holds both the values to write and the values read back. Bit n lives in byte
        /// n / 8 at bit n % 8.
        /// </summary>
        private byte[] _shiftChainBytes;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="hardware">IHardware type. Pass in through InterposerControl</param>
        /// <param name="byteLength">Length of shift chain. Per Interposer will be 30 or 15</param>
        public ShiftChain(IHardware hardware, int byteLength)
        {
            _gpio = new Gpio(hardware);

            _shiftChainBytes = new byte[byteLength];

            _gpio.SetGpioDirection(ShiftClkGpioPin, false);
            _gpio.SetGpioDirection(ShiftLoadGpioPin, false);
            // Only the data-in line is set up as an input; the clock, load and data-out lines are
            // driven outputs.
            _gpio.SetGpioDirection(DataInGpioPin, true);
            _gpio.SetGpioDirection(DataOutGpioPin, false);

            _gpio.SetGpio(ShiftClkGpioPin, false);
            // The load line rests high. UpdateChain pulses it low and back high to latch the
            // shifted bits.
            _gpio.SetGpio(ShiftLoadGpioPin, true);
            _gpio.SetGpio(DataOutGpioPin, false);

            // Setting skipWrite to true as this is just an update of chain
            UpdateChain(true);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Setting skipRead to true as this is just a commit of chain
            UpdateChain(false, true);
        }

        /// <summary>
        /// Get the value of a bit in the shift chain
        /// </summary>
        /// <param name="bitnum"></param>
        /// <returns></returns>
        public bool GetShiftChainValue(int bitnum)
        {
            // Only the upper bound is checked; a negative bitnum fails on the array index instead.
            if (bitnum >= _shiftChainBytes.Length * 8)
            {
                throw new System.ArgumentException(string.Format("bit num is not within the shift chain size, bitnum:{0}, shiftChainBitLength:{1}", bitnum, _shiftChainBytes.Length * 8));
            }

            return (_shiftChainBytes[bitnum / 8] & (1 << (bitnum % 8))) != 0;
        }

        /// <summary>
        /// Get Shift Chain Byte. This is easier for some API calls.
        /// The readoffset passed in must be a bitnumber divisble by 8.
        /// </summary>
        /// <param name="readOffset"></param>
        /// <returns></returns>
        public byte GetShiftChainByte(int readOffset)
        {
            if (readOffset >= _shiftChainBytes.Length * 8)
            {
                throw new System.ArgumentException(string.Format("bit num is not within the shift chain size, bitnum:{0}, shiftChainBitLength:{1}", readOffset, _shiftChainBytes.Length * 8));
            }
            // Offsets are bit numbers, so bit 16 returns byte 2.
            if (readOffset %8 != 0 )
            {
                throw new System.ArgumentException(string.Format("readOffset bitnum not on a byte boundry, bitnum:{0}, shiftChainBitLength:{1}", readOffset, _shiftChainBytes.Length * 8));
            }
            return _shiftChainBytes[readOffset / 8];
        }

        /// <summary>
        /// Set the value of a bit in the shift chain
        /// </summary>
        /// <param name="bitnum"></param>
        /// <param name="value">Value should be true or false.</param>
        public void SetShiftChainValue(int bitnum, bool value)
        {
            if (bitnum >= _shiftChainBytes.Length * 8)
            {
                throw new System.ArgumentException(string.Format("bit num is not within the shift chain size, bitnum:{0}, shiftChainBitLength:{1}", bitnum, _shiftChainBytes.Length * 8));
            }

            if (value)
            {
                _shiftChainBytes[bitnum / 8] |= (byte)(1 << (bitnum % 8));
            }
            else
            {
                // The ~ promotes to int, so the cast back to byte keeps only the low 8 bits of the
                // mask.
                _shiftChainBytes[bitnum / 8] &= (byte)~(1 << (bitnum % 8));
            }
        }

        /// <summary>
        /// Clear all shift chain values to Zero
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _shiftChainBytes.Length; ++i)
            {
                _shiftChainBytes[i] = 0;
            }
        }

        /// <summary>
        /// Update the shift chain with current values.
        /// If not set to skip write this function writes the values in _shiftChainBytes to the FPGAs ShiftRegister
        /// If not set to skip read this function will read values on the FPGAs ShiftRegister into _shiftChainBytes.
        /// </summary>
        /// <param name="skipWrite">dont write bytes in buffer</param>
        /// <param name="skipRead">Dont read bytes from chain</param>
        public void UpdateChain(bool skipWrite = false, bool skipRead = false)
        {
            if (!skipWrite)
            {
                // Note: This for loop is the heart of the UpdateChain function.
                // it sets the range of outputs needed (based on byte length passed in as param to ctor),
                // And it modulos with 8 since we are working with bits. 
                // This is optimized to write 8 bits to the chain pins before executing the shiftout, 
                // if We need to write fewer than 8 bits, set byteLength in ShiftChain constructor to smaller size
                // as for loop only works on bytes.
                for (int i = 0; i < _shiftChainBytes.Length; ++i)
                {
                    // Bits go out least significant first within each byte, and byte 0 goes first.
                    // Data is set before each rising clock edge.
                    for (int j = 0; j < 8; ++j)
                    {
                        _gpio.SetGpio(DataOutGpioPin, (_shiftChainBytes[i] & (1 << j)) != 0);
                        _gpio.SetGpio(ShiftClkGpioPin, true);
                        _gpio.SetGpio(ShiftClkGpioPin, false);
                    }
                }

                // The load pulse is sent only after every bit has been clocked in, so the outputs
                // change all at once rather than rippling.
                _gpio.SetGpio(ShiftLoadGpioPin, false);
                _gpio.SetGpio(ShiftLoadGpioPin, true);
            }

            if (!skipRead)
            {
                // Shift out the bits to read from the daisy chain.
                // tranfer the FPGA GPIO bits to the shift chain bytes. This consumes the GPO from the FPGA
                // it sets the range of inputs needed (based on byte length passed in as param to ctor),
                // And it modulos with 8 since we are working with bits. 
                for (int i = 0; i < _shiftChainBytes.Length; ++i)
                {
                    for (int j = 0; j < 8; ++j)
                    {
                        // Each input bit is sampled before the clock pulse that moves the next one
                        // onto the line. This buffer gets the same byte and bit order as the
                        // write.
                        if (_gpio.ReadGpio(DataInGpioPin))
                        {
                            _shiftChainBytes[i] |= (byte)(1 << j);
                        }
                        else
                        {
                            _shiftChainBytes[i] &= (byte)~(1 << j);
                        }

                        _gpio.SetGpio(ShiftClkGpioPin, true);
                        _gpio.SetGpio(ShiftClkGpioPin, false);
                    }
                }
            }
        }

        /// <summary>
        /// For Debugging Only. Prints bits to console.
        /// </summary>
        public void Print()
        {
            for (int i = 0; i < _shiftChainBytes.Length * 8; ++i)
            {
                if (this.GetShiftChainValue(i))
                {
                    Console.Write("1");
                }
                else
                {
                    Console.Write("0");
                }
            }
            Console.WriteLine();
        }
    }
}

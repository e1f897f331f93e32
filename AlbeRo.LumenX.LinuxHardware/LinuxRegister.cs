/*
 * Reads and writes one 32-bit word in a memory-mapped region at byte offset wordOffset * 4. It
 * also gives read-modify-write access to bit fields within that word.
 */
using System;
using System.Runtime.InteropServices;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.LumenX.LinuxHardware
{
	internal class LinuxRegister : IRegister
	{
		private readonly IntPtr _userspacePtr;
		private readonly int _wordOffset;
		
		private readonly bool _symmetricRegisters;  //device can read the register or use cached local variable
		private uint _registerValue;

		protected IHardware Hardware { get; private set; }

		public LinuxRegister(IHardware hardware, IntPtr userspacePtr, int wordOffset, bool symmetricRegisters = true)
		{
			Hardware = hardware;
			_userspacePtr = userspacePtr;
			_wordOffset = wordOffset;
			_symmetricRegisters = symmetricRegisters;
		}

		public void Write(uint value)
		{
			if (!_symmetricRegisters)
			{
				_registerValue = value;
			}
			Marshal.WriteInt32(_userspacePtr, _wordOffset*4, (int) value );
		}

		public uint Read()
		{
			return (uint)Marshal.ReadInt32(_userspacePtr, _wordOffset * 4);
		}

		public uint ReadBitMask(int startBit, int bitLength)
		{
			return (Read() >> startBit) & (uint.MaxValue >> (32 - bitLength));
		}

		public void WriteBitMask(uint value, int startBit, int bitLength)
		{
			// Symmetric registers are read back from the hardware; otherwise the last value passed
			// to Write is used as the current value. Example: value 5, startBit 8, bitLength 8
			// gives mask 0xFF, clears bits 8-15 and ORs in 0x500.
			uint readValue = _symmetricRegisters ? Read() : _registerValue;
			uint mask = (uint.MaxValue >> (32-bitLength));
			uint shiftedValue = (value & mask) << startBit;
			uint invertedMask = mask << startBit;

			uint result = (readValue & ~invertedMask) | shiftedValue;

			Write(result);

		  
		}

	}
}

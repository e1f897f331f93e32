/*
 * Sets the distributer's control register at word 0: bits 0-7 hold a one-hot mask of the DUTs that
 * receive writes, and bits 8-15 hold the one DUT selected for reads.
 */
using System;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.LumenX.LinuxHardware
{
   internal class LinuxDistributerControl
	{
		private readonly IRegister _controlReg;

		public LinuxDistributerControl(IHardware hardware)
		{
			_controlReg = hardware.GetRegister(0);
		}

		public void SetWriteDuts(int[] ids)
		{
			byte bitMask = 0x0;
			foreach (int dutId in ids)
			{
				if (dutId < 1 || dutId > 8)
					throw new InvalidOperationException("Linux Distributer supports duts 1 - 8");

				// Ids {1, 3} give mask 0x05, duplicates set the same bit again, and an empty array
				// writes 0.
				bitMask |= (byte)(0x1 << (dutId - 1));
			}

			_controlReg.WriteBitMask(bitMask, 0, 8);
		}

		public void SetReadDut(int id)
		{
			if (id < 1 || id > 8)
				throw new InvalidOperationException("Linux Distributer supports duts 1 - 8");

			_controlReg.WriteBitMask((uint)id, 8, 8);
		}
	}
}

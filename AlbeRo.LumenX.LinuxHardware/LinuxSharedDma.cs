/*
 * Adds distributer steering to single-node DMA. Each transfer first sets the distributer control
 * register for the target DUTs, then passes the same buffer to the base stream methods.
 */
using System;
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.LumenX.LinuxHardware
{
	internal class LinuxSharedDma: LinuxSingleDma, IDutData, IDisposable
	{
		private readonly LinuxDistributerControl _control;

		public LinuxSharedDma(string dmaFile, IHardware dmaControlHw, Collection<IHardware> duts)
			: base(dmaFile, duts)
		{
			_control = new LinuxDistributerControl(dmaControlHw);
		}

      ~LinuxSharedDma()
      {
         Dispose();
      }

      public override void  WriteToDuts(int[] dutIds, byte[] data, int length)
		{
			// An id outside 1-8 throws here, so no data is written.
			_control.SetWriteDuts(dutIds);
			base.WriteToDuts(dutIds, data, length);
		}

		public override void ReadFromDut(int dutId, byte[] data)
		{
			_control.SetReadDut(dutId);
			base.ReadFromDut(dutId, data);
		}

		public override void ReadFromDut(int dutId, byte[] data, int length)
		{
			_control.SetReadDut(dutId);
			base.ReadFromDut(dutId, data, length);
		}

	}
}

/*
 * Moves DUT data through one DMA device node. It keeps one stream open for writes and opens a
 * fresh stream for each read. The DUT ids passed in never choose a target here; subclasses
 * override the virtual methods to steer the hardware first. Every transfer logs its exception and
 * rethrows it. FpgaTypeIds lists the FPGA type codes found in the version registers.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.LumenX.LinuxHardware
{
    internal class LinuxSingleDma : IDutData, IDisposable
    {
        private readonly string _dmaFile;
        private readonly FileStream _dutFile;
        private readonly Collection<IHardware> _duts;


        public LinuxSingleDma(string dmaFile, Collection<IHardware> duts)
        {
            _dmaFile = dmaFile;
            // Opened once and reused by every write until Dispose closes it.
            _dutFile = new FileStream(dmaFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            _duts = duts;
        }

        ~LinuxSingleDma()
        {
            Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Also called from the finalizer. Closing a stream that is already closed does not throw.
        /// </summary>
        public void Dispose()
        {
            if (_dutFile != null)
            {
                _dutFile.Close();
                _dutFile.Dispose();
            }
        }

        #endregion

        #region IDutData Members

        public virtual void WriteToDuts(int[] dutIds, byte[] data, int length)
        {
            try
            {
                // dutIds is ignored here. The data goes to whatever the DMA node targets.
                // Exceptions are logged and rethrown, so callers see failures.
                _dutFile.Write(data, 0, length);
                // Flush(true) writes any buffered bytes to the node and also asks the OS to flush
                // them before it returns.
                _dutFile.Flush(true);
            }
            catch (Exception ex)
            {
                FENBENOLogManager.GetCurrentClassLogger().ErrorException("Exception in Single DMA WriteToDuts", ex);
                throw;
            }
        }

        public virtual void ReadFromDut(int dutId, byte[] data)
        {
            try
            {
                // A new stream for each read starts at offset 0 and shares no buffer or position
                // with the write stream. Disposing it closes that handle to the node again.
                using (var bs = new BufferedStream(new FileStream(_dmaFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)))
                {
                    bs.Read(data, 0, data.Length);
                    bs.Flush();
                }
            }
            catch (Exception ex)
            {
                FENBENOLogManager.GetCurrentClassLogger().ErrorException("Exception in Single DMA ReadFromDut (no length)", ex);
                throw;
            }
        }

        public virtual void ReadFromDut(int dutId, byte[] data, int length)
        {
            try
            {
                using (var bs = new BufferedStream(new FileStream(_dmaFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)))
                {
                    // length must not exceed data.Length, or Read throws. That exception is logged
                    // and rethrown.
                    bs.Read(data, 0, length);
                    bs.Flush();
                }
            }
            catch (Exception ex)
            {
                FENBENOLogManager.GetCurrentClassLogger().ErrorException("Exception in Single DMA ReadFromDut (with length)", ex);
                throw;
            }
        }

        public Collection<IHardware> Duts => _duts;
        #endregion
    }

    public enum FpgaTypeIds : int
    {
		eMMC = 0x0000,
		/// <summary>
		/// These codes match the upper 16 bits of version register 1, as decoded by
		/// LinuxFpgaVersionData.TypeId.
		/// </summary>
		I2C = 0x0002
	}
}

/*
 * Base for providers that find device nodes under a dev directory and build hardware objects from
 * them. A subclass sets the path properties and SearchForDistributer, then calls FindHardware,
 * which checks the required nodes, opens each one and picks how DMA is done; the Get methods
 * afterwards return what it built. Optional nodes leave their fields null. DiscoverableFeatures is
 * filled by the subclass and returned as is.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.LumenX.LinuxHardware
{
	public abstract class LinuxHardwareDiscovery : IHardwareProvider, IDisposable
	{
		private static readonly FENBENOLogger _logger = FENBENOLogManager.GetCurrentClassLogger();

		private IDutData _dutData;
		private Collection<IHardware> _duts;
		private IHardware _hardwareShiftChainControl;
		private IHardware _crcControl;
		private LinuxFpgaVersionData _fpgaVersion;

		protected Dictionary<string, object> DiscoverableFeatures = new Dictionary<string, object>();

		public bool SearchForDistributer { get; set; }


		protected void FindHardware()
		{
			bool hasGpio = File.Exists(GpioDriverFilename);
			bool hasShiftchain = File.Exists(ShiftChainDriverFilename);

			// Either control node is enough. If both are missing, or the DMA node or every DUT
			// node is missing, the method throws before any node is opened.
			if (!(hasGpio || hasShiftchain))
				throw new InvalidOperationException($"No hardware control found, expected {GpioDriverFilename} or {ShiftChainDriverFilename}");

			if (hasGpio & hasShiftchain)
				_logger.Warn("Both gpio and shiftchain drivers were found, default is to use shiftchain, please check your devicetree and choose 1");

			if (!File.Exists(DmaDriverPath))
				throw new InvalidOperationException($"Dma driver not found, expected {DmaDriverPath}");

			// Names such as fenbeno_mmap_dut0 match. LinuxHardware takes the last character of
			// each name as its Id, so that character must be a digit or int.Parse throws.
			string[] linuxDuts = Directory.GetFiles(DevDirectory, DutDriverSearchPattern);
			if (linuxDuts.Length < 1)
				throw new InvalidOperationException($"No dut drivers found, expected {DutDriverSearchPattern}");

			_duts = new Collection<IHardware>(linuxDuts.Select(driverFile => (IHardware)new LinuxHardware(driverFile)).ToList());

			// Shiftchain is used when both nodes exist, as the warning above says.
			if (hasShiftchain)
			{
				_hardwareShiftChainControl = new LinuxHardware(ShiftChainDriverFilename);
			}
			else
			{
				_hardwareShiftChainControl = new LinuxHardware(GpioDriverFilename);
			}

			// Without the CRC node, _crcControl stays null and both CRC getters return null.
			if(File.Exists(FpgaCrcEngineDriverFilename))
			{
				_logger.Info("FPGA CRC Engine driver detected");
				_crcControl = new LinuxHardware(FpgaCrcEngineDriverFilename);
			}
			else
			{
				_logger.Warn("FPGA CRC Engine driver not detected.  Check your devicetree and system configuration.");
            }

			// The distributer is used only when the subclass turns on the search and its node
			// exists. Otherwise one DMA node serves all DUTs, with no target selection.
			if (SearchForDistributer && File.Exists(DistributerControlFileName))
			{
				_logger.Info("Found distributer, using shared DMA DutData");
				_dutData = new LinuxSharedDma(DmaDriverPath, new LinuxHardware(DistributerControlFileName), _duts);
			}
			else
			{
				_logger.Info("No distributer found, using single DMA DutData");
				_dutData = new LinuxSingleDma(DmaDriverPath, _duts);
			}

			// When this node is absent, GetFpgaVersionData returns null, so callers must check for
			// null.
			if (File.Exists(FpgaVersionFilename))
			{
				_logger.Info("Found fpgaversion dev node.");
				_fpgaVersion = new LinuxFpgaVersionData(FpgaVersionFilename);
			}
		}

		public Collection<IHardware> GetDuts()
		{
			return _duts;
		}

		public IDutData GetDutData()
		{
			return _dutData;
		}

      public IHardware GetHardwareShiftChainControl()
		{
			return _hardwareShiftChainControl;
		}

		public LinuxFpgaVersionData GetFpgaVersionData()
		{
			return _fpgaVersion;
		}

		public IHardware GetCrCEngine()
		{
			return _crcControl;
		}

		public IHardware GetCrcControl()
		{
			return _crcControl;
		}

		/// <summary>
		/// Only the DMA data object is released here; the LinuxHardware instances are left to their
		/// finalizers.
		/// </summary>
		public void Dispose()
		{
			if (_dutData is IDisposable dispDutData)
			{
				dispDutData.Dispose();
			}
		}

		public Dictionary<string, object> GetDiscoverableFeatures()
		{
			return DiscoverableFeatures;
		}

		public string DevDirectory { get; set; } = string.Empty;

		public string DutDriverSearchPattern { get; set; } = string.Empty;

		public string DmaDriverPath { get; set; } = string.Empty;

		public string GpioDriverFilename { get; set; } = string.Empty;

		public string ShiftChainDriverFilename { get; set; } = string.Empty;

		public string FpgaVersionFilename { get; set; } = string.Empty;

		public string FpgaCrcEngineDriverFilename { get; set; } = string.Empty;
		public string DistributerControlFileName { get; set; } = string.Empty;
   }
}

/*
 * Reads eight 32-bit identification registers from an FPGA version node once, at construction, and
 * exposes them as raw words and as 16-bit halves. The register mapping is used only for these
 * reads, so later property reads return the stored values and never touch the hardware again. Each
 * constructor call also prints all eight words as hex to the console.
 */
using System;

namespace AlbeRo.LumenX.LinuxHardware
{

	public class LinuxFpgaVersionData
	{
		private readonly uint _id;
		private readonly uint _idType;
		private readonly uint _cachePhyVersion;
		private readonly uint _cacheDatastreamInfo;
		private readonly uint _shiftchainVersion;
		private readonly uint _distributorVersion;
		private readonly uint _dutPhyVersion;
		private readonly uint _dutDatastreamVersion;

		public LinuxFpgaVersionData(string path)
		{
			var hw = new LinuxHardware(path);
			// Word offsets 0 through 7 lie well inside the mapping of at least 4096 bytes that
			// LinuxHardware sets up, so GetRegister does not throw here.
			_id = hw.GetRegister(0).Read();
			_idType = hw.GetRegister(1).Read();
			_cachePhyVersion = hw.GetRegister(2).Read();
			_cacheDatastreamInfo = hw.GetRegister(3).Read();
			_shiftchainVersion = hw.GetRegister(4).Read();
			_distributorVersion = hw.GetRegister(5).Read();
			_dutPhyVersion = hw.GetRegister(6).Read();
			_dutDatastreamVersion = hw.GetRegister(7).Read();
			Console.WriteLine($"{_id:X8}, {_idType:X8}, {_cachePhyVersion:X8}, {_cacheDatastreamInfo:X8}, {_shiftchainVersion:X8}, {_distributorVersion:X8}, {_dutPhyVersion:X8}, {_dutDatastreamVersion:X8}");
		}

		public uint FpgaId => _id;
		/// <summary>
		/// The high half is the type and the low half is the revision: 0x00020005 gives TypeId 2
		/// (I2C) and Revision 5. Values not defined in FpgaTypeIds still cast without error.
		/// </summary>
		public FpgaTypeIds TypeId => (FpgaTypeIds)(_idType >> 16);
		public uint Revision => _idType & 0xFFFF;


		public uint CachePhyVersion => _cachePhyVersion;
		public uint CachePhyMajorVersion => CachePhyVersion >> 16;
		public uint CachePhyMinorVersion => CachePhyVersion & 0xFFFF;

		public uint CacheDatastreamInfo => _cacheDatastreamInfo;
		public uint CacheDatastreamVersion => _cacheDatastreamInfo >> 16;
		public uint CacheDatastreamCapabilities => _cacheDatastreamInfo & 0xFFFF;

		public uint ShiftchainVersion => _shiftchainVersion;
		public uint ShiftchainMajorVersion => ShiftchainVersion >> 16;
		public uint ShiftchainMinorVersion => ShiftchainVersion & 0xFFFF;

		public uint DistributorVersion => _distributorVersion;
		public uint DistributorMajorVersion => DistributorVersion >> 16;
		public uint DistributorMinorVersion => DistributorVersion & 0xFFFF;

		public uint DutPhyVersion => _dutPhyVersion;
		public uint DutPhyMajorVersion => DutPhyVersion >> 16;
		public uint DutPhyMinorVersion => DutPhyVersion & 0xFFFF;

		public uint DutDatastreamVersion => _dutDatastreamVersion;
		public uint DutDatastreamMajorVersion => DutDatastreamVersion >> 16;
		public uint DutDatastreamMinorVersion => DutDatastreamVersion & 0xFFFF;
	}
}

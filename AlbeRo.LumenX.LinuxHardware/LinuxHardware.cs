using System;
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using Mono.Unix.Native;

namespace AlbeRo.LumenX.LinuxHardware
{
	/// <summary>
	/// One mmapped /dev node. Registers are 32-bit words at byte offset wordOffset*4 into the
	/// mapping.
	/// </summary>
	public class LinuxHardware: IHardware
	{
		private const int DEFAULT_MEM_SIZE = 4096;

		public int Id
		{
			get;
			private set;
		}


		private long _memSize;
		private readonly string _driverFile;
		private readonly int _fileDescriptor;
		private readonly IntPtr _mmapPtr;

		public LinuxHardware(string driverFile)
		{
			_driverFile = driverFile;
			string filename = Path.GetFileName(driverFile);
			if (string.IsNullOrEmpty(filename))
			{
				throw new ArgumentException("Invalid drivername", nameof(driverFile));
			}

			// The last character of the file name must be a digit, or int.Parse throws. Ids above
			// 9 cannot be expressed this way.
			Id = int.Parse(filename.Substring(filename.Length - 1));

			// O_SYNC is used so that writes to the device node are not left buffered.
			_fileDescriptor = Syscall.open(_driverFile, OpenFlags.O_RDWR | OpenFlags.O_SYNC);

			if (_fileDescriptor < 0)
			{
				throw new ArgumentException($"Unable to open file:{_driverFile}", nameof(driverFile));
			}

			// A zero-length read is used to ask the driver for its mapping size in bytes. Anything
			// below 4096 is raised to one page.
			_memSize = Syscall.read(_fileDescriptor, IntPtr.Zero, 0);
			if (_memSize < DEFAULT_MEM_SIZE)  //fpgaversion driver doesn't support reading size and returns 0
			{
				_memSize = DEFAULT_MEM_SIZE;
			}

			_mmapPtr = Syscall.mmap(IntPtr.Zero, (ulong)_memSize, MmapProts.PROT_READ | MmapProts.PROT_WRITE,
				MmapFlags.MAP_SHARED, _fileDescriptor, 0);

			if (_mmapPtr == Syscall.MAP_FAILED)
			{
				Syscall.close(_fileDescriptor);
				throw new ArgumentException($"Unable to mmap file:{_driverFile}", nameof(driverFile));
			}
		   
		}

		~LinuxHardware()
		{
			//  Not calling unmap because registers can outlive this object
			//  I haven't found a safe way to guarantee the references are disposed before unmapping
         // By not unmapping, we are guaranteed the ptr will at least be valid
			// The mapping stays valid after its descriptor is closed.
			Syscall.close(_fileDescriptor);
		}

		public IRegister GetRegister(int wordOffset)
		{
			// Word 1023 is the last valid word in a 4096-byte mapping (1023*4+4 = 4096).
			if ((wordOffset * 4 + 4) > _memSize)  //_memSize is in bytes, wordOffset is word addressable, words are 4 bytes
				throw new ArgumentOutOfRangeException(nameof(wordOffset), "Word Offset is larger than memory mapped size");
			return new LinuxRegister(this, _mmapPtr, wordOffset);
		}
	}
}

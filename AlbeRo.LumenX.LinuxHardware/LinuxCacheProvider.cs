using AlbeRo.Logger;

namespace AlbeRo.LumenX.LinuxHardware
{
	/// <summary>
	/// Cache-side provider: the DUT pattern is "fenbeno_mmap_cache?", DMA goes through the cache
	/// DMA node, and the distributer is never searched for.
	/// </summary>
	public class LinuxCacheProvider : LinuxHardwareDiscovery
	{
		public LinuxCacheProvider()
		{
			DevDirectory = "/dev";
			DutDriverSearchPattern = "fenbeno_mmap_cache?";

			DmaDriverPath = "/dev/fenbeno_cache_dma0";
			GpioDriverFilename = "/dev/fenbeno_mmap_gpio0";
			FpgaVersionFilename = "/dev/fenbeno_mmap_fpgaversion0";
			ShiftChainDriverFilename = "/dev/fenbeno_mmap_shiftchain0";
			FpgaCrcEngineDriverFilename = "/dev/fenbeno_mmap_crcengine0";
			DistributerControlFileName = "/dev/fenbeno_mmap_distributer0";
			SearchForDistributer = false;
			// The driver paths must be set before this call, because FindHardware opens every node
			// by these names.
			FindHardware();

			//Determine firmware features
			DiscoverableFeatures = new();

			LinuxFpgaVersionData fpgaVersionData = GetFpgaVersionData();

         // The null-conditional makes the comparison false when no fpgaversion node exists, so the
         // feature is just not added.
         if (fpgaVersionData?.CachePhyMajorVersion >= 2)
			{
				FENBENOLogManager.GetCurrentClassLogger().Info("######## Discovered cache to be 100 MHz capable");
				DiscoverableFeatures.Add("Cache100MHzCapable", true);
			}

		}
	}
}

/*
 * Sets the DUT-side device node paths, runs discovery, and then checks the FPGA version registers
 * to report firmware features. The path properties and SearchForDistributer must be set before
 * FindHardware, because it opens the nodes and reads the version data that the feature check
 * depends on.
 */
using AlbeRo.Logger;


namespace AlbeRo.LumenX.LinuxHardware
{
   public class LinuxDutProvider : LinuxHardwareDiscovery
   {

      public LinuxDutProvider()
      {
         DevDirectory = "/dev";
         DutDriverSearchPattern = "fenbeno_mmap_dut?";
         DmaDriverPath = "/dev/fenbeno_dut_dma0";
         GpioDriverFilename = "/dev/fenbeno_mmap_gpio0";
         FpgaVersionFilename = "/dev/fenbeno_mmap_fpgaversion0";
         ShiftChainDriverFilename = "/dev/fenbeno_mmap_shiftchain0";
         FpgaCrcEngineDriverFilename = "/dev/fenbeno_mmap_crcengine0";
         DistributerControlFileName = "/dev/fenbeno_mmap_distributer0";

         SearchForDistributer = true;
         FindHardware();

         //Determine firmware features
         DiscoverableFeatures = new();
         
         bool found = false;
			
			LinuxFpgaVersionData fpgaVersionData = GetFpgaVersionData();
			// Version data is null when the fpgaversion node is absent. Example: DutPhyVersion
			// 0x00020001 gives major version 2, so an FPGA whose type is eMMC gets the feature.
			if (fpgaVersionData != null && fpgaVersionData.TypeId == FpgaTypeIds.eMMC && fpgaVersionData.DutPhyMajorVersion >= 2)
         {
	         FENBENOLogManager.GetCurrentClassLogger().Info("######## Discovered firmware feature: eMMC 100 MHz DDR Capability" );
	         DiscoverableFeatures.Add("Duts100MHzCapable", true);
	         found = true;
         }

         if (!found)
         {
	         FENBENOLogManager.GetCurrentClassLogger().Info("######## No discoverable firmware features found. ########");
         }
      }
   }
}

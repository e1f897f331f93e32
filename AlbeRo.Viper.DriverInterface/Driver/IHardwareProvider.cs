using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// What a hardware discovery hands to the programmer.
    /// </summary>
    public interface IHardwareProvider
    {
        Collection<IHardware> GetDuts();

        IDutData GetDutData();

        IHardware GetHardwareShiftChainControl();

        IHardware GetCrcControl();

        Dictionary<string, object> GetDiscoverableFeatures();
    }
}

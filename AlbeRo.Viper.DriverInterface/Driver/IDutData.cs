using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Moves data between the host and the DUTs.
    /// </summary>
    public interface IDutData
    {
        void WriteToDuts(int[] dutIds, byte[] data, int length);

        void ReadFromDut(int dutId, byte[] data);

        void ReadFromDut(int dutId, byte[] data, int length);

        Collection<IHardware> Duts { get; }
    }
}

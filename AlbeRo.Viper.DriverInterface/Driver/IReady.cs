/*
 * Declares an interface that checks by name whether something is ready (optionally with a retry
 * count), gets its info, sends a string, and reads or writes bytes at an offset in a named store.
 */
namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// The link to the FPGA application.
    /// </summary>
    public interface IReady
    {
        bool IsReady(string name);

        bool IsReady(string name, int retryCount);

        string Info(string name);

        void Put(string s);

        bool WriteStore(string name, int offset, byte[] values);

        byte[] ReadStore(string name, int offset, int count);
    }
}

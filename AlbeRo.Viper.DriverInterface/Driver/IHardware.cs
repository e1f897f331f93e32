namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A block of 32-bit registers, addressed by word offset.
    /// </summary>
    public interface IHardware
    {
        IRegister GetRegister(int wordOffset);
    }

    public interface IRegister
    {
        void Write(uint value);

        uint Read();

        uint ReadBitMask(int startBit, int bitLength);

        void WriteBitMask(uint value, int startBit, int bitLength);
    }
}

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A GPIO block: word 0 is data (a write drives the output lines, a read gives the line
    /// levels), word 1 is direction (bit set = input).
    /// </summary>
    public class Gpio
    {
        private readonly IRegister _data;
        private readonly IRegister _direction;

        public Gpio(IHardware hardware)
        {
            _data = hardware.GetRegister(0);
            _direction = hardware.GetRegister(1);
        }

        public void SetGpioDirection(int pin, bool input)
        {
            _direction.WriteBitMask(input ? 1u : 0u, pin, 1);
        }

        public void SetGpio(int pin, bool value)
        {
            _data.WriteBitMask(value ? 1u : 0u, pin, 1);
        }

        public bool ReadGpio(int pin)
        {
            return _data.ReadBitMask(pin, 1) != 0;
        }
    }
}

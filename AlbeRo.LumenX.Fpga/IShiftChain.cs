using System;
///<summary>
/// Shift Chain Interface.
/// A Shift chain is a series of registers connected to a series of control lines.
/// By controlling clock and data lines buffered by a daisy chained set of D or SR flip flops
/// you can control a series of control lines such as relays or other positions.
/// This machine uses GPIO pins on Arcturus to enable control of 120 bit positions.
/// The Board however has 2 such chains daisy chained resulting in 240 bit positions.
///</summary>
namespace AlbeRo.LumenX.Fpga
{
    /// <summary>
    /// Interface to the ShiftChain Object.
    /// </summary>
    public interface IShiftChain : IDisposable
    {
        /// <summary>
        /// Get the Value of a bit in the ShiftChain Register
        /// </summary>
        /// <param name="bitnum">Register Bit Number</param>
        /// <returns>The bit value, true/false = 1/0</returns>
        bool GetShiftChainValue(int bitnum);

        /// <summary>
        /// Get the Total Byte at the Read Offset
        /// </summary>
        /// <param name="readOffset">Read Offset, must be divisible by 8</param>
        /// <returns>The Byte at the read offset</returns>
        byte GetShiftChainByte(int readOffset);

        /// <summary>
        /// Execute the UpdateChain operation.
        /// </summary>
        /// <param name="skipWrite">Skip the Write Operation</param>
        /// <param name="skipRead">Skip the Read Operation</param>
        void UpdateChain(bool skipWrite = false, bool skipRead = false);

        /// <summary>
        /// Set the Bit at a ShiftChain Register
        /// </summary>
        /// <param name="bitnum">Bit Number</param>
        /// <param name="value">bit value to set</param>
        void SetShiftChainValue(int bitnum, bool value);

        /// <summary>
        /// Clear the ShiftChain values to 0
        /// </summary>
        void Clear();

        /// <summary>
        /// Print the ShiftChain values to the console (Debugging)
        /// </summary>
        void Print();
    }
}

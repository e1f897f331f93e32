// Stand-in for Microsoft's TSS.Net (Tpm2Lib), which no registry here serves. Only the types and
// members that DalreNix calls, written from those callers and the TPM 2.0 specification (Part 2
// structures, Part 3 commands). Every operation is a marshalled TPM 2.0 command sent through
// TbsDevice to tbs.dll, which on Linux is the stand-in in stubs/tbs.
using System;
using System.Runtime.InteropServices;

namespace Tpm2Lib
{
    /// <summary>
    /// A TPM reached through TPM Base Services. Commands sent before Connect connect first.
    /// </summary>
    public class TbsDevice : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ContextParams2
        {
            public uint Version;
            public uint Flags;
        }

        private const uint IncludeTpm20 = 4;

        [DllImport("tbs.dll")]
        private static extern uint Tbsi_Context_Create(ref ContextParams2 pContext, out IntPtr phContext);

        [DllImport("tbs.dll")]
        private static extern uint Tbsip_Context_Close(IntPtr hContext);

        [DllImport("tbs.dll")]
        private static extern uint Tbsip_Submit_Command(IntPtr hContext, uint locality, uint priority, byte[] command, int commandLength, [Out] byte[] result, ref int resultLength);

        private IntPtr _context = IntPtr.Zero;

        /// <param name="hasRM">TBS always manages the TPM's resources; the flag is kept for callers.</param>
        public TbsDevice(bool hasRM = true)
        {
        }

        public void Connect()
        {
            if (_context != IntPtr.Zero)
                return;
            var parameters = new ContextParams2 { Version = 2, Flags = IncludeTpm20 };
            uint rc = Tbsi_Context_Create(ref parameters, out _context);
            if (rc != 0)
                throw new Exception($"Tbsi_Context_Create failed: 0x{rc:X8}");
        }

        public void Close()
        {
            if (_context == IntPtr.Zero)
                return;
            Tbsip_Context_Close(_context);
            _context = IntPtr.Zero;
        }

        public void Dispose() => Close();

        internal byte[] DispatchCommand(byte[] command)
        {
            Connect();
            var result = new byte[4096];
            int length = result.Length;
            uint rc = Tbsip_Submit_Command(_context, 0, 200, command, command.Length, result, ref length);
            if (rc != 0)
                throw new Exception($"Tbsip_Submit_Command failed: 0x{rc:X8}");
            Array.Resize(ref result, length);
            return result;
        }
    }
}

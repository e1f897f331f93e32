using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI41;
using System;

namespace DalreNix
{
    /// <summary>
    /// Class to manage keyblob structure for EC
    /// </summary>
    public class EcKeyBlob
    {
        /// <summary>
        /// Blob layout: 8-byte header, then X at offset 8, Y at offset 40 and d at offset 72, each
        /// 32 bytes, for 104 bytes in total.
        /// </summary>
        public byte[] magic;
        public byte[] xPublic;
        public byte[] yPublic;
        public byte[] dPrivate;

        /// <summary>
        /// Instantiate an EC blob 
        /// </summary>
        public EcKeyBlob()
        {
            // The parts start zero-filled at the same sizes the parsing constructor uses.
            magic = new byte[8];
            xPublic = new byte[32];
            yPublic = new byte[32];
            dPrivate = new byte[32];
        }

        /// <summary>
        ///  Instantiate an EC blob from byte array
        /// </summary>
        /// <param name="eccPrivateBlob"></param>
        public EcKeyBlob(byte[] eccPrivateBlob)
        {
            magic = new byte[8];
            xPublic = new byte[32];
            yPublic = new byte[32];
            dPrivate = new byte[32];



            // Input must hold at least 104 bytes, or Array.Copy throws; any bytes past 104 are
            // ignored.
            Array.Copy(eccPrivateBlob, 0, magic, 0, magic.Length);
            Array.Copy(eccPrivateBlob,  8, xPublic, 0, xPublic.Length);
            Array.Copy(eccPrivateBlob, 40, yPublic, 0, yPublic.Length);
            Array.Copy(eccPrivateBlob, 72, dPrivate, 0, dPrivate.Length);

        }

    }
}

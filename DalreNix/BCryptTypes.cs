/*
 * Holds Windows CNG constants and interop layouts used for key handling. These are the ECDH and
 * ECDSA algorithm names per curve, the EC public-blob magic numbers, the RSA key blob header, the
 * PKCS#1 padding info and the padding flags.
 */
using System;
using System.Runtime.InteropServices;

namespace DalreNix
{
    /// <summary>
    /// Windows CNG (BCrypt) identifiers and structures.
    /// </summary>
    public static class BCryptTypes
    {
        /// <summary>
        /// Each name fixes its curve, so P-256, P-384 and P-521 need separate identifiers.
        /// </summary>
        public const string BCRYPT_ECDH_P256_ALGORITHM = "ECDH_P256";
        public const string BCRYPT_ECDH_P384_ALGORITHM = "ECDH_P384";
        public const string BCRYPT_ECDH_P521_ALGORITHM = "ECDH_P521";
        public const string BCRYPT_ECDSA_P256_ALGORITHM = "ECDSA_P256";
        public const string BCRYPT_ECDSA_P384_ALGORITHM = "ECDSA_P384";
        public const string BCRYPT_ECDSA_P521_ALGORITHM = "ECDSA_P521";

        /// <summary>The magic numbers that open CNG's public-key blobs.</summary>
        public enum KeyBlobMagicNumber
        {
            ECDHPublicP256 = 0x314B4345,
            ECDHPublicP384 = 0x334B4345,
            ECDHPublicP521 = 0x354B4345,
            ECDsaPublicP256 = 0x31534345,
            ECDsaPublicP384 = 0x33534345,
            ECDsaPublicP521 = 0x35534345
        }

        /// <summary>The header of an RSA key blob: six little-endian uint fields.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BCRYPT_RSAKEY_BLOB
        {
            /// <summary>
            /// Magic identifies the blob type, and the cb fields give the byte lengths of the
            /// values that follow the header.
            /// </summary>
            public uint Magic;
            public uint BitLength;
            public uint cbPublicExp;
            public uint cbModulus;
            public uint cbPrime1;
            public uint cbPrime2;

            /// <summary>
            /// Six 4-byte fields make 6 × 4 = 24, the offset where the key values begin.
            /// </summary>
            public const int Size = 24;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BCRYPT_PKCS1_PADDING_INFO
        {
            /// <summary>
            /// Marshalled as a pointer to a UTF-16 string naming the hash algorithm, as the Unicode
            /// CharSet requests.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszAlgId;
        }

        /// <summary>CNG's BCRYPT_PAD_* flags.</summary>
        [Flags]
        public enum AsymmetricPaddingMode
        {
            /// <summary>
            /// None is 1, not 0, so it is a distinct flag rather than the empty set.
            /// </summary>
            None = 0x00000001,
            Pkcs1 = 0x00000002,
            Oaep = 0x00000004,
            Pss = 0x00000008
        }
    }
}

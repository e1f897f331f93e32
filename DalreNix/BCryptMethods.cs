/*
 * Reads Windows CNG (BCrypt) key blob data. One method turns an ECDH or ECDSA curve name into its
 * public key blob magic value and its key size. The other splits an RSA key blob into its header
 * values and its component byte arrays. The two methods do not depend on each other and keep no
 * state.
 */
using System;
using System.Security.Cryptography;

namespace DalreNix
{
    public static class BCryptMethods
    {
        /// <summary>
        /// These three values are compared with the first four bytes of a blob to tell public,
        /// private and full-private RSA blobs apart. All three kinds share the same header and the
        /// same public part.
        /// </summary>
        private const uint RsaPublicMagic = 0x31415352;
        private const uint RsaPrivateMagic = 0x32415352;
        private const uint RsaFullPrivateMagic = 0x33415352;

        /// <summary>
        /// Gives the public-blob magic and the curve size in bits for the six ECDH and ECDSA curve
        /// names. For example, both P-521 names give 521, not a byte-rounded size. Any other name,
        /// null included, reaches the default branch and throws a CryptographicException with no
        /// message.
        /// </summary>
        public static void MapAlgorithmIdToMagic(
        string algorithm,
        out BCryptTypes.KeyBlobMagicNumber algorithmMagic,
        out int keySize)
        {
            switch (algorithm)
            {
                case BCryptTypes.BCRYPT_ECDH_P256_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDHPublicP256;
                    keySize = 256;
                    break;

                case BCryptTypes.BCRYPT_ECDH_P384_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDHPublicP384;
                    keySize = 384;
                    break;

                case BCryptTypes.BCRYPT_ECDH_P521_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDHPublicP521;
                    keySize = 521;
                    break;

                case BCryptTypes.BCRYPT_ECDSA_P256_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDsaPublicP256;
                    keySize = 256;
                    break;

                case BCryptTypes.BCRYPT_ECDSA_P384_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDsaPublicP384;
                    keySize = 384;
                    break;

                case BCryptTypes.BCRYPT_ECDSA_P521_ALGORITHM:
                    algorithmMagic = BCryptTypes.KeyBlobMagicNumber.ECDsaPublicP521;
                    keySize = 521;
                    break;

                default:
                    throw new CryptographicException();
            }
        }

        /// <summary>
        /// After the magic come five 4-byte values, read with BitConverter in host byte order: the
        /// bit length and the exponent, modulus, prime1 and prime2 byte counts. The exponent and
        /// modulus bytes follow, then the primes. Example: a 2048-bit public blob with a 3-byte
        /// exponent ends its header at byte 24, holds the exponent in bytes 24 to 26, and holds the
        /// 256-byte modulus in bytes 27 to 282.
        /// </summary>
        public static void ExtractBCryptRsaKey(
        byte[]  keyBlob, 
        out uint keyBits, 
        out byte[] exponent, 
        out byte[] modulus, 
        out byte[] prime1, 
        out byte[] prime2)
        {
            uint magic = 0;
            keyBits = 0;
            exponent = null;
            modulus = null;
            prime1 = null;
            prime2 = null;

            int offset = 0;

            // A blob shorter than the header, or one with an unknown magic, does not throw. It
            // returns keyBits 0 and all arrays null, so callers must check for null.
            if (keyBlob.Length >= 4)
            {
                magic = System.BitConverter.ToUInt32(keyBlob, offset);
                offset += 4;
            }

            if (keyBlob.Length >= BCryptTypes.BCRYPT_RSAKEY_BLOB.Size)
            {
                if (magic == RsaPublicMagic ||
                    magic == RsaPrivateMagic ||
                    magic == RsaFullPrivateMagic)
                {
                    keyBits = System.BitConverter.ToUInt32(keyBlob, offset);
                    offset += 4;

                    uint cbPublicExp = System.BitConverter.ToUInt32(keyBlob, offset);
                    offset += 4;

                    uint cbModulus = System.BitConverter.ToUInt32(keyBlob, offset);
                    offset += 4;

                    uint cbPrime1 = System.BitConverter.ToUInt32(keyBlob, offset);
                    offset += 4;

                    uint cbPrime2 = System.BitConverter.ToUInt32(keyBlob, offset);
                    offset += 4;

                    exponent = new byte[cbPublicExp];
                    Array.Copy(keyBlob, offset, exponent, 0, cbPublicExp);
                    offset += (int)cbPublicExp;

                    modulus = new byte[cbModulus];
                    Array.Copy(keyBlob, offset, modulus, 0, cbModulus);
                    offset += (int)cbModulus;

                    // Only private and full-private blobs carry the primes; for public blobs
                    // prime1 and prime2 stay null. Any bytes after prime2 are not read.
                    if (magic == RsaPrivateMagic ||
                        magic == RsaFullPrivateMagic)
                    {
                        prime1 = new byte[cbPrime1];
                        Array.Copy(keyBlob, offset, prime1, 0, cbPrime1);
                        offset += (int)cbPrime1;

                        prime2 = new byte[cbPrime2];
                        Array.Copy(keyBlob, offset, prime2, 0, cbPrime2);
                        offset += (int)cbPrime2;
                    }
                }
            }
        }
    }
}

/*
 * Static byte and key helpers for elliptic-curve and RSA work, built on BouncyCastle and the .NET
 * crypto classes. They cover hand-built DER pieces (length octets, an OCTET STRING prefix, a zero
 * byte that keeps integers positive), uncompressed EC points built from X and Y, key pair
 * generation, ECDH, ECDSA verification over SHA-256, a one-round SHA-256 key derivation with a
 * stretched salt, and AES-CBC with an IV taken from the key's hash. Many helpers build on each
 * other: PositiveOnly runs before raw bytes become BigIntegers, GetPublicKey shapes generated
 * keys, and StretchSalt feeds ComputeKdf2Secret. None of the methods keep state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace DalreNix 
{
    public partial class VelneVik 
    {
        // OIDs for various signatures
        public const string SHA1_ECDSA = "1.2.840.10045.4.1";
        public const string SHA224_ECDSA = "1.2.840.10045.4.3.1";
        public const string SHA256_ECDSA = "1.2.840.10045.4.3.2";
        public const string SHA384_ECDSA = "1.2.840.10045.4.3.3";
        public const string SHA512_ECDSA = "1.2.840.10045.4.3.4";
        /// <summary>
        /// ParseSignatureAlgo and IsSignatureRsa compare upper-cased input directly against these
        /// dotted strings, so callers can pass an OID as well as a name.
        /// </summary>
        public const string SHA1_RSA = "1.2.840.113549.1.1.5";
        public const string SHA256_RSA = "1.2.840.113549.1.1.11";
        public const string SHA384_RSA = "1.2.840.113549.1.1.12";
        public const string SHA512_RSA = "1.2.840.113549.1.1.13";
        public const string SHA224_RSA = "1.2.840.113549.1.1.14";
        public const string ALBERO_PEN = ".52101.";
        public const string ID_ON_HARDWARE_MODULE_NAME = "1.3.6.1.5.5.7.8.4";

        /// <summary>
        /// BigInteger(byte[]) reads big-endian two's complement, so a first byte with its top bit
        /// set would give a negative number; in that case a zero byte is prepended, e.g.
        /// {0x80,0x01} becomes {0x00,0x80,0x01}. Any other input comes back as the same array, and
        /// an empty array throws at input[0].
        /// </summary>
        public static byte[] PositiveOnly(byte[] input)
        {
            byte[] retValue = new byte[input.Length];
            if ((input[0] & 0x80) == 0x80)
            {
                retValue = PrependByte(input, 0);
            }
            else
            {
                retValue = input;
            }

            return retValue;
        }

        public static byte[] PrependByte(byte[] input, byte toStart)
        {
            byte[] full = new byte[input.Length + 1];
            Array.Copy(input, 0, full, 1, input.Length);

            full[0] = toStart;
            return full;
        }

        public static byte[] AppendArray(byte[] first, byte[] second)
        {
            byte[] full = new byte[first.Length + second.Length];
            Array.Copy(first, 0, full, 0, first.Length);
            Array.Copy(second, 0, full, first.Length, second.Length);
            return full;
        }

        public static byte[] Asn1Length(uint length)
        {
            return Asn1Length((ulong) length);
        }

        /// <summary>
        /// A negative int cast to ulong becomes a huge value, so callers must pass non-negative
        /// lengths.
        /// </summary>
        public static byte[] Asn1Length(int length)
        {
            return Asn1Length((ulong) length);
        }

        /// <summary>
        /// Builds DER length octets. Values up to 127 use the one-byte short form. Larger values
        /// get 0x80 plus the number of length bytes, followed by the value in big-endian order. For
        /// 300 (0x012C) the loop counts two bytes, giving {0x82, 0x01, 0x2C}.
        /// </summary>
        public static byte[] Asn1Length(ulong length)
        {
            byte[] retValue = new byte[1];
            if (length <= 127)
            {
                retValue[0] = (byte) length;
                return retValue;
            }

            ulong bitsToMooch = length;
            int octawords = 0;
            // Counts the bytes the value needs by dividing by 256 until nothing is left.
            while (bitsToMooch != 0)
            {
                bitsToMooch = (bitsToMooch / 256);
                octawords++;
            }

            retValue = new byte[octawords + 1];
            retValue[0] = (byte) (0x80 + octawords);

            bitsToMooch = length;
            // Fills from the last byte back, so the lowest byte lands at the end and the value
            // reads big-endian.
            for (int i = octawords; i > 0; i--)
            {
                retValue[i] = (byte) (bitsToMooch & 0xff);
                if (i > 0)
                {
                    bitsToMooch = bitsToMooch >> 8;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Reads a length back from its first byte. The short form returns that byte. The long form
        /// adds the following bytes one by one and shifts the total left by 8 between them:
        /// {0x82,0x01,0x2C} gives 1, shifted to 256, plus 0x2C = 300. Only the value comes back,
        /// not how many bytes it took.
        /// </summary>
        public static ulong GetAsn1Length(byte[] asn1Bytes)
        {
            ulong retValue = 0;
            if ((asn1Bytes[0] & 0x80) != 0x80)
            {
                retValue = (ulong) (asn1Bytes[0]);
            }
            else
            {
                int octawords = asn1Bytes[0] - 0x80;

                for (int i = 0; i < octawords; i++)
                {
                    retValue += asn1Bytes[1 + i];
                    if (i + 1 < octawords)
                    {
                        retValue <<= 8;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Wraps data as tag 4 (OCTET STRING) followed by its length octets, e.g. 200 bytes become
        /// 04 81 C8 and then the data; GetPkiTagData reverses this.
        /// </summary>
        public static byte[] PrependPkiTagLength(byte[] data)
        {
            byte[] prefixLength = Asn1Length(data.Length);
            byte[] typeBlock = new byte[1];
            typeBlock[0] = 4;

            byte[] full = AppendArray(AppendArray(typeBlock, prefixLength), data);

            return full;
        }

        /// <summary>
        /// Builds an uncompressed EC point: 0x04, then X and then Y, both brought to one size. That
        /// size is X's length rounded down to an even number, so a 33-byte X with a sign byte gives
        /// 32 and its first byte is dropped. A shorter Y is left-padded with zeros, and a longer Y
        /// loses its leading bytes.
        /// </summary>
        public static byte[] GetPublicKey(byte[] xBytes, byte[] yBytes)
        {
            int size = (xBytes.Length) & 0xfffe;

            byte[] x = new byte[size];
            if (xBytes.Length < size)
            {
                Array.Copy(xBytes, 0, x, size - xBytes.Length, xBytes.Length);
            }
            else if (xBytes.Length > size)
            {
                Array.Copy(xBytes, xBytes.Length - size, x, 0, x.Length);
            }
            else
            {
                x = xBytes;
            }

            byte[] y = new byte[size];
            if (yBytes.Length < size)
            {
                Array.Copy(yBytes, 0, y, size - yBytes.Length, yBytes.Length);
            }
            else if (yBytes.Length > size)
            {
                Array.Copy(yBytes, yBytes.Length - size, y, 0, y.Length);
            }
            else
            {
                y = yBytes;
            }

            byte[] hex = new byte[1 + size + size];

            hex[0] = 0x04;

            Array.Copy(x, 0, hex, 1, x.Length);
            Array.Copy(y, 0, hex, 1 + x.Length, y.Length);

            return hex;
        }

        /// <summary>
        /// Looks up curve parameters by name and wraps the private scalar. The names are
        /// case-sensitive. Any name not in the list, including the default "prime256v1", falls to
        /// the default case, which is the same P-256 curve as the initial value. The bytes go
        /// through PositiveOnly first, so a high first bit is not read as a negative scalar.
        /// </summary>
        public static ECPrivateKeyParameters GetEcPrivateKeyParameters(byte[] privateKey, string privateKeyType = "prime256v1")
        {
            privateKey = PositiveOnly(privateKey);

            X9ECParameters curve = NistNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1); // default is secp256r1 (prime256v1);

            switch (privateKeyType)
            {
                case "prime192v1":
                    curve = NistNamedCurves.GetByOid(X9ObjectIdentifiers.Prime192v1);
                    break;
                case "secp224r1":
                    curve = NistNamedCurves.GetByOid(SecObjectIdentifiers.SecP224r1);
                    break;
                case "secp256r1":
                    curve = NistNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1);
                    break;
                case "secp384r1":
                    curve = NistNamedCurves.GetByOid(SecObjectIdentifiers.SecP384r1);
                    break;
                case "secp521r1":
                    curve = NistNamedCurves.GetByOid(SecObjectIdentifiers.SecP521r1);
                    break;
                case "brainpoolP160r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP160R1);
                    break;
                case "brainpoolP192r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP192R1);
                    break;
                case "brainpoolP224r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP224R1);
                    break;
                case "brainpoolP256r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP256R1);
                    break;
                case "brainpoolP320r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP320R1);
                    break;
                case "brainpoolP384r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP384R1);
                    break;
                case "brainpoolP512r1":
                    curve = TeleTrusTNamedCurves.GetByOid(TeleTrusTObjectIdentifiers.BrainpoolP512R1);
                    break;
                case "secp160k1":
                    curve = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP160k1);
                    break;
                case "secp192k1":
                    curve = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP192k1);
                    break;
                case "secp224k1":
                    curve = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP224k1);
                    break;
                case "secp256k1":
                    curve = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP256k1);
                    break;
                default:
                    curve = NistNamedCurves.GetByOid(X9ObjectIdentifiers.Prime256v1);
                    break;
            }

            // Curve, base point, order, cofactor and seed are copied into the domain parameters
            // that the key carries.
            ECDomainParameters ecSpec = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());
            return new ECPrivateKeyParameters(new BigInteger(privateKey), ecSpec);
        }

        /// <summary>
        /// Runs plain ECDH and returns the agreed value's signed byte form. Its length is not
        /// fixed: it gains a leading zero byte when the top bit is set and is shorter when the high
        /// bytes are zero.
        /// </summary>
        public static byte[] GetSharedSecret(ECPublicKeyParameters ecPublicKeyParameters, ECPrivateKeyParameters ecPrivateKeyParameters)
        {
            IBasicAgreement ecdh = AgreementUtilities.GetBasicAgreement("ECDH");
            ecdh.Init(ecPrivateKeyParameters);
            BigInteger integer = ecdh.CalculateAgreement(ecPublicKeyParameters);
            byte[] secret = integer.ToByteArray();

            return secret;
        }

        /// <summary>
        /// Takes a signature either as 64 raw bytes (r then s, 32 bytes each) or as a DER SEQUENCE
        /// of two INTEGERs, and verifies it over the SHA-256 of the data with a P-256 public key.
        /// Any other leading layout returns false.
        /// </summary>
        public static bool VerifySignature(byte[] signaturePublicKey, byte[] fileSignature, byte[] dsxFileBytes)
        {
            ECPublicKeyParameters ecSigPublicKeyParameters = GetEcPublicKeyParameters(signaturePublicKey, SecObjectIdentifiers.SecP256r1, "ECDH");

            byte[] der = fileSignature;
            byte[] r = new byte[0];
            byte[] s = new byte[0];
            if (fileSignature.Length != 64)
            {
                // The DER walk uses one-byte lengths: 0x30, total length, 0x02, r's length at
                // index 3, r itself, then 0x02 and s's length at 4 + rLength + 1. With a 33-byte
                // r, s's length is read at index 38 and s starts at 39.
                if ((der[0] == 0x30) && (der[2] == 0x02))
                {
                    r = new byte[der[3]];
                    Array.Copy(der, 4, r, 0, r.Length);

                    int index = 4 + r.Length + 1;
                    s = new byte[der[index]];
                    Array.Copy(der, index + 1, s, 0, s.Length);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                r = new byte[32];
                Array.Copy(der, 0, r, 0, r.Length);

                s = new byte[32];
                Array.Copy(der, 32, s, 0, s.Length);
            }

            // DER integers can already start with 0x00 while raw 32-byte halves cannot, so
            // PositiveOnly keeps both non-negative before they become BigIntegers.
            BigInteger rBigInt = new BigInteger(PositiveOnly(r));
            BigInteger sBigInt = new BigInteger(PositiveOnly(s));

            ECDsaSigner verifier = new ECDsaSigner();
            verifier.Init(false, ecSigPublicKeyParameters);

            return verifier.VerifySignature(new SHA256Managed().ComputeHash(dsxFileBytes), rBigInt, sBigInt);
        }

        /// <summary>
        /// XORs two 16-byte tables element by element and returns the 16-byte result, which
        /// StretchSalt repeats across its output.
        /// </summary>
        public static byte[] GetObfuscatedGuid()
        {
            byte[] ofuscate1 = new byte[] {
                                              0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00, 0x00
                                          };
            byte[] ofuscate2 = new byte[] {
                                              0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00, 0x00
                                          };

            byte[] realGuid = new byte[ofuscate1.Length];
            for (int i = 0; i < ofuscate1.Length; i++)
            {
                realGuid[i] = (byte) (ofuscate1[i] ^ ofuscate2[i]);
            }

            return realGuid;
        }

        /// <summary>
        /// Generates a key on P-256, P-384 or P-521 and returns the public key as an uncompressed
        /// point from GetPublicKey, along with the private scalar. Only "secp384r1" and "secp521r1"
        /// change the curve; every other name gives P-256. The method always returns true, and
        /// failures come out as exceptions.
        /// </summary>
        public static bool EcKeyPairGeneration(out byte[] publicKeyBytes, out byte[] privateKeyBytes,
                                               string ecKeyType = "prime256v1")
        {
            ECKeyPairGenerator gen = new ECKeyPairGenerator();

            DerObjectIdentifier curveId = SecObjectIdentifiers.SecP256r1;
            switch (ecKeyType)
            {
                case "secp384r1":
                    curveId = SecObjectIdentifiers.SecP384r1;
                    break;
                case "secp521r1":
                    curveId = SecObjectIdentifiers.SecP521r1;
                    break;
                default:
                    curveId = X9ObjectIdentifiers.Prime256v1;
                    break;
            }

            ECKeyGenerationParameters keyGenParam = new ECKeyGenerationParameters(curveId, new SecureRandom());

            gen.Init(keyGenParam);

            AsymmetricCipherKeyPair asymmetricCipherKeyPair = gen.GenerateKeyPair();

            ECPrivateKeyParameters priv = (ECPrivateKeyParameters) asymmetricCipherKeyPair.Private;
            ECPoint pub = ((ECPublicKeyParameters) asymmetricCipherKeyPair.Public).Q;

            // Coordinates at the curve's full width: a coordinate with leading zero bytes would
            // otherwise come out short, and GetPublicKey would cut both to the wrong size.
            byte[] xBytes = pub.XCoord.GetEncoded();
            byte[] yBytes = pub.YCoord.GetEncoded();

            publicKeyBytes = GetPublicKey(xBytes, yBytes);
            // D is positive, so ToByteArray already adds a sign byte where one is needed and
            // PositiveOnly leaves the bytes unchanged; the scalar can be shorter than the curve
            // size when its high bytes are zero.
            privateKeyBytes = priv.D.ToByteArray();
            privateKeyBytes = PositiveOnly(privateKeyBytes);

            return true;
        }

        /// <summary>
        /// Generates an RSA pair of keySize bits; if anything throws, the error is logged and the
        /// method returns false with both outputs left null.
        /// </summary>
        public static bool RsaKeyPairGeneration(out AsymmetricKeyParameter rsaPublic, out AsymmetricKeyParameter rsaPrivate, int keySize = 2048)
        {
            bool retValue = true;
            rsaPublic = null;
            rsaPrivate = null;
            try
            {
                RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
                gen.Init(new KeyGenerationParameters(new SecureRandom(), keySize));
                AsymmetricCipherKeyPair key = gen.GenerateKeyPair();
                rsaPublic = key.Public;
                rsaPrivate = key.Private;
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.StackTrace);

                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Runs RSA with OAEP over the data in chunks of the engine's input block size and joins
        /// the outputs. When encrypting with a 2048-bit key and OAEP's default SHA-1, a block holds
        /// 255 - 1 - 2*20 = 214 bytes, so 500 bytes become chunks of 214, 214 and 72 and give 768
        /// bytes. When decrypting, the block size is the full 256 bytes, so the output splits back
        /// at the same boundaries. Exceptions are logged and rethrown.
        /// </summary>
        public static byte[] RsaEncryptDecrypt(byte[] data, AsymmetricKeyParameter key, bool forEncryption)
        {
            try
            {
                IAsymmetricBlockCipher engine = new OaepEncoding(new RsaEngine());
                engine.Init(forEncryption, key);
                int blockSize = engine.GetInputBlockSize();
                List<byte> ecnrypted = new List<byte>();

                int loop = 0;
                while (loop < data.Length)
                {
                    int amountLeft = Math.Min(blockSize, data.Length - loop);
                    ecnrypted.AddRange(engine.ProcessBlock(data, loop, amountLeft));
                    loop += blockSize;
                }
                return ecnrypted.ToArray();
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reverses PrependPkiTagLength. It drops the tag byte, reads the length, and takes that
        /// many bytes from the end of what remains, which skips the length octets without counting
        /// them. With 04 81 C8 and 200 data bytes, 202 bytes remain after the tag and copying
        /// starts at offset 2.
        /// </summary>
        public static byte[] GetPkiTagData(byte[] pkiTagData)
        {

            // Remove Type
            byte[] toRemoveType = new byte[pkiTagData.Length - 1];
            Array.Copy(pkiTagData, 1, toRemoveType, 0, toRemoveType.Length);

            long len1 = (long) toRemoveType.Length;
            long len2 = (long) GetAsn1Length(toRemoveType);
            long startFrom = len1 - len2;

            byte[] retValue = new byte[len2];
            Array.Copy(toRemoveType, startFrom, retValue, 0, len2);
            return retValue;
        }

        /// <summary>
        /// BitConverter writes upper-case byte pairs joined by "-", and those dashes are replaced
        /// by sepChar, e.g. with ":" the bytes {0x0A,0x1B} give "0A:1B".
        /// </summary>
        public static string Hex(byte[] arrayBytes, string sepChar)
        {
            string retValue = BitConverter.ToString(arrayBytes);
            retValue = retValue.Replace("-", sepChar);

            return retValue;
        }

        /// <summary>
        /// Recomputes the public point as the scalar times G on P-256 and compares the bytes with
        /// publicKey, so publicKey must use the same point encoding as Q.GetEncoded.
        /// </summary>
        public static bool VerifyEcKeyPair(byte[] publicKey, byte[] privateKey)
        {
            privateKey = PositiveOnly(privateKey);
            X9ECParameters ecP = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1);
            ECDomainParameters ecSpec = new ECDomainParameters(ecP.Curve, ecP.G, ecP.N, ecP.H);

            BigInteger integer = new BigInteger(privateKey);

            ECPublicKeyParameters calculated = new ECPublicKeyParameters(ecSpec.G.Multiply(integer), ecSpec);

            byte[] calculatedPubKey = calculated.Q.GetEncoded();

            return Arrays.AreEqual(publicKey, calculatedPubKey);
        }

        /// <summary>
        /// Each output byte is the salt byte XORed with the 16-byte table, which repeats every 16
        /// positions; past the end of the salt only table bytes are written. A 10-byte salt gives
        /// 10 mixed bytes followed by 22 table bytes, and a longer salt keeps its own length.
        /// </summary>
        public static byte[] StretchSalt(byte[] saltBytes)
        {
            // We need a salt that is at least 32 bytes long.
            // So we will use a hardcoded GUID and longer KDF salt to get a full 32 Byte salt.

            byte[] obfuscatedGuid = GetObfuscatedGuid();

            int length = 32;
            if (saltBytes.Length > 32)
            {
                length = saltBytes.Length;
            }

            byte[] bytes = new byte[length];

            for (int i = 0; i < bytes.Length; i++)
            {
                int x = (i % 16);
                if (i < saltBytes.Length)
                {
                    bytes[i] = (byte)(saltBytes[i] ^ obfuscatedGuid[x]);
                }
                else
                {
                    bytes[i] = obfuscatedGuid[x];
                }
            }

            return bytes;
        }

        /// <summary>
        /// One counter round of a key derivation: SHA-256 over the ECDH secret, a big-endian
        /// counter of 1 and the stretched salt, in that order. Changing the order or the counter
        /// changes every derived key. A null or empty salt is replaced by a fixed phrase, so those
        /// two cases give the same key.
        /// </summary>
        public static byte[] ComputeKdf2Secret(byte[] ecdhSecret, string kdfSalt)
        {
            if (string.IsNullOrEmpty(kdfSalt))
            {
                kdfSalt = "TheMoonIsAHarshMistressRHeinlein";
            }
            byte[] stretchedSaltBytes = StretchSalt(System.Text.Encoding.UTF8.GetBytes(kdfSalt));

            byte[] secret;

            byte[] kdfRound = new byte[] {0x00, 0x00, 0x00, 0x01}; // The '1' indicates the first round.
            byte[] forHashInput = new byte[0];

            // Everything goes in for the hash calcuation.
            forHashInput = AppendArray(forHashInput, ecdhSecret);
            forHashInput = AppendArray(forHashInput, kdfRound);
            forHashInput = AppendArray(forHashInput, stretchedSaltBytes);

            SHA256Managed sha256 = new SHA256Managed();
            secret = sha256.ComputeHash(forHashInput);

            // Drop any leading 0
            if ((secret.Length > 32) && (secret[0] == 0x00))
            {
                byte[] shortened = new byte[secret.Length - 1];
                Array.Copy(secret, 1, shortened, 0, shortened.Length);

                secret = shortened;
            }

            return secret;
        }

        public static byte[] EncryptBytes(byte[] key, byte[] dataToEncrypt)
        {
            byte[] encrypted;
            byte[] iv;
            byte[] shaKey = key;

            // the IV is taken from the hash of the key
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                byte[] keyHash = sha256.ComputeHash(key);

                iv = new byte[16];
                Array.Copy(keyHash, 0, iv, 0, 16);
            }

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
                {
                    aesAlg.BlockSize = 128; // 16 Byte IV
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7; // default Padding

                    // CreateEncryptor uses the key as given, so its length of 16, 24 or 32 bytes
                    // selects the AES key size and any other length throws.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(shaKey, iv), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                    }

                    // The output is read only after the CryptoStream has been disposed, because
                    // disposing it writes the final padded block; reading it inside the inner
                    // using would leave that block out.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Reverses EncryptBytes using BouncyCastle. The IV is again the first 16 bytes of SHA-256
        /// of the key, and PKCS7 padding is removed in DoFinal. The result always has exactly
        /// expectedLength bytes: if the plaintext is shorter, the tail stays zero, and a buffer too
        /// small for the decrypted bytes makes the cipher calls throw.
        /// </summary>
        public static byte[] DecryptBytes(byte[] key, byte[] dataToDecrypt, int expectedLength)
        {
            byte[] shaKey;

            using (SHA256Managed sha256 = new SHA256Managed())
            {
                shaKey = sha256.ComputeHash(key);
            }

            PaddedBufferedBlockCipher aes = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
            ParametersWithIV keyParamWithIV = new ParametersWithIV(new KeyParameter(key), shaKey, 0, 16);
            aes.Init(false, keyParamWithIV);

            byte[] bytes = new byte[expectedLength];
            int retLen = aes.ProcessBytes(dataToDecrypt, bytes, 0);
            retLen = retLen + aes.DoFinal(bytes, retLen);

            return bytes;
        }

        /// <summary>
        /// Parses a DER private key. A top-level sequence with more than four elements goes down
        /// the RSA branch; anything else is read as an EC private key, from which the scalar, the
        /// public key bits and the curve parameters are taken. The result is Success whenever
        /// nothing throws.
        /// </summary>
        public static PkiError ParseOpensslPrivateKey(byte[] derBytes, out byte[] privateKey, out byte[] publicKey, out string oid)
        {
            privateKey = null;
            publicKey = null;
            oid = null;

            Asn1InputStream aIn = new Asn1InputStream(derBytes);
            Asn1Sequence sequence = (Asn1Sequence)aIn.ReadObject();
            if (sequence.Count > 4)
            {
                RsaPrivateKeyStructure rsaPrivate = RsaPrivateKeyStructure.GetInstance(derBytes);
            }
            else
            {
                ECPrivateKeyStructure ec = ECPrivateKeyStructure.GetInstance(derBytes);
                // The scalar comes from a signed BigInteger, so it may start with an extra zero
                // byte.
                privateKey = ec.GetKey().ToByteArray();
                publicKey = ec.GetPublicKey().GetBytes();

                oid = ec.GetParameters().ToString();
            }

            return PkiError.Success;
        }

        /// <summary>
        /// Reads a DER key file and returns its EC scalar, rejecting any curve other than
        /// prime256v1; a key without a curve OID is not rejected.
        /// </summary>
        public static byte[] GetOpensslPrivateKey(string ecPrivDer)
        {
            byte[] privateKey;
            byte[] publicKey;
            string oid;

            ParseOpensslPrivateKey(File.ReadAllBytes(ecPrivDer), out privateKey, out publicKey, out oid);
            if (!string.IsNullOrEmpty(oid))
            {
                if (!oid.Contains("1.2.840.10045.3.1.7"))
                {
                    throw new Exception("Only prime256v1 keys are supported in first release. Found: DER '" + oid + "'");
                }
            }

            return privateKey;
        }

        /// <summary>
        /// Returns only the key bytes of the certificate's public key, e.g. the encoded point for
        /// an EC key, without the algorithm parameters.
        /// </summary>
        public static byte[] PublicKeyFromCertificate(byte[] certificateBytes)
        {
            X509Certificate2 cert = new X509Certificate2(certificateBytes);
            return cert.GetPublicKey();
        }

        /// <summary>
        /// Maps a name or a dotted OID to its OID string after upper-casing, so "sha256withecdsa"
        /// and "1.2.840.10045.4.3.2" both give SHA256_ECDSA. Spellings not listed throw, and a null
        /// input throws at ToUpper.
        /// </summary>
        public static string ParseSignatureAlgo(string signatureAlgo)
        {
            switch (signatureAlgo.ToUpper())
            {
                case VelneVik.SHA1_RSA:
                case "SHA-1WITHRSA":
                case "SHA1RSA":
                case "SHA1WITHRSA":
                    return VelneVik.SHA1_RSA;

                case VelneVik.SHA256_RSA:
                case "SHA-256WITHRSA":
                case "SHA256RSA":
                case "SHA256WITHRSA":
                    return VelneVik.SHA256_RSA;

                case VelneVik.SHA256_ECDSA:
                case "SHA256ECDSA":
                case "SHA256WITHECDSA":
                case "SHA-256WITHECDSA":
                    return VelneVik.SHA256_ECDSA;

                case VelneVik.SHA384_ECDSA:
                case "SHA384ECDSA":
                case "SHA384WITHECDSA":
                case "SHA-384WITHECDSA":
                    return VelneVik.SHA384_ECDSA;

                case VelneVik.SHA512_ECDSA:
                case "SHA512ECDSA":
                case "SHA512WITHECDSA":
                case "SHA-512WITHECDSA":
                    return VelneVik.SHA512_ECDSA;

                default:
                    throw new Exception("unknown signature: " + signatureAlgo);
            }
        }

        /// <summary>
        /// Accepts exactly the spellings that ParseSignatureAlgo accepts: true for the SHA-1 and
        /// SHA-256 RSA ones, false for the ECDSA ones, and an exception for anything else, so the
        /// two switches have to be changed together.
        /// </summary>
        public static bool IsSignatureRsa(string signatureAlgo)
        {
            switch (signatureAlgo.ToUpper())
            {
                case VelneVik.SHA1_RSA:
                case "SHA-1WITHRSA":
                case "SHA1RSA":
                case "SHA1WITHRSA":
                case VelneVik.SHA256_RSA:
                case "SHA-256WITHRSA":
                case "SHA256RSA":
                case "SHA256WITHRSA":
                    return true;
                case VelneVik.SHA256_ECDSA:
                case "SHA256ECDSA":
                case "SHA256WITHECDSA":
                case "SHA-256WITHECDSA":
                case VelneVik.SHA384_ECDSA:
                case "SHA384ECDSA":
                case "SHA384WITHECDSA":
                case "SHA-384WITHECDSA":
                case VelneVik.SHA512_ECDSA:
                case "SHA512ECDSA":
                case "SHA512WITHECDSA":
                case "SHA-512WITHECDSA":
                    return false;
                default:
                    throw new Exception("unknown signature: " + signatureAlgo);
            }
        }
    }
}

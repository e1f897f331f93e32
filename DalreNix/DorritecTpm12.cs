using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace DalreNix
{
    /// <summary>
    /// TPM 1.2 commands sent through TBS. The owner, the SRK and the keys made here all use the
    /// well-known secret of 20 zero bytes. Key blobs (TPM_KEY12) stand in for handles: a blob is
    /// loaded under the SRK whenever it is used, and flushed afterwards.
    /// </summary>
    public static class DorritecTpm12
    {
        public const uint TPM_VERSION_UNKNOWN = 0;
        public const uint TPM_VERSION_12 = 1;
        public const uint TPM_VERSION_20 = 2;

        /// <summary>TPM_KEY_BIND: a key that decrypts data bound to it (TPM_UnBind).</summary>
        public const ushort TPM_KEYUSAGE_BIND = 0x0014;

        [StructLayout(LayoutKind.Sequential)]
        public struct TPM_DEVICE_INFO
        {
            public uint structVersion;
            public uint tpmVersion;
            public uint tpmInterfaceType;
            public uint tpmImpRevision;

            public static uint size = (uint)Marshal.SizeOf(typeof(TPM_DEVICE_INFO));
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TBS_CONTEXT_PARAMS
        {
            public uint version;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TBS_CONTEXT_PARAMS2
        {
            public uint version;
            /// <summary>requestRaw 1, includeTpm12 2, includeTpm20 4.</summary>
            public uint flags;
        }

        private const ushort TagCommand = 0x00C1, TagAuth1 = 0x00C2;
        private const uint OrdOiap = 0x0A, OrdOsap = 0x0B, OrdUnBind = 0x1E, OrdCreateWrapKey = 0x1F, OrdLoadKey2 = 0x41,
            OrdGetCapability = 0x65, OrdOwnerReadInternalPub = 0x81, OrdFlushSpecific = 0xBA;
        private const uint KhSrk = 0x40000000, EtKeyHandle = 0x0001, RtKey = 0x00000001;
        private const uint CapFlag = 0x04, CapProperty = 0x05, CapFlagPermanent = 0x108, CapFlagVolatile = 0x109, CapPropOwner = 0x111;
        private static readonly byte[] WellKnownSecret = new byte[20];

        /// <summary>A TPM error, as TBS reports it: TPM_E_ERROR_MASK plus the TPM's return code.</summary>
        private class TpmError : Exception
        {
            public readonly NCryptTypes.ErrorCode Code;
            public TpmError(NCryptTypes.ErrorCode code) : base(string.Format("TPM 1.2 error 0x{0:x8}", (uint)code)) { Code = code; }
        }

        private static byte[] U16(uint v) => new[] { (byte)(v >> 8), (byte)v };

        private static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static uint ReadU32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Sends one command and returns the response; a TPM error throws.</summary>
        private static byte[] Submit(IntPtr context, ushort tag, uint ordinal, byte[] body)
        {
            byte[] command = Concat(U16(tag), U32((uint)(10 + body.Length)), U32(ordinal), body);
            var response = new byte[4096];
            int length = response.Length;
            var rc = UnsafeNativeMethods.Tbsip_Submit_Command(context, 0, 200, command, command.Length, response, ref length);
            if (rc != NCryptTypes.ErrorCode.Success)
                throw new TpmError(rc);
            uint tpmRc = ReadU32(response, 6);
            if (tpmRc != 0)
                throw new TpmError((NCryptTypes.ErrorCode)unchecked((int)((uint)NCryptTypes.ErrorCode.TpmErrorMask | tpmRc)));
            Array.Resize(ref response, length);
            return response;
        }

        /// <summary>
        /// Sends a command with one authorization: the HMAC over the ordinal and the parameters
        /// (handles excepted) and the session nonces, keyed with the session's secret. The session
        /// ends with the command. Returns the response without its trailing authorization.
        /// </summary>
        private static byte[] SubmitAuth1(IntPtr context, uint ordinal, byte[] handles, byte[] parameters, uint authHandle, byte[] nonceEven, byte[] secret)
        {
            byte[] nonceOdd = new byte[20];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonceOdd);
            byte[] continueSession = { 0 };
            byte[] paramDigest;
            using (var sha1 = SHA1.Create()) paramDigest = sha1.ComputeHash(Concat(U32(ordinal), parameters));
            byte[] pubAuth;
            using (var hmac = new HMACSHA1(secret)) pubAuth = hmac.ComputeHash(Concat(paramDigest, nonceEven, nonceOdd, continueSession));
            byte[] response = Submit(context, TagAuth1, ordinal, Concat(handles, parameters, U32(authHandle), nonceOdd, continueSession, pubAuth));
            Array.Resize(ref response, response.Length - 41);
            return response;
        }

        private static void Oiap(IntPtr context, out uint authHandle, out byte[] nonceEven)
        {
            byte[] r = Submit(context, TagCommand, OrdOiap, new byte[0]);
            authHandle = ReadU32(r, 10);
            nonceEven = r.Skip(14).Take(20).ToArray();
        }

        /// <summary>An OIAP session with the well-known secret around one command.</summary>
        private static byte[] WithOiap(IntPtr context, uint ordinal, byte[] handles, byte[] parameters)
        {
            Oiap(context, out uint authHandle, out byte[] nonceEven);
            return SubmitAuth1(context, ordinal, handles, parameters, authHandle, nonceEven, WellKnownSecret);
        }

        /// <summary>Runs work on a TBS context of its own; TPM errors come back as their codes.</summary>
        private static NCryptTypes.ErrorCode OnNewContext(Action<IntPtr> work)
        {
            var parameters = new TBS_CONTEXT_PARAMS { version = 1 };
            var rc = UnsafeNativeMethods.Tbsi_Context_Create(ref parameters, out IntPtr context);
            if (rc != NCryptTypes.ErrorCode.Success)
                return rc;
            try
            {
                work(context);
                return NCryptTypes.ErrorCode.Success;
            }
            catch (TpmError e)
            {
                HpaLogger.Debug(e.Message);
                return e.Code;
            }
            finally
            {
                UnsafeNativeMethods.Tbsip_Context_Close(context);
            }
        }

        /// <summary>
        /// TPM_CreateWrapKey under the SRK: a non-migratable 2048-bit RSA key for the usage, with
        /// OAEP encryption. keyBlob is the TPM_KEY12 blob the TPM returns.
        /// </summary>
        public static NCryptTypes.ErrorCode Tpm12CreateBoundKey(ushort keyUsage, out byte[] keyBlob)
        {
            byte[] blob = null;
            var rc = OnNewContext(context =>
            {
                byte[] nonceOddOsap = new byte[20];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonceOddOsap);
                byte[] osap = Submit(context, TagCommand, OrdOsap, Concat(U16(EtKeyHandle), U32(KhSrk), nonceOddOsap));
                uint authHandle = ReadU32(osap, 10);
                byte[] nonceEven = osap.Skip(14).Take(20).ToArray();
                byte[] nonceEvenOsap = osap.Skip(34).Take(20).ToArray();
                byte[] sharedSecret;
                using (var hmac = new HMACSHA1(WellKnownSecret)) sharedSecret = hmac.ComputeHash(Concat(nonceEvenOsap, nonceOddOsap));

                // The new key's secrets travel XORed with SHA-1(shared secret || nonceEven); both are
                // the well-known zeros, so the encrypted form is the pad itself.
                byte[] encAuth;
                using (var sha1 = SHA1.Create()) encAuth = sha1.ComputeHash(Concat(sharedSecret, nonceEven));

                byte[] keyInfo = Concat(
                    U16(0x0028), U16(0), U16(keyUsage), U32(0), new byte[] { 1 },   // TPM_KEY12, usage, flags, auth always
                    U32(1), U16(0x0003), U16(0x0001), U32(12),                     // RSA, OAEP-SHA1-MGF1, no signatures
                    U32(2048), U32(2), U32(0),                                     // 2048 bits, 2 primes, exponent 65537
                    U32(0), U32(0), U32(0));                                       // no PCR info, public key, private part
                byte[] r = SubmitAuth1(context, OrdCreateWrapKey, U32(KhSrk), Concat(encAuth, encAuth, keyInfo), authHandle, nonceEven, sharedSecret);
                blob = r.Skip(10).ToArray();
            });
            keyBlob = blob;
            return rc;
        }

        /// <summary>The RSA modulus of a TPM_KEY12 blob (its exponent is 65537).</summary>
        public static NCryptTypes.ErrorCode Tpm12GetPublicKey(byte[] keyBlob, out byte[] publicKey)
        {
            publicKey = null;
            try
            {
                int x = 11 + 4 + 2 + 2;                      // tag, fill, usage, flags, auth usage; algorithm parameters
                x += 4 + (int)ReadU32(keyBlob, x);           // algorithm parameter block
                x += 4 + (int)ReadU32(keyBlob, x);           // PCR info
                int keyLength = (int)ReadU32(keyBlob, x);
                publicKey = keyBlob.Skip(x + 4).Take(keyLength).ToArray();
                return publicKey.Length == keyLength ? NCryptTypes.ErrorCode.Success : NCryptTypes.ErrorCode.InvalidParameter;
            }
            catch (IndexOutOfRangeException)
            {
                publicKey = null;
                return NCryptTypes.ErrorCode.InvalidParameter;
            }
        }

        /// <summary>
        /// Binds data to the key in software, as TPM_UnBind expects it: TPM_BOUND_DATA (version
        /// 1.1.0.0, payload TPM_PT_BIND, the data) encrypted with RSA-OAEP, SHA-1, label "TCPA".
        /// </summary>
        public static NCryptTypes.ErrorCode Tpm12SoftwareEncryptData(byte[] publicKey, byte[] data, out byte[] encryptedData)
        {
            var rsa = new RsaKeyParameters(false, new BigInteger(1, publicKey), BigInteger.ValueOf(65537));
            var oaep = new OaepEncoding(new RsaEngine(), new Sha1Digest(), new Sha1Digest(), System.Text.Encoding.ASCII.GetBytes("TCPA"));
            oaep.Init(true, rsa);
            byte[] bound = Concat(new byte[] { 1, 1, 0, 0, 2 }, data);
            encryptedData = oaep.ProcessBlock(bound, 0, bound.Length);
            return NCryptTypes.ErrorCode.Success;
        }

        /// <summary>TPM_LoadKey2 of the blob under the SRK, TPM_UnBind of the data, then the key is flushed.</summary>
        public static NCryptTypes.ErrorCode Tpm12DecryptData(byte[] keyBlob, byte[] encryptedData, out byte[] data)
        {
            byte[] clear = null;
            var rc = OnNewContext(context =>
            {
                byte[] loaded = WithOiap(context, OrdLoadKey2, U32(KhSrk), keyBlob);
                uint keyHandle = ReadU32(loaded, 10);
                try
                {
                    byte[] r = WithOiap(context, OrdUnBind, U32(keyHandle), Concat(U32((uint)encryptedData.Length), encryptedData));
                    clear = r.Skip(14).Take((int)ReadU32(r, 10)).ToArray();
                }
                finally
                {
                    Submit(context, TagCommand, OrdFlushSpecific, Concat(U32(keyHandle), U32(RtKey)));
                }
            });
            data = clear;
            return rc;
        }

        private static NCryptTypes.ErrorCode GetCapability(IntPtr context, uint capArea, uint subCap, out byte[] result)
        {
            byte[] answer = null;
            NCryptTypes.ErrorCode rc = NCryptTypes.ErrorCode.Success;
            try
            {
                byte[] r = Submit(context, TagCommand, OrdGetCapability, Concat(U32(capArea), U32(4), U32(subCap)));
                answer = r.Skip(14).Take((int)ReadU32(r, 10)).ToArray();
            }
            catch (TpmError e)
            {
                rc = e.Code;
            }
            result = answer;
            return rc;
        }

        public static NCryptTypes.ErrorCode Tpm12GetIsOwned(IntPtr context, out bool isOwned)
        {
            var rc = GetCapability(context, CapProperty, CapPropOwner, out byte[] result);
            isOwned = result != null && result.Length > 0 && result[0] != 0;
            return rc;
        }

        /// <summary>TPM_PERMANENT_FLAGS as the TPM returns it.</summary>
        public static NCryptTypes.ErrorCode Tpm12GetPermanentFlags(IntPtr context, out byte[] permanentFlags)
            => GetCapability(context, CapFlag, CapFlagPermanent, out permanentFlags);

        /// <summary>TPM_STCLEAR_FLAGS as the TPM returns it.</summary>
        public static NCryptTypes.ErrorCode Tpm12GetVolatileFlags(IntPtr context, out byte[] volatileFlags)
            => GetCapability(context, CapFlag, CapFlagVolatile, out volatileFlags);

        /// <summary>TPM_OwnerReadInternalPub of the SRK: its TPM_PUBKEY.</summary>
        public static NCryptTypes.ErrorCode Tpm12GetPubSrk(out byte[] srkPublic)
        {
            byte[] pub = null;
            var rc = OnNewContext(context =>
            {
                pub = WithOiap(context, OrdOwnerReadInternalPub, new byte[0], U32(KhSrk)).Skip(10).ToArray();
            });
            srkPublic = pub;
            return rc;
        }
    }
}

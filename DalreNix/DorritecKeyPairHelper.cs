/*
 * Declares the shared vocabulary for key-pair and certificate work on Windows: object-identifier
 * strings, enums for certificate kinds, key types and results, CNG provider and property names,
 * flag enums, and P/Invoke signatures for CNG key storage (ncrypt.dll), crypt32 private-key
 * acquisition and TPM Base Services (tbs.dll). None of the types hold state or contain method
 * bodies. The CNG functions declared here follow the provider-key order: open a storage provider
 * by name, create or import a key, set properties while it is unfinalized, finalize it, then sign,
 * verify, encrypt or decrypt through its handle. Two parallel sets of buffer structs exist: the
 * public NCryptTypes ones carry key-derivation buffer types, while the internal Native.NCrypt ones
 * carry PKCS#12 buffer types for export and import.
 */
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
namespace DalreNix
{
    /// <summary>
    /// Every identifier sits under the private-enterprise arc 1.3.6.1.4.1 with the same enterprise
    /// number and differs only in the last arc, which runs from 1 to 20 without gaps. Each is a
    /// const string, so its value is copied into any calling assembly at build time; changing one
    /// here needs those assemblies rebuilt. Reusing a last arc for a new meaning would make old and
    /// new data indistinguishable.
    /// </summary>
    public static class AlbeRoOids
    {
        //
        // Private/Public Key Pair Info
        //
        public const string TpmPublicDeprecated = "1.3.6.1.4.1.52101.1"; // Public Key
        public const string TpmPrivateDeprecated = "1.3.6.1.4.1.52101.2"; // Private Key
        public const string TpmSrkPublicDeprecated = "1.3.6.1.4.1.52101.3"; // Birthplace Primary
        public const string DorritecUuidDeprecated = "1.3.6.1.4.1.52101.4"; // Dorritec UUID
        /// <summary>
        /// Arcs .5 to .9 are declared alongside the Deprecated arcs .1 to .4, and both sets remain
        /// public.
        /// </summary>
        public const string Tpm20EcPublic = "1.3.6.1.4.1.52101.5";
        public const string Tpm20EcPrivate = "1.3.6.1.4.1.52101.6";
        public const string Tpm20SrkPublic = "1.3.6.1.4.1.52101.7";
        public const string DorriTecUuid = "1.3.6.1.4.1.52101.8";  // UUID VALUES
        public const string Tpm12SrkPublic = "1.3.6.1.4.1.52101.9"; // Public Key Blob
        //
        // Hsm Info
        public const string HsmManufacturerId = "1.3.6.1.4.1.52101.10";
        public const string HsmModel = "1.3.6.1.4.1.52101.11";
        public const string HsmSerialNumber = "1.3.6.1.4.1.52101.12";
        public const string HsmHardwareVersion = "1.3.6.1.4.1.52101.13";
        public const string HsmFirmwareVersion = "1.3.6.1.4.1.52101.14";
        public const string HsmCkaIdBytes = "1.3.6.1.4.1.52101.15";
        public const string HsmSubjectCN = "1.3.6.1.4.1.52101.16"; // Subject CN is inserted

        //
        // Bouncy Castle Support
        //
        public const string BcEcPublic = "1.3.6.1.4.1.52101.17";
        public const string BcEcPrivate = "1.3.6.1.4.1.52101.18";
        //
        // TPM Wrapped Private Keys
        //
        public const string TpmWrapPublic = "1.3.6.1.4.1.52101.19";
        public const string TpmWrapPrivate = "1.3.6.1.4.1.52101.20";
    }

    /// <summary>
    /// The explicit values keep each member's number fixed even if members are reordered. Invalid
    /// is 0, so default(HpaCertType) and any unset field read as Invalid.
    /// </summary>
    public enum HpaCertType
    {
        Invalid = 0,
        DorriTec = 1,
        PSV7000_TPM12 = 2,
        PSV = 3,
        HostProvisioning = 4,
        TemplateSigner_Win = 5,
        TemplateSigner = 6,
        DorritecHsm = 7,
        DorritecGroup = 8,
        DeviceSample = 9,
    }
    /// <summary>
    /// EC_P256 is 0, so an unset SKeyType field defaults to the elliptic-curve choice rather than
    /// to an RSA size.
    /// </summary>
    public enum SKeyType
    {
        EC_P256 = 0,
        RSA_1024 = 1,
        RSA_2048 = 2,
    }
    /// <summary>
    /// Members take implicit sequential values starting at 0, as the trailing comments record.
    /// Inserting or removing a member anywhere other than after Failed renumbers every later member
    /// and leaves those comments wrong. Unknown is the default value and Success is 1, not 0, so a
    /// zero result is not success.
    /// </summary>
    public enum PkiError
    {
        Unknown,                            //0
        Success,                            //1
        BadEphemeralKeyPair,                //2
        NullOrEmptySourceCertificate,       //3
        NullOrEmptyCertificatePassword,     //4
        NullOrEmptyPrivateKeyPassword,      //5
        BadPrivateKeyPasswordExtraction,    //6
        NullOrEmptyTargetCertificatePassword,//7
        BadSourceKeyPair,                   //8
        OverflowedDerSignatureOffsetSpace,  //9
        BadSignatureCreatedOnNewDsxFile,    //10
        ExceptionCreatingDsxFile,           //11
        BadPathOrMissingInputFile,          //12
        EmptyOrCorruptedDsxInputFile,       //13
        ErrorParsingDsxTlv,                 //14
        InternalVersionMismatch,            //15
        InvalidEndTime,                     //16
        FailedDsxSignatureVerification,     //17
        UnknownDsxTlvTag,                   //18
        ExceptionParsingDsxFile,            //19
        NullDsxObjectParamInDsxReport,      //20
        ExceptionInDsxReport,               //21
        NullOrEmptyPrivateKeyPath,          //22
        BadPathOrMissingPrivateKeyFile,     //23
        NullOrEmptyInputFilePath,           //24
        NullOrEmptyOutputFilePath,          //25
        ErrorCreatingOutputFile,            //26
        BadDecrptionPrivateKey,             //27
        FailedDataHashCheck,                //28
        FailedGuidHashCheck,                //29
        ExceptionDecrptingDsxFile,          //30
        InvalidPublicKeyLength,             //31
        ExceptionRetrievingCertificate,     //32
        FileNotFound,                       //33
        UnknownPublicKeyFileExtension,      //34
        UnknownPrivateKeyFileExtension,     //35
        ExceptionDecodingPublicKey,         //36
        ExceptionDecodingPrivateKey,        //37
        MissingPrivateKeyInPemFile,         //38
        SignDataFailed,                     //39
        PasswordRequired,                   //40
        ErrorParsingPfxData,                //41
        InvalidCertificateChain,            //42
        DorritecCertNotFound,                //43
        FailedTpmVerificaton,               //44
        TpmCertCannotHavePrivateKey,        //45
        DorritecHsmCertNameIsInvalid,        //46
        HsmObjectNotFound,                  //47
        InvalidSerialNumber,                //48
        InvalidCharInSubject,               //49
        ExistingGroupMembershipDetected,    //50
        Failed,                             //51
    }
    /// <summary>
    /// Microsoft Software Key Storage Provider and Microsoft Platform Crypto Provider are CNG key
    /// storage provider names for the pszProviderName argument of NCryptOpenStorageProvider. The
    /// Platform provider holds keys in the TPM. Microsoft Primitive Provider names a BCrypt
    /// primitive provider instead.
    /// </summary>
    public static class ProviderName
    {
        public const string MicrosoftPrimitiveProvider = "Microsoft Primitive Provider";
        public const string MicrosoftSoftwareProvider = "Microsoft Software Key Storage Provider";
        public const string MicrosoftPlatformProvider = "Microsoft Platform Crypto Provider";
    }
    public static class NCryptTypes
    {
        /// <summary>
        /// The values are the raw status codes, and the ncrypt.dll and tbs.dll declarations below
        /// return this enum directly. Codes with the high bit set exceed int.MaxValue, so they are
        /// written as unchecked casts that reinterpret the bit pattern; for example, 0x80090016
        /// becomes -2146893802.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0x00000000,        // ERROR_SUCCESS
            AuthWarning = unchecked((int)0x80280862),
            BadSignature = unchecked((int)0x80090006), // NTE_BAD_SIGNATURE
            NotFound = unchecked((int)0x80090011), // NTE_NOT_FOUND
            KeyDoesNotExist = unchecked((int)0x80090016), // NTE_BAD_KEYSET
            NoMoreItems = unchecked((int)0x8009002A), // NTE_NO_MORE_ITEMS
            /// <summary>
            /// AuthWarning, TpmDisabledCmd and this mask share the high word 0x8028 that marks
            /// TPM-originated codes.
            /// </summary>
            TpmErrorMask = unchecked((int)0x80280000), // TPM_E_ERROR_MASK
            TpmDisabledCmd = unchecked((int)0x80280008), // TPM_E_DISABLED_CMD
            InternalError = unchecked((int)0x80284001), // TBS_E_INTERNAL_ERROR
            InvalidOutputPointer = unchecked((int)0x80284003), // TBS_E_INVALID_OUTPUT_POINTER
            InsufficientBuffer = unchecked((int)0x80284005), // TBS_E_INSUFFICIENT_BUFFER
            NotSupported = unchecked((int)0x80070032),
            InvalidParameter = unchecked((int)0x80070057), // E_INVALIDARG
            MessageTooLong = unchecked((int)0x800710F0),
            /// <summary>
            /// BufferTooSmall and ObjectNameNotFound have the 0xC0000000 severity form of NTSTATUS
            /// values, not the 0x8xxxxxxx HRESULT form of the members above.
            /// </summary>
            BufferTooSmall = unchecked((int)0xC0000023),
            ObjectNameNotFound = unchecked((int)0xC0000034),
        }
        /// <summary>
        /// These are usage bits for the Key Usage property. AllUsages sets all 24 low bits, a
        /// superset of the three named bits, 0x1 | 0x2 | 0x4 = 0x7.
        /// </summary>
        [Flags]
        public enum CngKeyUsages
        {
            None = 0,
            Decryption = 0x00000001,    // NCRYPT_ALLOW_DECRYPT_FLAG
            Signing = 0x00000002,    // NCRYPT_ALLOW_SIGNING_FLAG
            KeyAgreement = 0x00000004,    // NCRYPT_ALLOW_KEY_AGREEMENT_FLAG
            AllUsages = 0x00FFFFFF,
        }
        /// <summary>
        /// Bits combine by OR; for example, AllowExport | AllowPlaintextExport gives 0x3 for the
        /// Export Policy property.
        /// </summary>
        [Flags]
        public enum CngExportPolicies
        {
            None = 0,
            AllowExport = 0x00000001,    // NCRYPT_ALLOW_EXPORT_FLAG
            AllowPlaintextExport = 0x00000002,    // NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG
            AllowArchiving = 0x00000004,    // NCRYPT_ALLOW_ARCHIVING_FLAG
            AllowPlaintextArchiving = 0x00000008,    // NCRYPT_ALLOW_PLAINTEXT_ARCHIVING_FLAG
        }
        [Flags]
        public enum CngKeyCreationOptions
        {
            /// <summary>
            /// With None, the key goes to the current user's store, and an existing key with the
            /// same name is not replaced.
            /// </summary>
            None = 0,   // equivalent to flag=0
            MachineKey = 0x00000020,    // NCRYPT_MACHINE_KEY_FLAG
            OverwriteExistingKey = 0x00000080,    // NCRYPT_OVERWRITE_KEY_FLAG    
        }
        [Flags]
        public enum CngKeyOpenOptions
        {
            None = 0,
            /// <summary>
            /// UserKey has the same value, 0, as None, so it means only that MachineKey is absent;
            /// HasFlag(UserKey) is true for every value.
            /// </summary>
            UserKey = 0,
            MachineKey = 0x00000020,    // NCRYPT_MACHINE_KEY_FLAG    
            Silent = 0x00000040,    // NCRYPT_SILENT_FLAG
        }
        [Flags]
        public enum CngKeyTypes
        {
            None = 0,
            MachineKey = 0x00000020,    // NCRYPT_MACHINE_KEY_FLAG    
        }
        [Flags]
        public enum CngPropertyOptions
        {
            None = 0,
            /// <summary>
            /// Persist is the top bit, 0x80000000, hence the unchecked cast. The setters below take
            /// this enum, while the NCryptGetProperty overloads name the unqualified
            /// CngPropertyOptions, which resolves to
            /// System.Security.Cryptography.CngPropertyOptions with the same member values.
            /// </summary>
            Persist = unchecked((int)0x80000000),    // NCRYPT_PERSIST_FLAG
            CustomProperty = 0x40000000,    // NCRYPT_PERSIST_ONLY_FLAG

        }
        /// <summary>
        /// Sequential layout mirrors the native descriptor so it can be passed by reference.
        /// pBuffers must point to unmanaged memory holding cBuffers consecutive NCryptBuffer
        /// structs, and each pvBuffer must stay valid until the native call returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NCryptBufferDesc
        {
            public int ulVersion;
            public int cBuffers;  // # of buffers in array
            public IntPtr pBuffers; //NCryptBuffer []
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct NCryptBuffer
        {
            public int cbBuffer;   // Length of buffer, in bytes
            public BufferType BufferType; // Buffer type
            public IntPtr pvBuffer; // Pointer to buffer
        }
        /// <summary>
        /// These codes tag key-derivation parameter buffers. The internal Native.NCrypt.BufferType
        /// reuses the same struct shape with PKCS#12 codes, so the two enums are not
        /// interchangeable.
        /// </summary>
        public enum BufferType
        {
            KdfHashAlgorithm = 0x00000000, // NCRYPTBUFFER_KDF_HASH_ALGORITHM
            KdfSecretPrepend = 0x00000001, // NCRYPTBUFFER_KDF_SECRET_PREPEND
            KdfSecretAppend = 0x00000002, // NCRYPTBUFFER_KDF_SECRET_APPEND
            KdfHmacKey = 0x00000003, // NCRYPTBUFFER_KDF_HMAC_KEY
            KdfTlsLabel = 0x00000004, // NCRYPTBUFFER_KDF_TLS_LABEL
            KdfTlsSeed = 0x00000005, // NCRYPTBUFFER_KDF_TLS_SEED
        }
        // See: https://msdn.microsoft.com/en-us/library/windows/desktop/aa376210(v=vs.85).aspx
        //
        // Specifies the encrypting or signing property of a CNG key
        //
        public static class KeyPropertyName
        {
            /// <summary>
            /// The provider matches these exact strings as CNG property names. A misspelling or a
            /// change of case compiles but fails only at the native call.
            /// </summary>
            public const string ExportPolicy = "Export Policy";
            public const string Length = "Length";
            public const string Algorithm = "Algorithm Name";
            public const string AlgorithmGroup = "Algorithm Group";
            public const string KeyType = "Key Type";
            public const string KeyUsage = "Key Usage";
            public const string Name = "Name";
            public const string UseContext = "Use Context";
            public const string ParentWindowHandle = "HWND Handle";
            public const string UniqueName = "Unique Name";
            public const string PublicKeyLength = "PublicKeyLength";
            public const string ProviderHandle = "Provider Handle";
        }
        /// <summary>
        /// The enum is not marked [Flags], yet each value is a separate bit and the bits combine by
        /// OR for the dwFlags of CryptAcquireCertificatePrivateKey. The mask 0x00070000 is exactly
        /// ALLOW 0x10000 | PREFER 0x20000 | ONLY 0x40000.
        /// </summary>
        public enum CryptAcquireFlags
        {
            CRYPT_ACQUIRE_CACHE_FLAG = 0x00000001,
            CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002,
            CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004,
            CRYPT_ACQUIRE_NO_HEALING = 0x00000008,
            CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040,
            CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG = 0x00000080,
            CRYPT_ACQUIRE_NCRYPT_KEY_FLAGS_MASK = 0x00070000,
            CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x00010000,
            CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 0x00020000,
            /// <summary>
            /// This equals Native.Crypt32.AcquireCertificateOptions.AcquireOnlyNCryptKeys, 0x40000.
            /// </summary>
            CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 0x00040000
        }
        public enum CryptKeySpec
        {
            /// <summary>
            /// 0xFFFFFFFF reads as -1 in an int. A key-spec output with this value means the
            /// acquired handle is a CNG key handle rather than a legacy CryptoAPI provider.
            /// </summary>
            CERT_NCRYPT_KEY_SPEC = unchecked((int)0xFFFFFFFF),
        }
    }
    internal static class Native
    {
        internal static class Crypt32
        {
            internal enum AcquireCertificateOptions
            {
                None = 0,
                AcquireOnlyNCryptKeys = 0x40000, // CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG
            }
            /// <summary>
            /// pCertificate is a native certificate context pointer such as
            /// X509Certificate2.Handle. With AcquireOnlyNCryptKeys, the key comes back as an NCrypt
            /// handle, and bCallerFreeProviderOrNcryptKey reports whether the caller owns it.
            /// SetLastError lets Marshal.GetLastWin32Error give the reason when this returns false.
            /// </summary>
            [DllImport("CRYPT32.DLL", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true)]
            internal static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCertificate, AcquireCertificateOptions dwFlags, IntPtr pvReserved, out SafeNCryptKeyHandle phSafeNCryptKeyHandleOrNCryptKey, out int dwKeySpec, out bool bCallerFreeProviderOrNcryptKey);
        }
        internal static class NCrypt
        {
            /// <summary>
            /// This has the same layout as the public NCryptTypes descriptor but pairs with the
            /// PKCS#12 BufferType below for the export and import calls in this class.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct NCryptBufferDesc
            {
                public int ulVersion;
                public int cBuffers;  // # of buffers in array
                public IntPtr pBuffers; //NCryptBuffer[]
            }
            [StructLayout(LayoutKind.Sequential)]
            internal struct NCryptBuffer
            {
                public int cbBuffer;   // Length of buffer, in bytes
                public BufferType BufferType; // Buffer type
                public IntPtr pvBuffer; // Pointer to buffer
            }
            /// <summary>
            /// These tag the buffers of a PKCS#8 export or import parameter list: the encryption
            /// algorithm OID, its parameters such as PbeParams, the key name, and the password.
            /// </summary>
            internal enum BufferType
            {
                PkcsAlgoOid = 0x29,
                PkcsAlgParam = 0x2A,
                PkcsName = 0x2D,
                PkcsSecret = 0x2E,
            }
            /// <summary>
            /// Two ints occupy 8 bytes, iterations first and then cbSale, and form the head of
            /// PbeParams.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct CryptPkcs12PbeParams
            {
                internal int iterations;
                internal int cbSale;
            }

#pragma warning disable 169
            /// <summary>
            /// The struct lays out the parameter pair followed by an inline 8-byte salt, 8 + 8 = 16
            /// bytes in all, so it can be handed over as one contiguous PkcsAlgParam buffer. The
            /// fixed buffer is what makes the struct unsafe.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal unsafe struct PbeParams
            {
                internal const int saltSize = 8;

                internal CryptPkcs12PbeParams Params;

                internal fixed byte salt[saltSize];
            }
#pragma warning restore 169
            /// <summary>
            /// NcryptDoNotFinalizeFlag leaves an imported key unfinalized, so properties such as
            /// Export Policy can be set before NCryptFinalizeKey completes it. The key cannot be
            /// used until that call succeeds.
            /// </summary>
            internal enum NCryptImportFlags
            {
                None = 0,
                NcryptMachineKeyFlag = 0x00000020,
                NcryptOverwriteKeyFlag = 0x00000080,
                NcryptDoNotFinalizeFlag = 0x00000400
            }

            /// <summary>
            /// The status comes back as a raw int, not as ErrorCode. Calling with pbOutBytes null
            /// and cbOutputBytes 0 gives only the needed size in pcbResult; a second call with an
            /// array of that size receives the blob. pParameterList carries the PKCS#12 buffers
            /// above.
            /// </summary>
            [DllImport("NCRYPT.DLL", CharSet = CharSet.Unicode)]
            internal static extern int NCryptExportKey(SafeNCryptHandle hSafeKey, IntPtr hExportKey, [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType, ref NCryptBufferDesc pParameterList, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutBytes, int cbOutputBytes, out int pcbResult, int dwFlags);

            /// <summary>
            /// pbData is a raw pointer, so the caller must keep the blob pinned or in unmanaged
            /// memory for the whole call, with cbData as its byte length.
            /// </summary>
            [DllImport("NCRYPT.DLL", CharSet = CharSet.Unicode)]
            internal static extern int NCryptImportKey(SafeNCryptProviderHandle safeProviderHandle, IntPtr hImportKey, [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType, ref NCryptBufferDesc pParameterList, out SafeNCryptKeyHandle phKey, IntPtr pbData, int cbData, NCryptImportFlags dwFlags);
            [DllImport("NCRYPT.DLL", CharSet = CharSet.Unicode)]
            internal static extern int NCryptFinalizeKey(SafeNCryptKeyHandle hKey, int dwFlags);
        }
    }
    /// <summary>
    /// Every signature here except CryptAcquireCertificatePrivateKey returns NCryptTypes.ErrorCode,
    /// so callers compare against named members. None set SetLastError, so the return value is the
    /// only error report.
    /// </summary>
    public static class UnsafeNativeMethods
    {
        /// <summary>
        /// Size must be the byte size of the TPM_DEVICE_INFO struct, for example from
        /// Marshal.SizeOf, so TBS knows how much it may fill.
        /// </summary>
        [DllImport("tbs.dll")]
        [SecurityCritical(SecurityCriticalScope.Everything)]
        [SuppressUnmanagedCodeSecurity]
        public static extern NCryptTypes.ErrorCode Tbsi_GetDeviceInfo(
            UInt32 Size,
            out DorritecTpm12.TPM_DEVICE_INFO pInfo
            );
        /// <summary>
        /// Two overloads choose between TBS_CONTEXT_PARAMS and TBS_CONTEXT_PARAMS2 by argument
        /// type. phContext is a raw IntPtr, not released automatically, so it must be passed to
        /// Tbsip_Context_Close when finished.
        /// </summary>
        [DllImport("tbs.dll")]
        public static extern NCryptTypes.ErrorCode Tbsi_Context_Create(
            ref DorritecTpm12.TBS_CONTEXT_PARAMS pContext,
            out IntPtr phContext
            );
        [DllImport("tbs.dll")]
        public static extern NCryptTypes.ErrorCode Tbsi_Context_Create(
            ref DorritecTpm12.TBS_CONTEXT_PARAMS2 pContext,
            out IntPtr phContext
            );
        [DllImport("tbs.dll")]
        public static extern NCryptTypes.ErrorCode Tbsip_Context_Close(
            IntPtr hContext);

        /// <summary>
        /// pcbResult is in and out: on entry it holds the capacity of pabResult, and on return it
        /// holds the bytes written. pabResult must therefore be allocated before the call, and only
        /// its first pcbResult bytes are meaningful. cbCommand is the length of pabCommand.
        /// </summary>
        [DllImport("tbs.dll")]
        public static extern NCryptTypes.ErrorCode Tbsip_Submit_Command(
            IntPtr hContext,
            UInt32 Locality,
            UInt32 Priority,
            [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pabCommand,
            Int32 cbCommand,
            [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pabResult,
            ref Int32 pcbResult);

        /// <summary>
        /// This is the same native entry point as Native.Crypt32.CryptAcquireCertificatePrivateKey,
        /// but with ref parameters and a plain int flag word that takes CryptAcquireFlags values.
        /// pdwKeySpec comes back as CERT_NCRYPT_KEY_SPEC for CNG keys.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            int dwFlags,
            IntPtr pvReserved,
            ref SafeNCryptKeyHandle phCryptProv,
            ref UInt32 pdwKeySpec,
            ref bool pfCallerFreeProv
            );

        /// <summary>
        /// The key is created under pszKeyName in the opened provider; a null name makes an
        /// ephemeral key. It stays unfinalized until NCryptFinalizeKey succeeds, which leaves a
        /// window to set Length, Export Policy or Key Usage with NCryptSetProperty.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptCreatePersistedKey(
               SafeNCryptProviderHandle hProvider,
            out SafeNCryptKeyHandle phKey,
               string pszAlgId,
               string pszKeyName,
               int dwLegacyKeySpec,
               NCryptTypes.CngKeyCreationOptions dwFlags
            );

        /// <summary>
        /// This removes the persisted key from the provider's storage, not just the open handle.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptDeleteKey(
            SafeNCryptKeyHandle hKey,
            int flags);

        /// <summary>
        /// Export uses the same two-call sizing: pass a null pbOutput with cbOutput 0 to learn the
        /// size, then call again with that size. pParameterList is IntPtr.Zero when there are no
        /// parameters.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptExportKey(
            SafeNCryptKeyHandle hKey,
            IntPtr hExportKey,
            string pszBlobType,
            IntPtr pParameterList,
            [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            int dwFlags);

        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptFinalizeKey(
            SafeNCryptKeyHandle hKey,
            int dwFlags);

        /// <summary>
        /// The three overloads differ only in how the output arrives: a byte array for arbitrary
        /// values, a ref Int32 for four-byte values such as Length with cbOutput 4, and an out
        /// IntPtr for pointer-sized values such as Provider Handle with cbOutput IntPtr.Size.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptGetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptGetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            ref Int32 pbOutput,
            int cbOutput,
            out int pcbResult,
            CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public static extern NCryptTypes.ErrorCode NCryptGetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            out IntPtr pbOutput,
            int cbOutput,
            out int pcbResult,
            CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptImportKey(
            SafeNCryptProviderHandle hProvider,
            IntPtr hImportKey,
            string pszBlobType,
            IntPtr pParameterList,
            out SafeNCryptKeyHandle phKey,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbData,
            int cbData,
            int dwFlags);


        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptOpenKey(
            SafeNCryptProviderHandle hProvider,
            out SafeNCryptKeyHandle phKey,
            string pszKeyName,
            int dwLegacyKeySpec,
            CngKeyOpenOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptOpenStorageProvider(
            out SafeNCryptProviderHandle phProvider,
            string pszProviderName,
            int dwFlags);

        /// <summary>
        /// cbInput is always a byte count. For the string overload the text is marshaled as UTF-16,
        /// so a three-character value with its terminator is 8 bytes.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptSetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbInput,
            int cbInput,
            NCryptTypes.CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptSetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            string pbInput,
            int cbInput,
            NCryptTypes.CngPropertyOptions dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern NCryptTypes.ErrorCode NCryptSetProperty(
            SafeNCryptHandle hObject,
            string pszProperty,
            IntPtr pbInput,
            int cbInput,
            NCryptTypes.CngPropertyOptions dwFlags);

        /// <summary>
        /// pbHashValue is an already computed hash, not the message. pPaddingInfo IntPtr.Zero suits
        /// keys that need no padding struct, such as ECDSA keys. A null pbSignature with
        /// cbSignature 0 returns only the required signature size in pcbResult.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptSignHash(
            SafeNCryptKeyHandle hKey,
            IntPtr pPaddingInfo,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbHashValue,
            int cbHashValue,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbSignature,
            int cbSignature,
            out int pcbResult,
            int dwFlags);

        /// <summary>
        /// The outcome is a status, not a bool: Success means the signature matched, and a code
        /// such as BadSignature means it did not.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptVerifySignature(
            SafeNCryptKeyHandle hKey,
            IntPtr pPaddingInfo,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbHashValue,
            int cbHashValue,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] pbSignature,
            int cbSignature,
            int dwFlags);

        /// <summary>
        /// EntryPoint maps this name onto the native NCryptSignHash and types the padding slot as a
        /// reference to a PKCS#1 padding struct that names the hash algorithm. dwFlags must request
        /// PKCS#1 padding for the provider to read that struct.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptSignHash")]
        public static extern NCryptTypes.ErrorCode NCryptSignHash_PKCS1(
                SafeNCryptKeyHandle hKey,
                [In] ref BCryptTypes.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
                [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbHashValue,
                int cbHashValue,
                [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
                int cbSignature,
                out int pcbResult,
                BCryptTypes.AsymmetricPaddingMode dwFlags);

        /// <summary>
        /// This is the verifying counterpart of NCryptSignHash_PKCS1, mapped to the native
        /// NCryptVerifySignature with the same typed padding reference.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptVerifySignature")]
        public static extern NCryptTypes.ErrorCode NCryptVerifySignature_PKCS1(
            SafeNCryptKeyHandle hKey,
            [In] ref BCryptTypes.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbHashValue,
            int cbHashValue,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
            int cbSignature,
            BCryptTypes.AsymmetricPaddingMode dwFlags);

        /// <summary>
        /// Decryption uses the same two-call sizing as signing. pcbResult reports the bytes
        /// actually written, which can be fewer than cbOutput, so the output must be trimmed to
        /// pcbResult.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptDecrypt(
            SafeNCryptKeyHandle hKey,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
            int cbInput,
            [In] IntPtr pvPaddingZero,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            BCryptTypes.AsymmetricPaddingMode dwFlags);

        [DllImport("ncrypt.dll")]
        public static extern NCryptTypes.ErrorCode NCryptEncrypt(
             SafeNCryptKeyHandle hKey,
             [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
             int cbInput,
             IntPtr pvPaddingZero,
             [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
             int cbOutput,
             out int pcbResult,
             BCryptTypes.AsymmetricPaddingMode dwFlags);

        /// <summary>
        /// This is the same native NCryptDecrypt under another name, so the padding slot can take a
        /// PKCS#1 struct by reference instead of a raw pointer; dwFlags selects how the provider
        /// reads it.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptDecrypt")]
        public static extern NCryptTypes.ErrorCode NCryptDecrypt_PKCS1(
            SafeNCryptKeyHandle hKey,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
            int cbInput,
            [In] ref BCryptTypes.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            BCryptTypes.AsymmetricPaddingMode dwFlags);

        /// <summary>
        /// This is the encrypting counterpart, mapped to the native NCryptEncrypt with the padding
        /// struct passed by reference.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
        public static extern NCryptTypes.ErrorCode NCryptEncrypt_PKCS1(
             SafeNCryptKeyHandle hKey,
             [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
             int cbInput,
             [In] ref BCryptTypes.BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
             [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
             int cbOutput,
             out int pcbResult,
             BCryptTypes.AsymmetricPaddingMode dwFlags);
    }
}

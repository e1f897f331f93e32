using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Tpm2Lib;
// ReSharper disable NotAccessedField.Global

namespace DalreNix
{
    /// <summary>
    /// Use the TPM to generate its own public/private wrapping keys.
    /// TPM1.2 allows creation of wrapping key.
    /// TPM2.x requires applications to import a software key.
    /// </summary>
	public class TpmHelper
    {
        /// <summary>
        /// Cached for the process lifetime. TpmInit fills it, and GetSrkPublicKey switches on it,
        /// so that method returns null until TpmInit has run.
        /// </summary>
        private static uint _tpmVersion = DorritecTpm12.TPM_VERSION_UNKNOWN;
        /// <summary>
        /// Set only after the version has been read and accepted, so a failed probe is retried on
        /// the next TpmInit call.
        /// </summary>
        private static bool _tpmInitialized = false;

        /// <summary>
        /// Replaced by the out arguments in Tpm20DorritecCsr, so these hold X and Y of the last TPM
        /// 2.0 key created. They are shared static state across all callers.
        /// </summary>
        public static byte[] EcPubBytesX = new byte[32];
        public static byte[] EcPubBytesY = new byte[32];

        public static byte[] CsrCertBytes = new byte[0];
        /// <summary>
        /// r and s of the last TPM signature over a delay-signed CSR; each Tpm20DorritecCsr run
        /// overwrites them.
        /// </summary>
        public static byte[] SignatureR = new byte[0];
        public static byte[] SignatureS = new byte[0];

        // @formatter:off
        public static TpmPublic CreatePublic;

        public static TpmPrivate CreatePrivate;

        public static byte[] SrkPublic;
        // @formatter:on

        //***************************************************
        //** TPM CSR Generation
        //***************************************************
        #region TPM CSR Generation
        public static int TpmInit()
        {
            // Returns the TPM version; callers treat 1 as TPM 1.2 and 2 as TPM 2.0. Throws if TBS
            // cannot report device info or reports any other version. After the first success the
            // cached value is returned without calling TBS again.
            HpaLogger.Debug("Call Tbsi_GetDeviceInfo");

            NCryptTypes.ErrorCode errorCode = NCryptTypes.ErrorCode.Success;

            if (_tpmInitialized)
            {
                // Return previously determined TPM version
                return (int)_tpmVersion;
            }

            var info = new DorritecTpm12.TPM_DEVICE_INFO();
            errorCode = UnsafeNativeMethods.Tbsi_GetDeviceInfo(DorritecTpm12.TPM_DEVICE_INFO.size, out info);
            if (errorCode != NCryptTypes.ErrorCode.Success)
            {
                throw new Exception(string.Format("Tbsi_GetDeviceInfo FAILED - errorCode: {0}", errorCode));
            }
            else
            {
                _tpmVersion = info.tpmVersion;
            }

            // Only TPM 1.2 and TPM 2.0 supported
            if (_tpmVersion != DorritecTpm12.TPM_VERSION_12 && _tpmVersion != DorritecTpm12.TPM_VERSION_20)
            {
                throw new Exception(string.Format("ERROR: Unknown TPM version - errorCode: {0}", errorCode));
            }
            // Reached only when both checks above have passed.
            _tpmInitialized = true;

            return (int)_tpmVersion;
        }

        // Generates a public and private key and CSR
        // The TPM holds the private key of both
        public static void GenerateTpmKey(byte[] DorritecUuid, string CsrPathname, string commonName)
        {
            // Every failure is logged here and not rethrown, including a missing "#9999" marker.
            // The bool from the CSR routines is dropped, so callers learn of a failure only
            // through the log.
            try
            {
                int tpmVersion = TpmInit();

                // The "#9999" marker is stripped only for the file name and stays in the CSR
                // subject. Example: CsrPathname "C:\out\" and commonName "DorritecCert#9999" give
                // "C:\out\DorritecCert.", and the TPM 2.0 routines then write
                // "C:\out\DorritecCert.tpm20.csr.der".
                if (!commonName.Contains("#9999"))
                {
                    throw new Exception("CommonName must contain #9999");
                }

                // Update path with serial number
                string hsmCsrPathname = CsrPathname + commonName.Replace("#9999", "") + ".";

                switch (tpmVersion)
                {
                    case 1:
                        Tpm12GenerateCsr(DorritecUuid, hsmCsrPathname, commonName);
                        break;

                    case 2:
                        // Any "PSV" in the common name selects the sealed software key flow.
                        // Otherwise the key pair is created inside the TPM.
                        if (commonName.Contains("PSV"))
                        {
                            Tpm20PsvCsr(DorritecUuid, hsmCsrPathname, commonName);
                        }
                        else
                        {
                            Tpm20DorritecCsr(DorritecUuid, hsmCsrPathname, commonName);
                        }
                        break;

                    default:
                        throw new Exception(string.Format("Unknown TPM type, version {0}", tpmVersion));
                }
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
            }
        }


        // Creates a TPM 1.2 CSR in DER format
        // Stores the private key of a ECDSA keypair in the TPM
        public static bool Tpm12GenerateCsr(byte[] DorritecUuid, string CsrPathname, string commonName)
        {
            // Stays true unless an exception is caught; the closing debug message names the path
            // whether or not a file was written.
            bool returnCode = true;
            var filePath = CsrPathname + "tpm12.csr.der";

            try
            {
                byte[] hKey;
                byte[] ecPrivateKey;
                byte[] tpmWrapPublic;

                // hKey is stored in the certificate data as TpmWrapPrivate, and VerifyTpm12 later
                // passes that same value to Tpm12DecryptData. It must therefore be something this
                // TPM can use to decrypt.
                DorritecTpm12.Tpm12CreateBoundKey(DorritecTpm12.TPM_KEYUSAGE_BIND, out hKey); // TPM key used to bind other objects

                DorritecTpm12.Tpm12GetPublicKey(hKey, out tpmWrapPublic);                // TPM public key

                // The EC key pair is generated in software. Only the copy encrypted to the TPM
                // bind key goes into the certificate data.
                VelneVik.EcKeyPairGeneration(out var bcEcPublic, out ecPrivateKey, "prime256v1"); // BouncyCastle Ec generated keypair

                // Encrypted in software with the TPM bind public key, so recovering the key needs
                // the TPM that holds the bind key.
                DorritecTpm12.Tpm12SoftwareEncryptData(tpmWrapPublic, ecPrivateKey, out var tpm12EcPrivate); // Private key of ECDSA keypair wrapped by TPM Bound Key.

                // Test TPM decryption using wrapped Bound Key on the 'private' Ec key.
                DorritecTpm12.Tpm12DecryptData(hKey, tpm12EcPrivate, out var ecPrivateKeyTest);
                // Round-trip check before any CSR is written. Without it a TPM that cannot decrypt
                // its own blob would yield a certificate that later fails VerifyTpm12.
                if (!Arrays.AreEqual(ecPrivateKey, ecPrivateKeyTest))
                {
                    throw new Exception("Error verifying TPM 1.2 decryption.");
                }

                // Depends on _tpmVersion from TpmInit. If TpmInit has not run, no case matches and
                // srkPublicKey stays null.
                GetSrkPublicKey(out var srkPublicKey);

                // Use BouncyCastle to create the Ec CSR
                var subjectName =
                    "C=US, ST=Washington, L=Redmond, O=Data I/O Corporation, OU=Data I/O Certificate Authority, CN=" +
                    commonName;
                Pkcs10CertificationRequest myCsr;

                // VerifyTpm and GetEcPrivateKeyFromTpm expect to read these back from the issued
                // certificate's extensions (see ParseDorritecCert). The SRK ties the certificate to
                // this TPM, and the encrypted key lets the TPM prove possession.
                var tpmCertExt = new TpmCertExtData
                {
                    BcEcPublic = bcEcPublic,
                    BcEcPrivate = tpm12EcPrivate,
                    DorriTecUuid = DorritecUuid,
                    Tpm12SrkPublic = srkPublicKey,
                    TpmWrapPublic = tpmWrapPublic,
                    TpmWrapPrivate = hKey
                };

                // The clear EC private key signs the CSR. The certificate data carries only the
                // TPM-encrypted copy.
                var csrCertBytes = BCHelper.CreateAlbeRoCsr(bcEcPublic, ecPrivateKey, subjectName, tpmCertExt, out myCsr);

                File.WriteAllBytes(filePath, csrCertBytes);
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                returnCode = false;
            }

            HpaLogger.Debug("TPM 1.2 CSR generated, written to: " + filePath);

            return returnCode;
        }

        // Creates a Dorritec TPM 2.0 PSV CSR in DER format
        // Stores the private key of a ECDSA keypair in the TPM
        public static bool Tpm20PsvCsr(byte[] DorritecUuid, string CsrPathname, string commonName)
        {
            bool returnCode = true;
            var filePath = CsrPathname + "tpm20.csr.der";
            Tpm2 tpm20 = null;

            try
            {
                // This connection serves only the SRK read and is released by DeleteTpm2 before
                // the CSR is built, or in the catch below when a step before that throws. SealData
                // and UnsealData do not take it.
                tpm20 = DorritecTpm20.CreateTpm2();

                // Use Bouncy Castle to create the ECDSA key
                VelneVik.EcKeyPairGeneration(out var ecPublicKey, out var ecPrivateKey, "prime256v1");

                // Verify TPM generated *Private key* decrypts back to the same value
                DorritecTpm20.SealData(ecPrivateKey, out var sealedData);
                // Unsealing must return exactly the bytes just sealed. Otherwise stop before a
                // certificate is requested for a blob this TPM cannot open.
                DorritecTpm20.UnsealData(sealedData, out var unsealTest);
                if (!Arrays.AreEqual(ecPrivateKey, unsealTest))
                {
                    throw new Exception("Error verifying TPM 2.0 decryption.");
                }

                var tpmSrkPublicKey = DorritecTpm20.GetSrkPublicKey20(tpm20);
                DorritecTpm20.DeleteTpm2(tpm20);

                var subjectName =
                    "C=US, ST=Washington, L=Redmond, O=Data I/O Corporation, OU=Data I/O Certificate Authority, CN=" +
                    commonName;
                Pkcs10CertificationRequest myCsr;

                // No wrap fields and no Tpm20EcPrivate are set. VerifyTpm takes a missing
                // Tpm20EcPrivate to mean PSV, and GetEcPrivateKeyFromTpm takes missing wrap fields
                // to mean TPM 2.0. BcEcPrivate holds the sealed blob here, not a clear key.
                var tpmCertExt = new TpmCertExtData
                {
                    BcEcPublic = ecPublicKey,
                    BcEcPrivate = sealedData,
                    DorriTecUuid = DorritecUuid,
                    Tpm20SrkPublic = tpmSrkPublicKey
                };

                // Generate new CSR
                var csrCertBytes =
                    BCHelper.CreateAlbeRoCsr(ecPublicKey, ecPrivateKey, subjectName, tpmCertExt, out myCsr);

                File.WriteAllBytes(filePath, csrCertBytes);
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                returnCode = false;
                DorritecTpm20.DeleteTpm2(tpm20);
            }

            HpaLogger.Debug("PSV CSR generated, written to: " + filePath);

            return returnCode;
        }

        // Creates a Dorritec TPM 2.0 CSR in DER format
        // Stores the private key of a ECDSA keypair in the TPM
        public static bool Tpm20DorritecCsr(byte[] DorritecUuid, string CsrPathname, string commonName)
        {
            bool returnCode = true;
            var filePath = CsrPathname + "tpm20.csr.der";

            try
            {
                var tpm20 = DorritecTpm20.CreateTpm2();
                var tpmSrkPublicKey = DorritecTpm20.GetSrkPublicKey20(tpm20);
                DorritecTpm20.DeleteTpm2(tpm20);
                // The private key is created inside the TPM and only the public X and Y come back.
                // This assignment replaces the static EcPubBytesX and EcPubBytesY arrays.
                DorritecTpm20.TpmCreateEccKeypair(out EcPubBytesX, out EcPubBytesY);

                var bcEcPublic = VelneVik.GetPublicKey(EcPubBytesX, EcPubBytesY);

                // Save the CreatePublic and CreatePrivate returned by the Create routine
                DorritecTpm20.GetCreatePublicPrivate(out var createPublic, out var createPrivate);

                var subjectName =
                    "C=US, ST=Washington, L=Redmond, O=Data I/O Corporation, OU=Data I/O Certificate Authority, CN=" +
                    commonName;
                // The private key stays in the TPM, so the request is built unsigned, hashed with
                // SHA-256, and signed by the TPM. The r/s pair is attached afterwards.
                Pkcs10CertificationRequestDelaySigned myCsr;

                var tpmCertExt = new TpmCertExtData
                {
                    Tpm20EcPublic = createPublic,
                    Tpm20EcPrivate = createPrivate,
                    DorriTecUuid = DorritecUuid,
                    Tpm20SrkPublic = tpmSrkPublicKey
                };
                var csrCertBytes =
                    BCHelper.CreateAlbeRoDelaySignCsr(bcEcPublic, subjectName, tpmCertExt, out myCsr);

                // ReSharper disable once TooWideLocalVariableScope
                var sha256 = SHA256.Create();
                // The TPM signs this digest. Nothing may change myCsr between building it and
                // SignDelayedCsr, or the attached signature no longer matches its content.
                var hash = sha256.ComputeHash(csrCertBytes);

                // Writes the static SignatureR and SignatureS fields.
                DorritecTpm20.SignHash(hash, out SignatureR, out SignatureS);

                ////////
                // Add the signature to the CSR.
                {
                    BCHelper.SignDelayedCsr(myCsr, SignatureR, SignatureS);
                }

                ////////
                // Save the CSR to disk.
                {
                    // Runs only after SignDelayedCsr, so the file holds the signed request.
                    BCHelper.WriteCsrToDisk(myCsr, filePath);
                }
            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                returnCode = false;
            }

            HpaLogger.Debug("TPM 2.0 CSR generated, written to: " + filePath);

            return returnCode;
        }

        // Returns the SRK public key
        // For TPM 1.2:
        // -Reads SRK from TPM
        // 
        // For TPM 2.0:
        // -Reads SRK public from a new TPM connection
        // 
        public static void GetSrkPublicKey(out byte[] srkPublicKey)
        {
            // Stays null when _tpmVersion is neither 1.2 nor 2.0, for example before TpmInit has
            // run.
            srkPublicKey = null;
            switch(_tpmVersion)
            {
                case DorritecTpm12.TPM_VERSION_12:
                    GetSrkPublicKey12(out srkPublicKey);
                    break;
                case DorritecTpm12.TPM_VERSION_20:
                    // Opens a new TBS connection on every call and closes it after the read.
                    using (var tpm2 = new Tpm2(new TbsDevice(true), Behavior.Passthrough))
                        srkPublicKey = DorritecTpm20.GetSrkPublicKey20(tpm2);
                    break;
            }
        }

        // Returns the SRK public key
        // -Reads SRK from TPM
        public static void GetSrkPublicKey12(out byte[] srkPublicKey)
        {
            HpaLogger.Debug("TPM 1.2");
            HpaLogger.Debug("Call Tbsi_Context_Create");
            // Every failure path returns with srkPublicKey null rather than throwing. Callers
            // compare the result against the SRK recorded in the certificate.
            srkPublicKey = null;

            IntPtr hContext;
            NCryptTypes.ErrorCode errorCode;

            // Version 1 requests a TPM 1.2 TBS context.
            var info = new DorritecTpm12.TBS_CONTEXT_PARAMS
            {
                version = 1
            };
            errorCode = UnsafeNativeMethods.Tbsi_Context_Create(ref info, out hContext);
            // @formatter:off
            HpaLogger.Debug(string.Format("Tbsi_Context_Create: TBS_RESULT {0} (0x{1:x8})", errorCode, (uint)errorCode));
            // @formatter:on
            if (errorCode != NCryptTypes.ErrorCode.Success)
            {
                HpaLogger.Debug("Tbsi_Context_Create FAILED; Exit");
                return;
            }
            HpaLogger.Debug(string.Format("Opened TBS context: 0x{0:x8}", (uint)(int)hContext));
            HpaLogger.Debug("");

            // The ownership and flag values below are only logged and never affect the result. A
            // failed ownership or flag read still ends the method without an SRK.
            HpaLogger.Debug("Read TPM Ownership Property");
            errorCode = DorritecTpm12.Tpm12GetIsOwned(hContext, out var isOwnerResult);
            HpaLogger.Debug(string.Format("GetIsOwned: TBS_RESULT {0} (0x{1:x8})", errorCode, (uint)errorCode));
            if (errorCode != NCryptTypes.ErrorCode.Success)
            {
                HpaLogger.Debug("GetIsOwned FAILED; Exit");
                return;
            }
            HpaLogger.Debug(string.Format("GetIsOwned result: {0}", isOwnerResult));
            HpaLogger.Debug("");

            HpaLogger.Debug("Read TPM Permanent Flags");
            errorCode = DorritecTpm12.Tpm12GetPermanentFlags(hContext, out var permanentFlags);
            // @formatter:off
            HpaLogger.Debug(string.Format("GetPermanentFlags: TBS_RESULT {0} (0x{1:x8})", errorCode, (uint)errorCode));
            // @formatter:on
            if (errorCode != NCryptTypes.ErrorCode.Success)
            {
                HpaLogger.Debug("GetPermanentFlags FAILED; Exit");
                return;
            }
            HpaLogger.Debug("GetPermanentFlags result:");
            HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, permanentFlags);
            HpaLogger.Debug("");

            HpaLogger.Debug("Read TPM Volatile Flags");
            errorCode = DorritecTpm12.Tpm12GetVolatileFlags(hContext, out var volatileFlags);
            HpaLogger.Debug(string.Format("GetVolatileFlags: TBS_RESULT {0} (0x{1:x8})", errorCode, (uint)errorCode));
            if (errorCode != NCryptTypes.ErrorCode.Success)
            {
                HpaLogger.Debug("GetVolatileFlags FAILED; Exit");
                return;
            }
            HpaLogger.Debug("GetVolatileFlags result:");
            HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, volatileFlags);
            HpaLogger.Debug("");

            HpaLogger.Debug("Read EK Pub");
            HpaLogger.Debug("");

            HpaLogger.Debug("Read SRK Pub");
            byte[] tpmPubSrk = null;
            try
            {
                errorCode = DorritecTpm12.Tpm12GetPubSrk(out tpmPubSrk);
                HpaLogger.Debug(string.Format("GetTpmPubSrk: TBS_RESULT {0} (0x{1:x8})", errorCode, (uint)errorCode));
            }
            catch (Exception)
            {
                // Catches SRK Permissions 
                errorCode = NCryptTypes.ErrorCode.InternalError;
            }
            // The output is set only when the call succeeded and returned data.
            if (errorCode == NCryptTypes.ErrorCode.Success && tpmPubSrk != null)
            {
                HpaLogger.Debug("GetTpmPubSrk result:");
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, tpmPubSrk);
                srkPublicKey = tpmPubSrk;
            }
            else
            {
                HpaLogger.Debug("GetTpmPubSrk FAILED");
            }
        }
        #endregion


        //***************************************************
        //** TPM Cert Verification
        //***************************************************
        #region TPM Cert Verification
        public static byte[] VerifyVault(Vault vault)
        {
            // VerifyTpm throws if the certificate does not belong to this TPM. The UUID comes from
            // the certificate extension and is null if that extension is absent.
            var cert = new X509Certificate2(vault.DerCertificate);
            var certData = VerifyTpm(cert);

            // returned object is saved on the HSM
            return certData.DorriTecUuid;
        }

        /// <summary>
        /// Parses the TPM extensions and proves this machine's TPM matches them. Throws on any
        /// mismatch and returns the parsed data on success.
        /// </summary>
        public static TpmCertExtData VerifyTpm(X509Certificate2 certificate2)
        {
            // Returned object is saved on the HSM
            var certData = ParseDorritecCert(certificate2);

            // Generated on-the-fly every time helper is called
            byte[] tpmGenSrkPublic = null;

            byte[] ecPrivateKeyTest = null;

            var tpmVersion = TpmInit();
            switch(tpmVersion)
            {
                case 1:
                    // The SRK read now must equal the one recorded when the CSR was made; a
                    // different TPM gives a different SRK.
                    GetSrkPublicKey12(out tpmGenSrkPublic);

                    if (!Arrays.AreEqual(certData.Tpm12SrkPublic, tpmGenSrkPublic))
                    {
                        throw new Exception("Error verifying TPM 1.2 decryption.");
                    }

                    // The decrypted key is discarded. The call is made for its exception on a
                    // mismatch.
                    VerifyTpm12(certData.TpmWrapPrivate, certData.BcEcPublic, certData.BcEcPrivate, out ecPrivateKeyTest);
                    break;
                case 2:
                    var tpm20 = DorritecTpm20.CreateTpm2();
                    tpmGenSrkPublic = DorritecTpm20.GetSrkPublicKey20(tpm20);
                    DorritecTpm20.DeleteTpm2(tpm20);
                    if (!Arrays.AreEqual(certData.Tpm20SrkPublic, tpmGenSrkPublic))
                    {
                        throw new Exception("Error verifying TPM 2.0 SRK.");
                    }

                    // A DorriTec certificate carries the TPM 2.0 private blob, otherwise it is a PSV certificate
                    if (certData.Tpm20EcPrivate != null)
                    {
                        Tpm20VerifyDorriTec(certData.Tpm20EcPublic, certData.Tpm20EcPrivate);
                    }
                    else
                    {
                        Tpm20VerifyPsv(certData, out _);
                    }
                    break;
            }

            return certData;
        }

        /// <summary>
        /// Runs the same checks as VerifyTpm, but the TPM generation is inferred from which
        /// extensions are present. On TPM 1.2 and for a TPM 2.0 PSV certificate the decrypted EC
        /// private key is returned. For a TPM 2.0 DorriTec certificate the key stays in the TPM and
        /// ecPrivateKey stays null.
        /// </summary>
        public static TpmCertExtData GetEcPrivateKeyFromTpm(X509Certificate2 certificate2, out byte[] ecPrivateKey)
        {
            // Returned object is saved on the HSM
            var certData = ParseDorritecCert(certificate2);

            // Generated on-the-fly every time helper is called
            byte[] tpmGenSrkPublic = null;

            ecPrivateKey = null;

            // Must come before GetSrkPublicKey, which switches on the version cached by TpmInit.
            TpmInit();
            GetSrkPublicKey(out tpmGenSrkPublic);

            // TPM 1.2
            // if we have public and private wrapping buffers it means TPM 1.2.
            if (certData.TpmWrapPrivate != null && certData.TpmWrapPublic != null)
            {
                if (!Arrays.AreEqual(certData.Tpm12SrkPublic, tpmGenSrkPublic))
                {
                    throw new Exception("Error verifying TPM 1.2 decryption.");
                }

                VerifyTpm12(certData.TpmWrapPrivate, certData.BcEcPublic, certData.BcEcPrivate, out ecPrivateKey);
                
            }
            else
            // must be TPM2
            {
                if (!Arrays.AreEqual(certData.Tpm20SrkPublic, tpmGenSrkPublic))
                {
                    throw new Exception("Error verifying TPM 2.0 SRK.");
                }

                // A DorriTec certificate carries the TPM 2.0 private blob, otherwise it is a PSV certificate
                if (certData.Tpm20EcPrivate != null)
                {
                    Tpm20VerifyDorriTec(certData.Tpm20EcPublic, certData.Tpm20EcPrivate);
                }
                else
                {
                    Tpm20VerifyPsv(certData, out ecPrivateKey);
                }
            }

            return certData;
        }

        // Uses TPM to decrypt a wrapped Ec key
        // The TPM unwraps the 'private' Ec key from a transport object
        // The 'public' Ec key is used to confirm the decryption was correct
        // Returns: decrypted Ec private key
        public static void VerifyTpm12(byte[] TpmWrapPrivate, byte[] tpm12EcPublic, byte[] tpm12EcPrivate, out byte[] ecPrivateKeyTest)
        {
            var rc = new byte[1];
            // Only the TPM holding the bind key can recover the key. Any other TPM either fails
            // here or yields bytes that do not pair with the public key below.
            DorritecTpm12.Tpm12DecryptData(TpmWrapPrivate, tpm12EcPrivate, out ecPrivateKeyTest);

            // BouncyCastle is used to check the key pair
            rc[0] = (byte)(VelneVik.VerifyEcKeyPair(tpm12EcPublic, ecPrivateKeyTest)? 0 : 1);

            // rc[0] is 0 when the pair matches and 1 otherwise.
            if (rc[0] != 0)
            {
                throw new Exception("Wrong TPM. Decrypted key does not match Certificate. Aborting certificate installation.");
            }
        }

        // Loads the TPM 2.0 public/private blobs and checks that the TPM signs with the matching key
        public static void Tpm20VerifyDorriTec(byte[] ecPublic, byte[] ecPrivate)
        {
            // Must run before GetPublicKey and SignHash. They take no key argument and so act on
            // the blobs set here.
            DorritecTpm20.SetTpmPublicPrivateBlobs(ecPublic, ecPrivate);

            DorritecTpm20.GetPublicKey(new byte[0], out var ecPublicX, out var ecPublicY);

            // Test data to sign
            var BytesToSign = new byte[] { 1, 2, 3, 4, 5 };

            SHA256 sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(BytesToSign);
            DorritecTpm20.SignHash(hash, out var rBytes, out var sBytes);

            string disposition;
            // A signature that verifies against the loaded public X/Y shows this TPM holds the
            // matching private key. The test bytes themselves carry no meaning.
            if (!BCHelper.VerifySignature(ecPublicX, ecPublicY, BytesToSign, rBytes, sBytes, out disposition))
            {
                throw new Exception("VerifySignature() failed for TPM");
            }
        }

        // Routine to *Verify* PSV certificate. The key it unseals is handed back in ecPrivateKey.
        public static void Tpm20VerifyPsv(TpmCertExtData tpmCertExt, out byte[] ecPrivateKey)
        {
            // In PSV certificates BcEcPrivate holds the TPM-sealed blob written by Tpm20PsvCsr.
            DorritecTpm20.UnsealData(tpmCertExt.BcEcPrivate, out ecPrivateKey);

            // The blob must be unsealed by the TPM, BouncyCastle checks the resulting key pair.
            if (!VelneVik.VerifyEcKeyPair(tpmCertExt.BcEcPublic, ecPrivateKey))
            {
                throw new Exception("Invalid PSV certificate");
            }
        }
        #endregion


        //***************************************************
        //** TPM Certificate Store Helpers
        //***************************************************
        #region TPM Certificate Store Helpers
        // add cert in to "Trusted Root Certification Authorities" and "Personal" Store
        public static void AddDerCertificateToStore(Vault vault, byte[] dmsUuid)
        {
            // Puts the root into LocalMachine Root, the intermediate and signing certificates into
            // CertificateAuthority, and the device certificate into My. Writing LocalMachine
            // stores and Program Files needs administrator rights.
            HpaLogger.Info("AddDerCertificateToStore()");

            // Every failure, including the final not-found check, is logged and not rethrown.
            try
            {
                // Root and EU are not stored in the TPM.
                var rootCert = new X509Certificate2(vault.RootCert);

                var euCert = new X509Certificate2(vault.IntermediateCert);

                var signingCert = new X509Certificate2(vault.DorritecSigningCert);

                var myTpmCert = new X509Certificate2(vault.DerCertificate);


                var trustedRootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                trustedRootStore.Open(OpenFlags.ReadWrite);
                // Re-adding a certificate that is already present does not throw, so the method
                // can run again.
                trustedRootStore.Add(rootCert);
                trustedRootStore.Close();

                var subCaStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                subCaStore.Open(OpenFlags.ReadWrite);
                subCaStore.Add(euCert);
                subCaStore.Close();

                var subCaStore5 = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                subCaStore5.Open(OpenFlags.ReadWrite);
                subCaStore5.Add(signingCert);
                subCaStore5.Close();

                var myCertStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                myCertStore.Open(OpenFlags.ReadWrite);
                myCertStore.Add(myTpmCert);
                myCertStore.Close();

                // For an EC certificate this is the uncompressed point 04 || X || Y. For P-256, 65
                // bytes become the 64 bytes of X then Y written to HostPcAuthPublic.key.
                var pk = myTpmCert.GetPublicKey();
                // remove "04" prefix
                var data = new byte[pk.Length - 1];
                Buffer.BlockCopy(pk, 1, data, 0, data.Length);

                var correctDir = @"C:\Program Files\AlbeRo\Cryptography";
                if (!Directory.Exists(correctDir))
                {
                    Directory.CreateDirectory(correctDir);
                    // recheck
                    if (!Directory.Exists(correctDir))
                    {
                        throw new Exception("Failed to create: " + correctDir);
                    }
                }

                // Key, UUID and subject files are written only for TPM-key vaults whose subject
                // names DorritecCert or PSVCert. Other certificates still go into the stores.
                if (vault.UseTpmKey)
                {
                    if (myTpmCert.Subject.Contains("DorritecCert") || myTpmCert.Subject.Contains("PSVCert"))
                    {
                        File.WriteAllBytes(Path.Combine(correctDir, "HostPcAuthPublic.key"), data);
                        var path = Path.Combine(correctDir, "DorriTecUuid.txt");
                        // Written from the dmsUuid argument, not the certificate's UUID extension.
                        // Example: bytes 0A FF give "0A-FF" and then "0aff".
                        var uuidString = BitConverter.ToString(dmsUuid).Replace("-", "").ToLower();
                        File.WriteAllText(path, uuidString);

                        File.WriteAllText(Path.Combine(correctDir, "CertificateSubject.txt"), myTpmCert.Subject);
                    }
                }

                // verify that one of cert exist

                var found = false;
                // A store opened by location only is the My store, opened read-only. Only personal
                // certificates are searched.
                var store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                var databaseName = store.Certificates.GetEnumerator();
                while (databaseName.MoveNext())
                {
                    var cert = databaseName.Current;
                    // A substring match: every subject containing the serial counts, and each
                    // match is shown.
                    if (!string.IsNullOrEmpty(cert.Subject) && cert.Subject.Contains(vault.SerialNumber))
                    {
                        HpaLogger.Show("Found in Store: \n==> " + cert.Subject);
                        found = true;
                        HpaShowCert SC = new HpaShowCert();
                        // CertTemplate is a format string whose {0} receives SerialNumber.
                        SC.ShowCert(cert, string.Format(vault.CertTemplate, vault.SerialNumber));
                    }
                    HpaLogger.Debug("certificate name: " + cert.Subject);
                }
                store.Close();

                if (!found)
                {
                    var errMsg = "DorriTec or PSV Cert #" + vault.SerialNumber +
                                            " was not found in store!";
                    HpaLogger.Error(errMsg);
                    throw new Exception(errMsg + " - Exiting... ");
                }

            }
            catch (Exception ex)
            {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
            }
        }
        #endregion


        //***************************************************
        //** EC Private Key Opaque Storage
        //***************************************************
        #region EC Private Key Opaque Storage

        public static string GetUserPin(string filepathname)
        {
            // Returns the PIN as lowercase hex of the recovered bytes. A 16-byte file is taken as
            // the XOR form; any other length is taken as a TPM 2.0 sealed blob.
            var tpmVersion = TpmInit();

            byte[] files = null;
            if (File.Exists(filepathname))
            {
                files = File.ReadAllBytes(filepathname);
            }
            else
            {
                throw new Exception("FileNotFound: HSM configuration files not found: '" + filepathname + "'");
            }

            byte[] unsealedData;

            if (files != null && files.Length == 16) // Original obfuscated password
            {
                unsealedData = DeObfuscate(files);

                // TPM 2.0 if data blob originally obfuscated, seal the data to the TPM.
                // Then we'll always have only a valid TPM sealed data blob to unseal
                if (tpmVersion == DorritecTpm12.TPM_VERSION_20)
                {
                    var res = DorritecTpm20.SealData(unsealedData, out var sealedData);
                    if (res == NCryptTypes.ErrorCode.Success)
                    {
                        File.WriteAllBytes(filepathname, sealedData);
                    }
                }
            }
            else // Assume TPM sealed
            {
                var res = DorritecTpm20.UnsealData(files, out unsealedData);
                if (res != NCryptTypes.ErrorCode.Success)
                {
                    throw new Exception(string.Format("Error unsealing '{0}': {1}", filepathname, res));
                }
            }

            // Example: bytes 1A 2B give "1a2b"; 16 bytes give 32 hex characters.
            return Hex.ToHexString(unsealedData).ToLower();
        }

        // XORs the data with a repeated obfuscation value
        public static byte[] Obfuscate(byte[] data)
        {
            var obfuscationValue = VelneVik.GetObfuscatedGuid();
            while (obfuscationValue.Length < data.Length)
            {
                obfuscationValue = VelneVik.AppendArray(obfuscationValue, VelneVik.GetObfuscatedGuid());
            }

            var obfuscatedData = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                obfuscatedData[i] = (byte)(data[i] ^ obfuscationValue[i]);
            }

            return obfuscatedData;
        }

        // Reverses what Obfuscate()
        public static byte[] DeObfuscate(byte[] obfuscated)
        {
            var obfuscationValue = VelneVik.GetObfuscatedGuid();
            while (obfuscationValue.Length < obfuscated.Length)
            {
                obfuscationValue = VelneVik.AppendArray(obfuscationValue, VelneVik.GetObfuscatedGuid());
            }

            var deObfuscated = new byte[obfuscated.Length];

            for (var i = 0; i < obfuscated.Length; i++)
            {
                deObfuscated[i] = (byte)(obfuscated[i] ^ obfuscationValue[i]);
            }

            return deObfuscated;
        }
        #endregion


        //***************************************************
        // Cert Checking
        //***************************************************

        #region ParseDorritecCert
        public static TpmCertExtData ParseDorritecCert(X509Certificate2 certificate2)
        {
            // Extensions 1 to 4 are stored raw and 5 onward go through GetPkiTagData. Pairs such
            // as 1 and 5 fill the same field, so the later one in the certificate wins. Unknown
            // OIDs are ignored, and fields that are absent stay null; VerifyTpm and
            // GetEcPrivateKeyFromTpm rely on those nulls to pick a flow.
            HpaLogger.Debug("ParseDorritecCert");
            var certData = new TpmCertExtData();
            var extensions = certificate2.Extensions.GetEnumerator();
            while (extensions.MoveNext())
            {
                var current = extensions.Current;
                HpaLogger.Debug(current.Oid.Value);
                switch (current.Oid.Value)
                {
                    case "1.3.6.1.4.1.52101.1":
                        certData.Tpm20EcPublic = current.RawData;
                        break;
                    case "1.3.6.1.4.1.52101.2":
                        certData.Tpm20EcPrivate = current.RawData;
                        break;
                    case "1.3.6.1.4.1.52101.3":
                        certData.Tpm20SrkPublic = current.RawData;
                        break;
                    case "1.3.6.1.4.1.52101.4":
                        certData.DorriTecUuid = current.RawData;
                        break;
                    case "1.3.6.1.4.1.52101.5":
                        certData.Tpm20EcPublic = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.6":
                        certData.Tpm20EcPrivate = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.7":
                        certData.Tpm20SrkPublic = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.8":
                        certData.DorriTecUuid = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.9":
                        certData.Tpm12SrkPublic = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.10":
                        certData.HsmManufacturerId = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.11":
                        certData.HsmModel = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.12":
                        certData.HsmSerialNumber = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.13":
                        certData.HsmHardwareVersion = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.14":
                        certData.HsmFirmwareVersion = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.15":
                        certData.HsmCkaIdBytes = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.16":
                        certData.HsmSubjectCN = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.17":
                        certData.BcEcPublic = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.18":
                        certData.BcEcPrivate = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.20":
                        certData.TpmWrapPrivate = VelneVik.GetPkiTagData(current.RawData);
                        break;
                    case "1.3.6.1.4.1.52101.19":
                        certData.TpmWrapPublic = VelneVik.GetPkiTagData(current.RawData);
                        break;
                }
            }
            return certData;
        }
        #endregion


        //***************************************************
        //** DorriTec Specific Helpers
        //***************************************************
        #region DorriTec Specific Helpers

        // Determines if the certificate in the store is correct
        // throws an exception if it doesn't exist
        public static void VerifyDorritecTpm(
            out X509Certificate2 myTpmCertificate2)
        {
            // A "Multiple" message from VerifyCertInStore gets its own error, and every other
            // lookup failure is reported as not found.
            myTpmCertificate2 = null;
            var certLabel = "DorritecCert";

            try
            {
                if (!HpaFindCert.VerifyCertInStore(certLabel, out myTpmCertificate2)) throw new Exception(certLabel + " not found");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Multiple"))
                {
                    throw new Exception("Multiple DorriTec certificates found. This configuration is not supported.");
                }

                throw new Exception("DorritecCertNotFound: No certificate found in store that matches " +
                                    certLabel + ".'");
            }

            // myTpmCertificate2 should exist
            if (myTpmCertificate2.HasPrivateKey)
            {
                // The key for this certificate lives in the TPM, so a store entry with an
                // associated private key is rejected.
                throw new Exception("TpmCertCannotHavePrivateKey: TPM certificate cannot have private key " +
                                    certLabel + ".'");
            }

            // Finally proves the stored certificate belongs to this TPM; throws on mismatch.
            VerifyTpm(myTpmCertificate2);
        }
        #endregion
    }
}

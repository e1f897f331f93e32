/*
 * Wraps Tpm2Lib calls to a TPM 2.0 reached through TBS, and creates and loads its keys under the
 * object at persistent handle 1. Several methods open their own TbsDevice, run a short command
 * sequence and close the device on both success and exception. CreateTpm2, CreateRsaKeypair,
 * RsaEncrypt, RsaDecrypt and DeleteTpm2 instead share a caller-held Tpm2 whose device sits in the
 * static tbsDevice field. The current key lives in the static CreatePublic and CreatePrivate
 * fields. TpmCreateEccKeypair, SetTpmPublicPrivateBlobs, RsaEncrypt and RsaDecrypt write that key,
 * and SignHash, GetPublicKey, TpmRsaDecrypt and GetCreatePublicPrivate read it, so a writer must
 * run first. SealData and UnsealData pass a self-contained byte layout instead.
 */
using System;
using System.Security.Cryptography;
using Tpm2Lib;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;

namespace DalreNix
{
    public static class DorritecTpm20
    {
        /// <summary>
        /// CreatePublic and CreatePrivate always describe one key together: the public area and the
        /// TPM-wrapped private blob that Load needs as a pair. They stay null until a writer method
        /// runs, and GetCreatePublicPrivate throws NullReferenceException while they are null.
        /// </summary>
        public static TpmPublic CreatePublic = null;
        public static TpmPrivate CreatePrivate = null;
        /// <summary>
        /// Only TpmCreateEccKeypair assigns this field, setting it to the public area read from
        /// persistent handle 1 just before that method creates its key.
        /// </summary>
        public static byte[] SrkPublic;

        /// <summary>
        /// Holds the device opened by the latest CreateTpm2 call; DeleteTpm2 closes it and resets
        /// it to null. TpmRsaDecrypt declares a local with the same name, which hides this field
        /// inside that method.
        /// </summary>
        public static TbsDevice tbsDevice = null;

        /// <summary>
        /// Reads the public area of persistent handle 1 on the caller's Tpm2 and logs it in full.
        /// If ErrorExit returns instead of ending the process, the method returns null.
        /// </summary>
        public static byte[] GetSrkPublicKey20(Tpm2 tpm2)
        {
            HpaLogger.Debug("GetSrkPublicKey20");
            byte[] srkPublic = null;

            try { 
                byte[] srkName;
                byte[] srkQualifiedName;

                srkPublic = (byte[])tpm2.ReadPublic (new TpmHandle (Ht.Persistent, 1), out srkName, out srkQualifiedName);
                HpaLogger.Debug (string.Format ("SRK public area: (Length {0}", srkPublic.Length));
                HpaLogger.DumpBytes (HpaLogger.ErrorLevel.Debug, srkPublic, -1);
                // Bytes 4 to 7 match the TPMT_PUBLIC layout: a two-byte type, then a two-byte name
                // algorithm, then the four-byte object attributes.
                HpaLogger.Debug (string.Format ("SRK attributes: 0x{0:x2}{1:x2}{2:x2}{3:x2}", srkPublic [4], srkPublic [5], srkPublic [6], srkPublic [7]));
            }
            catch (Exception ex)
            {
                HpaLogger.ErrorExit ("GetSrkPublicKey20: Exception: " + ex.Message, false);
            }

            return srkPublic;
        }

        /// <summary>
        /// Creates a P-256 ECDSA signing key with SHA-256 under persistent handle 1 and returns its
        /// public point as two 32-byte arrays. The created public and private parts stay in
        /// CreatePublic and CreatePrivate for SignHash, GetPublicKey and GetCreatePublicPrivate. It
        /// either returns Success or throws, and it closes its device on both paths.
        /// </summary>
        public static NCryptTypes.ErrorCode TpmCreateEccKeypair(
        out byte[] ecPubBytesX, 
        out byte[] ecPubBytesY)
        {
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;
            TbsDevice tpm20Device = new TbsDevice(true);
            // 32 bytes is the coordinate size of NIST P-256, the only curve this method requests.
            int rawKeyLen = 32;

            ecPubBytesX = new byte[rawKeyLen];
            ecPubBytesY = new byte[rawKeyLen];

            HpaLogger.Info("TpmCreateEccKeypair()");
            tpm20Device.Connect();

            Tpm2 tpm = new Tpm2(tpm20Device);

            try
            {
                HpaLogger.Debug("Read the SRK public key");
                byte[] srkName;
                byte[] srkQualifiedName;

                // Reading handle 1 first means that a missing storage key fails here, before any
                // key is created.
                SrkPublic = (byte[])tpm.ReadPublic(new TpmHandle(Ht.Persistent, 1), out srkName, out srkQualifiedName);
            }
            catch (Exception e)
            {
                // Rethrowing with "throw e" resets the stack trace.
                tpm20Device.Close();
                throw e;
            }               

            try
            {
                HpaLogger.Debug("Create a signing key");
                SensitiveCreate sensCreate = new SensitiveCreate();
                // The empty userAuth gives the new key an empty authorization value. Because
                // UserWithAuth is set, that empty value is what authorizes later use such as
                // signing.
                sensCreate.data = new byte[0];
                sensCreate.userAuth = new byte[0];

                // Attributes are fixed TPM, fixed parent, sensitive data origin, 
                // user with auth, no dictionary attack protection, sign
                ObjectAttr objAttributes = (ObjectAttr.FixedTPM |
                                            ObjectAttr.FixedParent |
                                            ObjectAttr.SensitiveDataOrigin |
                                            ObjectAttr.UserWithAuth |
                                            ObjectAttr.NoDA |
                                            ObjectAttr.Sign);

                EccParms eccParams = new EccParms(new SymDefObject(),
                                                  new SigSchemeEcdsa(TpmAlgId.Sha256),
                                                  EccCurve.NistP256, new NullKdfScheme());

                // An empty EccPoint as the unique field lets the TPM fill in the generated point.
                // Create returns the completed public area into the same CreatePublic field.
                EccPoint eccPt = new EccPoint();

                CreatePublic = new TpmPublic (TpmAlgId.Sha256,
                                              objAttributes,
                                              null, // Authorization policy digest
                                              eccParams,
                                              eccPt);

                CreationData creationData;
                byte[] creationHash;
                TkCreation creationTicket;

                //  Create the ECC key
                CreatePrivate = tpm.Create(TpmHandle.Persistent(1), sensCreate, CreatePublic,
                               new byte[0], null,
                               out CreatePublic, out creationData, out creationHash, out creationTicket);

                // Get the public key
                byte[] tpm20EccPublic = CreatePublic.GetTpm2BRepresentation();

                // Extract the raw key bytes
                int xoffset = 24;
                // yoffset = 24 + 32 + 2 = 58. X occupies bytes 24 to 55, bytes 56 and 57 are Y's
                // two-byte size field, and Y occupies bytes 58 to 89. GetPublicKeyFromBlob uses
                // the same offsets.
                int yoffset = xoffset + (rawKeyLen + 2);

                for (int i = 0; i < rawKeyLen; i++)
                {
                    ecPubBytesX[i] = tpm20EccPublic[i + xoffset];
                }

                for (int i = 0; i < rawKeyLen; i++)
                {
                    ecPubBytesY[i] = tpm20EccPublic[i + yoffset];
                }

            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }              
          
            tpm20Device.Close();

            return result;
        }

        /// <summary>
        /// Opens the shared tbsDevice and wraps it in a strict-mode Tpm2, which is the kind of
        /// object the tpm parameters of the RSA methods and GetSrkPublicKey20 take. On failure it
        /// prints the message and returns null, and whatever device was already created stays in
        /// tbsDevice.
        /// </summary>
        public static Tpm2 CreateTpm2()
        {
            Tpm2 tpm2 = null;
            try
            {
                // Create device.
                tbsDevice = new TbsDevice(true);
                tbsDevice.Connect();

                tpm2 = new Tpm2(tbsDevice, Behavior.Strict);
            }
            catch (Exception e)
            {
                Console.WriteLine ("Exception occurred: {0}", e.Message);
            }
            finally
            {
            }

            return tpm2;
        }

        /// <summary>
        /// Closes the device that CreateTpm2 stored and clears the field, so a second call finds
        /// null and does nothing. Errors from Close are printed, not thrown.
        /// </summary>
        public static void DeleteTpm2(Tpm2 tpm2)
        {
            try
            {
                // Close device.
                if (tbsDevice != null)
                {
                    tbsDevice.Close();
                }
                tbsDevice = null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occurred: {0}", e.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Creates a 2048-bit RSA key for decryption and signing under persistent handle 1, with
        /// userAuth set to the three bytes 1, 2, 3. It loads the key, runs an OAEP round trip with
        /// it, and flushes it. It returns the public area in TPM2B form, with the wrapped private
        /// buffer in the out parameter. An exception before these are assigned is printed and
        /// leaves both results null.
        /// </summary>
        public static byte[] CreateRsaKeypair(
            Tpm2 tpm2,
            ushort keySize,
            out byte[] tpm20RsaPrivateBlob)
        {
            byte[] tpm20RsaPublicBlob = null;
            tpm20RsaPrivateBlob = null;

            try
            {
                TpmHandle ph20 = TpmHandle.Persistent(1);

                // Create the public area template.
                TpmPublic keyTemplate = new TpmPublic(
                                                       TpmAlgId.Sha256,
                                                       ObjectAttr.FixedTPM | ObjectAttr.FixedParent |
                                                                ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth |
                                                                ObjectAttr.Decrypt | ObjectAttr.Sign,
                                                       null,
                                                       new RsaParms (new SymDefObject(),
                                                                     new NullAsymScheme(), 2048, 0),
                                                       new Tpm2bPublicKeyRsa()
                                                      );

                // Note that no authPolicy is specified.

                // Create a signing decryption key and load it in.
                SensitiveCreate createData = new SensitiveCreate(new byte[] { 1, 2, 3 }, null);

                System.Console.WriteLine("Automatic authorization of a primary storage key.");
                CreationData creationData;
                TkCreation creationTicket;
                byte[] creationHash;

                // Create the key.
                TpmPrivate keyPrivate = tpm2.Create (ph20, createData, keyTemplate, null, new PcrSelection[] { },
                                                     out keyTemplate, out creationData, out creationHash, out creationTicket);

                TpmHandle formerHandle = null;

                System.Console.WriteLine("Strict mode.");
                // Strict behavior is switched on only across the two Load calls. _ExpectError
                // turns the first Load's AuthMissing result into the expected outcome, and the
                // second Load adds a password session through tpm2[Auth.Pw].
                tpm2._Behavior.Strict = true;

                // Loading without authorization is expected to fail.
                tpm2._ExpectError(TpmRc.AuthMissing).Load(ph20, keyPrivate, keyTemplate);
                // Finally, pass the command. It's supposed to be correct.
                formerHandle = tpm2[Auth.Pw].Load(ph20, keyPrivate, keyTemplate);
                System.Console.WriteLine("Signing decryption key created.");
                tpm2._Behavior.Strict = false;

                // A random 32-byte value is encrypted and decrypted with OAEP over SHA-256 to
                // exercise the loaded key before its blobs are returned. The decrypted bytes are
                // discarded.
                byte[] planText = Globs.GetRandomBytes(32);
                IAsymSchemeUnion defaultScheme = new SchemeOaep(TpmAlgId.Sha256);

                SchemeRsassa signingScheme = new SchemeRsassa(TpmAlgId.Sha256);

                // Encrypt something
                byte[] encSecret = tpm2.RsaEncrypt(formerHandle, planText, defaultScheme, null);

                System.Console.WriteLine("Automatic authorization of a decryption key.");

                // Decrypt it. 
                tpm2.RsaDecrypt(formerHandle, encSecret, defaultScheme, null);

                // Unload the key.
                tpm2.FlushContext(formerHandle);

                // These two arrays are exactly the inputs that RsaEncrypt and RsaDecrypt expect:
                // the raw private buffer, and the size-prefixed public area that Marshaller parses
                // back.
                tpm20RsaPrivateBlob = keyPrivate.buffer;
                tpm20RsaPublicBlob = keyTemplate.GetTpm2BRepresentation();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception occurred: {0}", e.Message);
            }
            finally
            {
            }

            return tpm20RsaPublicBlob;
        }

        /// <summary>
        /// Rebuilds a key from the blobs CreateRsaKeypair produced, loads it under persistent
        /// handle 1 with a password session on the caller's Tpm2, decrypts with OAEP over SHA-256
        /// and flushes the key. As a side effect it replaces CreatePublic and CreatePrivate with
        /// this RSA key, which changes the key that SignHash and GetCreatePublicPrivate later use.
        /// On any failure it prints the message and returns null.
        /// </summary>
        public static byte[] RsaDecrypt(
            Tpm2 tpm,
            byte[] tpm20RsaPublic,
            byte[] tpm20RsaPrivateBlob,
            byte[] encryptedData)
        {
            byte[] clearData = null;
            TpmHandle formerHandle = null;

            try
            {
                CreatePrivate = new TpmPrivate();
                CreatePrivate.buffer = tpm20RsaPrivateBlob;
                // FromTpmRepresentation reads the size-prefixed form that GetTpm2BRepresentation
                // wrote, and publicArea takes the TpmPublic out of that wrapper.
                CreatePublic = Marshaller.FromTpmRepresentation<Tpm2bPublic>(tpm20RsaPublic).publicArea;

                // Inform the TPM that we're going to send commands with authorization.
                TpmHandle ph20 = TpmHandle.Persistent(1);

                tpm._Behavior.Strict = true;
                formerHandle = tpm[Auth.Pw].Load(ph20, CreatePrivate, CreatePublic);
                System.Console.WriteLine("Signing decryption key created.");
                tpm._Behavior.Strict = false;

                IAsymSchemeUnion defaultScheme = new SchemeOaep(TpmAlgId.Sha256);

                clearData = tpm.RsaDecrypt(formerHandle, encryptedData, defaultScheme, null);

                tpm.FlushContext(formerHandle);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception occurred: {0}", e.Message);
                // The caller's connection stays open: the key loaded above must not stay behind.
                if (formerHandle != null && clearData == null)
                {
                    // A non-null clearData means the decrypt succeeded and the failure came from
                    // the first flush, so no second flush is tried.
                    tpm.FlushContext(formerHandle);
                }
            }
            finally
            {
            }

            return clearData;
        }

        /// <summary>
        /// Mirrors RsaDecrypt: it rebuilds and loads the key the same way, encrypts with OAEP over
        /// SHA-256 and flushes. It also overwrites CreatePublic and CreatePrivate in the same way.
        /// On failure it prints the message and returns null.
        /// </summary>
        public static byte[] RsaEncrypt(
            Tpm2 tpm,
            byte[] tpm20RsaPublic,
            byte[] tpm20RsaPrivateBlob,
            byte[] clearData)
        {
            byte[] encryptedData = null;

            try
            {
                CreatePrivate = new TpmPrivate();
                CreatePrivate.buffer = tpm20RsaPrivateBlob;
                CreatePublic = Marshaller.FromTpmRepresentation<Tpm2bPublic>(tpm20RsaPublic).publicArea;

                // Inform the TPM that we're going to send commands with authorization.
                TpmHandle ph20 = TpmHandle.Persistent(1);
                TpmHandle formerHandle = null;

                tpm._Behavior.Strict = true;
                formerHandle = tpm[Auth.Pw].Load(ph20, CreatePrivate, CreatePublic);
                System.Console.WriteLine("Signing decryption key created.");
                tpm._Behavior.Strict = false;

                IAsymSchemeUnion defaultScheme = new SchemeOaep(TpmAlgId.Sha256);

                encryptedData = tpm.RsaEncrypt(formerHandle, clearData, defaultScheme, null);

                tpm.FlushContext(formerHandle);

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception occurred: {0}", e.Message);
            }
            finally
            {
            }
            return encryptedData;
        }

        /// <summary>
        /// Decrypt the supplied data using the current TPM key.
        /// </summary>
        /// <param name="encryptedData">Encrypted data.</param>
        /// <param name="keySize">Key size.</param>
        /// <param name="clearData">Clear data.</param>
        public static NCryptTypes.ErrorCode TpmRsaDecrypt(byte[] encryptedData, ushort keySize,
                                                          out byte[] clearData)
        {
            // Uses whatever key CreatePublic and CreatePrivate hold, so a writer method must have
            // run first, and that key must accept OAEP decryption. It returns Success with
            // clearData set, or InternalError when any step throws.
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;
            clearData = null;

            TbsDevice tbsDevice = new TbsDevice(true);
            try
            {
                tbsDevice.Connect();
                Tpm2 tpm = new Tpm2(tbsDevice, Behavior.Strict);
                // Inform the TPM that we're going to send commands with authorization.
                AuthValue nullAuth = new AuthValue();
                byte[] authBytes = new byte[0];

                TpmHandle ph20 = tpm[Auth.Pw].Load(TpmHandle.Persistent(1), CreatePrivate, CreatePublic);

                // Before the supplied data is touched, a random 32-byte value goes through an
                // encrypt and decrypt with the loaded key. If that check fails, the method ends in
                // InternalError without decrypting encryptedData.
                byte[] planText = Globs.GetRandomBytes(32);
                IAsymSchemeUnion defaultScheme = new SchemeOaep(TpmAlgId.Sha256);

                SchemeRsassa signingScheme = new SchemeRsassa(TpmAlgId.Sha256);

                // Encrypt something
                byte[] encSecret = tpm.RsaEncrypt(ph20, planText, defaultScheme, null);

                System.Console.WriteLine("Automatic authorization of a decryption key.");

                // Decrypt it. 
                tpm.RsaDecrypt(ph20, encSecret, defaultScheme, null);

                // The key name and public area are written to the console for diagnosis only.
                System.Console.WriteLine("Name of key:" + BitConverter.ToString(ph20.Name));
                System.Console.WriteLine("public key\n" + CreatePublic.ToString());
                TpmHash localhash = TpmHash.FromData(TpmAlgId.Sha256, planText);

                // Decrypt the supplied data
                clearData = tpm.RsaDecrypt(ph20, encryptedData, defaultScheme, null);

                // Disposing the Tpm2 comes before the finally block, which then closes the device
                // on both the success and the failure path.
                tpm.Dispose();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception occurred: {0}", e.Message);
                result = NCryptTypes.ErrorCode.InternalError;
            }
            finally
            {
                // Closing the context also flushes the key loaded through it.
                tbsDevice.Close();
            }
            return result;

        }

        /// <summary>
        /// Exports the current key as the pair that SetTpmPublicPrivateBlobs accepts back: the
        /// public area in TPM2B form and the raw private buffer. It returns Success, or throws
        /// NullReferenceException while no key is set.
        /// </summary>
        public static NCryptTypes.ErrorCode GetCreatePublicPrivate(
        out byte[] tpmCreatePublic,
        out byte[] tpmCreatePrivate)
        {
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;
            tpmCreatePublic = null;
            tpmCreatePrivate = null;

            try
            {
                tpmCreatePrivate = CreatePrivate.buffer;
                tpmCreatePublic = CreatePublic.GetTpm2BRepresentation();
            }
            catch (Exception e)
            {
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Restores CreatePublic and CreatePrivate from blobs produced by GetCreatePublicPrivate or
        /// CreateRsaKeypair, so later calls such as SignHash and TpmRsaDecrypt use that key. A
        /// malformed public blob makes Marshaller throw, which is rethrown after CreatePrivate has
        /// already been replaced.
        /// </summary>
        public static void SetTpmPublicPrivateBlobs(
        byte[] tpmCreatePublic,
        byte[] tpmCreatePrivate)
        {
            try
            {
                CreatePrivate = new TpmPrivate();
                CreatePrivate.buffer = tpmCreatePrivate;
                CreatePublic = Marshaller.FromTpmRepresentation<Tpm2bPublic>(tpmCreatePublic).publicArea;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Signs a 32-byte digest with the stored ECC key and verifies it through an externally
        /// loaded public copy before returning r and s. A failed verification throws.
        /// </summary>
        public static void SignHash(
        byte [] hashToSign,
        out byte [] signatureR,
        out byte [] signatureS)
        {
            TbsDevice tpm20Device = null;

            signatureR = new byte[32];
            signatureS = new byte[32];

            tpm20Device = new TbsDevice(true);

            tpm20Device.Connect();

            Tpm2 tpm = new Tpm2(tpm20Device);

            try { 
                // Load the key to sign and get the name
                TpmHandle objHandle = tpm.Load(TpmHandle.Persistent(1), CreatePrivate, CreatePublic);
                byte[] objectName;
                byte[] qualifiedName;
                TpmPublic pub = (TpmPublic)tpm.ReadPublic(objHandle, out objectName, out qualifiedName);

                // Sign the hash
                Signature signature = new Signature();
                // A null-hierarchy ticket with an empty digest tells the TPM that it did not
                // produce the digest itself. The TPM 2.0 standard accepts this for a key without
                // the Restricted attribute, which the ECC template here does not set.
                // NullSigScheme makes the TPM use the key's own ECDSA/SHA-256 scheme.
                TkHashcheck hashValidation = new TkHashcheck(TpmRh.Null, new byte[] { });
                signature.signature = tpm.Sign(objHandle, hashToSign, new NullSigScheme (), hashValidation);
                if (signature.sigAlg == TpmAlgId.Ecdsa)
                {
                    SignatureEcc eccSig = (SignatureEcc)signature.signature;
                }

                tpm.FlushContext(objHandle);

                // Load the key to verify  and get the qualified name.
                TpmHandle extHandle = tpm.LoadExternal(null, CreatePublic, TpmRh.Null);
                byte[] externalObjectName;
                byte[] externalQualifiedName;
                TpmPublic extPub = (TpmPublic)tpm.ReadPublic(extHandle, out externalObjectName, out externalQualifiedName);

                //  Verify the signature
                try
                {
                    tpm.VerifySignature(extHandle, hashToSign, signature.signature);
                }
                catch (Exception e)
                {
                    throw e;
                }

                // Get the r and s components
                signatureR = ((SignatureEcc)signature.signature).signatureR;
                signatureS = ((SignatureEcc)signature.signature).signatureS;

                tpm.FlushContext(extHandle);
            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }

            tpm20Device.Close();
        }

        /// <summary>
        /// Loads CreatePublic into the null hierarchy and reads it back, so a public area the TPM
        /// rejects makes this method throw. The returned coordinates come from CreatePublic through
        /// GetPublicKeyFromBlob, not from the TPM's answer. The device is closed on both paths.
        /// </summary>
        public static void GetPublicKey(
                    byte[] dummyBytes,
                    out byte[] ecPubBytesX,
                    out byte[] ecPubBytesY) 
        {
            int rawKeyLen = 32;

            ecPubBytesX = new byte[rawKeyLen];
            ecPubBytesY = new byte[rawKeyLen];

            TbsDevice tpm20Device = new TbsDevice(true);
            try
            {
                tpm20Device.Connect();

                Tpm2 tpm = new Tpm2(tpm20Device);

                // Load the public key and read it back
                TpmHandle extHandle = tpm.LoadExternal(null, CreatePublic, TpmRh.Null);
                byte[] externalObjectName;
                byte []externalQualifiedName;
                TpmPublic extPub = (TpmPublic)tpm.ReadPublic(extHandle, out externalObjectName, out externalQualifiedName);

                GetPublicKeyFromBlob (CreatePublic.GetTpm2BRepresentation (), out ecPubBytesX, out ecPubBytesY);
            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }
            tpm20Device.Close();
        }

        /// <summary>
        /// Copies X and Y of a P-256 point out of a TPM2B public blob at fixed offsets, with X in
        /// bytes 24 to 55 and Y in bytes 58 to 89. The offsets fit an ECC public area laid out like
        /// the template in TpmCreateEccKeypair. A blob shorter than 90 bytes raises
        /// IndexOutOfRangeException, which is rethrown; otherwise the method returns Success.
        /// </summary>
        public static NCryptTypes.ErrorCode GetPublicKeyFromBlob(
                    byte[] publicBlob,
                    out byte[] ecPubBytesX,
                    out byte[] ecPubBytesY) 
        {
            int rawKeyLen = 32;

            ecPubBytesX = new byte[rawKeyLen];
            ecPubBytesY = new byte[rawKeyLen];
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;

            try
            {
                // fixed offset into structure for X
                int xoffset = 24;
                int yoffset = xoffset + (rawKeyLen + 2);

                // copy x co-ordinate
                for (int i = 0; i < rawKeyLen; i++)
                {
                    ecPubBytesX[i] = publicBlob[i + xoffset];
                }

                // copy y co-ordinate
                for (int i = 0; i < rawKeyLen; i++)
                {
                    ecPubBytesY[i] = publicBlob[i + yoffset];
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return result;
        }

        public static NCryptTypes.ErrorCode GetRandom(
                    UInt16 count, 
                    out byte[] randomBytes)
        {
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;

            TbsDevice tpm20Device = null;

            tpm20Device = new TbsDevice(true);
            try
            {
                tpm20Device.Connect();

                Tpm2 tpm2 = new Tpm2(tpm20Device);

                // The only failure path is an exception, which closes the device and is rethrown,
                // so Success is the only code this method returns.
                randomBytes = tpm2.GetRandom(count);
            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }

            tpm20Device.Close();

            return result;
        }

        /// <summary>
        /// Trace hook that logs each TPM command and response, except ReadPublic on persistent
        /// handle 1. A TPM 2.0 command starts with a 2-byte tag, a 4-byte size and a 4-byte
        /// big-endian command code, so bytes 8 and 9 are the code's low half and bytes 10 to 13 are
        /// the first handle. Example: ReadPublic, 0x0173, gives bytes 0x01 and 0x73, and handle
        /// 0x81000001 is then skipped.
        /// </summary>
        public static void TraceCallbackFunction (byte [] inBuf, byte [] outBuf)
        {
            bool logIt = true;

            // Parse the inBuf for TPM command and handle
            TpmCc cmd = (TpmCc)((inBuf [8] << 8) | inBuf [9]);

            if (cmd == TpmCc.ReadPublic)
            {
                uint handle = (uint)(((inBuf[10] << 24) | (inBuf[11] << 16) | (inBuf[12] << 8) | inBuf[13]));
                uint persistentHandle = TpmHandle.Persistent (1).handle;
                if (handle == persistentHandle)
                {
                    logIt = false;
                }
            }
                
            if (logIt)
            {
                HpaLogger.Debug(string.Format("TraceCallback: Ordinal: {0} (0x{1:x4})", cmd, (uint)cmd));
                HpaLogger.Debug("  inBuf:");
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, inBuf, -1);
                HpaLogger.Debug("  outBuf:");
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, outBuf, -1);
            }
        }
        /// <summary>
        /// Seals arbitrary bytes as a keyed-hash data object under persistent handle 1 and returns
        /// one array that UnsealData accepts. The sealed secret is a two-byte big-endian length
        /// followed by the data, so 5 bytes become 7: 0x00, 0x05, then the data. Null input throws,
        /// and the device is closed on both paths.
        /// </summary>
        public static NCryptTypes.ErrorCode SealData(
            byte[] dataToSeal,
            out byte[] sealedObject)
        {
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;

            TbsDevice tpm20Device = null;
        
            sealedObject = null;

            tpm20Device = new TbsDevice(true);     
            tpm20Device.Connect();
            Tpm2 tpm = new Tpm2(tpm20Device);

            try
            {
                if (dataToSeal == null)
                { 
                    throw new System.Exception("No input data provided.");
                }

                ObjectAttr objectAttributes = (ObjectAttr.FixedTPM |
                                                 ObjectAttr.FixedParent | ObjectAttr.UserWithAuth);

                byte []objectAuthPolicy = new byte[] { };
                byte []dataPolicy = new byte[] { };

                // With an empty policy, the empty userAuth from sensCreate and UserWithAuth set,
                // unsealing needs no secret. UnsealData rebuilds this exact template, so any
                // change here must also be made there.
                TpmPublic templ = new TpmPublic (TpmAlgId.Sha256,
                                                    objectAttributes,
                                                    objectAuthPolicy,
                                                    new KeyedhashParms(new NullSchemeKeyedhash()),
                                                    new Tpm2bDigestKeyedhash());

                int len = dataToSeal.Length;
                byte [] srkSecret = new byte [2 + len];

                srkSecret [0] = (byte)(len >> 8);
                srkSecret [1] = (byte)(len & 0xff); 

                Array.Copy (dataToSeal, 0, srkSecret, 2, dataToSeal.Length);

                SensitiveCreate sensCreate = new SensitiveCreate(dataPolicy, srkSecret);

                CreationData creationData;
                byte[] creationHash;
                TkCreation creationTicket;
                TpmPrivate tpm20DataBlob;

                // The parent is persistent handle 1, so only a TPM holding that same storage key
                // can later load and unseal the result.
                tpm20DataBlob = tpm.Create (TpmHandle.Persistent(1), sensCreate, templ,
                                            new byte[0], null,
                                            out templ, out creationData, out creationHash, out creationTicket);

                if (tpm20DataBlob == null || templ == null)
                {
                    throw new System.Exception("Sealed data object creation failed.");
                }
               
                // Copy it to the output buffer
                sealedObject = new byte[tpm20DataBlob.GetTpm2BRepresentation().Length + ((Tpm2bDigestKeyedhash) templ.unique).GetTpm2BRepresentation().Length];
                int offset = 0;
                Array.Copy (tpm20DataBlob.GetTpm2BRepresentation (), 0, sealedObject, offset, tpm20DataBlob.GetTpm2BRepresentation ().Length);
                offset += tpm20DataBlob.GetTpm2BRepresentation ().Length;

                Array.Copy (((Tpm2bDigestKeyedhash) templ.unique).GetTpm2BRepresentation (), 0, sealedObject, offset, ((Tpm2bDigestKeyedhash) templ.unique).GetTpm2BRepresentation ().Length);
                offset += ((Tpm2bDigestKeyedhash)templ.unique).GetTpm2BRepresentation().Length;
            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }
            tpm20Device.Close();
        
            return result;
        }

        /// <summary>
        /// Parses the layout that SealData wrote, rebuilds the public template with the stored
        /// unique digest, loads the object under persistent handle 1, unseals it and strips the
        /// two-byte length prefix. Bad input throws after the device is closed.
        /// </summary>
        public static NCryptTypes.ErrorCode UnsealData(
            byte[] sealedObject,
            out byte[] unsealedData)
        {
            NCryptTypes.ErrorCode result = NCryptTypes.ErrorCode.Success;

            TbsDevice tpm20Device = null;

            tpm20Device = new TbsDevice(true);     
            TpmHandle formerHandle = TpmRh.Null;
            unsealedData = null;

            tpm20Device.Connect();
            Tpm2 tpm = new Tpm2(tpm20Device);

            try
            {
                if (sealedObject == null || sealedObject.Length < 4)
                {
                    throw new System.Exception("No input data provided, or data length too short.");
                }

                // Extract the tpmPrivate blob
                int offset = 0;
                int tpmPrivateLen = ((sealedObject[offset+0] << 8) | (sealedObject[offset+1]));
                offset += 2;
                byte[] tpmPrivateBlob = new byte[tpmPrivateLen];
                // This check also covers the public part's two length bytes that are read next.
                // Example: the 4-byte input 00 01 AA 00 gives tpmPrivateLen 1 and needs 2 + 1 + 2
                // = 5 bytes, so it is rejected.
                if (sealedObject.Length < offset+tpmPrivateLen+2)
                {
                    throw new System.Exception("Input data format invalid.");
                }

                Array.Copy(sealedObject, offset, tpmPrivateBlob, 0, tpmPrivateLen);
                offset += tpmPrivateLen;

                // Extract the tpmPublic blob
                int tpmPublicLen = ((sealedObject[offset+0] << 8) | (sealedObject[offset+1]));
                offset += 2;

                byte[] tpmPublicBlob = new byte[tpmPublicLen];
                // Bytes after the public blob are ignored; only a shortfall is rejected.
                if (sealedObject.Length < offset+tpmPublicLen)
                {
                    throw new System.Exception("Input data format invalid.");
                }
                Array.Copy(sealedObject, offset, tpmPublicBlob, 0, tpmPublicLen);
                offset += tpmPublicLen;

                ObjectAttr objectAttributes = (ObjectAttr.FixedTPM |
                                                 ObjectAttr.FixedParent | ObjectAttr.UserWithAuth);

                byte[] objectAuthPolicy = new byte[] { };

                TpmPublic templ = new TpmPublic(TpmAlgId.Sha256,
                                                    objectAttributes,
                                                    objectAuthPolicy,
                                                    new KeyedhashParms(new NullSchemeKeyedhash()),
                                                    new Tpm2bDigestKeyedhash());

                TpmPrivate privBlob;

                try
                {
                    // Any parse failure in either blob is replaced by one generic format message,
                    // which hides the Marshaller's own error.
                    templ.unique = Marshaller.FromTpmRepresentation<Tpm2bDigestKeyedhash>(tpmPublicBlob);

                    privBlob = Marshaller.FromTpmRepresentation<TpmPrivate>(tpmPrivateBlob);
                }
                catch (Exception)
                {
                    throw new System.Exception("Input data marshalling failed: Invalid data format");
                }

                // Load the DATA object by HANDLE
                formerHandle = tpm.Load(TpmHandle.Persistent(1), privBlob, templ);

                // Unseal operation retuns data unseal
                byte[] unsealed = tpm.Unseal(formerHandle);

                // The first two bytes are SealData's big-endian length, and the data starts at
                // offset 2.
                int len = (unsealed [0] << 8) | unsealed [1];
                unsealedData = new byte [len];
                if (unsealedData.Length < len)
                {
                    throw new System.Exception("Sealed data format invalid.");
                }

                Array.Copy (unsealed, 2, unsealedData, 0, unsealedData.Length);

                // formerHandle starts as TpmRh.Null, so a successful Load is what makes it differ
                // and triggers the flush.
                if (formerHandle != (TpmHandle)TpmRh.Null)
                {
                    tpm.FlushContext(formerHandle);
                }
            }
            catch (Exception e)
            {
                tpm20Device.Close();
                throw e;
            }
            tpm20Device.Close();
        
            return result;
        }
    }
}

using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace DalreNix {
    public partial class BCHelper {

        /// <summary>
        /// Turns every non-null field of certExtData into one non-critical X.509 extension under
        /// arc 1.3.6.1.4.1.52101, using the tag number from the comments as the last arc, and wraps
        /// them all in one PKCS#9 extensionRequest attribute. The fields are tested in the fixed
        /// order 5 to 20, so that is also the order of the extensions in the request. A null field
        /// is simply left out, and if every field is null the attribute carries an empty extension
        /// list.
        /// </summary>
        public static AttributePkcs GetAttributePkcs(TpmCertExtData certExtData) {
            // oids and values are paired by position when X509Extensions is built, so every branch
            // adds to both lists together; adding to only one would misalign every later
            // extension.
            IList oids = new ArrayList();
            IList values = new ArrayList();

            // TPM 2.0 EC public key - Tag 5
            if(certExtData.Tpm20EcPublic != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.5"));
                // Each value first goes through VelneVik.PrependPkiTagLength and is then wrapped
                // in a DER OCTET STRING. The false argument marks the extension non-critical, so a
                // reader that does not know these OIDs may ignore it.
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.Tpm20EcPublic))));
            }

            // TPM 2.0 EC private - Tag 6
            if(certExtData.Tpm20EcPrivate != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.6"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.Tpm20EcPrivate))));
            }

            // TPM 2.0 SRK public - Tag 7
            if (certExtData.Tpm20SrkPublic != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.7"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.Tpm20SrkPublic))));
            }

            // DorriTec UUID - Tag 8
            if (certExtData.DorriTecUuid != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.8"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.DorriTecUuid))));
            }

            // TPM 1.2 SRK Modulus - Tag 9
            if (certExtData.Tpm12SrkPublic != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.9"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.Tpm12SrkPublic))));
            }

            // HSM manufacturer ID - Tag 10
            if (certExtData.HsmManufacturerId != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.10"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmManufacturerId))));
            }

            // HSM model - Tag 11
            if (certExtData.HsmModel != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.11"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmModel))));
            }

            // HSM serial number - Tag 12
            if (certExtData.HsmSerialNumber != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.12"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmSerialNumber))));
            }

            // HSM hardware version - Tag 13
            if (certExtData.HsmHardwareVersion != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.13"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmHardwareVersion))));
            }

            // HSM firmware version - Tag 14
            if (certExtData.HsmFirmwareVersion != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.14"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmFirmwareVersion))));
            }

            // HSM CKA_ID - Tag 15
            if (certExtData.HsmCkaIdBytes != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.15"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmCkaIdBytes))));
            }

            // HSM CKA_LABEL - Tag 16
            if (certExtData.HsmSubjectCN != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.16"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.HsmSubjectCN))));
            }

            // BC EC Public - Tag 17
            if (certExtData.BcEcPublic != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.17"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.BcEcPublic))));
            }

            // BC EC Private - Tag 18
            if (certExtData.BcEcPrivate != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.18"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.BcEcPrivate))));
            }

            // TPM wrapping public key - Tag 19
            if (certExtData.TpmWrapPublic != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.19"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.TpmWrapPublic))));
            }

            // TPM wrapping private key - Tag 20
            if (certExtData.TpmWrapPrivate != null) {
                oids.Add(new DerObjectIdentifier("1.3.6.1.4.1.52101.20"));
                values.Add(new X509Extension(false, new DerOctetString(VelneVik.PrependPkiTagLength(certExtData.TpmWrapPrivate))));
            }

            // The single X509Extensions object sits in a one-element DerSet, the value form an
            // extensionRequest attribute uses; the callers wrap this attribute in a further
            // DerSet, which becomes the request's attribute list.
            return new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(new X509Extensions(oids, values)));
        }
        
        /// <summary>
        /// Create Pkcs10 certification request. Le's do it the Bouncy Castle way.
        /// https://www.bouncycastle.org/
        /// </summary>
        public static byte[] CreateAlbeRoDelaySignCsr(byte[] ecPublicBytes, string subject, TpmCertExtData certExtData, out Pkcs10CertificationRequestDelaySigned csr) {
            // Both outputs start null, so on failure the caller gets null bytes; csr may still be
            // non-null if the exception came from GetDataToSign after the request object was
            // built.
            byte[] csrDataToSignBytes = null;
            csr = null;

            try {
                // Do the public key conversion.
                AsymmetricKeyParameter publicKeyAsyKeyParam = VelneVik.GetEcPublicKeyParameters(ecPublicBytes, SecObjectIdentifiers.SecP256r1, "ECDSA");

                // Get the custom attributes on to the bc csr object.
                AttributePkcs attributePkcs = GetAttributePkcs(certExtData);

                // The delay-signed request records ECDSA with SHA-256 as its algorithm but holds
                // no signature yet. GetDataToSign then gives the DER encoding of the request body.
                // Because Verify in SignDelayedCsr hashes exactly those bytes with SHA-256, the
                // external signer must sign their SHA-256 digest, and this same csr object must be
                // handed to SignDelayedCsr once r and s come back.
                csr = new Pkcs10CertificationRequestDelaySigned(X9ObjectIdentifiers.ECDsaWithSha256.ToString(), new X509Name(subject), publicKeyAsyKeyParam, new DerSet(attributePkcs));

                // Use getDataToSign() to get the csrDataToSign and send to HSM to generate a signature.
                csrDataToSignBytes = csr.GetDataToSign();
            }
            catch (Exception ex) {
                // Failures go to HpaLogger.ErrorExit with a generic message; the exception itself
                // is not logged here.
                HpaLogger.ErrorExit("Error.", false);
            }

            return csrDataToSignBytes;
        }


        /// <summary>
        /// Create Pkcs10 certification request. Le's do it the Bouncy Castle way.
        /// https://www.bouncycastle.org/
        /// </summary>
        public static byte[] CreateAlbeRoCsr(byte[] ecPublicBytes, byte[] ecPrivateSigningBytes, string subject, TpmCertExtData certExtData, out Pkcs10CertificationRequest csr) {
            // Builds the same request as CreateAlbeRoDelaySignCsr but signs it here with
            // ecPrivateSigningBytes, so no separate signing step follows. It returns the full DER
            // request, or null if an exception reached the handler and ErrorExit returned.
            csr = null;
            byte[] derCsr = null;

            try {
                // Do the public key conversion.

                AsymmetricKeyParameter publicKeyAsyKeyParam = VelneVik.GetEcPublicKeyParameters(ecPublicBytes, SecObjectIdentifiers.SecP256r1, "ECDSA");

                // Get the custom attributes on to the bc csr object.
                AttributePkcs attributePkcs = GetAttributePkcs(certExtData);

                // Step 4: Sign the CSR with the new private key
                SecureRandom secureRandom = new SecureRandom();

                // "prime256v1" and SecP256r1 name the same curve, so the signing key and the
                // embedded public key are read on one curve. The request verifies only if this
                // private key belongs to ecPublicBytes, because readers check the signature with
                // the embedded public key.
                ECPrivateKeyParameters ecPrivateKeyParameters = VelneVik.GetEcPrivateKeyParameters(ecPrivateSigningBytes, "prime256v1");

                // The SecureRandom supplies the per-signature ECDSA nonce, so two calls with
                // identical input give different signatures.
                ISignatureFactory ecSignatureFactory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.ToString(), ecPrivateKeyParameters, secureRandom);

                // This constructor signs the request body at once, so csr is complete when it
                // returns.
                csr = new Pkcs10CertificationRequest(ecSignatureFactory, new X509Name(subject), publicKeyAsyKeyParam, new DerSet(attributePkcs));

                // GetDerEncoded gives the whole signed request, ready to be written or sent.
                derCsr = csr.GetDerEncoded();
            }
            catch (Exception ex) {
                HpaLogger.ErrorExit("Error.", false);
            }

            return derCsr;
        }

        /// <summary>
        /// Fill the signature to the csr.
        /// </summary>
        /// <param name="csr"></param>
        /// <param name="signatureR"></param>
        /// <param name="signatureS"></param>
        /// <returns></returns>
        public static bool SignDelayedCsr(Pkcs10CertificationRequestDelaySigned csr, byte[] signatureR, byte[] signatureS) {
            // Takes r and s as unsigned big-endian values and builds the DER SEQUENCE { INTEGER r,
            // INTEGER s } by hand, then places it in the request as its signature.
            bool signSuccess = false;
            try {
                // Each value is re-encoded as a minimal non-negative INTEGER: a leading 0x00 only where
                // the top bit is set, and none left over from a fixed-width r or s.
                signatureR = new BigInteger(1, signatureR).ToByteArray();
                signatureS = new BigInteger(1, signatureS).ToByteArray();

                // The extra six bytes are the tag and length of the SEQUENCE and of each INTEGER.
                // Every length is written as one short-form byte, which holds only while the
                // content stays under 128 bytes; P-256 values of at most 33 bytes each keep the
                // total at 72 or less.
                byte[] derSig = new byte[signatureR.Length + signatureS.Length + 6];

                derSig[0] = 0x30;
                // Example: an r with its top bit set becomes 33 bytes and an s without it stays
                // 32, so derSig is 71 bytes and this length byte is 69.
                derSig[1] = (byte)(derSig.Length - 2);
                derSig[2] = 0x02;
                derSig[3] = (byte)signatureR.Length;
                Array.Copy(signatureR, 0, derSig, 4, signatureR.Length);
                // position points at the tag of the second INTEGER, right after the content of r.
                int position = 4 + signatureR.Length;
                derSig[position] = 0x02;
                derSig[position + 1] = (byte)signatureS.Length;
                Array.Copy(signatureS, 0, derSig, position + 2, signatureS.Length);

                // SignRequest stores these bytes as the request's signature BIT STRING.
                csr.SignRequest(new DerBitString(derSig));

                // Verify checks the stored signature against the public key inside the request, so
                // a signature over other data, or from another key, yields false.
                signSuccess = csr.Verify();
            }
            catch (Exception ex) {
                // Any exception, including from malformed input, goes to ErrorExit; if that
                // returns, the result stays false.
                HpaLogger.ErrorExit("Error.", false);
            }

            return signSuccess;
        }

        /// <summary>
        /// Writes the DER request to filePath, replacing any existing file. It returns true or
        /// throws, because the handler logs the exception three ways and then rethrows it.
        /// </summary>
        public static bool WriteCsrToDisk(Pkcs10CertificationRequestDelaySigned csr, string filePath) {
            bool success = false;
            try {
                byte[] derEncoded = csr.GetDerEncoded();
                File.WriteAllBytes(filePath, derEncoded);
                success = true;
            }
            catch (Exception ex) {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                throw;
            }

            return success;
        }

        /// <param name="dataToVerify">The data should be a 256-bit hash of the message or other data</param>
        public static bool VerifySignature(byte[] xBytes, byte[] yBytes, byte[] dataToVerify, byte[] signatureR, byte[] signatureS, out String derHexSignature) {
            bool signValid = false;
            derHexSignature = null;
            try {
                MemoryStream mstream = new MemoryStream();
                DerOutputStream derOutputStream = new DerOutputStream(mstream);
                Asn1EncodableVector v = new Asn1EncodableVector();
                // r and s are read as unsigned, and DerInteger adds a leading zero byte where the
                // top bit is set, so this is the same DER form that EncodeSignature produces.
                v.Add(new DerInteger(new BigInteger(1, signatureR)));
                v.Add(new DerInteger(new BigInteger(1, signatureS)));
                derOutputStream.WriteObject(new DerSequence(v));
                byte[] derSig = mstream.ToArray();

                // Now just need to do regular hash using sig.
                SecureRandom secureRandom = new SecureRandom();
                // Only the P-256 domain parameters are taken from this object; its curve builds
                // the point below.
                ECKeyGenerationParameters ecKeyGenerationParameters = new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, secureRandom);

                // BigInteger(byte[]) reads two's complement, so a coordinate whose first byte is
                // 0x80 or above would turn negative; the extra leading 0x00 keeps it positive.
                // Example: an X that begins A1 becomes 00 A1 ..., which reads as the intended
                // positive value.
                byte[] xDerBytes = new byte[xBytes.Length + 1];
                byte[] yDerBytes = new byte[yBytes.Length + 1];

                xDerBytes[0] = 0x00;
                for (int i = 0; i < xBytes.Length; i++) {
                    xDerBytes[i + 1] = xBytes[i];
                }

                yDerBytes[0] = 0x00;
                for (int i = 0; i < yBytes.Length; i++) {
                    yDerBytes[i + 1] = yBytes[i];
                }

                BigInteger xCoordinate = new BigInteger(xDerBytes);
                BigInteger yCoordinate = new BigInteger(yDerBytes);

                // x and y must be the P-256 coordinates of the key that made the signature.
                ECPoint ecPoint = ecKeyGenerationParameters.DomainParameters.Curve.CreatePoint(xCoordinate, yCoordinate);

                AsymmetricKeyParameter publicKeyAsyKeyParam = new ECPublicKeyParameters("ECDSA", ecPoint, ecKeyGenerationParameters.PublicKeyParamSet);

                // This signer hashes whatever it is fed with SHA-256 before the ECDSA check, so
                // the signature must have been made over SHA-256 of dataToVerify, whether or not
                // dataToVerify is itself a hash.
                ISigner ecdsaSigner = SignerUtilities.GetSigner(X9ObjectIdentifiers.ECDsaWithSha256.ToString());

                ecdsaSigner.Init(false, publicKeyAsyKeyParam);

                ecdsaSigner.BlockUpdate(dataToVerify, 0, dataToVerify.Length);

                // VerifySignature takes the DER SEQUENCE built above, not raw r||s.
                signValid = ecdsaSigner.VerifySignature(derSig);

                // derHexSignature stays null when the signature does not verify.
                if (signValid) {
                    derHexSignature = BitConverter.ToString(derSig).Replace("-", "");
                }
            }
            catch (Exception ex) {
                // Exceptions are logged three ways and rethrown, so callers see malformed input as
                // an exception but a non-matching signature as false.
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                throw;
            }

            return signValid;
        }


        /// <param name="dataToVerify">The data should be a 256-bit hash of the message or other data</param>
        public static bool VerifySignature(byte[] xBytes, byte[] yBytes, byte[] dataToVerify, byte[] signature) {
            bool signValid = false;

            try {
                SecureRandom secureRandom = new SecureRandom();
                ECKeyGenerationParameters ecKeyGenerationParameters = new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, secureRandom);

                // As in the other overload, the leading 0x00 keeps each coordinate positive under
                // two's-complement reading.
                byte[] xDerBytes = new byte[xBytes.Length + 1];
                byte[] yDerBytes = new byte[yBytes.Length + 1];

                xDerBytes[0] = 0x00;
                for (int i = 0; i < xBytes.Length; i++) {
                    xDerBytes[i + 1] = xBytes[i];
                }

                yDerBytes[0] = 0x00;
                for (int i = 0; i < yBytes.Length; i++) {
                    yDerBytes[i + 1] = yBytes[i];
                }

                BigInteger xCoordinate = new BigInteger(xDerBytes);
                BigInteger yCoordinate = new BigInteger(yDerBytes);

                ECPoint ecPoint = ecKeyGenerationParameters.DomainParameters.Curve.CreatePoint(xCoordinate, yCoordinate);

                AsymmetricKeyParameter publicKeyAsyKeyParam = new ECPublicKeyParameters("ECDSA", ecPoint, ecKeyGenerationParameters.PublicKeyParamSet);

                ISigner ecdsaSigner = SignerUtilities.GetSigner(X9ObjectIdentifiers.ECDsaWithSha256.ToString());

                ecdsaSigner.Init(false, publicKeyAsyKeyParam);

                ecdsaSigner.BlockUpdate(dataToVerify, 0, dataToVerify.Length);

                // A non-matching signature gives false; malformed keys or points throw and are
                // logged and rethrown below.
                signValid = ecdsaSigner.VerifySignature(signature);
            }
            catch (Exception ex) {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                throw;
            }

            return signValid;
        }


        /// <summary>
        /// Encodes r and s, read as unsigned big-endian, into a DER ECDSA signature and returns it
        /// as upper-case hex; the method returns true or throws. Example: a 32-byte r with its top
        /// bit set and a 32-byte s without gives 30 45 02 21 00 ... 02 20 ..., which is 71 bytes or
        /// 142 hex characters.
        /// </summary>
        public static bool EncodeSignature(byte[] signatureR, byte[] signatureS, out String derHexSignature) {
            bool encodeSuccess = false;
            derHexSignature = null;
            try {
                MemoryStream mstream = new MemoryStream();
                DerOutputStream derOutputStream = new DerOutputStream(mstream);
                Asn1EncodableVector v = new Asn1EncodableVector();
                v.Add(new DerInteger(new BigInteger(1, signatureR)));
                v.Add(new DerInteger(new BigInteger(1, signatureS)));
                derOutputStream.WriteObject(new DerSequence(v));
                byte[] derSig = mstream.ToArray();

                derHexSignature = BitConverter.ToString(derSig).Replace("-", "");

                encodeSuccess = true;
            }
            catch (Exception ex) {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                throw;
            }

            return encodeSuccess;
        }


        /// <summary>
        /// Same encoding as the hex overload but hands back the DER bytes; GetAsnSignature calls
        /// this to turn raw r||s into the form certificates carry.
        /// </summary>
        public static bool EncodeSignature(byte[] signatureR, byte[] signatureS, out byte[] derSignatureBytes) {
            bool encodeSuccess = false;
            derSignatureBytes = null;

            try {
                MemoryStream mstream = new MemoryStream();
                DerOutputStream derOutputStream = new DerOutputStream(mstream);
                Asn1EncodableVector v = new Asn1EncodableVector();

                // Both components first pass through VelneVik.PositiveOnly; BigInteger(1, …) below
                // then reads the results as unsigned in any case.
                signatureR = VelneVik.PositiveOnly(signatureR);
                signatureS = VelneVik.PositiveOnly(signatureS);

                v.Add(new DerInteger(new BigInteger(1, signatureR)));
                v.Add(new DerInteger(new BigInteger(1, signatureS)));
                derOutputStream.WriteObject(new DerSequence(v));

                derSignatureBytes = mstream.ToArray();

                encodeSuccess = true;
            }
            catch (Exception ex) {
                HpaLogger.Error(ex.Message);
                HpaLogger.Error(ex.ToString());
                HpaLogger.Error(ex.StackTrace);
                throw;
            }

            return encodeSuccess;
        }

        /// <summary>
        /// Split into seprate components
        /// </summary>
        /// <param name="signatureBytes"></param>
        /// <param name="signatureR"></param>
        /// <param name="signatureS"></param>
        public static bool SplitSignature(byte[] signatureBytes, out byte[] signatureR, out byte[] signatureS) {
            // Expects raw r||s of at least 64 bytes: the first 32 become r and the next 32 become
            // s, the P-256 component size. Fewer than 64 bytes make Array.Copy throw, bytes past
            // 64 are ignored, and a normal return is always true.
            signatureR = new byte[32];
            signatureS = new byte[32];
            Array.Copy(signatureBytes, 0, signatureR, 0, 32);
            Array.Copy(signatureBytes, 32, signatureS, 0, 32);
            return true;
        }

        /// <summary>
        /// Makes a fresh P-256 key pair, builds a self-signed ECDSA-with-SHA-256 certificate for
        /// it, and hands back both the DER certificate and the new private key bytes. The return is
        /// PkiError.Success; every failure surfaces as an exception.
        /// </summary>
        public static PkiError CreateSelfSignedCertificate(string SubjectIssuerDN, byte[] SerialNo, string startDate, string endDate, string subjectAltName, X509KeyUsage keyUsage, KeyPurposeID keyPurpose, out byte[] newCertBytes, out byte[] privateKeyBytes) {
            newCertBytes = null;

            try {
                byte[] publicKeyBytes;
                VelneVik.EcKeyPairGeneration(out publicKeyBytes, out privateKeyBytes, "prime256v1");

                ECPrivateKeyParameters privateKeyParam = VelneVik.GetEcPrivateKeyParameters(privateKeyBytes, "prime256v1");
                ECPublicKeyParameters publicKeyParam = VelneVik.GetEcPublicKeyParameters(publicKeyBytes, SecObjectIdentifiers.SecP256r1, "ECDH");

                X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
                
                // 1. Serial number
                if (SerialNo == null || SerialNo?.Length == 0) {
                    SerialNo = Guid.NewGuid().ToByteArray();
                    // mark as positive
                    SerialNo[0] &= 0x7f;
                } else if (SerialNo?.Length > 20 || (SerialNo[0] & 0x80) == 0x80) {
                    throw new Exception("InvalidSerialNumber: high bit cannot be set");
                }
                certGen.SetSerialNumber(new BigInteger(SerialNo));

                // 2. Issuer/Subject
                if (SubjectIssuerDN.Contains(@"\") || SubjectIssuerDN.Contains("'")) {
                    throw new Exception("InvalidCharInSubject: ' and \\ not allowed iin Subject");
                }

                // Issuer and subject are the same name, as a self-signed certificate needs for
                // issuer matching.
                certGen.SetIssuerDN(new X509Name(SubjectIssuerDN));
                certGen.SetSubjectDN(new X509Name(SubjectIssuerDN));

                // 3. Dates
                string useStartDate = startDate;
                string useEndDate = endDate;
                // Dates are strings parsed by DateTime.Parse in the current culture; the defaults
                // are written by DateTime.Now.ToString in that same culture, so they round-trip.
                // With no dates given, validity runs from now for five years.
                if (String.IsNullOrEmpty(useStartDate)) {
                    useStartDate = DateTime.Now.ToString();
                }
                certGen.SetNotBefore(DateTime.Parse(useStartDate));

                if (String.IsNullOrEmpty(useEndDate)) {
                    useEndDate = DateTime.Now.AddYears(5).ToString();
                }
                certGen.SetNotAfter(DateTime.Parse(useEndDate));

                // 4. subjectKeyIdentifier (OOB#5)
                var subPubKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKeyParam);
                // The subject key identifier is the SHA-1 hash of the public key bits.
                var keyIdentifier = SubjectKeyIdentifier.CreateSha1KeyIdentifier(subPubKeyInfo).GetKeyIdentifier();
                certGen.AddExtension("2.5.29.14", false, keyIdentifier);

                // 5.  Authority Key Identifier (OOB#5)
                var authorityKeyIdentifier = new AuthorityKeyIdentifier(subPubKeyInfo);
                certGen.AddExtension("2.5.29.35", false, authorityKeyIdentifier.ToAsn1Object());
 
                // 6. KeyUsage (OOB#14)
                if (keyUsage != null) {
                    // Key usage is added, as a critical extension, only when supplied; the
                    // extended key usage below holds a single purpose and is non-critical.
                    certGen.AddExtension("2.5.29.15", true, keyUsage);
                }

                if(keyPurpose != null) {
                    certGen.AddExtension("2.5.29.37", false, new DerSequence(keyPurpose));
                }

                // 7. Public key
                certGen.SetPublicKey(publicKeyParam);

                // 8. Extensions
                if (!String.IsNullOrEmpty(subjectAltName)) {
                    // The alternative name is always encoded as an rfc822Name, so subjectAltName
                    // is taken as an email-style address.
                    certGen.AddExtension("2.5.29.17", false, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, subjectAltName)));
                }

                // 9. Signature

                certGen.SetSignatureAlgorithm(X9ObjectIdentifiers.ECDsaWithSha256.ToString());

                // Signed with the private key generated above, which pairs with the public key set
                // in the certificate, so the result verifies with its own key.
                newCertBytes = certGen.Generate(privateKeyParam).GetEncoded();
                return PkiError.Success;

            }
            catch (Exception ex) {
                // Rethr
                throw ex;
            }
        }

        /// <summary>
        /// Forwards to UpdateCertificateExtended with no distinguished-name pairs, certificate type
        /// 1 and no WiSun sub OID; the JSON entry point UpdateCertificate uses type 0 when none is
        /// given.
        /// </summary>
        public static byte[] UpdateCertificateCore(byte[] templateCertBytes, byte[] signingCertBytes, byte[] privateKeyBytes, byte[] updatedPublicKey, string updatedSubjectCn, byte[] updatedSerialNo, string startDate, string endDate, string subjectAltName, string signatureType) {
            return BCHelper.UpdateCertificateExtended(templateCertBytes, signingCertBytes, privateKeyBytes, updatedPublicKey, updatedSubjectCn, updatedSerialNo, startDate, endDate, subjectAltName, signatureType, null, 1, null);
        }

        /// <summary>
        /// Joins DER TBS certificate bytes with a signature made elsewhere over them into a
        /// complete DER certificate. signatureAlgo selects the outer algorithm identifier and how
        /// the signature is shaped: RSA signatures are used as given, while ECDSA ones go through
        /// GetAsnSignature, so raw r||s and DER input both end up as DER.
        /// </summary>
        public static byte[] AddSignature(byte[] tbsCertBytes, byte[] signatureBytes, string signatureAlgo) {
            byte[] newCertBytes = null;

            try {
                AlgorithmIdentifier newAlgoIdentifier = null;
                byte[] newSignature = null;

                byte[] derBytes = tbsCertBytes;

                // we need to parse the tbsCert here so we can use its components later
                // it won't change anything to the bytes, as we parse expecting specific types
                Asn1Object testObj = new Asn1StreamParser(derBytes).ReadObject().ToAsn1Object();
                TbsCertificateStructure newTbsCert = TbsCertificateStructure.GetInstance(testObj);

                switch (VelneVik.ParseSignatureAlgo(signatureAlgo)) {
                    case VelneVik.SHA1_RSA:
                        // RSA identifiers take their parameters from the signature field of the
                        // parsed TBS.
                        newAlgoIdentifier = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha1WithRsaEncryption, newTbsCert.Signature.Parameters);
                        newSignature = signatureBytes;
                        break;
                    case VelneVik.SHA256_RSA:
                        newAlgoIdentifier = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, newTbsCert.Signature.Parameters);
                        newSignature = signatureBytes;
                        break;
                    case VelneVik.SHA256_ECDSA:
                        // ECDSA identifiers carry no parameters.
                        newAlgoIdentifier = new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha256);
                        // 32 is the byte length of one P-256 component, and 48 below is that of
                        // P-384.
                        newSignature = BCHelper.GetAsnSignature(signatureBytes, 32);
                        break;
                    case VelneVik.SHA384_ECDSA:
                        newAlgoIdentifier = new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha384);
                        newSignature = BCHelper.GetAsnSignature(signatureBytes, 48);
                        break;
                    case VelneVik.SHA512_ECDSA:
                        newAlgoIdentifier = new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha512);
                        // A P-521 component is 66 bytes.
                        newSignature = BCHelper.GetAsnSignature(signatureBytes, 66);
                        break;
                    default:
                        // An unknown algorithm string ends the call here, before any certificate
                        // is built.
                        throw new Exception("unknown signature type " + signatureAlgo);
                }

                // The TBS is kept as parsed; only the outer algorithm identifier and the signature
                // BIT STRING are added.
                X509CertificateStructure newStructureCert = new X509CertificateStructure(newTbsCert, newAlgoIdentifier, new DerBitString(newSignature));
                X509Certificate newX509cert = new X509Certificate(newStructureCert);

                newCertBytes = newX509cert.GetEncoded();
            }
            catch (Exception ex) {
                // Rethr
                throw ex;
            }

            return newCertBytes;
        }

        /// <summary>
        /// Returns a DER ECDSA signature: the input is handed back untouched if it is already a
        /// well-formed top-level SEQUENCE, and is otherwise encoded as raw r||s with keySize bytes
        /// per component. The input must hold at least two bytes.
        /// </summary>
        public static byte[] GetAsnSignature(byte[] signatureBytes, int keySize) {
            
            byte[] derSignatureBytes = null;

            // determine if signature is already structured as an integer sequess
            if(signatureBytes[0] == 0x30 && signatureBytes[1] != 0x00) {
                int sigLen = signatureBytes.Length;
                long outLen;
                long inLen;

                inLen = GetAsn1Length(signatureBytes, 1, out outLen);
                if(sigLen == inLen + outLen) {
                    // already in ASN format
                    return signatureBytes;
                }
            }

            // Raw input shorter than twice keySize yields short or empty components rather than an
            // error at this point.
            byte[] signatureR = signatureBytes.Take(keySize).ToArray();
            byte[] signatureS = signatureBytes.Skip(keySize).Take(keySize).ToArray();

            // EncodeSignature returns true or throws, so its result needs no check.
            EncodeSignature(signatureR, signatureS, out derSignatureBytes);


            return derSignatureBytes;
        }

        /// <summary>
        /// Reads the DER length whose first byte is at index, returns it, and sets valueIndex to
        /// the first content byte. In short form, a byte under 0x80 is the length itself; in long
        /// form, its low seven bits count the big-endian length bytes that follow. Example: 82 01
        /// 2C at index 5 gives dataSize 2, length 0x012C = 300 and valueIndex 8.
        /// </summary>
        public static long GetAsn1Length(byte[] inputBytes, long index, out long valueIndex) {
            long itemLength = 0;
            int dataSize = 0;
            valueIndex = 0;

            if ((inputBytes[index] & 0x80) != 0x80) {
                itemLength = inputBytes[index];
                valueIndex = index + 1;
            }
            else {
                // A lone 0x80 gives dataSize 0, so the result is 0, with valueIndex just after
                // that byte.
                dataSize = inputBytes[index] - 0x80;
                valueIndex = index + 1 + dataSize;
                for (int i = 0; i < dataSize; i++) {
                    itemLength += inputBytes[index + 1 + i];
                    // Shifting after each byte except the last leaves the final byte in the lowest
                    // 8 bits.
                    if (i + 1 < dataSize) {
                        itemLength <<= 8;
                    }
                }
            }
            return itemLength;
        }

        /// <summary>
        /// Splits a DER certificate into its TBS certificate bytes and the content of its final
        /// signature BIT STRING by walking lengths with GetAsn1Length rather than parsing fully.
        /// The signature comes back as stored, which for ECDSA is a DER SEQUENCE.
        /// </summary>
        public static byte[] ExtractSignature(byte[] certificate, out byte[] tbsCertificate) {
            tbsCertificate = null;
            byte[] signature = null;
            long i = 0, valueIndex = 0;
            long inputLength = 0, headerLength = 0, innerLength = 0;

            if(certificate[0] != 0x30) {
                throw new Exception("invalid certificate, first byte is not 0x30");
            }

            // iterate over the certificate, descending through the ASN layers, until we find the TBS cert section which will be the first children
            // of the top level sequence
            do {
                // Trace for a certificate 30 82 .. .. 30 82 .. .. A0 ...: reading at 1 gives outer
                // content start 4, where the TBS SEQUENCE begins, so i and headerLength become 4.
                // Reading at 5 reaches TBS content starting A0 or 02, not 0x30, so i jumps past
                // the TBS to the algorithm SEQUENCE. Its content starts with OID tag 06, so i
                // jumps on to the BIT STRING, whose content starts 00, and that final jump reaches
                // the end and ends the loop.
                i++;
                innerLength = GetAsn1Length(certificate, i, out valueIndex);
                // In that layout only the TBS content start is a SEQUENCE tag, so after the loop
                // headerLength holds the tag position of the TBS certificate.
                if (certificate[valueIndex] == 0x30) {
                    // descend into the next layer - we'll be at either the signature or tbscertificate layers eventually
                    i = valueIndex;
                    // if the next layer is a sequence then we have found the start of the tbsCertificate which will become the input data for signature generation
                    headerLength = valueIndex;
                }
                else {
                    // jump to the next section
                    i = valueIndex + innerLength;
                }
            } while (i < certificate.Length);

            // we should now have got past the signature and tbscertificate layers and be inside the signature bitstring component
            // we have to do this as the inner sequence contains a 0x00 delimiter after the 0x03 byte with  bit count byte
            // this needs to be skipped over to get the signature itself
            if(certificate[valueIndex] == 0x00) {
                valueIndex++;
                innerLength--;
            }


            // The TBSCertificate runs from its recorded header position to the end of its content.
            inputLength = GetAsn1Length(certificate, headerLength + 1, out long tbsValueIndex) + tbsValueIndex - headerLength;
            // A TBS spanning the whole input leaves no room for the algorithm and signature, so
            // the walk is treated as failed.
            if (inputLength >= certificate.Length) {
                throw new Exception("Certificate parsing for signature failed");
            }

            tbsCertificate = new byte[inputLength];
            Array.Copy(certificate, headerLength, tbsCertificate, 0, inputLength);

            // innerLength is still the BIT STRING length, less the unused-bits byte when that was
            // skipped, so the copy runs to the end of the BIT STRING.
            signature = new byte[innerLength];
            Array.Copy(certificate, valueIndex, signature, 0, signature.Length);
            

            return signature;
        }

        /// <summary>
        /// Checks a certificate's signature against publicKeyForVerification, or against the
        /// certificate's own key when no key of at least 48 bytes is given. It returns
        /// PkiError.Success or throws, both for bad input and for a signature that does not verify.
        /// certificateType 2 turns the WiSun end-date override on for the duration of the check.
        /// </summary>
        public static PkiError VerifyCertificate(byte[] certBytes, byte[] publicKeyForVerification, int certificateType = 0) {
            if (certBytes == null || (certBytes != null && certBytes.Length == 0)) {
                throw new Exception("certificate to be verified is null");
            }

            // check if the cert has a wi-sun end date marker in it
            WiSunFlags.EndDateDetected = false;
            // The caller's override setting is saved so that it can be put back before returning.
            bool savedState = WiSunFlags.EnableEndDateOverride;
            WiSunFlags.EnableEndDateOverride = (certificateType == 2);

            var parser = new X509CertificateParser();
            X509Certificate certificate = parser.ReadCertificate(certBytes);

            string signatureAlgorithm = certificate.SigAlgOid;

            // if no public key was supplied, get it from the certificate itself
            if (publicKeyForVerification == null || publicKeyForVerification.Length < 48) {
                X509Certificate2 cert2 = new X509Certificate2(certBytes);
                publicKeyForVerification = cert2.GetPublicKey();
            }

            // check if certificate has expired - this can only be true at this point if the WiSun end date was a real one
            bool validNow = certificate.IsValidNow;
            RsaDigestSigner rsaSigner = null;
            DerObjectIdentifier curveOid = null;

            // switch on the signature OID as this dictates what to do
            switch (signatureAlgorithm) {
                case VelneVik.SHA1_RSA:
                    rsaSigner = new RsaDigestSigner(new Sha1Digest());
                    break;
                case VelneVik.SHA256_RSA:
                    rsaSigner = new RsaDigestSigner(new Sha256Digest());
                    break;
                case VelneVik.SHA384_RSA:
                    rsaSigner = new RsaDigestSigner(new Sha384Digest());
                    break;
                case VelneVik.SHA512_RSA:
                    rsaSigner = new RsaDigestSigner(new Sha512Digest());
                    break;
                case VelneVik.SHA224_RSA:
                    rsaSigner = new RsaDigestSigner(new Sha224Digest());
                    break;
                case VelneVik.SHA1_ECDSA:
                    // SHA-1 names no curve: the key is read on P-256, the curve these helpers make
                    curveOid = SecObjectIdentifiers.SecP256r1;
                    break;
                case VelneVik.SHA224_ECDSA:
                    // The curve is inferred from the hash in the signature OID: SHA-224 reads
                    // P-224, SHA-384 reads P-384 and SHA-512 reads P-521, so the key must lie on
                    // the curve paired with the hash here.
                    curveOid = SecObjectIdentifiers.SecP224r1;
                    break;
                case VelneVik.SHA256_ECDSA:
                    curveOid = SecObjectIdentifiers.SecP256r1;
                    break;
                case VelneVik.SHA384_ECDSA:
                    curveOid = SecObjectIdentifiers.SecP384r1;
                    break;
                case VelneVik.SHA512_ECDSA:
                    curveOid = SecObjectIdentifiers.SecP521r1;
                    break;
                default:
                    throw new Exception("Signature OID '" + signatureAlgorithm + "' is not implemented");
            }

            if (curveOid != null) {
                // certificate.Verify throws when the signature does not match, so reaching the
                // next step means success.
                var publicKeyParam = VelneVik.GetEcPublicKeyParameters(publicKeyForVerification, curveOid, "ECDH");
                certificate.Verify(publicKeyParam);
            }
            else {
                // The RSA key must be a DER SEQUENCE of modulus then exponent; each INTEGER is
                // turned into decimal text and parsed back, which keeps its value.
                Asn1Sequence seq = (Asn1Sequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(publicKeyForVerification);

                var modulus = new BigInteger(seq[0].ToString());
                var exponent = new BigInteger(seq[1].ToString());
                RsaKeyParameters pub = new RsaKeyParameters(false, modulus, exponent);

                // Verification uses PKCS#1 v1.5 with the digest chosen above, over the DER TBS
                // bytes.
                rsaSigner.Init(false, pub);
                byte[] tbs = certificate.GetTbsCertificate();
                byte[] sig = certificate.GetSignature();

                rsaSigner.BlockUpdate(tbs, 0, tbs.Length);
                if (!rsaSigner.VerifySignature(sig)) {
                    throw new Exception("Public key presented not for certificate signature");
                }
            }

            // The saved setting is put back after either branch succeeds.
            WiSunFlags.EnableEndDateOverride = savedState;

            return PkiError.Success;
        }

        /// <summary>
        /// Test Rsa Algo fucntion
        /// </summary>
        public static void TestRsaDigestSigner() {
            // Builds an RSA public key and a CRT private key on the same modulus from fixed Base64
            // values, signs a fixed 12-byte message with SHA-256 and PKCS#1 v1.5, then verifies
            // that signature with the public key. The outcome is held only in verifyResult;
            // nothing is returned or thrown on a mismatch.
            BigInteger mod = new BigInteger(Base64.Decode("AIASoe2PQb1IP7bTyC9usjHP7FvnUMVpKW49iuFtrw/dMpYlsMMoIU2jupfifDpdFxIktSB4P+6Ymg5WjvHKTIrvQ7SR4zV4jaPTu56Ys0pZ9EDA6gb3HLjtU+8Bb1mfWM+yjKxcPDuFjwEtjGlPHg1Vq+CA9HNcMSKNn2+tW6qt"));
            BigInteger pubExp = new BigInteger(Base64.Decode("EQ=="));

            // private key operations
            BigInteger modulus = new BigInteger(Base64.Decode("AIASoe2PQb1IP7bTyC9usjHP7FvnUMVpKW49iuFtrw/dMpYlsMMoIU2jupfifDpdFxIktSB4P+6Ymg5WjvHKTIrvQ7SR4zV4jaPTu56Ys0pZ9EDA6gb3HLjtU+8Bb1mfWM+yjKxcPDuFjwEtjGlPHg1Vq+CA9HNcMSKNn2+tW6qt"));
            BigInteger dP = new BigInteger(Base64.Decode("JXzfzG5v+HtLJIZqYMUefJfFLu8DPuJGaLD6lI3cZ0babWZ/oPGoJa5iHpX4Ul/7l3s1PFsuy1GhzCdOdlfRcQ=="));
            BigInteger dQ = new BigInteger(Base64.Decode("YNdJhw3cn0gBoVmMIFRZzflPDNthBiWy/dUMSRfJCxoZjSnr1gysZHK01HteV1YYNGcwPdr3j4FbOfri5c6DUQ=="));
            BigInteger privExp = new BigInteger(Base64.Decode("DxFAOhDajr00rBjqX+7nyZ/9sHWRCCp9WEN5wCsFiWVRPtdB+NeLcou7mWXwf1Y+8xNgmmh//fPV45G2dsyBeZbXeJwB7bzx9NMEAfedchyOwjR8PYdjK3NpTLKtZlEJ6Jkh4QihrXpZMO4fKZWUm9bid3+lmiq43FwW+Hof8/E="));
            BigInteger p = new BigInteger(Base64.Decode("AJ9StyTVW+AL/1s7RBtFwZGFBgd3zctBqzzwKPda6LbtIFDznmwDCqAlIQH9X14X7UPLokCDhuAa76OnDXb1OiE="));
            BigInteger q = new BigInteger(Base64.Decode("AM3JfD79dNJ5A3beScSzPtWxx/tSLi0QHFtkuhtSizeXdkv5FSba7lVzwEOGKHmW829bRoNxThDy4ds1IihW1w0="));
            BigInteger qInv = new BigInteger(Base64.Decode("Lt0g7wrsNsQxuDdB8q/rH8fSFeBXMGLtCIqfOec1j7FEIuYA/ACiRDgXkHa0WgN7nLXSjHoy630wC5Toq8vvUg=="));

            var pub = new RsaKeyParameters(false, mod, pubExp);
            var priv = new RsaPrivateCrtKeyParameters(modulus, pubExp, privExp, p, q, dP, dQ, qInv);

            // test the classes here
            byte[] hashBytes = new byte[] { 0x01, 0x06, 0x03, 0x20, 0x07, 0x2b, 0x02, 0x05, 0x07, 0x4e, 0x04, 0x17 };

            // The digest signer hashes the 12 bytes itself, so they are signed as a message, not
            // as a ready-made hash.
            var tester = new RsaDigestSigner(new Sha256Digest());
            tester.Init(true, priv);

            tester.BlockUpdate(hashBytes, 0, hashBytes.Length);
            byte[] aSig = tester.GenerateSignature();

            // Init resets the signer, so the same instance can verify after signing.
            tester.Init(false, pub);
            tester.BlockUpdate(hashBytes, 0, hashBytes.Length);
            var verifyResult = tester.VerifySignature(aSig);
        }

        /// <summary>
        /// Get the key pair OID of a certificate; for EC keys this is the curve OID.
        /// </summary>
        public static string GetKeypairOidFromCertificate(byte[] certBytes) {
            // Returns the dotted algorithm OID of the subject key, except that for id-ecPublicKey
            // (1.2.840.10045.2.1) it returns the algorithm parameters, which for a named curve is
            // the curve OID, such as 1.2.840.10045.3.1.7 for P-256.
            X509Certificate certificate = new X509CertificateParser().ReadCertificate(certBytes);
            string keypairOid = certificate.CertificateStructure.TbsCertificate.SubjectPublicKeyInfo.AlgorithmID.Algorithm.ToString();

            // EC public key - the curve is held in the algorithm parameters
            if (keypairOid.Contains("1.2.840.10045.2.1")) {
                // The EC key OID is matched with Contains rather than equality, and the parameters
                // are turned to text with ToString, so the result is a curve OID only when the
                // parameters name a curve.
                keypairOid = certificate.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID.Parameters.ToString();
            }

            HpaLogger.Debug("Key pair OID: " + keypairOid);
            return keypairOid;
        }

        /// <summary>
        /// Look for the wi-sun end date marker and squash or restore its day field.
        /// </summary>
        public static bool DetectAndFixWiSunCert(ref byte[] inputCert, bool addWiSunEndDate) {
            // The two markers differ only at index 7, the second digit of the day. Read as
            // GeneralizedTime, the day-31 form is a valid time and the day-32 form is not. With
            // addWiSunEndDate the valid form is searched for and made day 32; without it the
            // day-32 form is searched for and set back to 31, so the two calls undo each other.
            byte[] dateMarker;
            if (addWiSunEndDate) {
                dateMarker = Encoding.ASCII.GetBytes("99991231235959Z");
            }
            else {
                dateMarker = Encoding.ASCII.GetBytes("99991232235959Z");
            }

            int matchedCount = 0;
            bool matching = false;
            bool found = false;
            int matchStart = 0;

            // Bytes are compared one at a time; a mismatch drops any partial match, and the first
            // complete match stops the scan, so at most one occurrence is changed.
            for (int i = 0; i < inputCert.Length; i++) {
                if (dateMarker[matchedCount] == inputCert[i]) {
                    if (!matching) {
                        matching = true;
                        matchStart = i;
                    }
                    matchedCount++;
                    if (matchedCount != dateMarker.Length) {
                        continue;
                    }
                    found = true;
                    break;
                }
                if (matching) {
                    matching = false;
                    matchedCount = 0;
                }
            }

            if (found) {
                HpaLogger.Debug(string.Format("Found matchat '{0:X}', length '{1}, compared '{2}", matchStart, dateMarker.Length, matchedCount));
                // second digit of the day field
                int dayIndex = matchStart + 7;
                if (addWiSunEndDate) {
                    // The change is made inside the caller's array; if it falls within a signed
                    // TBS, a signature made before the change covers the other form of the date.
                    inputCert[dayIndex] = 0x32;
                }
                else {
                    inputCert[dayIndex] = 0x31;
                }
            }

            // false means the marker was not found and inputCert is unchanged.
            return found;
        }

        /// <summary>
        /// Update a certificate from a json dictionary of named arguments.
        /// </summary>
        public static byte[] UpdateCertificate(string jsonDictionary) {
            byte[] templateCertBytes = null;
            byte[] signingCertBytes = null;
            byte[] privateKeyBytes = null;
            byte[] publicKeyBytes = null;
            string subjectCn = string.Empty;
            byte[] serialNoBytes = null;
            string startDate = string.Empty;
            string endDate = string.Empty;
            string subjectAltName = string.Empty;
            string signatureOid = string.Empty;
            string distinguishedNamePairs = string.Empty;
            int certificateType = 0;
            string wiSunCustomerSubOid = string.Empty;

            // Newtonsoft.Json turns JSON strings into string values and whole numbers into long,
            // which is why the string fields are cast and the type goes through Convert.ToInt32. A
            // value of another JSON type under a string key makes the cast throw.
            Dictionary<string, object> arguments = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonDictionary);

            foreach (string key in arguments.Keys) {
                // A JSON null is logged and skipped, so it has the same effect as leaving the key
                // out.
                if (arguments[key] == null) {
                    HpaLogger.Debug(key + " has null value...");
                    continue;
                }

                // Key names match case-sensitively; unknown keys are logged and ignored rather
                // than failing the call.
                switch (key) {
                    case "TemplateCertBytes":
                        // Byte fields are Base64 text; invalid Base64 throws a FormatException,
                        // which is not caught here.
                        templateCertBytes = Convert.FromBase64String((string)arguments[key]);
                        HpaLogger.Debug(string.Format("TemplateCertBytes initialized with byte array of size {0}", templateCertBytes.Length));
                        break;
                    case "SigningCertBytes":
                        signingCertBytes = Convert.FromBase64String((string)arguments[key]);
                        HpaLogger.Debug(string.Format("SigningCertBytes initialized with byte array of size {0}", signingCertBytes.Length));
                        break;
                    case "PrivateKeyBytes":
                        privateKeyBytes = Convert.FromBase64String((string)arguments[key]);
                        // Only the size of the private key is logged, not its bytes.
                        HpaLogger.Debug(string.Format("PrivateKeyBytes initialized with byte array of size {0}", privateKeyBytes.Length));
                        break;
                    case "PublicKeyBytes":
                        publicKeyBytes = Convert.FromBase64String((string)arguments[key]);
                        HpaLogger.Debug(string.Format("PublicKeyBytes initialized with byte array of size {0}", publicKeyBytes.Length));
                        break;
                    case "SerialNoBytes":
                        serialNoBytes = Convert.FromBase64String((string)arguments[key]);
                        HpaLogger.Debug(string.Format("SerialNoBytes initialized with byte array of size {0}", serialNoBytes.Length));
                        break;
                    case "SubjectCnString":
                        subjectCn = (string)arguments[key];
                        HpaLogger.Debug("SubjectCnString initialized with string " + subjectCn);
                        break;
                    case "StartDateString":
                        startDate = (string)arguments[key];
                        HpaLogger.Debug("StartDateString initialized with string " + startDate);
                        break;
                    case "EndDateString":
                        endDate = (string)arguments[key];
                        HpaLogger.Debug("EndDateString initialized with string " + endDate);
                        break;
                    case "SubjectAltNameString":
                        subjectAltName = (string)arguments[key];
                        HpaLogger.Debug("SubjectAltNameString initialized with string " + subjectAltName);
                        break;
                    case "SignatureOidString":
                        signatureOid = (string)arguments[key];
                        HpaLogger.Debug("SignatureOidString initialized with string " + signatureOid);
                        break;
                    case "DistinguishedNamePairsString":
                        distinguishedNamePairs = (string)arguments[key];
                        HpaLogger.Debug("DistinguishedNamePairsString initialized with string " + distinguishedNamePairs);
                        break;
                    case "CertificateTypeInt":
                        certificateType = Convert.ToInt32(arguments[key]);
                        HpaLogger.Debug(string.Format("CertificateTypeInt initialized with int {0}", certificateType));
                        break;
                    case "WiSunCustomerSubOidString":
                        wiSunCustomerSubOid = (string)arguments[key];
                        HpaLogger.Debug("WiSunCustomerSubOidString initialized with string " + wiSunCustomerSubOid);
                        break;
                    default:
                        HpaLogger.Debug("Invalid argument found: " + key + ".");
                        break;
                }
            }

            return UpdateCertificateExtended(templateCertBytes, signingCertBytes, privateKeyBytes, publicKeyBytes, subjectCn, serialNoBytes, startDate, endDate, subjectAltName, signatureOid, distinguishedNamePairs, certificateType, wiSunCustomerSubOid);
        }

        /// <summary>
        /// Encode a dotted OID string into its DER content bytes.
        /// </summary>
        public static byte[] OidBytesFromString(string oidString) {
            // Encodes a dotted OID into DER content bytes, without the 0x06 tag or the length;
            // surrounding spaces and dots are trimmed. The first two arcs form one value, 40 ×
            // first + second, and each later arc is written base-128, most significant group
            // first, with the top bit set on every byte but its last.
            List<int> encodedValues = new List<int>();
            string[] arcs = oidString.Trim(' ', '.').Split('.');
            int firstArc = 0;

            // Example: "1.3.6.1.4.1.52101.5" gives 2B 06 01 04 01 83 97 05 05, where 52101 = 3 ×
            // 16384 + 23 × 128 + 5 becomes 83 97 05. A single arc adds nothing, so "1" gives an
            // empty array.
            for (int i = 0; i < arcs.Length; i++) {
                if (i == 0) {
                    firstArc = int.Parse(arcs[i]);
                }
                else if (i == 1) {
                    encodedValues.Add(40 * firstArc + int.Parse(arcs[1]));
                }
                else {
                    // Arcs are parsed with int.Parse, so a non-numeric or empty arc, as in "1..2",
                    // throws a FormatException.
                    int arc = int.Parse(arcs[i]);
                    List<int> arcBytes = new List<int>();
                    // The low seven bits go in last without the continuation bit; each higher
                    // group is inserted in front with 128 added.
                    arcBytes.Add(arc % 128);
                    arc /= 128;
                    while (arc > 0) {
                        arcBytes.Insert(0, 128 + arc % 128);
                        arc /= 128;
                    }
                    encodedValues.AddRange(arcBytes);
                }
            }

            byte[] oidBytes = new byte[encodedValues.Count];
            for (int i = 0; i < encodedValues.Count; i++) {
                oidBytes[i] = (byte)encodedValues[i];
            }

            return oidBytes;
        }

        /// <summary>
        /// Decode DER content bytes of an OID into its dotted string.
        /// </summary>
        public static string OidStringFromBytes(byte[] oidBytes) {
            // Decodes DER OID content bytes, without tag or length, into dotted form, reversing
            // OidBytesFromString; empty input gives an empty string.
            StringBuilder oidString = new StringBuilder();

            for (int i = 0; i < oidBytes.Length; i++) {
                if (i == 0) {
                    // The first byte holds two arcs: 0x2B = 43 gives second arc 3 and first arc 1,
                    // so the text starts "1.3".
                    int secondArc = oidBytes[0] % 40;
                    int firstArc = (oidBytes[0] - secondArc) / 40;
                    oidString.AppendFormat("{0}.{1}", firstArc, secondArc);
                }
                else if (oidBytes[i] < 128) {
                    // A byte under 128 is a complete one-byte arc.
                    oidString.AppendFormat(".{0}", oidBytes[i]);
                }
                else {
                    // A multi-byte arc gathers seven bits per byte while the top bit is set, then
                    // adds the final byte: 83 97 05 gives 3, then 3 × 128 + 23 = 407, then 407 ×
                    // 128 + 5 = 52101. The inner loop leaves i on the final byte and the for loop
                    // steps past it; input that ends inside an arc runs off the array and throws.
                    int arc = 0;
                    while (oidBytes[i] >= 128) {
                        arc = arc * 128 + (oidBytes[i] - 128);
                        i++;
                    }
                    arc = arc * 128 + oidBytes[i];
                    oidString.AppendFormat(".{0}", arc);
                }
            }

            return oidString.ToString();
        }
    }
}

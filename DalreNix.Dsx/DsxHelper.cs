/*
 * Builds, parses, prints and decrypts DSX files, a tagged container in which each record is a tag
 * header, a length and a value. The path-based Encryption loads source and target key material
 * from files, prompting for passwords on PFX/P12 inputs, and hands raw bytes to the byte-based
 * Encryption. That overload makes an ephemeral P-256 key pair, derives an encryption key by ECDH
 * with the target public key and KDF2 salted with the field name, and writes the metadata,
 * ciphertext and certificates as inner records. It then wraps them in an outer record set whose
 * signature-offset placeholder is patched before SignAndVerify signs and appends the signature.
 * Parse walks the records with GetDsxTlv and checks the signature on reaching SignaturePublicKey,
 * and Decrypt repeats the ECDH and KDF2 steps with the target private key to recover the payload.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.Bsi;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1;

namespace DalreNix
{
    /// <summary>
    /// Stateless static helpers: every method works only on its arguments and on the DsxObject it
    /// is given or creates, so calls share no state between them.
    /// </summary>
    public static class DsxHelper
    {

        /* ***************************************************
        **  Name: Encryption()
        **  Function: Generate HPA ENCRYPTED *.dsx file
        **  Input: inFile (input file path)
        **          outFile (output *.dsx file)
        **  Output: success or throw exception
        *************************************************** */
        public static PkiError Encryption(string sourcePublicCertFile,
                                          string sourcePrivateKeyFile,
                                          string targetPublicCertFile,
                                          string inFile,
                                          string outFile,
                                          string fieldName )
        {
            
            // The collections are filled only when a certificate file is PFX/P12, and the single
            // certificates only when a certificate file is read. Whatever stays null here is
            // passed on as null, and the inner Encryption then leaves out the matching
            // SourceCollection, SourceCert, TargetCollection or TargetCert record.
            X509Certificate2Collection sourcePublicCert2Collection = null;
            X509Certificate2 sourcePublicCert2 = null;

            X509Certificate2Collection targetPublicCert2Collection = null;
            X509Certificate2 targetPublicCert2 = null;

            // Key byte arrays carry raw EC key material between the loaders below and the inner
            // Encryption, which needs no certificate objects to do the cryptography.
            byte[] sourcePublicKeyBytes;
            byte[] sourcePrivateKeyBytes;
            byte[] targetPublicKeyBytes;
            byte[] inputBytes;
            byte[] outputBytes;
            string sourceCertificatePassword;
            string targetCertificatePassword;

            try
            {


                // Logs only the entry point; the paths and passwords are not logged.
                HpaLogger.Info("Encryption()");


                // Comparing the two blank tests requires both paths or neither. For example, a
                // certificate path with an empty key path gives true != false and throws. If both
                // are blank, no source key is loaded and the file ends up signed with the
                // ephemeral key.
                if (String.IsNullOrWhiteSpace(sourcePublicCertFile) != String.IsNullOrWhiteSpace(sourcePrivateKeyFile))
                {
                    throw new Exception("NullOrEmptySourceCertificate: Source Public and Private keys must both be present, or neither.'");
                }

                // Passed by ref to PfxHelper.DecryptCertificate2Collection, which may set them
                // while reading a PFX/P12 file.
                bool isSourcePkcs12 = false;
                bool isTargetPkcs12 = false;


                // Null source keys are the signal the inner Encryption uses to sign with the
                // ephemeral pair instead, so these must stay null when no source files are given.
                sourcePublicKeyBytes = null;
                sourcePrivateKeyBytes = null;


                // Both paths are known to be present here, because the check above rejects a lone
                // one.
                if (!String.IsNullOrWhiteSpace(sourcePublicCertFile) && !String.IsNullOrWhiteSpace(sourcePrivateKeyFile))
                {
                    // The type is chosen by substring, not by the true extension, and .pfx/.p12 is
                    // tested before .bin. So "key.bin.pfx" counts as PFX, and any name with
                    // neither substring falls to the certificate branch.
                    if (sourcePublicCertFile.Contains(".pfx") || (sourcePublicCertFile.Contains(".p12")))
                    {
                        // The VB InputBox shows a modal prompt, and -1 for both positions centres
                        // it. It returns an empty string on Cancel, which the blank check below
                        // turns into an exception.
                        sourceCertificatePassword = Microsoft.VisualBasic.Interaction.InputBox("Enter password for '" + sourcePublicCertFile + "'",
                                                                                                       "Source Certificate Password",
                                                                                                        "",
                                                                                                        -1,
                                                                                                        -1);

                        if (String.IsNullOrWhiteSpace(sourceCertificatePassword))
                        {
                            throw new Exception("NullOrEmptyCertificatePassword: Missing password for '" + sourcePublicCertFile + "'");
                        }

                        // The public key comes from whichever certificate
                        // PfxHelper.GetLastCertificate picks from the decrypted collection, and
                        // the full collection is kept so its public certificates can be embedded
                        // in the file.
                        sourcePublicCert2Collection = PfxHelper.DecryptCertificate2Collection(sourcePublicCertFile, sourceCertificatePassword, ref isSourcePkcs12);
                        sourcePublicCert2 = PfxHelper.GetLastCertificate(sourcePublicCert2Collection);
                        sourcePublicKeyBytes = sourcePublicCert2.GetPublicKey();
                    }
                    else if (sourcePublicCertFile.Contains(".bin"))
                    {
                        // A .bin file is taken as raw public key bytes with no certificate, so
                        // sourcePublicCert2 stays null and no SourceCert record is written.
                        sourcePublicKeyBytes = File.ReadAllBytes(sourcePublicCertFile);
                    }
                    else
                    {
                        // Any other name is loaded as a certificate file, and only its public key
                        // bytes are used for the cryptography.
                        sourcePublicCert2 = new X509Certificate2(sourcePublicCertFile);
                        sourcePublicKeyBytes = sourcePublicCert2.GetPublicKey();
                    }



                    // The private key file is classified on its own, so a PEM certificate can be
                    // paired with a PFX key file or the other way round.
                    if (sourcePrivateKeyFile.Contains(".pfx") || (sourcePrivateKeyFile.Contains(".p12")))
                    {
                        string sourcePrivateKeyFilePassword = Microsoft.VisualBasic.Interaction.InputBox("Enter password for '" + sourcePrivateKeyFile + "'",
                                                                                                "Source Private Key Password",
                                                                                                 "",
                                                                                                 -1,
                                                                                                 -1);

                        if (String.IsNullOrWhiteSpace(sourcePrivateKeyFilePassword))
                        {
                            throw new Exception("NullOrEmptyPrivateKeyPassword: Missing password for '" + sourcePrivateKeyFile + "'");
                        }


                        // Two steps: the PFX is opened to its PKCS#8 blob, and the raw private key
                        // is then taken from that blob. A null or empty result is treated as a
                        // wrong password or a failed extraction.
                        sourcePrivateKeyBytes = PfxHelper.GetPrivateKeyFromPkcs8(PfxHelper.GetPkcs8FromPFX(sourcePrivateKeyFile, sourcePrivateKeyFilePassword));
                        if (sourcePrivateKeyBytes == null || sourcePrivateKeyBytes.Length == 0)
                        {
                            throw new Exception("BadPrivateKeyPasswordExtraction: Error extracting private key from '" + sourcePrivateKeyFile + "'");
                        }
                    }
                    else if (sourcePrivateKeyFile.Contains(".bin"))
                    {
                        sourcePrivateKeyBytes = File.ReadAllBytes(sourcePrivateKeyFile);
                    }
                    else
                    {
                        // Any name without .pfx, .p12 or .bin is read as an OpenSSL private key
                        // file.
                        sourcePrivateKeyBytes = VelneVik.GetOpensslPrivateKey(sourcePrivateKeyFile);
                    }

                    // Checked before any encryption, so a mismatched certificate and key stop the
                    // run without writing outFile.
                    if (!VelneVik.VerifyEcKeyPair(sourcePublicKeyBytes, sourcePrivateKeyBytes))
                    {
                        throw new Exception("BadSourceKeyPair: Source Cert " + sourcePublicCertFile + " and Key "+ sourcePrivateKeyFile + " are not a key-pair.");
                    }

                }




                // The target is required on this path: unlike the source pair it has no blank
                // check, and a null path throws at Contains. It uses the same substring rules as
                // the source certificate.
                if (targetPublicCertFile.Contains(".pfx") || (targetPublicCertFile.Contains(".p12")))
                {
                    targetCertificatePassword = Microsoft.VisualBasic.Interaction.InputBox("Enter password for '" + targetPublicCertFile + "'",
                                                                                                   "Target Certificate Password",
                                                                                                    "",
                                                                                                    -1,
                                                                                                    -1);

                    if (String.IsNullOrWhiteSpace(targetCertificatePassword))
                    {
                        throw new Exception("NullOrEmptyTargetCertificatePassword: Missing password for '" + targetPublicCertFile + "'.");
                    }

                    // Same flow as the source PFX: decrypt the collection, pick a certificate and
                    // take its public key bytes.
                    targetPublicCert2Collection = PfxHelper.DecryptCertificate2Collection(targetPublicCertFile, targetCertificatePassword, ref isTargetPkcs12);
                    targetPublicCert2 = PfxHelper.GetLastCertificate(targetPublicCert2Collection);
                    targetPublicKeyBytes = targetPublicCert2.GetPublicKey();


                }
                else if (targetPublicCertFile.Contains(".bin"))
                {
                    targetPublicKeyBytes = File.ReadAllBytes(targetPublicCertFile);
                }
                else
                {
                    targetPublicCert2 = new X509Certificate2(targetPublicCertFile);
                    targetPublicKeyBytes = targetPublicCert2.GetPublicKey();
                }

                // The whole input is read into memory; the inner Encryption works only on byte
                // arrays.
                inputBytes = File.ReadAllBytes(inFile);



                // This path always uses Encrypt mode and passes no TPM certificate, group
                // certificate or group key, so those records are never written from here.
                PkiError pkiErr = Encryption(DsxMode.Encrypt,
                                             null,
                                             sourcePublicKeyBytes,
                                             sourcePrivateKeyBytes,
                                             targetPublicKeyBytes, 
                                             inputBytes,
                                             fieldName,
                                             sourcePublicCert2,
                                             sourcePublicCert2Collection,
                                             targetPublicCert2,
                                             targetPublicCert2Collection,
                                             null,
                                             null,
                                             out outputBytes);


                // outFile is written only on Success. Failures inside the inner call surface as
                // exceptions, so no partial file is left behind by this method.
                if (pkiErr == PkiError.Success)
                {
                    File.WriteAllBytes(outFile, outputBytes);
                }




                return pkiErr;

            }
            catch (Exception ex)
            {
                throw ex;
            }



        }





        /* ***************************************************
**  Name: Encryption()
**  Function: Generate HPA ENCRYPTED *.dsx file
**  Output: success or throw exception
*************************************************** */
        public static PkiError Encryption(DsxMode dsxMode,
                                          byte[] tpmCertBytes,
                                          byte[] sourcePublicKeyBytes,
                                          byte[] sourcePrivateKeyBytes,
                                          byte[] targetPublicKeyBytes,
                                          byte[] inputBytes,
                                          string   fieldName,
                                          X509Certificate2 sourceCertificate2,
                                          X509Certificate2Collection sourceCertificate2Collection,
                                          X509Certificate2 targetCertificate2,
                                          X509Certificate2Collection targetCertificate2Collection,
                                          byte[] groupCert,
                                          byte[] groupPublicKey,
                                          out byte[] outBytes)
        {
            // Stays null until SignAndVerify produces the signed bytes at the end, so a thrown
            // exception leaves the caller with null.
            outBytes = null;
            byte[] dataCryptPublicBytes = null;
            byte[] dataCryptPrivateBytes = null;

            try
            {

                // The curve name prime256v1 is the same curve as SecP256r1 in CalcEcdhSecret and
                // SignAndVerify, so this ephemeral pair works with both. A new pair is made on
                // every call.
                VelneVik.EcKeyPairGeneration(out dataCryptPublicBytes, out dataCryptPrivateBytes, "prime256v1");

                // Guards the ephemeral pair before its private half is used for ECDH and possibly
                // for signing.
                if (!VelneVik.VerifyEcKeyPair(dataCryptPublicBytes, dataCryptPrivateBytes))
                {
                    throw new Exception("BadEphemeralKeyPair: Ephemeral key-pair is not a valid key-pair!.");
                }






                // note: We may sign a file with more than one key. so regardless of how we encrypt
                //       data or do other things, we always sign the file with the source (aka "signing key")
                if (sourcePublicKeyBytes == null || sourcePrivateKeyBytes == null)
                {
                    // Without a source key pair the ephemeral pair also signs, so
                    // SignaturePublicKey and DataDecryptPublicKey then hold the same bytes.
                    sourcePublicKeyBytes = dataCryptPublicBytes;
                    sourcePrivateKeyBytes = dataCryptPrivateBytes;
                }



                // Both stay null when there is no target key, and then no VerificationGuid,
                // DataLength, Data or DataHash records are written: the file carries only signed
                // metadata.
                byte[] encryptedPayload = null;
                byte[] verificationUidEncrypted = null;


                if (targetPublicKeyBytes != null)
                {
                    // The shared secret comes from the ephemeral private key and the target public
                    // key. Decrypt rebuilds it from the target private key and the ephemeral
                    // public key stored as DataDecryptPublicKey, which gives the same ECDH value.
                    // fieldName is the KDF2 input that Decrypt must supply again as kdfSalt.
                    byte[] kdf2Secret = VelneVik.ComputeKdf2Secret(CalcEcdhSecret(dataCryptPrivateBytes, targetPublicKeyBytes), fieldName);

                    byte[] verificationUid = VelneVik.GetObfuscatedGuid();
                    verificationUidEncrypted = VelneVik.EncryptBytes(kdf2Secret, verificationUid);

                    encryptedPayload = VelneVik.EncryptBytes(kdf2Secret, inputBytes);
                }

                // The inner records start with SignaturePublicKey. Parse verifies the signature
                // when it reaches that tag, and it can do so only because the outer
                // SignatureOffset record has already been read by then.
                DsxBuilder builder = new DsxBuilder();
                builder.AppendTagByteArray(DsxTag.SignaturePublicKey, sourcePublicKeyBytes);

                // Mode is stored as one byte, and Parse reads exactly one byte at the value index
                // for it.
                builder.AppendTagByte(DsxTag.Mode, (byte)dsxMode);
                builder.AppendTagByteArray(DsxTag.DataDecryptPublicKey, dataCryptPublicBytes);
                // Timestamp is the creation time in UTC. StartTimestamp and EndTimestamp are added
                // near the end of the inner records.
                builder.AppendTagDateTime(DsxTag.Timestamp, DateTime.UtcNow);

                // The three OIDs are stored as dotted-decimal strings. Parse keeps them as raw
                // bytes and Report prints them as UTF-8 text.
                builder.AppendTagString(DsxTag.EncryptionOid, NistObjectIdentifiers.IdAes256Cbc.ToString());
                builder.AppendTagString(DsxTag.SignatureOid, BsiObjectIdentifiers.ecdsa_plain_SHA256.ToString());
                builder.AppendTagString(DsxTag.DataHashOid, NistObjectIdentifiers.IdSha256.ToString());

                // literals
                string algoName = "My First Bellevue Algo";
                // A fresh random GUID is made per file, so AlgoGuid differs between files even
                // though AlgoName is the same literal every time.
                byte[] algorithmGuid = Guid.NewGuid().ToByteArray();

                builder.AppendTagString(DsxTag.AlgoName, algoName);
                builder.AppendTagByteArray(DsxTag.AlgoGuid, algorithmGuid);
                builder.AppendTagString(DsxTag.FieldName, fieldName);

                // FieldGuid is also random per file and does not depend on fieldName.
                byte[] fieldGuid = Guid.NewGuid().ToByteArray();
                builder.AppendTagByteArray(DsxTag.FieldGuid, fieldGuid);

                if (verificationUidEncrypted != null)
                    builder.AppendTagByteArray(DsxTag.VerificationGuid, verificationUidEncrypted);

                if (encryptedPayload != null)
                {
                    // DataLength holds the plaintext length, not the ciphertext length. Decrypt
                    // reads it back with GetAsn1Length and passes it to DecryptBytes as the length
                    // of the output to return.
                    builder.AppendTagByteArray(DsxTag.DataLength, VelneVik.Asn1Length(inputBytes.Length));
                    builder.AppendTagByteArray(DsxTag.Data, encryptedPayload);
                    // The hash is taken over the ciphertext, so Decrypt can check it before
                    // deriving any key.
                    builder.AppendTagByteArray(DsxTag.DataHash, (new SHA256Managed()).ComputeHash(encryptedPayload));
                }


                // PublicOnly copies the certificates without their private keys, and the copy is
                // exported as a PFX with an empty password. Parse imports it with no password.
                if (sourceCertificate2Collection != null)
                {
                    // do not use the PFX_PASSWORD because the pfx passphrase cannot be importated unless you know ahead of time that is it use

                    builder.AppendTagByteArray(DsxTag.SourceCollection, PublicOnly(sourceCertificate2Collection).Export(X509ContentType.Pfx, ""));
                }

                if (sourceCertificate2 != null)
                {
                    // X509ContentType.Cert exports the certificate in DER form, which Parse
                    // rebuilds with the X509Certificate2 byte constructor.
                    builder.AppendTagByteArray(DsxTag.SourceCert, sourceCertificate2.Export(X509ContentType.Cert));
                }

                // TargetPublicKey is what Decrypt checks the supplied private key against, so
                // files without a target cannot be decrypted.
                if (targetPublicKeyBytes != null)
                {
                    builder.AppendTagByteArray(DsxTag.TargetPublicKey, targetPublicKeyBytes);
                }


                if (targetCertificate2Collection != null)
                {
                    // do not use the PFX_PASSWORD because the pfx passphrase cannot be importated unless you know ahead of time that is it use
                    builder.AppendTagByteArray(DsxTag.TargetCollection, PublicOnly(targetCertificate2Collection).Export(X509ContentType.Pfx, ""));
                }

                if (targetCertificate2 != null)
                {
                    builder.AppendTagByteArray(DsxTag.TargetCert, targetCertificate2.Export(X509ContentType.Cert));
                }


                // The TPM certificate, group certificate and group public key are stored exactly
                // as given; only Parse interprets them.
                if (tpmCertBytes != null)
                {
                    builder.AppendTagByteArray(DsxTag.TpmCert, tpmCertBytes);
                }


                if (groupCert != null)
                {
                    builder.AppendTagByteArray(DsxTag.GroupCert, groupCert);
                }

                if (groupPublicKey != null)
                {
                    builder.AppendTagByteArray(DsxTag.GroupPublicKey, groupPublicKey);
                }






                // The validity window runs from now to one year later, both in UTC.
                builder.AppendTagDateTime(DsxTag.StartTimestamp, DateTime.UtcNow);
                builder.AppendTagDateTime(DsxTag.EndTimestamp, DateTime.UtcNow.AddYears(1));






                // Only the bare tag header is appended here, with no length or value. It ends the
                // inner records, and Parse uses it to skip past the signature that SignAndVerify
                // appends after the outer DerSignature header.
                builder.Append(builder.ApplyDsxTag(DsxTag.FileSignature));

                // The inner records become the value of the outer File record, which Parse
                // descends into instead of skipping.
                byte[] inFileBytes = builder.ToArray();


                DsxBuilder outfileBuilder = new DsxBuilder();

                // Outer layout in order: Version, SignatureOffset holding a placeholder, File
                // wrapping the inner records, a bare DerSignature header, and finally the appended
                // signature.
                outfileBuilder.AppendTagByteArray(DsxTag.Version, DsxObject.DsxVersion);



                // The placeholder reserves a fixed width for the offset, which is known only after
                // the whole unsigned file has been built.
                byte[] offsetPlaceholder = new byte[DsxObject.MaxEncodedDerOffsetSize];
                outfileBuilder.Append(outfileBuilder.ApplyDsxTag(DsxTag.SignatureOffset));
                // This records where the placeholder's first byte will land: the current length
                // plus one, stepping over the single length byte written at 384.
                int signatureOffsetOffset =  outfileBuilder.ToArray().Length + 1 ;
                outfileBuilder.Append(VelneVik.Asn1Length(offsetPlaceholder.Length));
                outfileBuilder.Append(offsetPlaceholder);

                outfileBuilder.AppendTagByteArray(DsxTag.File, inFileBytes);

                // Like FileSignature, DerSignature is appended as a header only; the signature
                // bytes follow it once SignAndVerify appends them.
                outfileBuilder.Append(outfileBuilder.ApplyDsxTag(DsxTag.DerSignature));


                byte[] unsignedFileBytes = outfileBuilder.ToArray();

               
                


                // The offset is the length of the unsigned file, which is exactly where the
                // signature will start once SignAndVerify appends it. Parse reads this value back
                // and takes every byte from it to the end as the signature.
                byte[] encodedSignatureOffset = VelneVik.Asn1Length(unsignedFileBytes.Length);
                // An encoded offset wider than the reserved space would overwrite the File record
                // that follows, so the method throws instead.
                if (encodedSignatureOffset.Length > DsxObject.MaxEncodedDerOffsetSize)
                {
                    throw new Exception(String.Format("OverflowedDerSignatureOffsetSpace: length of asn1DerSignatureOffset exceeds space allocated in placeholder:'{0}' > {1}", encodedSignatureOffset.Length, DsxObject.MaxEncodedDerOffsetSize));
                }





              

                // Patched in place before signing, so the signature also covers the offset. A
                // narrower encoding leaves the rest of the zero-filled placeholder untouched.
                Array.Copy(encodedSignatureOffset,
                            0,
                            unsignedFileBytes,
                            signatureOffsetOffset,
                            encodedSignatureOffset.Length);

                // Signs the complete unsigned file with the source key pair, or the ephemeral one,
                // and appends the signature. A false result means the fresh signature failed its
                // own check against the public key.
                if (!SignAndVerify(sourcePublicKeyBytes, sourcePrivateKeyBytes, unsignedFileBytes, out outBytes))
                {
                    throw new Exception("BadSignatureCreatedOnNewDsxFile: Ephemeral key-pair is not a key-pair!.");

                }

           }
            catch (Exception ex)
            {
                throw ex;
            }


            // Reached only when every step succeeded; each failure above leaves through an
            // exception.
            return PkiError.Success;


        }









        /* ***************************************************
        **  Name: Parse()
        **  Function: Parse a DSX file
        *************************************************** */
        public static PkiError Parse(string inFile, out DsxObject dsxObject)
        {
            // Set to null first, so the out parameter is assigned even when the file checks throw.
            dsxObject = null;

            try
            {
                HpaLogger.Info("Parse()");

                // Checks existence and a minimum length before reading, so an empty or truncated
                // file fails here rather than inside the TLV walk.
                if (!File.Exists(inFile))
                {
                    throw new Exception("BadPathOrMissingInputFile: Input file '" + inFile + "' not found");
                }


                byte[] inputBytes = File.ReadAllBytes(inFile);


                // A file shorter than DsxObject.VersionFieldLength cannot hold even the leading
                // Version record.
                if (inputBytes.Length < DsxObject.VersionFieldLength)
                {
                    throw new Exception("EmptyOrCorruptedDsxInputFile: Input file '" + inFile + "' not found");
                }




                return Parse(inputBytes, out dsxObject);

            }
            catch (Exception ex)
            {
                throw ex;
            }



        }




        /* ***************************************************
                **  Name: Parse()
                **  Function: Parse a DSX file
                *************************************************** */
        public static PkiError Parse(byte[] inputBytes, out DsxObject dsxObject)
        {
            // The object is created before parsing and each record fills one property. Records
            // absent from the input leave their properties null, which Report relies on for its
            // optional fields.
            dsxObject = new DsxObject();
            try
            {



                HpaLogger.Info("Parse()");







                // valueIndex and size describe the record just read. The next record normally
                // starts at valueIndex + size, but after a File record the cursor moves to
                // valueIndex so the walk continues inside the File value.
                int index = 0;
                int valueIndex = 0;
                int size = 0;
                bool addFileSize = false;

                while (index < inputBytes.Length)
                {
                    if (addFileSize)
                    {
                        index = valueIndex;
                        addFileSize = false;
                    }
                    else
                    {
                        index = valueIndex + size;
                    }


                    // Ends the walk when the computed start reaches or passes the end. The size
                    // set for FileSignature is meant to produce exactly this.
                    if (index >= inputBytes.Length)
                    {
                        break;
                    }



                    DsxTag dsxCode;

                    // A false result means the bytes at index do not begin with the tag marker.
                    // The position is reported in hex.
                    if (!GetDsxTlv(inputBytes, index, out dsxCode, out valueIndex, out size))
                    {
                        throw new Exception(String.Format("ErrorParsingDsxTlv: DSX error at index 0x{0:X}", index));
                    }



                    switch (dsxCode)
                    {
                        case DsxTag.Version:
                            dsxObject.Version = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.Version, 0, size);
                            // A version mismatch only logs warnings; parsing goes on with the
                            // current layout.
                            if (!Arrays.AreEqual(DsxObject.DsxVersion, dsxObject.Version))
                            {
                                HpaLogger.Warn("DSX Version mis-match! Current DSX version: " + GetVersionString(DsxObject.DsxVersion));
                                HpaLogger.Warn("         Data was encrypted by DSX version: " + GetVersionString(dsxObject.Version));
                            }
                            break;





                        // The value is the offset where the signature starts, and everything from
                        // there to the end is the signature. For example, in a 500-byte file an
                        // offset of 428 gives a 72-byte FileSignature.
                        case DsxTag.SignatureOffset:
                            dsxObject.SignatureOffsetBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.SignatureOffsetBytes, 0, size);
                           



                            ulong fileLength = VelneVik.GetAsn1Length(dsxObject.SignatureOffsetBytes);
                            ulong signatureLength = (ulong)inputBytes.Length - fileLength;

                            dsxObject.FileSignature = new byte[signatureLength];
                            Array.Copy(inputBytes, (int)fileLength, dsxObject.FileSignature, 0, (int) signatureLength);
                            
                            break;


                        // The SignaturePublicKey check below needs FileSignature, so this record
                        // must come after SignatureOffset. Encryption places SignatureOffset in
                        // the outer records ahead of File.
                        case DsxTag.SignaturePublicKey:
                            dsxObject.SignaturePublicKey = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.SignaturePublicKey, 0, size);


                            // Verifies over every byte before the signature, which is the same
                            // unsigned file that SignAndVerify signed. Any record read after this
                            // point has passed the check; Version and SignatureOffset were read
                            // before it.
                            if (!VelneVik.VerifySignature(dsxObject.SignaturePublicKey, dsxObject.FileSignature, inputBytes.Take(inputBytes.Length - dsxObject.FileSignature.Length).ToArray()))
                            {
                                throw new Exception("FailedDsxSignatureVerification: Infile signature check failed");
                            }
                            break;


                        case DsxTag.DataDecryptPublicKey:
                            dsxObject.DataDecryptPublicKey = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.DataDecryptPublicKey, 0, size);
                            break;

                        // size is saved as InternalArraySize, but the walk does not skip the
                        // value: addFileSize sends the next read to the first inner record.
                        case DsxTag.File:
                            addFileSize = true;
                            dsxObject.InternalArraySize = size;
                            break;

                        case DsxTag.DataLength:
                            dsxObject.DataLength = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.DataLength, 0, size);
                            break;


                        // Mode is the single byte at valueIndex; the stored length is not used.
                        case DsxTag.Mode:
                            dsxObject.Mode = (DsxMode)inputBytes[valueIndex];


                            break;

                        case DsxTag.EndTimestamp:
                            dsxObject.EndTimestamp = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.EndTimestamp, 0, size);
                            break;


                        case DsxTag.StartTimestamp:
                            dsxObject.StartTimestamp = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.StartTimestamp, 0, size);
                            break;

                        case DsxTag.Timestamp:
                            dsxObject.Timestamp = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.Timestamp, 0, size);
                            break;


                        case DsxTag.TargetPublicKey:
                            dsxObject.TargetPublicKey = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.TargetPublicKey, 0, size);
                            break;


                        case DsxTag.AlgoGuid:
                            dsxObject.AlgoGuid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.AlgoGuid, 0, size);
                            break;

                        case DsxTag.AlgoName:
                            dsxObject.AlgoName = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.AlgoName, 0, size);
                            break;

                        case DsxTag.FieldName:
                            dsxObject.FieldName = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.FieldName, 0, size);
                            break;



                        case DsxTag.FieldGuid:
                            dsxObject.FieldGuid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.FieldGuid, 0, size);
                            break;


                        // The bare FileSignature header is followed by the outer DerSignature
                        // header and then the signature. Setting size to the signature length plus
                        // 4 makes valueIndex + size land at or past the end of the input. For
                        // example, a 72-byte signature skips 76 bytes after valueIndex, so the
                        // walk stops without ever reading DerSignature as a record.
                        case DsxTag.FileSignature:
                            size = dsxObject.FileSignature.Length + 4; // 3 bytes for tag identifier, 1 byte for tag code
                            break;







                        case DsxTag.VerificationGuid:
                            dsxObject.VerificationGuid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.VerificationGuid, 0, size);
                            break;

                        case DsxTag.Data:
                            dsxObject.Data = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.Data, 0, size);
                            break;


                        case DsxTag.DataHash:
                            dsxObject.DataHash = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.DataHash, 0, size);
                            break;

                        case DsxTag.EncryptionOid:
                            dsxObject.EncryptOid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.EncryptOid, 0, size);
                            break;

                        case DsxTag.SignatureOid:
                            dsxObject.SignatureOid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.SignatureOid, 0, size);
                            break;

                        case DsxTag.DataHashOid:
                            dsxObject.DataHashOid = new byte[size];
                            Array.Copy(inputBytes, valueIndex, dsxObject.DataHashOid, 0, size);
                            break;



                        // Imported without a password, matching the empty password used at export.
                        // It yields public certificates only.
                        case DsxTag.SourceCollection:
                            byte[] sourceCollectionBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, sourceCollectionBytes, 0, size);
                            dsxObject.SourceCertificate2Collection = new X509Certificate2Collection();
                            dsxObject.SourceCertificate2Collection.Import(sourceCollectionBytes);
                            break;

                        case DsxTag.SourceCert:
                            byte[] sourceCertBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, sourceCertBytes, 0, size);
                            dsxObject.SourceCertificate2 = new X509Certificate2(sourceCertBytes);
                            break;


                        case DsxTag.TargetCollection:
                            byte[] targetCollectionBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, targetCollectionBytes, 0, size);
                            dsxObject.TargetCertificate2Collection = new X509Certificate2Collection();
                            dsxObject.TargetCertificate2Collection.Import(targetCollectionBytes);
                            break;


                        case DsxTag.TargetCert:
                            byte[] targetCertBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, targetCertBytes, 0, size);
                            dsxObject.TargetCertificate2 = new X509Certificate2(targetCertBytes);
                            break;





                        // The TPM and group certificates are rebuilt from the DER bytes stored as
                        // given. The group public key stays as raw bytes.
                        case DsxTag.TpmCert:
                            byte[] tpmCertBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, tpmCertBytes, 0, size);
                            dsxObject.TpmCertificate2 = new X509Certificate2(tpmCertBytes);
                            break;
                        case DsxTag.GroupCert:
                            byte[] groupCertBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, groupCertBytes, 0, size);
                            dsxObject.GroupCert = new X509Certificate2(groupCertBytes);
                            break;
                        case DsxTag.GroupPublicKey:
                            byte[] groupPublicBytes = new byte[size];
                            Array.Copy(inputBytes, valueIndex, groupPublicBytes, 0, size);
                            dsxObject.GroupPublicKey = groupPublicBytes;
                            break;


                        // Any tag without a case here, including one from a newer writer, stops
                        // parsing with an exception.
                        default:
                            throw new Exception(String.Format("UnknownDsxTlvTag: Unknown DsxTag code at index {0}: dsxCode {1}", index, dsxCode));


                    }

                }


                return PkiError.Success;





            }
            catch (Exception ex)
            {
                throw ex;
            }










        }



        /* ***************************************************
**  Name: Report()
**  Function: Report the contents of a parsed DSX file
*************************************************** */
        public static PkiError Report(DsxObject dsxObject)
        {
            try
            {

                HpaLogger.Info("Report()");


                // Version is the only field checked for presence. Fields that Encryption always
                // writes are then printed without null checks, while optional ones are guarded
                // below.
                if (dsxObject.Version == null)
                {
                    throw new Exception("NullDsxObjectParamInDsxReport: DsxObject has null Version. Not a valid DSX file.");
                }



                // Prints the first four version bytes as dotted decimal; see GetVersionString.
                HpaLogger.Show("DSX Version: " + GetVersionString(dsxObject.Version));

                // Lengths are shown in hex, so a 72-byte signature prints as 48.
                HpaLogger.Show(String.Format("FileSignature: Signature Length {0:X}", dsxObject.FileSignature.Length));
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.FileSignature, dsxObject.FileSignature.Length);



                HpaLogger.Show(String.Format("DSX Mode: {0}", dsxObject.Mode));


                // always available
                HpaLogger.Show(String.Format("SignaturePublicKey: Length {0:X}", dsxObject.SignaturePublicKey.Length));
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.SignaturePublicKey, dsxObject.SignaturePublicKey.Length);

                HpaLogger.Show(String.Format("DataDecryptPublicKey: Length {0:X}", dsxObject.DataDecryptPublicKey.Length));
                HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.DataDecryptPublicKey, dsxObject.DataDecryptPublicKey.Length);



                // DataLength is printed as the decoded plaintext length in hex, not as raw bytes.
                if (dsxObject.DataLength != null)
                {
                    HpaLogger.Show(String.Format("Data Length: {0:X}", VelneVik.GetAsn1Length(dsxObject.DataLength)));
                }



                // Timestamps are decoded as UTF-8 text, which assumes AppendTagDateTime stored
                // them as text.
                HpaLogger.Show("EndTimestamp: " + Encoding.UTF8.GetString(dsxObject.EndTimestamp));
                HpaLogger.Show("StartTimestamp: " + Encoding.UTF8.GetString(dsxObject.StartTimestamp));
                HpaLogger.Show("Timestamp: " + Encoding.UTF8.GetString(dsxObject.Timestamp) );

                if (dsxObject.TargetPublicKey != null)
                {
                    HpaLogger.Show(String.Format("TargetPublicKey: Key Length {0:X}", dsxObject.TargetPublicKey.Length));
                    HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.TargetPublicKey, dsxObject.TargetPublicKey.Length);
                }




                // GUIDs are shown as space-separated hex because they are random bytes rather than
                // text.
                HpaLogger.Show("AlgoGuid: " + VelneVik.Hex(dsxObject.AlgoGuid, " "));
                HpaLogger.Show("AlgoName: " + Encoding.UTF8.GetString(dsxObject.AlgoName));


                HpaLogger.Show("FieldName: " + Encoding.UTF8.GetString(dsxObject.FieldName));
                HpaLogger.Show("FieldGuid: " + VelneVik.Hex(dsxObject.FieldGuid, " "));




                if (dsxObject.VerificationGuid != null)
                {
                    HpaLogger.Show(String.Format("Encrypted Verification GUID: Array Length {0:X}", dsxObject.VerificationGuid.Length));
                    HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.VerificationGuid, dsxObject.VerificationGuid.Length);
                }

                if (dsxObject.Data != null)
                {
                    HpaLogger.Show(String.Format("Encrypted Data: Array Length {0:X}", dsxObject.Data.Length));
                    // The dump is capped at 0x100 bytes, so a 1000-byte payload shows only its
                    // first 256 bytes.
                    HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.Data, ((dsxObject.Data.Length > 0xFF) ? 0x100 : dsxObject.Data.Length));
                }


                if (dsxObject.DataHash != null)
                {
                    HpaLogger.Show(String.Format("Ecnrypted Data Hash: Hash Length {0:X}", dsxObject.DataHash.Length));
                    HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.DataHash, dsxObject.DataHash.Length);
                }




                HpaLogger.Show("EncyptionOid: " + Encoding.UTF8.GetString(dsxObject.EncryptOid) );
                HpaLogger.Show("SignatureOid: " + Encoding.UTF8.GetString(dsxObject.SignatureOid) );
                HpaLogger.Show("DataHashOid: " + Encoding.UTF8.GetString(dsxObject.DataHashOid) );





                // Certificate collections report only their count, and single certificates report
                // only their subject.
                if (dsxObject.SourceCertificate2Collection != null)
                {
                    HpaLogger.Show(String.Format("SourceCertChain: {0} Certificates", dsxObject.SourceCertificate2Collection.Count));
                }


                if (dsxObject.SourceCertificate2 != null)
                {
                    HpaLogger.Show("SourceCert: SubjectName: " + dsxObject.SourceCertificate2.Subject);
                }


                if (dsxObject.TargetCertificate2Collection != null)
                {
                    HpaLogger.Show(String.Format("TargetCertChain: {0} Certificates", dsxObject.TargetCertificate2Collection.Count));
                }


                if (dsxObject.TargetCertificate2 != null)
                {
                    HpaLogger.Show("TargetCert: SubjectName: " + dsxObject.TargetCertificate2.Subject);
                }




                if (dsxObject.TpmCertificate2 != null)
                {
                    HpaLogger.Show("TpmCert: SubjectName: " + dsxObject.TpmCertificate2.Subject);
                }

                if (dsxObject.GroupCert != null)
                {
                    HpaLogger.Show("GroupCert: SubjectName: " + dsxObject.GroupCert.Subject);
                }

                if (dsxObject.GroupPublicKey != null)
                {
                    // This count is printed in decimal, unlike the hex lengths above.
                    HpaLogger.Show(String.Format("Group Public Key: {0} Bytes", dsxObject.GroupPublicKey.Length));
                    HpaLogger.DumpBytes(HpaLogger.ErrorLevel.ALWAYS, dsxObject.GroupPublicKey, dsxObject.GroupPublicKey.Length );
                }



                return PkiError.Success;




            }
            catch (Exception ex)
            {
                throw ex;
            }











        }










        /// <summary>
        /// File-based wrapper: it checks the paths, reads an OpenSSL private key and writes the
        /// plaintext. dsxObject must come from Parse. kdfSalt must equal the fieldName given at
        /// encryption, or the canary check in the byte overload fails.
        /// </summary>
        public static PkiError Decrypt(DsxObject dsxObject, string inputPrivateKeyDer, string inFile, string outFile, string kdfSalt)
        {
            try
            {





                HpaLogger.Info("Decrypt()");


                // Each missing or bad argument gets its own message before any file is opened.
                if (String.IsNullOrWhiteSpace(inputPrivateKeyDer))
                {
                    throw new Exception("NullOrEmptyPrivateKeyPath: 'srckey' missing filename");
                }


                if (!File.Exists(inputPrivateKeyDer))
                {
                    throw new Exception("BadPathOrMissingPrivateKeyFile: srckey '" + inputPrivateKeyDer + "' is not a valid file or pathname");
                }



                if (String.IsNullOrWhiteSpace(inFile))
                {
                    throw new Exception("NullOrEmptyInputFilePath: 'inFile' missing filename");
                }

                if (!File.Exists(inFile))
                {
                    throw new Exception("BadPathOrMissingInputFile: infile '" + inFile + "' is not a valid file or pathname");
                }


                if (String.IsNullOrWhiteSpace(outFile))
                {
                    throw new Exception("NullOrEmptyOutputFilePath: 'outFile' missing filename");
                }


                // Creating and deleting outFile checks that it can be written before any
                // decryption work. This truncates and removes any existing file at that path.
                try
                {
                    new FileStream(outFile, FileMode.Create).Close();
                    File.Delete(outFile);

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The key always comes from this file here, so the byte overload receives a key
                // read from disk.
                byte[] privateKey = VelneVik.GetOpensslPrivateKey(inputPrivateKeyDer);







                byte[] outBytes;
                PkiError pkiErrorCode = Decrypt(dsxObject, privateKey, kdfSalt, out outBytes);
                if (pkiErrorCode == PkiError.Success)
                {
                    // Only the plaintext of the Data record is written; the canary and metadata
                    // are not.
                    HpaLogger.Debug(String.Format("Writing {0} bytes to '{1}'", outBytes.Length, outFile));
                    File.WriteAllBytes(outFile, outBytes);
                    // Overwrites the plaintext in memory with its own index pattern after writing,
                    // so the buffer no longer holds the decrypted data. Byte 300, for example,
                    // becomes 44 because the cast wraps every 256.
                    for(int x = 0; x < outBytes.Length; x++)
                    {
                        outBytes[x] = (byte)x;
                    }
                }
                else
                {
                    // A non-Success code is turned into an exception, so callers of this overload
                    // see only Success or a throw.
                    throw new Exception(String.Format("Decrypt() returned a PkiError: {0}", pkiErrorCode));
                }


                return pkiErrorCode;

            }
            catch (Exception ex)
            {
                throw ex;
            }






        }



        /// <summary>
        /// Checks run in order: key pair, ciphertext hash, canary, then payload. The first failure
        /// throws and outBytes stays as last assigned.
        /// </summary>
        public static PkiError Decrypt(DsxObject dsxObject, byte[] privateKey, string kdfSalt, out byte[] outBytes)
        {
            outBytes = null;
            try
            {

                HpaLogger.Info("Decrypt()");


                // With no key given, the private key is fetched from the TPM for the embedded
                // target certificate, so that certificate must be present in the file.
                if (privateKey == null)
                {
                    if (dsxObject.TargetCertificate2 == null)
                    {
                        throw new Exception("TargetCertificate2 missing from DSX file. Required for PSV Systems.");
                    }
                    TpmHelper.GetEcPrivateKeyFromTpm(dsxObject.TargetCertificate2, out privateKey);
                }








                // The key must match the TargetPublicKey embedded at encryption, or nothing
                // further is attempted.
                if (!VelneVik.VerifyEcKeyPair(dsxObject.TargetPublicKey, privateKey))
                {
                    throw new Exception("BadDecryptionPrivateKey: Embedded DSX Target Certificate and Private Key are not a key-pair.");
                }


                // The hash is recomputed over the ciphertext and compared with DataHash before any
                // key derivation, matching how Encryption hashed it.
                byte[] hashOfData = (new SHA256Managed()).ComputeHash(dsxObject.Data);

                if (!Arrays.AreEqual(hashOfData, dsxObject.DataHash))
                {
                    throw new Exception("FailedDataHashCheck: Data HASH did not match.");
                }


                // The target private key with the ephemeral DataDecryptPublicKey gives the same
                // ECDH value Encryption got from the other two halves. kdfSalt then plays the role
                // fieldName had there.
                byte[] kdf2Secret = VelneVik.ComputeKdf2Secret(CalcEcdhSecret(privateKey, dsxObject.DataDecryptPublicKey), kdfSalt);



                // A freshly computed canary is compared with the decrypted VerificationGuid, and
                // its length sets how many bytes DecryptBytes returns. A wrong key or salt makes
                // them differ and throws before the payload is decrypted.
                byte[] guid = VelneVik.GetObfuscatedGuid();
                outBytes = VelneVik.DecryptBytes(kdf2Secret, dsxObject.VerificationGuid, guid.Length);


                if (!Arrays.AreEqual(outBytes, guid))
                {
                    throw new Exception("FailedGuidHashCheck: GUID HASH check failed (Canary).");
                }


                // DataLength gives the plaintext length, so the output is cut to the original
                // input size.
                int length = (int)VelneVik.GetAsn1Length(dsxObject.DataLength);
                outBytes = VelneVik.DecryptBytes(kdf2Secret, dsxObject.Data, length);


                return PkiError.Success;




            }
            catch (Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// A record starts with three fixed marker bytes, a tag byte and a length. A length byte
        /// below 0x80 is the length itself. Otherwise its low seven bits count the big-endian
        /// length bytes that follow: 82 01 2C gives lenLen 2 and length 0x12C = 300, with the value
        /// at index + 7. The method returns false only when the marker bytes differ, and reads
        /// without bounds checks, so truncated input throws IndexOutOfRangeException.
        /// </summary>
        public static bool GetDsxTlv(byte[] inputBytes, int index, out DsxTag dsxCode, out int valueIndex, out int valueLength)
        {
            dsxCode = DsxTag.Invalid;
            valueLength = 0;
            valueIndex = 0;

            if ((inputBytes[index] == 0x44) &&
                 (inputBytes[index + 1] == 0x53) &&
                 (inputBytes[index + 2] == 0x58))
            {
                dsxCode = (DsxTag)inputBytes[index + 3];

                if ((inputBytes[index + 4] & 0x80) != 0x80)
                {
                    valueLength = inputBytes[index + 4];
                    valueIndex = index + 5;
                }
                else
                {
                    int lenLen = inputBytes[index + 4] - 0x80;
                    valueIndex = index + 5 + lenLen;

                    // The shift is skipped after the last length byte. For 01 2C the length
                    // becomes 1, then 256, then 300.
                    for (int k = 0; k < lenLen; k++)
                    {
                        valueLength += inputBytes[index + 5 + k];
                        if (k + 1 < lenLen)
                        {
                            valueLength <<= 8;
                        }
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Both keys are read on the same P-256 curve, under two names. Callers pass either
        /// ephemeral private with target public, or target private with ephemeral public, and get
        /// the same secret either way.
        /// </summary>
        private static byte[] CalcEcdhSecret(byte[] privateKey, byte[] publicKey)
        {
            ECPublicKeyParameters publicKeyEC = VelneVik.GetEcPublicKeyParameters(publicKey, SecObjectIdentifiers.SecP256r1, "ECDH");

            byte[] sharedSecret;

            ECPrivateKeyParameters privateKeyEC = VelneVik.GetEcPrivateKeyParameters(privateKey, "prime256v1");
            sharedSecret = VelneVik.GetSharedSecret(publicKeyEC, privateKeyEC);


            // Only one leading zero byte is dropped, and only when the result is longer than 32
            // bytes. A 33-byte result starting with 0x00 becomes 32 bytes, while 32-byte or
            // shorter results pass through unchanged.
            if (sharedSecret.Length > 32 && sharedSecret[0] == 0)
            {
                byte[] sharedSecretTmp = new byte[sharedSecret.Length - 1];
                Array.Copy(sharedSecret, 1, sharedSecretTmp, 0, sharedSecretTmp.Length);
                sharedSecret = sharedSecretTmp;
            }

            return sharedSecret;


        }

        // the certificates alone: a DSX file carries no private key of its signer or its target
        private static X509Certificate2Collection PublicOnly(X509Certificate2Collection collection)
        {
            // Builds a new collection in the same order and leaves the input collection unchanged.
            return new X509Certificate2Collection(collection.Cast<X509Certificate2>().Select(c => new X509Certificate2(c.RawData)).ToArray());
        }

        /// <summary>
        /// Returns the data with the encoded signature appended, plus the result of checking that
        /// signature straight away with publicBytes. A false result therefore also means the two
        /// keys are not a pair. signedBytes is filled even then, and Encryption throws in that
        /// case.
        /// </summary>
        public static bool SignAndVerify(byte[] publicBytes, byte[] privateBytes, byte[] dataBytes, out byte[] signedBytes)
        {

            signedBytes = null;
            privateBytes = VelneVik.PositiveOnly(privateBytes);
            ECPrivateKeyParameters privateKeyEC = VelneVik.GetEcPrivateKeyParameters(privateBytes, "prime256v1");


            ECDsaSigner signer = new ECDsaSigner();
            // The ECDSA nonce comes from SecureRandom, so signing the same data twice gives
            // different signatures.
            signer.Init(true, new ParametersWithRandom(privateKeyEC, new Org.BouncyCastle.Security.SecureRandom()));
            // ECDSA with SHA-256 (the file's SignatureOid): the signature covers the whole data,
            // not only as many leading bytes as the curve order has bits.
            byte[] dataHash = new SHA256Managed().ComputeHash(dataBytes);
            BigInteger[] bigIntegers = signer.GenerateSignature(dataHash);


            ECPublicKeyParameters publicKeyEC = VelneVik.GetEcPublicKeyParameters(publicBytes, SecObjectIdentifiers.SecP256r1, "ECDH");

            // The same signer object is reinitialised for verification, so this must come after
            // GenerateSignature.
            signer.Init(false, publicKeyEC);
            bool verify = signer.VerifySignature(dataHash, bigIntegers[0], bigIntegers[1]);



            byte[] signature = null;
            // r and s are encoded into one signature blob by BCHelper.EncodeSignature. This blob
            // is what Parse later slices out as FileSignature.
            BCHelper.EncodeSignature(bigIntegers[0].ToByteArray(), bigIntegers[1].ToByteArray(), out signature);



            signedBytes = VelneVik.AppendArray(dataBytes, signature);

            return verify;
        }





        /// <summary>
        /// Same writability test as in Decrypt. Success means the path could be created, and any
        /// file already there is now deleted.
        /// </summary>
        static public PkiError CheckAndTruncateFile(string filePath)
        {

            PkiError pkiErrorCode = PkiError.Success;


            // make sure you can still create the outFile
            try
            {



                new FileStream(filePath, FileMode.Create).Close();
                File.Delete(filePath);





            }
            catch (Exception )
            {
                // The original exception is replaced by a message that names only the path.
                throw new Exception("outFile '" + filePath + "' is not a valid file or pathname");
            }


            return pkiErrorCode;
        }



        

        private static string GetVersionString(byte[] v)
        {
            return String.Format("{0}.{1}.{2}.{3}", v[0], v[1], v[2], v[3]);
        }

        public static string GetDsxVersion()
        {
            // Reports the version this code writes, which is the value Parse compares each file
            // against.
            return GetVersionString(DsxObject.DsxVersion);
        }




    }
}

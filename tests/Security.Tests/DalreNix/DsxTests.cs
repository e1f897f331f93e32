/*
 * Drives the file-encryption helpers on whole files. Each test gets a fresh temp folder, creates a
 * self-signed target certificate and its OpenSSL-format key, and encrypts a fixed plaintext for
 * that certificate under a field name. The test then parses, reports on, decrypts or alters the
 * result. Failures surface as exceptions whose message names the PkiError, so the tests match on
 * those names. Source keys, when given, end up in the file: raw keys as its signature public key,
 * and a certificate as its source certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalreNix;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests.DalreNix
{
    public class DsxTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into its own directory.
        /// </summary>
        private readonly string _dir = Pki.NewDir();
        /// <summary>
        /// The plaintext ends in a newline and is compared byte for byte after decryption.
        /// </summary>
        private readonly byte[] _plain = Encoding.ASCII.GetBytes("Serial numbers 1000-1999 for the Bellevue line.\n");

        /// <summary>
        /// Writes the bytes under this test's directory and returns the path, for the helpers that
        /// read their inputs from files.
        /// </summary>
        private string File(string name, byte[] content)
        {
            string path = Path.Combine(_dir, name);
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>A target certificate and its OpenSSL key file, and a file encrypted for it.</summary>
        private (string Dsx, string Key) Encrypt(string sourcePublic = "", string sourcePrivate = "")
        {
            BCHelper.CreateSelfSignedCertificate("CN=DSX Target", null, "", "", "", null, null, out byte[] cert, out byte[] priv);
            // The public key is read back out of the certificate, so the key file written next
            // pairs it with the private key from the same call.
            var pub = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).GetPublicKey();
            string key = File("target.key.der", Pki.OpensslKey(pub, priv));
            string dsx = Path.Combine(_dir, "plain.dsx");
            // Empty source paths mean no source keys. The field name given here must be given
            // again to decrypt.
            Assert.Equal(PkiError.Success, DsxHelper.Encryption(sourcePublic, sourcePrivate, File("target.cer", cert), File("plain.txt", _plain), dsx, "SerialNumber"));
            return (dsx, key);
        }

        [Fact]
        public void EncryptParseReportAndDecryptRoundTrip()
        {
            var (dsx, key) = Encrypt();

            // Parsing recovers the field name as ASCII bytes, along with the mode.
            Assert.Equal(PkiError.Success, DsxHelper.Parse(dsx, out DsxObject parsed));
            Assert.Equal("SerialNumber", Encoding.ASCII.GetString(parsed.FieldName));
            Assert.Equal(DsxMode.Encrypt, parsed.Mode);

            // Report writes to Console, so its output is captured in a StringWriter. The finally
            // block restores stdout even if the assertion throws.
            var report = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(report);
            try { Assert.Equal(PkiError.Success, DsxHelper.Report(parsed)); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("DSX Version: " + DsxHelper.GetDsxVersion(), report.ToString());
            Assert.Contains("FieldName: SerialNumber", report.ToString());
            Assert.Contains("TargetCert: SubjectName: CN=DSX Target", report.ToString());

            string outFile = Path.Combine(_dir, "plain.out");
            // This overload takes the key and input as paths and writes the plaintext to outFile.
            Assert.Equal(PkiError.Success, DsxHelper.Decrypt(parsed, key, dsx, outFile, "SerialNumber"));
            Assert.Equal(_plain, System.IO.File.ReadAllBytes(outFile));
        }

        [Fact]
        public void SourceKeysFromBinAndCertificateFilesSignTheFile()
        {
            var source = Pki.EcKeyPair();
            // Raw public and private key files serve as the source pair, and the parsed file must
            // carry that same public key.
            var (dsx, _) = Encrypt(File("source.pub.bin", source.Public), File("source.key.bin", source.Private));
            DsxHelper.Parse(dsx, out DsxObject parsed);
            Assert.Equal(source.Public, parsed.SignaturePublicKey);

            // With a certificate and an OpenSSL key as the source, the certificate must be
            // embedded byte for byte, and decrypting with the target key must still return the
            // plaintext.
            BCHelper.CreateSelfSignedCertificate("CN=DSX Source", null, "", "", "", null, null, out byte[] sourceCert, out byte[] sourcePriv);
            var sourcePub = new System.Security.Cryptography.X509Certificates.X509Certificate2(sourceCert).GetPublicKey();
            var (signed, key) = Encrypt(File("source.cer", sourceCert), File("source.key.der", Pki.OpensslKey(sourcePub, sourcePriv)));
            Assert.Equal(PkiError.Success, DsxHelper.Parse(signed, out DsxObject withCert));
            Assert.Equal(sourceCert, withCert.SourceCertificate2.RawData);
            // GetOpensslPrivateKey turns the key file path into raw private-key bytes for the
            // byte-level Decrypt overload.
            Assert.Equal(PkiError.Success, DsxHelper.Decrypt(withCert, VelneVik.GetOpensslPrivateKey(key), "SerialNumber", out byte[] plain));
            Assert.Equal(_plain, plain);

            var other = Pki.EcKeyPair();
            // A public key from another pair must be rejected. A public key without a private-key
            // path is refused as a missing source certificate.
            var e = Assert.Throws<Exception>(() => Encrypt(File("other.pub.bin", other.Public), File("source2.key.bin", source.Private)));
            Assert.Contains("BadSourceKeyPair", e.Message);
            e = Assert.Throws<Exception>(() => Encrypt(File("only.pub.bin", source.Public), ""));
            Assert.Contains("NullOrEmptySourceCertificate", e.Message);
        }

        [Fact]
        public void ChangedFileFailsItsSignature()
        {
            var (dsx, _) = Encrypt();
            byte[] bytes = System.IO.File.ReadAllBytes(dsx);
            Assert.Equal(PkiError.Success, DsxHelper.Parse(bytes, out _));
            // XOR with 0x20 flips the letter case of the field name's first character. Parsing
            // must then fail signature verification rather than return the altered name.
            int at = Encoding.ASCII.GetString(bytes).IndexOf("SerialNumber", StringComparison.Ordinal);
            bytes[at] ^= 0x20;
            var e = Assert.Throws<Exception>(() => DsxHelper.Parse(bytes, out _));
            Assert.Contains("FailedDsxSignatureVerification", e.Message);
        }

        [Fact]
        public void DecryptRejectsWrongKeyAndWrongSalt()
        {
            var (dsx, key) = Encrypt();
            DsxHelper.Parse(dsx, out DsxObject parsed);
            byte[] rightKey = VelneVik.GetOpensslPrivateKey(key);

            Assert.Equal(PkiError.Success, DsxHelper.Decrypt(parsed, rightKey, "SerialNumber", out byte[] plain));
            Assert.Equal(_plain, plain);
            // A different private key fails its own check. The right key with another field name
            // derives another content key and fails somewhere in decryption, hence ThrowsAny.
            var e = Assert.Throws<Exception>(() => DsxHelper.Decrypt(parsed, Pki.EcKeyPair().Private, "SerialNumber", out _));
            Assert.Contains("BadDecryptionPrivateKey", e.Message);
            Assert.ThrowsAny<Exception>(() => DsxHelper.Decrypt(parsed, rightKey, "OtherField", out _));
            // A missing key path must fail as a missing key file.
            e = Assert.Throws<Exception>(() => DsxHelper.Decrypt(parsed, Path.Combine(_dir, "missing.der"), dsx, Path.Combine(_dir, "o"), "SerialNumber"));
            Assert.Contains("BadPathOrMissingPrivateKeyFile", e.Message);

            // a verification GUID that decrypts to other bytes fails the canary
            var pair = Pki.EcKeyPair();
            // This overload builds the file in memory for a raw public key. 16 bytes of plaintext
            // fill exactly one block, so the data is a block the same length as the GUID's.
            DsxHelper.Encryption(DsxMode.Encrypt, null, null, null, pair.Public, _plain.Take(16).ToArray(), "SerialNumber", null, null, null, null, null, null, out byte[] block);
            DsxHelper.Parse(block, out DsxObject changed);
            // The data ciphertext is a well-formed block under the same key, so only the hash
            // check can reject it, not decryption.
            changed.VerificationGuid = changed.Data;
            e = Assert.Throws<Exception>(() => DsxHelper.Decrypt(changed, pair.Private, "SerialNumber", out _));
            Assert.Contains("FailedGuidHashCheck", e.Message);
        }

        [Fact]
        public void CertificatesGoIntoTheFileWithoutTheirKeys()
        {
            BCHelper.CreateSelfSignedCertificate("CN=DSX Source", null, "", "", "", null, null, out byte[] cert, out byte[] priv);
            var store = new Pkcs12StoreBuilder().Build();
            // BouncyCastle builds a PKCS#12 store holding the key. Importing it as Exportable
            // gives an X509Certificate2 that carries its private key.
            store.SetKeyEntry("source", new AsymmetricKeyEntry(VelneVik.GetEcPrivateKeyParameters(priv)), new[] { new X509CertificateEntry(new X509CertificateParser().ReadCertificate(cert)) });
            var pfx = new MemoryStream();
            store.Save(pfx, "secret".ToCharArray(), new SecureRandom());
            var withKey = new X509Certificate2Collection();
            withKey.Import(pfx.ToArray(), "secret", X509KeyStorageFlags.Exportable);
            Assert.True(withKey[0].HasPrivateKey);

            // The key-holding certificate is passed as the source certificate and as the source
            // and target collections. The parsed file must keep the certificate bytes but no
            // private key in any of these slots.
            Assert.Equal(PkiError.Success, DsxHelper.Encryption(DsxMode.Encrypt, null, withKey[0].GetPublicKey(), priv, Pki.EcKeyPair().Public, _plain, "SerialNumber",
                                                                withKey[0], withKey, null, withKey, null, null, out byte[] dsx));
            Assert.Equal(PkiError.Success, DsxHelper.Parse(dsx, out DsxObject parsed));
            Assert.Equal(cert, parsed.SourceCertificate2.RawData);
            Assert.False(parsed.SourceCertificate2.HasPrivateKey);
            Assert.False(parsed.SourceCertificate2Collection[0].HasPrivateKey);
            Assert.False(parsed.TargetCertificate2Collection[0].HasPrivateKey);
        }

        [Fact]
        public void TlvHeadersWithShortAndLongLengths()
        {
            // Each header is three marker bytes, a tag byte and a DER length: FieldName with the
            // short length 0x0C, then Data with the long length 0x82 01 2C.
            byte[] input = { 0, 0x44, 0x53, 0x58, (byte)DsxTag.FieldName, 0x0C, 0x44, 0x53, 0x58, (byte)DsxTag.Data, 0x82, 0x01, 0x2C };
            // The value starts after the length. From offset 1 that is 1+3+1+1 = 6 with length 12,
            // and from offset 6 it is 6+3+1+3 = 13 with length 300.
            Assert.True(DsxHelper.GetDsxTlv(input, 1, out DsxTag tag, out int valueIndex, out int valueLength));
            Assert.Equal((DsxTag.FieldName, 6, 12), (tag, valueIndex, valueLength));
            Assert.True(DsxHelper.GetDsxTlv(input, 6, out tag, out valueIndex, out valueLength));
            Assert.Equal((DsxTag.Data, 13, 300), (tag, valueIndex, valueLength));
            // Offset 0 points at the leading zero instead of the marker, so the read fails and
            // reports DsxTag.Invalid.
            Assert.False(DsxHelper.GetDsxTlv(input, 0, out tag, out _, out _));
            Assert.Equal(DsxTag.Invalid, tag);
        }

        [Fact]
        public void SignAndVerifyAppendsAVerifiableSignature()
        {
            var pair = Pki.EcKeyPair();
            byte[] hash = new byte[32];
            new Random(1).NextBytes(hash);
            // The output is the 32-byte hash followed by a DER signature, whose SEQUENCE tag 0x30
            // sits at offset 32. A public key from another pair fails the verify step and returns
            // false.
            Assert.True(DsxHelper.SignAndVerify(pair.Public, pair.Private, hash, out byte[] signed));
            Assert.Equal(hash, signed.Take(32).ToArray());
            Assert.Equal(0x30, signed[32]);
            Assert.False(DsxHelper.SignAndVerify(Pki.EcKeyPair().Public, pair.Private, hash, out _));
        }

        [Fact]
        public void CheckAndTruncateFileAndVersion()
        {
            string path = Path.Combine(_dir, "out.dsx");
            System.IO.File.WriteAllText(path, "old");
            // An existing output file is deleted, while a path inside a missing directory throws.
            Assert.Equal(PkiError.Success, DsxHelper.CheckAndTruncateFile(path));
            Assert.False(System.IO.File.Exists(path));
            Assert.Throws<Exception>(() => DsxHelper.CheckAndTruncateFile(Path.Combine(_dir, "no-such-dir", "x.dsx")));
            Assert.Equal("1.0.2.9", DsxHelper.GetDsxVersion());
        }
    }
}

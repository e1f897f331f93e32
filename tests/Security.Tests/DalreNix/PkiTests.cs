/*
 * Checks the certificate, CSR and signature helpers against BouncyCastle, which serves as a
 * reference. Outputs are reparsed and verified with its classes, and inputs such as raw r and s
 * come from Pki.Sign or its generators. Certificates start as a self-signed CA and template, then
 * are reissued from the template with overrides, either through direct arguments or through a JSON
 * request. The shared ExtData feeds the CSR extensions, which ExtensionRequest reads back by OID.
 * ByteSearch finds ASCII text, such as encoded times, inside DER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DalreNix;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests.DalreNix
{
    public class PkiTests
    {
        /// <summary>
        /// Distinct lengths and fill values make each extension recognizable when read back. The
        /// 200-byte value needs a long-form DER length.
        /// </summary>
        private static readonly TpmCertExtData ExtData = new TpmCertExtData
        {
            DorriTecUuid = new byte[] { 1, 2, 3, 4 },
            Tpm20SrkPublic = Enumerable.Repeat((byte)7, 200).ToArray(),
            BcEcPrivate = new byte[] { 9, 9 },
        };

        /// <summary>
        /// Takes the first CSR attribute, which must be the PKCS#9 extension request, and maps each
        /// extension OID to its payload. Each value is wrapped in an inner OCTET STRING, which
        /// GetPkiTagData strips.
        /// </summary>
        private static Dictionary<string, byte[]> ExtensionRequest(Pkcs10CertificationRequest csr)
        {
            var attribute = AttributePkcs.GetInstance(csr.GetCertificationRequestInfo().Attributes[0]);
            Assert.Equal(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, attribute.AttrType);
            var extensions = X509Extensions.GetInstance(attribute.AttrValues[0]);
            return extensions.ExtensionOids.Cast<DerObjectIdentifier>()
                .ToDictionary(o => o.Id, o => VelneVik.GetPkiTagData(extensions.GetExtension(o).Value.GetOctets()));
        }

        [Fact]
        public void CsrsCarryTheExtensionRequestAndVerify()
        {
            var pair = Pki.EcKeyPair();
            // The DER CSR must verify under its own public key and hold exactly three extensions.
            byte[] der = BCHelper.CreateAlbeRoCsr(pair.Public, pair.Private, "CN=Device#1234, O=DalreNix", ExtData, out _);
            var csr = new Pkcs10CertificationRequest(der);
            Assert.True(csr.Verify());
            var ext = ExtensionRequest(csr);
            // Sorting by length and then by text gives a stable order, so .18 comes after .7 and
            // .8.
            Assert.Equal(new[] { "1.3.6.1.4.1.52101.7", "1.3.6.1.4.1.52101.8", "1.3.6.1.4.1.52101.18" }, ext.Keys.OrderBy(k => k.Length).ThenBy(k => k));
            Assert.Equal(ExtData.Tpm20SrkPublic, ext["1.3.6.1.4.1.52101.7"]);
            Assert.Equal(ExtData.DorriTecUuid, ext["1.3.6.1.4.1.52101.8"]);

            // Delay-signed: the caller signs the data to sign elsewhere and hands back r and s.
            byte[] toSign = BCHelper.CreateAlbeRoDelaySignCsr(pair.Public, "CN=Device#1234", ExtData, out var delayed);
            // Pki.Sign returns fixed 32-byte r and s values, which SignDelayedCsr places into the
            // pending request.
            var (r, s) = Pki.Sign(pair.Private, toSign);
            Assert.True(BCHelper.SignDelayedCsr(delayed, r, s));
            string path = Path.Combine(Pki.NewDir(), "device.csr.der");
            Assert.True(BCHelper.WriteCsrToDisk(delayed, path));
            var written = new Pkcs10CertificationRequest(File.ReadAllBytes(path));
            Assert.True(written.Verify());
            Assert.Equal(ExtData.BcEcPrivate, ExtensionRequest(written)["1.3.6.1.4.1.52101.18"]);

            byte[] toSign2 = BCHelper.CreateAlbeRoDelaySignCsr(pair.Public, "CN=Device#1234", ExtData, out var delayed2);
            var (r2, s2) = Pki.Sign(Pki.EcKeyPair().Private, toSign2);
            // r and s made with another key cannot verify against the CSR's public key, so
            // SignDelayedCsr reports false.
            Assert.False(BCHelper.SignDelayedCsr(delayed2, r2, s2));
        }

        [Fact]
        public void SignaturesVerifyEncodeAndSplit()
        {
            var pair = Pki.EcKeyPair();
            byte[] data = Encoding.ASCII.GetBytes("challenge");
            var (r, s) = Pki.Sign(pair.Private, data);
            // X and Y are the 32-byte halves that follow the prefix byte of the 65-byte point.
            byte[] x = Pki.X(pair.Public), y = Pki.Y(pair.Public);

            // Verifies from raw coordinates and raw r and s. Changing the last letter of the data
            // must make verification fail.
            Assert.True(BCHelper.VerifySignature(x, y, data, r, s, out string derHex));
            Assert.False(BCHelper.VerifySignature(x, y, Encoding.ASCII.GetBytes("challengE"), r, s, out _));
            Assert.True(BCHelper.EncodeSignature(r, s, out byte[] der));
            Assert.True(BCHelper.VerifySignature(x, y, data, der));
            // Swapping r and s still encodes, but the result must not verify.
            Assert.True(BCHelper.EncodeSignature(s, r, out byte[] swapped));
            Assert.False(BCHelper.VerifySignature(x, y, data, swapped));

            // The hex form may carry spaces, dashes or lower case, so the comparison strips and
            // upper-cases it first.
            Assert.True(BCHelper.EncodeSignature(r, s, out string hex));
            var seq = (Asn1Sequence)Asn1Object.FromByteArray(der);
            Assert.Equal(new BigInteger(1, r), ((DerInteger)seq[0]).Value);
            Assert.Equal(new BigInteger(1, s), ((DerInteger)seq[1]).Value);
            Assert.Equal(BitConverter.ToString(der).Replace("-", ""), hex.Replace(" ", "").Replace("-", "").ToUpper());

            // GetAsnSignature returns DER input unchanged and converts 64 raw bytes, r then s with
            // 32 each, into the same DER.
            Assert.Equal(der, BCHelper.GetAsnSignature(der, 32));                       // already DER
            Assert.Equal(der, BCHelper.GetAsnSignature(r.Concat(s).ToArray(), 32));    // raw r || s
            Assert.True(BCHelper.SplitSignature(r.Concat(s).ToArray(), out byte[] r1, out byte[] s1));
            Assert.Equal(r, r1);
            Assert.Equal(s, s1);

            Assert.True(DsxHelper.SignAndVerify(pair.Public, pair.Private, new byte[32], out _));
        }

        private static byte[] SelfSigned(string dn, out byte[] privateKey)
        {
            // The serial bytes 0x12 0x34 become the serial number 0x1234 that is checked below.
            Assert.Equal(PkiError.Success, BCHelper.CreateSelfSignedCertificate(dn, new byte[] { 0x12, 0x34 }, "", "", "ops@example.com",
                new X509KeyUsage(X509KeyUsage.DigitalSignature), KeyPurposeID.IdKPClientAuth, out byte[] cert, out privateKey));
            return cert;
        }

        /// <summary>A self-signed certificate from BouncyCastle's certificate generator.</summary>
        private static byte[] Generated(string dn, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter privateKey, string algorithm)
        {
            // Builds a certificate valid from one day before to one day after now, signed with the
            // named algorithm, for key types and algorithms that SelfSigned does not cover.
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(new X509Name(dn));
            generator.SetSubjectDN(new X509Name(dn));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(publicKey);
            return generator.Generate(new Asn1SignatureFactory(algorithm, privateKey)).GetEncoded();
        }

        [Fact]
        public void CertificatesAreMadeVerifiedAndReissued()
        {
            byte[] ca = SelfSigned("CN=DalreNix CA, O=DalreNix", out byte[] caKey);
            byte[] template = SelfSigned("CN=Template, O=DalreNix, OU=Devices", out _);
            var caCert = new X509CertificateParser().ReadCertificate(ca);
            // A null key checks the certificate against its own key. The template, which signs
            // itself, must throw when checked against the CA key.
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(ca, null));
            Assert.Equal("1.2.840.10045.3.1.7", BCHelper.GetKeypairOidFromCertificate(ca));
            Assert.Equal(new BigInteger("1234", 16), caCert.SerialNumber);
            Assert.ThrowsAny<Exception>(() => BCHelper.VerifyCertificate(template, new System.Security.Cryptography.X509Certificates.X509Certificate2(ca).GetPublicKey()));

            var device = Pki.EcKeyPair();
            // Reissues the template for the device key. The common name, serial, validity,
            // alternative name and algorithm are replaced, and the CA becomes the issuer and
            // signer.
            byte[] issued = BCHelper.UpdateCertificateCore(template, ca, caKey, device.Public, "Device 42", new byte[] { 0x42 },
                "2026-01-01 00:00:00Z", "2031-01-01 00:00:00Z", "device42@example.com", "SHA256withECDSA");
            var cert = new X509CertificateParser().ReadCertificate(issued);
            cert.Verify(caCert.GetPublicKey());
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(issued, new System.Security.Cryptography.X509Certificates.X509Certificate2(ca).GetPublicKey()));
            // Only CN changes, while the template's O and OU stay in their original order.
            Assert.Equal("CN=Device 42,O=DalreNix,OU=Devices", cert.SubjectDN.ToString());
            Assert.Equal(caCert.SubjectDN.ToString(), cert.IssuerDN.ToString());
            Assert.Equal(BigInteger.ValueOf(0x42), cert.SerialNumber);
            // A time string with a Z suffix must come back as the same UTC instant.
            Assert.Equal(new DateTime(2031, 1, 1, 0, 0, 0, DateTimeKind.Utc), cert.NotAfter.ToUniversalTime());
            Assert.Equal(device.Public, cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes());
            Assert.Equal("device42@example.com", GeneralNames.GetInstance(Asn1Object.FromByteArray(cert.GetExtensionValue(X509Extensions.SubjectAlternativeName).GetOctets())).GetNames()[0].Name.ToString());
            Assert.NotNull(cert.GetKeyUsage());                                 // kept from the template

            // Empty arguments keep the template's values
            var kept = new X509CertificateParser().ReadCertificate(BCHelper.UpdateCertificateCore(template, ca, caKey, null, "", null, "", "", "", "SHA256withECDSA"));
            var templateCert = new X509CertificateParser().ReadCertificate(template);
            Assert.Equal(templateCert.SubjectDN.ToString(), kept.SubjectDN.ToString());
            Assert.Equal(templateCert.SerialNumber, kept.SerialNumber);
            Assert.Equal(templateCert.NotAfter, kept.NotAfter);
            // MD5 is outside the supported algorithms, so reissuing with it throws.
            Assert.Throws<Exception>(() => BCHelper.UpdateCertificateCore(template, ca, caKey, null, "", null, "", "", "", "MD5withRSA"));

            // ecdsa-with-SHA1 names no curve: the P-256 key is read as such
            var sha1Key = Pki.EcKeyPair();
            byte[] sha1Cert = Generated("CN=SHA-1", VelneVik.GetEcPublicKeyParameters(sha1Key.Public, Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, "EC"),
                VelneVik.GetEcPrivateKeyParameters(sha1Key.Private), "SHA1WITHECDSA");
            // A null key checks the certificate against its own subject key.
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(sha1Cert, null));
        }

        [Fact]
        public void UpdateCertificateJsonMakesTheWiSunForm()
        {
            byte[] ca = SelfSigned("CN=DalreNix CA", out byte[] caKey);
            byte[] template = SelfSigned("CN=Template", out _);
            var device = Pki.EcKeyPair();
            // Bytes travel as Base64, and the other settings as strings and an int. The unknown
            // key must be ignored.
            string json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["TemplateCertBytes"] = Convert.ToBase64String(template),
                ["SigningCertBytes"] = Convert.ToBase64String(ca),
                ["PrivateKeyBytes"] = Convert.ToBase64String(caKey),
                ["PublicKeyBytes"] = Convert.ToBase64String(device.Public),
                ["SubjectCnString"] = "0011223344556677",
                ["SerialNoBytes"] = Convert.ToBase64String(new byte[] { 7 }),
                ["SubjectAltNameString"] = "0011223344556677",
                ["SignatureOidString"] = "1.2.840.10045.4.3.2",
                ["DistinguishedNamePairsString"] = "O=Wi-SUN Alliance, C=US",
                ["CertificateTypeInt"] = 2,
                ["WiSunCustomerSubOidString"] = "2.1",
                ["Unknown"] = "ignored",
            });
            // The issued certificate must verify under the CA key. Its subject is the CN string
            // followed by the distinguished-name pairs.
            byte[] issued = BCHelper.UpdateCertificate(json);
            var cert = new X509CertificateParser().ReadCertificate(issued);
            cert.Verify(new X509CertificateParser().ReadCertificate(ca).GetPublicKey());
            Assert.Equal("CN=0011223344556677,O=Wi-SUN Alliance,C=US", cert.SubjectDN.ToString());
            // Holds searches the DER as ASCII text for the encoded not-after value.
            Assert.True(issued.Holds("99991231235959Z"));
            // The extra argument is the same certificate type that the JSON request gave.
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(issued, new System.Security.Cryptography.X509Certificates.X509Certificate2(ca).GetPublicKey(), 2));

            // The alternative name is a hardware-module OtherName. Its sequence holds an OID made
            // of the enterprise arc plus the sub-OID 2.1, and the 16-character hex string as 8 raw
            // bytes.
            var otherName = OtherName.GetInstance(GeneralNames.GetInstance(Asn1Object.FromByteArray(cert.GetExtensionValue(X509Extensions.SubjectAlternativeName).GetOctets())).GetNames()[0].Name);
            Assert.Equal(VelneVik.ID_ON_HARDWARE_MODULE_NAME, otherName.TypeID.Id);
            var hardwareModule = (Asn1Sequence)otherName.Value;
            Assert.Equal("1.3.6.1.4.1.52101.2.1", ((DerObjectIdentifier)hardwareModule[0]).Id);
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 }, ((Asn1OctetString)hardwareModule[1]).GetOctets());

            // With true, the helper edits the encoded time in place and returns true. A second
            // call with false still reports a match, while the template, which lacks that time,
            // returns false.
            Assert.True(BCHelper.DetectAndFixWiSunCert(ref issued, true));
            Assert.True(issued.Holds("99991232235959Z"));
            Assert.True(BCHelper.DetectAndFixWiSunCert(ref issued, false));
            Assert.False(BCHelper.DetectAndFixWiSunCert(ref template, true));
        }

        [Fact]
        public void RsaSignedCertificatesVerify()
        {
            VelneVik.RsaKeyPairGeneration(out AsymmetricKeyParameter rsaPublic, out AsymmetricKeyParameter rsaPrivate, 1024);
            byte[] cert = Generated("CN=RSA CA", rsaPublic, rsaPrivate, "SHA256WITHRSA");
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(cert, null));
            var rsaCert = new X509CertificateParser().ReadCertificate(cert);
            // AddSignature wraps the TBS bytes, an algorithm identifier and the signature into a
            // certificate, which must verify under the RSA key.
            byte[] readded = BCHelper.AddSignature(rsaCert.GetTbsCertificate(), rsaCert.GetSignature(), "SHA256withRSA");
            new X509CertificateParser().ReadCertificate(readded).Verify(rsaPublic);
            Assert.Equal(cert, readded);                                // outer algorithm keeps the TBS's NULL parameters
            Assert.Equal("1.2.840.113549.1.1.1", BCHelper.GetKeypairOidFromCertificate(cert));

            // An RSA issuer reissues an EC template.
            var rsaKey = (RsaPrivateCrtKeyParameters)rsaPrivate;
            // The RSA issuer key is passed as PKCS#1 DER built from the CRT parameters.
            byte[] pkcs1 = new RsaPrivateKeyStructure(rsaKey.Modulus, rsaKey.PublicExponent, rsaKey.Exponent, rsaKey.P, rsaKey.Q, rsaKey.DP, rsaKey.DQ, rsaKey.QInv).GetDerEncoded();
            byte[] issued = BCHelper.UpdateCertificateCore(SelfSigned("CN=Template", out _), cert, pkcs1, null, "RSA issued", null, "", "", "", "SHA256withRSA");
            new X509CertificateParser().ReadCertificate(issued).Verify(rsaPublic);
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(issued, new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).GetPublicKey()));
        }

        [Fact]
        public void SignaturesAreAddedToAndExtractedFromCertificates()
        {
            byte[] cert = SelfSigned("CN=Extract", out byte[] key);
            // ExtractSignature splits a certificate into its TBS bytes and signature bits, and
            // AddSignature with the same algorithm rebuilds identical DER.
            byte[] signature = BCHelper.ExtractSignature(cert, out byte[] tbs);
            var parsed = new X509CertificateParser().ReadCertificate(cert);
            Assert.Equal(parsed.GetTbsCertificate(), tbs);
            Assert.Equal(parsed.GetSignature(), signature);
            Assert.Equal(cert, BCHelper.AddSignature(tbs, signature, "SHA256withECDSA"));

            var (r, s) = Pki.Sign(key, tbs);
            // Raw r||s of 64 bytes is DER-encoded before wrapping, and the algorithm may be given
            // as a dotted OID.
            byte[] resigned = BCHelper.AddSignature(tbs, r.Concat(s).ToArray(), "1.2.840.10045.4.3.2");
            Assert.Equal(PkiError.Success, BCHelper.VerifyCertificate(resigned, null));
            // SHA-224 with ECDSA is not a supported algorithm, so AddSignature throws.
            Assert.Throws<Exception>(() => BCHelper.AddSignature(tbs, signature, "SHA224withECDSA"));

            // P-521: raw r||s of 66 bytes each.
            var p521Generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
            p521Generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP521r1, new Org.BouncyCastle.Security.SecureRandom()));
            var p521 = p521Generator.GenerateKeyPair();
            byte[] tbs521 = new X509CertificateParser().ReadCertificate(Generated("CN=P-521", p521.Public, p521.Private, "SHA512WITHECDSA")).GetTbsCertificate();
            var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA512withPLAIN-ECDSA");
            signer.Init(true, p521.Private);
            signer.BlockUpdate(tbs521, 0, tbs521.Length);
            byte[] raw521 = signer.GenerateSignature();
            // 521 bits round up to 66 bytes per value, giving 132 in all.
            Assert.Equal(132, raw521.Length);
            // AddSignature must take the 66-byte width from the raw length, or the result would
            // not verify.
            new X509CertificateParser().ReadCertificate(BCHelper.AddSignature(tbs521, raw521, "SHA512withECDSA")).Verify(p521.Public);
            // 0x31 0x00 is an empty SET, not a certificate, so extraction throws.
            Assert.Throws<Exception>(() => BCHelper.ExtractSignature(new byte[] { 0x31, 0x00 }, out _));
        }

        [Fact]
        public void OidsEncodeAndDecodeMultiByteArcs()
        {
            // A DER OID starts with tag 0x06 and a one-byte length, which are skipped to leave
            // only the content bytes.
            byte[] expected = new DerObjectIdentifier("1.3.6.1.4.1.52101.20").GetEncoded().Skip(2).ToArray();
            Assert.Equal(expected, BCHelper.OidBytesFromString("1.3.6.1.4.1.52101.20"));
            Assert.Equal("1.3.6.1.4.1.52101.20", BCHelper.OidStringFromBytes(expected));
            byte[] bigArc = new DerObjectIdentifier("2.5.29.16383.128.127").GetEncoded().Skip(2).ToArray();
            // The leading dot and the trailing space are tolerated. 16383 is the largest arc that
            // fits two base-128 bytes, 128 is the smallest that needs two, and 127 fits one.
            Assert.Equal(bigArc, BCHelper.OidBytesFromString(".2.5.29.16383.128.127 "));
            Assert.Equal("2.5.29.16383.128.127", BCHelper.OidStringFromBytes(bigArc));
        }
    }

    internal static class ByteSearch
    {
        /// <summary>
        /// Decodes the whole array as ASCII and searches it as text. Non-ASCII bytes decode to '?',
        /// so text containing them cannot match.
        /// </summary>
        public static bool Holds(this byte[] bytes, string text) =>
            Encoding.ASCII.GetString(bytes).Contains(text);
    }
}

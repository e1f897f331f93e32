/*
 * A small certificate authority for the TPM tests: the static constructor creates a self-signed CA
 * certificate and key once per process. Issue turns a verified PKCS#10 request into a certificate
 * signed under that key with SHA256WITHECDSA, and GenerateCsr obtains the request by having
 * TpmHelper.GenerateTpmKey write it to a temporary folder. Replace builds the hook Issue uses to
 * alter one extension's data, so tests can make certificates bound to another TPM.
 * DsxRoundTripWithoutKeyFile encrypts to a certificate and decrypts with no key file, and Random
 * supplies filler bytes.
 */
using System;
using System.IO;
using System.Linq;
using DalreNix;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Security.Tests.Tpm
{
    /// <summary>
    /// A certificate authority for the tests: issues a certificate for a CSR, copying the CSR's
    /// extension request into it, signed by a test CA key.
    /// </summary>
    internal static class TpmCa
    {
        /// <summary>
        /// DER of the CA certificate; the tests use it as the issuer and as the root and
        /// intermediate in vaults.
        /// </summary>
        public static readonly byte[] CaCert;
        /// <summary>
        /// The CA's private key; within this class it is used only to sign in Issue.
        /// </summary>
        private static readonly byte[] CaKey;

        static TpmCa()
        {
            // Runs once per process, so every certificate issued in a run chains to the same CA.
            BCHelper.CreateSelfSignedCertificate("CN=Test TPM CA", null, "", "", "", null, null, out CaCert, out CaKey);
        }

        public static byte[] Issue(byte[] csrDer, Func<DerObjectIdentifier, byte[], byte[]> changeExtension = null)
        {
            var csr = new Pkcs10CertificationRequest(csrDer);
            // A request whose self-signature does not verify is rejected before anything is
            // issued.
            if (!csr.Verify())
                throw new Exception("CSR signature does not verify");
            var info = csr.GetCertificationRequestInfo();
            var generator = new X509V3CertificateGenerator();
            // The serial is the current tick count, so two issues differ unless they fall in the
            // same tick.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509CertificateParser().ReadCertificate(CaCert).SubjectDN);
            generator.SetSubjectDN(info.Subject);
            // Valid from one day back, so clock differences cannot make a fresh certificate not
            // yet valid.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(csr.GetPublicKey());
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(csr.GetPublicKey()));
            // Takes the first attribute as the extension request and its first value as the
            // extension list; a CSR without attributes fails here.
            var request = AttributePkcs.GetInstance(info.Attributes[0]);
            var extensions = X509Extensions.GetInstance(request.AttrValues[0]);
            foreach (DerObjectIdentifier oid in extensions.ExtensionOids)
            {
                // Each requested extension is copied as non-critical and its octets are re-parsed
                // as ASN.1, so changeExtension must return a complete DER encoding, which Replace
                // gets by prepending tag and length.
                byte[] value = extensions.GetExtension(oid).Value.GetOctets();
                if (changeExtension != null)
                    value = changeExtension(oid, value);
                generator.AddExtension(oid, false, Asn1Object.FromByteArray(value));
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", VelneVik.GetEcPrivateKeyParameters(CaKey))).GetEncoded();
        }

        /// <summary>Replaces the data of one AlbeRo extension (1.3.6.1.4.1.52101.N).</summary>
        public static Func<DerObjectIdentifier, byte[], byte[]> Replace(int n, byte[] data) =>
            (oid, value) => oid.Id == "1.3.6.1.4.1.52101." + n ? VelneVik.PrependPkiTagLength(data) : value;

        /// <summary>Runs GenerateTpmKey for the common name and returns the CSR it wrote.</summary>
        public static byte[] GenerateCsr(string commonName, byte[] uuid, string suffix)
        {
            // A unique folder per call that ends in a separator, because the file name is joined
            // to it by concatenation below.
            string dir = Path.Combine(Path.GetTempPath(), "tpm-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            TpmHelper.GenerateTpmKey(uuid, dir, commonName);
            // For example, DorritecCert#9999 with suffix tpm20.csr.der gives
            // DorritecCert.tpm20.csr.der; if no such file was written, null is returned.
            string file = dir + commonName.Replace("#9999", "") + "." + suffix;
            byte[] csr = File.Exists(file) ? File.ReadAllBytes(file) : null;
            // The folder is removed before returning, whether or not a CSR was found.
            Directory.Delete(dir, true);
            return csr;
        }

        /// <summary>Encrypts plain as a DSX file for target, then parses and decrypts it with no key
        /// file, so the key comes from the TPM.</summary>
        public static byte[] DsxRoundTripWithoutKeyFile(System.Security.Cryptography.X509Certificates.X509Certificate2 target, byte[] plain)
        {
            string dir = Security.Tests.DalreNix.Pki.NewDir();
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "target.cer"), target.RawData);
                File.WriteAllBytes(Path.Combine(dir, "plain.txt"), plain);
                // Encrypts plain.txt to the target certificate into plain.dsx, with the two empty
                // strings and "Field" passed as they stand.
                Xunit.Assert.Equal(PkiError.Success, DsxHelper.Encryption("", "", Path.Combine(dir, "target.cer"), Path.Combine(dir, "plain.txt"), Path.Combine(dir, "plain.dsx"), "Field"));
                DsxHelper.Parse(Path.Combine(dir, "plain.dsx"), out DsxObject dsx);
                // Null key bytes mean no key file is supplied to Decrypt.
                Xunit.Assert.Equal(PkiError.Success, DsxHelper.Decrypt(dsx, (byte[])null, "Field", out byte[] decrypted));
                return decrypted;
            }
            finally { Directory.Delete(dir, true); }
        }

        public static byte[] Random(int n)
        {
            var b = new byte[n];
            // An unseeded System.Random; the bytes only act as filler that no TPM produced.
            new System.Random().NextBytes(b);
            return b;
        }
    }
}

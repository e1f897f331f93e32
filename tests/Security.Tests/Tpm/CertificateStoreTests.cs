/*
 * Installs a device certificate issued by TpmCa into the LocalMachine stores through
 * TpmHelper.AddDerCertificateToStore. It then checks the console report, the key, UUID and subject
 * files written to KeyDir, the lookup by VerifyDorritecTpm, and a TPM-signed challenge that the
 * certificate's key verifies. A second certificate with the same subject is added next to show
 * that duplicates make lookup throw, and after removal a missing certificate is reported. The
 * finally block takes every certificate it may have added out of the My, CertificateAuthority and
 * Root stores and deletes KeyDir, so later runs start without them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalreNix;
using Xunit;

namespace Security.Tests.Tpm
{
    /// <summary>
    /// Installs TPM device certificates into the LocalMachine stores (Mono keeps them as files) and
    /// removes what it added.
    /// </summary>
    public class CertificateStoreTests
    {
        /// <summary>
        /// Four UUID bytes, which the installer writes as the lowercase hex string 0aff1020.
        /// </summary>
        private static readonly byte[] Uuid = { 0x0A, 0xFF, 0x10, 0x20 };
        /// <summary>
        /// The folder the installer writes its key, UUID and subject files into; it is deleted in
        /// the finally block.
        /// </summary>
        private const string KeyDir = @"C:\Program Files\AlbeRo\Cryptography";

        /// <summary>
        /// Each call generates a new CSR and issues a new certificate, so a second call yields a
        /// second certificate with the same subject.
        /// </summary>
        private static X509Certificate2 DeviceCertificate() =>
            new X509Certificate2(TpmCa.Issue(TpmCa.GenerateCsr("DorritecCert#9999", Uuid, "tpm20.csr.der")));

        private static void RemoveFromStores(params X509Certificate2[] certs)
        {
            // Covers all three LocalMachine stores so no added certificate is left behind,
            // whichever store the installer chose.
            foreach (var name in new[] { StoreName.My, StoreName.CertificateAuthority, StoreName.Root })
            {
                var store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                foreach (var cert in certs) store.Remove(cert);
                store.Close();
            }
        }

        [Fact]
        public void InstalledDeviceCertificateIsFoundProvedAndSignsChallenges()
        {
            var device = DeviceCertificate();
            var ca = new X509Certificate2(TpmCa.CaCert);
            // The root, intermediate and signing slots all hold the TpmCa certificate; the {0} in
            // CertTemplate takes SerialNumber, giving the "#9999" name the output is checked for.
            var vault = new Vault
            {
                DerCertificate = device.RawData, RootCert = TpmCa.CaCert, IntermediateCert = TpmCa.CaCert, DorritecSigningCert = TpmCa.CaCert,
                UseTpmKey = true, SerialNumber = "9999", CertTemplate = "DorriTec certificate #{0}",
            };
            var shown = new StringWriter();
            var stdout = Console.Out;
            X509Certificate2 second = null;
            try
            {
                // Captures console output only around the install; the inner finally restores the
                // writer even when the install throws.
                Console.SetOut(shown);
                try { TpmHelper.AddDerCertificateToStore(vault, Uuid); }
                finally { Console.SetOut(stdout); }
                Assert.Contains("Found in Store", shown.ToString());
                Assert.Contains("DorriTec certificate #9999", shown.ToString());
                Assert.Contains("Thumbprint:    " + device.Thumbprint, shown.ToString());
                // The public key file holds GetPublicKey() without its first byte, the
                // point-format byte in front of the X and Y coordinates.
                Assert.Equal(device.GetPublicKey().Skip(1), File.ReadAllBytes(Path.Combine(KeyDir, "HostPcAuthPublic.key")));
                Assert.Equal("0aff1020", File.ReadAllText(Path.Combine(KeyDir, "DorriTecUuid.txt")));
                Assert.Equal(device.Subject, File.ReadAllText(Path.Combine(KeyDir, "CertificateSubject.txt")));

                TpmHelper.VerifyDorritecTpm(out X509Certificate2 found);
                Assert.Equal(device.Thumbprint, found.Thumbprint);

                // The challenge is a SHA-256 digest; the TPM signs it with the certificate's key.
                byte[] data = Encoding.ASCII.GetBytes("programmer challenge");
                // The TPM signs the 32-byte SHA-256 digest, returns 0 on success and yields a
                // 64-byte r||s signature.
                Assert.Equal(0, new DorritecTpm().DorritecSignChallenge("DorritecCert", SHA256.Create().ComputeHash(data), out byte[] signature));
                Assert.Equal(64, signature.Length);
                byte[] pub = device.GetPublicKey();
                // X is bytes 1 to 32 of the key and Y the rest; r and s are the two signature
                // halves. VerifySignature gets the original data, so it must derive the same
                // digest itself for this to pass.
                Assert.True(BCHelper.VerifySignature(pub.Skip(1).Take(32).ToArray(), pub.Skip(33).ToArray(), data, signature.Take(32).ToArray(), signature.Skip(32).ToArray(), out _));

                second = DeviceCertificate();
                var my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                my.Open(OpenFlags.ReadWrite);
                my.Add(second);
                my.Close();

                // With two matching certificates in My, VerifyDorritecTpm throws with "Multiple"
                // in its message, and VerifyCertInStore throws as well instead of picking one.
                Assert.Contains("Multiple", Assert.Throws<Exception>(() => TpmHelper.VerifyDorritecTpm(out _)).Message);
                Assert.Throws<Exception>(() => HpaFindCert.VerifyCertInStore("DorritecCert", out _));
            }
            finally
            {
                // If the test failed before the second certificate existed, device is passed again
                // in its place.
                RemoveFromStores(device, ca, second ?? device);
                if (Directory.Exists(KeyDir)) Directory.Delete(KeyDir, true);
            }
            // Checked after cleanup: with nothing left in the stores, VerifyCertInStore returns
            // false while VerifyDorritecTpm throws with DorritecCertNotFound in its message.
            Assert.False(HpaFindCert.VerifyCertInStore("DorritecCert", out _));
            Assert.Contains("DorritecCertNotFound", Assert.Throws<Exception>(() => TpmHelper.VerifyDorritecTpm(out _)).Message);
        }
    }
}

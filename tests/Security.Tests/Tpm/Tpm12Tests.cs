using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalreNix;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Security.Tests.Tpm
{
    /// <summary>
    /// TPM 1.2 operations. TpmHelper keeps the TPM version it found for the whole process, so
    /// these run in a test run of their own with TBS_TPM_PORT on the TPM 1.2 stand-in
    /// (tests/run.sh).
    /// </summary>
    [Trait("Tpm", "1.2")]
    public class Tpm12Tests
    {
        private static readonly byte[] Uuid = { 0x12, 0x12, 0x12, 0x12 };

        private static X509Certificate2 Certificate(Func<Org.BouncyCastle.Asn1.DerObjectIdentifier, byte[], byte[]> change = null) =>
            new X509Certificate2(TpmCa.Issue(TpmCa.GenerateCsr("DorritecCert#9999", Uuid, "tpm12.csr.der"), change));

        [Fact]
        public void BoundKeyCsrMakesACertificateWhoseKeyTheTpmGivesBack()
        {
            Assert.Equal(1, TpmHelper.TpmInit());
            byte[] csrDer = TpmCa.GenerateCsr("DorritecCert#9999", Uuid, "tpm12.csr.der");
            Assert.True(new Pkcs10CertificationRequest(csrDer).Verify());
            var cert = new X509Certificate2(TpmCa.Issue(csrDer));

            var data = TpmHelper.ParseDorritecCert(cert);
            TpmHelper.GetSrkPublicKey12(out byte[] srk);
            TpmHelper.GetSrkPublicKey(out byte[] srk2);
            Assert.Equal(srk, data.Tpm12SrkPublic);
            Assert.Equal(srk, srk2);
            Assert.Equal(cert.GetPublicKey(), data.BcEcPublic);
            Assert.NotNull(data.TpmWrapPublic);

            Assert.Equal(Uuid, TpmHelper.VerifyTpm(cert).DorriTecUuid);
            TpmHelper.GetEcPrivateKeyFromTpm(cert, out byte[] key);
            Assert.True(VelneVik.VerifyEcKeyPair(cert.GetPublicKey(), key));
            TpmHelper.VerifyTpm12(data.TpmWrapPrivate, data.BcEcPublic, data.BcEcPrivate, out byte[] key2);
            Assert.Equal(key, key2);
        }

        [Fact]
        public void DsxForATpmHeldCertificateDecryptsWithoutAKeyFile()
        {
            byte[] plain = TpmCa.DsxRoundTripWithoutKeyFile(Certificate(), Encoding.ASCII.GetBytes("for the TPM's eyes only"));
            Assert.Equal("for the TPM's eyes only", Encoding.ASCII.GetString(plain));
        }

        [Fact]
        public void CertificatesForAnotherTpmFail()
        {
            var otherSrk = Certificate(TpmCa.Replace(9, TpmCa.Random(284)));
            Assert.ThrowsAny<Exception>(() => TpmHelper.VerifyTpm(otherSrk));
            Assert.ThrowsAny<Exception>(() => TpmHelper.GetEcPrivateKeyFromTpm(otherSrk, out _));

            // A key blob this TPM did not wrap: the SRK refuses to load it.
            var foreignBlob = Certificate(TpmCa.Replace(20, TpmCa.Random(559)));
            Assert.ThrowsAny<Exception>(() => TpmHelper.VerifyTpm(foreignBlob));
            // The right key blob with data bound for another key.
            var foreignData = Certificate(TpmCa.Replace(18, TpmCa.Random(256)));
            Assert.ThrowsAny<Exception>(() => TpmHelper.GetEcPrivateKeyFromTpm(foreignData, out _));
        }
    }
}

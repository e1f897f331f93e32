/*
 * Exercises the TPM 2.0 helpers through a TBS device. The areas covered are ECC key creation and
 * signing inside the TPM, reloading saved key blobs, sealing and unsealing, RSA keys, SRK and
 * random reads, and command tracing. Further tests reject altered or foreign blobs, check
 * certificates issued from CSRs against this TPM, and seal a user PIN on first use. DorritecTpm20
 * keeps a current key between calls, so the order within a test matters. TpmCreateEccKeypair or
 * SetTpmPublicPrivateBlobs selects the key that the following SignHash and GetPublicKey calls use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalreNix;
using Org.BouncyCastle.Pkcs;
using Tpm2Lib;
using Xunit;

namespace Security.Tests.Tpm
{
    /// <summary>TPM 2.0 operations, on the TPM 2.0 stand-in (TBS_TPM_PORT unset: port 2321).</summary>
    public class Tpm20Tests
    {
        private static readonly byte[] Uuid = { 0xDE, 0xAD, 0xBE, 0xEF, 1, 2, 3, 4 };

        [Fact]
        public void EccKeysSignInTheTpmAndSealedDataUnseals()
        {
            // TpmInit returns the version of the TPM it found, 2 here.
            Assert.Equal(2, TpmHelper.TpmInit());
            Assert.Equal(NCryptTypes.ErrorCode.Success, DorritecTpm20.TpmCreateEccKeypair(out byte[] x, out byte[] y));
            // Saves the new key's public and private blobs so the key can be restored after
            // another one replaces it.
            DorritecTpm20.GetCreatePublicPrivate(out byte[] pub, out byte[] priv);
            byte[] data = Encoding.ASCII.GetBytes("signed inside the TPM");
            DorritecTpm20.SignHash(SHA256.Create().ComputeHash(data), out byte[] r, out byte[] s);
            // x and y are the new key's coordinates; VerifySignature is given the data itself and
            // checks r and s against the key.
            Assert.True(BCHelper.VerifySignature(x, y, data, r, s, out _));

            DorritecTpm20.GetPublicKeyFromBlob(pub, out byte[] x2, out byte[] y2);
            Assert.Equal(x, x2);
            Assert.Equal(y, y2);
            // Creating a second key makes it current in place of the first.
            DorritecTpm20.TpmCreateEccKeypair(out byte[] otherX, out _);
            DorritecTpm20.SetTpmPublicPrivateBlobs(pub, priv);              // back to the first key
            // An empty argument returns the key of the blobs just set, which must be the first key
            // again.
            DorritecTpm20.GetPublicKey(new byte[0], out x2, out y2);
            Assert.Equal(x, x2);
            Assert.Equal(y, y2);
            DorritecTpm20.SignHash(SHA256.Create().ComputeHash(data), out r, out s);
            Assert.True(BCHelper.VerifySignature(x, y, data, r, s, out _));
            // The two creations gave different keys, so the matching reads above came from the
            // restored blobs.
            Assert.NotEqual(x, otherX);

            byte[] secret = TpmCa.Random(32);
            // A random 32-byte secret must come back unchanged from its sealed blob.
            Assert.Equal(NCryptTypes.ErrorCode.Success, DorritecTpm20.SealData(secret, out byte[] sealedBlob));
            Assert.Equal(NCryptTypes.ErrorCode.Success, DorritecTpm20.UnsealData(sealedBlob, out byte[] unsealed));
            Assert.Equal(secret, unsealed);
        }

        [Fact]
        public void RsaKeysRandomSrkAndTrace()
        {
            var tpm = DorritecTpm20.CreateTpm2();
            byte[] rsaPublic = DorritecTpm20.CreateRsaKeypair(tpm, 2048, out byte[] rsaPrivate);
            Assert.NotNull(rsaPublic);
            byte[] clear = Encoding.ASCII.GetBytes("key for the programmer");
            byte[] encrypted = DorritecTpm20.RsaEncrypt(tpm, rsaPublic, rsaPrivate, clear);
            // A 2048-bit RSA ciphertext is 256 bytes, the size of the modulus.
            Assert.Equal(256, encrypted.Length);
            Assert.Equal(clear, DorritecTpm20.RsaDecrypt(tpm, rsaPublic, rsaPrivate, encrypted));
            // Given only the key size, TpmRsaDecrypt recovers the same clear text, so it reaches
            // the private key without being handed the blobs.
            Assert.Equal(NCryptTypes.ErrorCode.Success, DorritecTpm20.TpmRsaDecrypt(encrypted, 2048, out byte[] clear2));
            Assert.Equal(clear, clear2);

            byte[] srk = DorritecTpm20.GetSrkPublicKey20(tpm);
            DorritecTpm20.DeleteTpm2(tpm);
            // A separate TBS connection reads persistent handle 1 after DeleteTpm2, and it must
            // report the same SRK public area the helper returned.
            var reported = new Tpm2(new TbsDevice(true)).ReadPublic(TpmHandle.Persistent(1), out _, out _);
            Assert.Equal((byte[])reported, srk);
            // Initialises again so TpmHelper.GetSrkPublicKey, which must return the same bytes,
            // has a TPM after the delete.
            TpmHelper.TpmInit();
            TpmHelper.GetSrkPublicKey(out byte[] srk2);
            Assert.Equal(srk, srk2);

            DorritecTpm20.GetRandom(48, out byte[] random);
            DorritecTpm20.GetRandom(48, out byte[] random2);
            Assert.Equal(48, random.Length);
            // Two 48-byte draws that differ show that GetRandom returns fresh bytes each call.
            Assert.NotEqual(random, random2);

            // TraceCallbackFunction writes to Console.Error, so the stream is captured here and
            // restored in the finally block.
            var log = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(log);
            try
            {
                byte[] readSrk = { 0x80, 0x01, 0, 0, 0, 14, 0, 0, 0x01, 0x73, 0x81, 0, 0, 1 };
                byte[] readOther = { 0x80, 0x01, 0, 0, 0, 14, 0, 0, 0x01, 0x73, 0x80, 0, 0, 1 };
                byte[] getRandom = { 0x80, 0x01, 0, 0, 0, 12, 0, 0, 0x01, 0x7B, 0, 8 };
                byte[] reply = { 0x80, 0x01, 0, 0, 0, 10, 0, 0, 0, 0 };
                // The first command yields no output at all; the other two are logged with their
                // ordinal name and code and a hex dump of the command, as asserted below.
                DorritecTpm20.TraceCallbackFunction(readSrk, reply);
                Assert.Equal("", log.ToString());
                DorritecTpm20.TraceCallbackFunction(readOther, reply);
                DorritecTpm20.TraceCallbackFunction(getRandom, reply);
            }
            finally { Console.SetError(stderr); }
            Assert.Contains("Ordinal: ReadPublic (0x0173)", log.ToString());
            Assert.Contains("Ordinal: GetRandom (0x017b)", log.ToString());
            // The dump is the getRandom command in upper-case hex, with bytes separated by spaces.
            Assert.Contains("80 01 00 00 00 0C 00 00 01 7B 00 08", log.ToString());
        }

        [Fact]
        public void TpmRejectsBlobsItDidNotMake()
        {
            DorritecTpm20.SealData(new byte[] { 1, 2, 3 }, out byte[] sealedBlob);
            // One flipped byte makes UnsealData throw; a 3-byte blob and a null SealData input
            // throw as well.
            sealedBlob[10] ^= 0xFF;
            Assert.ThrowsAny<Exception>(() => DorritecTpm20.UnsealData(sealedBlob, out _));
            Assert.ThrowsAny<Exception>(() => DorritecTpm20.UnsealData(new byte[3], out _));
            Assert.ThrowsAny<Exception>(() => DorritecTpm20.SealData(null, out _));

            DorritecTpm20.TpmCreateEccKeypair(out _, out _);
            DorritecTpm20.GetCreatePublicPrivate(out byte[] pub, out byte[] priv);
            // With the last private byte corrupted, SignHash throws, RsaDecrypt returns null, and
            // TpmRsaDecrypt gives a non-success code and null output.
            priv[priv.Length - 1] ^= 0xFF;
            DorritecTpm20.SetTpmPublicPrivateBlobs(pub, priv);
            Assert.ThrowsAny<Exception>(() => DorritecTpm20.SignHash(new byte[32], out _, out _));
            Assert.Null(DorritecTpm20.RsaDecrypt(DorritecTpm20.CreateTpm2(), pub, priv, new byte[256]));
            Assert.NotEqual(NCryptTypes.ErrorCode.Success, DorritecTpm20.TpmRsaDecrypt(new byte[256], 2048, out byte[] clear));
            Assert.Null(clear);
        }

        /// <summary>
        /// Issues a certificate from a fresh CSR with the given common name; change, when given,
        /// rewrites extension values on the way.
        /// </summary>
        private static X509Certificate2 Certificate(string commonName, Func<Org.BouncyCastle.Asn1.DerObjectIdentifier, byte[], byte[]> change = null)
        {
            byte[] csr = TpmCa.GenerateCsr(commonName, Uuid, "tpm20.csr.der");
            return new X509Certificate2(TpmCa.Issue(csr, change));
        }

        [Fact]
        public void DorriTecAndPsvCsrsMakeCertificatesThatVerifyOnThisTpm()
        {
            byte[] csrDer = TpmCa.GenerateCsr("DorritecCert#9999", Uuid, "tpm20.csr.der");
            var csr = new Pkcs10CertificationRequest(csrDer);
            Assert.True(csr.Verify());
            Assert.Contains("CN=DorritecCert#9999", csr.GetCertificationRequestInfo().Subject.ToString());
            var dorritec = new X509Certificate2(TpmCa.Issue(csrDer));

            // ParseDorritecCert reads the extensions copied into the certificate: the UUID, the
            // TPM 2.0 key blobs, and an SRK public key that must equal this TPM's.
            var data = TpmHelper.ParseDorritecCert(dorritec);
            Assert.Equal(Uuid, data.DorriTecUuid);
            Assert.NotNull(data.Tpm20EcPublic);
            Assert.NotNull(data.Tpm20EcPrivate);
            Assert.Equal(DorritecTpm20.GetSrkPublicKey20(DorritecTpm20.CreateTpm2()), data.Tpm20SrkPublic);
            DorritecTpm20.GetPublicKeyFromBlob(data.Tpm20EcPublic, out byte[] x, out byte[] y);
            // The certificate's key equals the point rebuilt from the TPM public blob, which ties
            // the certificate to the TPM key.
            Assert.Equal(VelneVik.GetPublicKey(x, y), dorritec.GetPublicKey());

            Assert.Equal(Uuid, TpmHelper.VerifyTpm(dorritec).DorriTecUuid);
            // VerifyVault takes the certificate from the vault's DER bytes and returns its UUID.
            Assert.Equal(Uuid, TpmHelper.VerifyVault(new Vault { DerCertificate = dorritec.RawData }));
            TpmHelper.GetEcPrivateKeyFromTpm(dorritec, out byte[] clearKey);
            Assert.Null(clearKey);                                           // the key stays in the TPM

            var psv = Certificate("PSVCert#9999");
            // A PSV certificate has no TPM private blob; its BcEcPublic is the certificate's own
            // public key.
            var psvData = TpmHelper.VerifyTpm(psv);
            Assert.Null(psvData.Tpm20EcPrivate);
            Assert.Equal(psv.GetPublicKey(), psvData.BcEcPublic);

            // A DSX for the PSV certificate decrypts with the key the TPM unseals: no key file.
            byte[] plain = Encoding.ASCII.GetBytes("for the PSV system");
            Assert.Equal(plain, TpmCa.DsxRoundTripWithoutKeyFile(psv, plain));

            Assert.Null(TpmCa.GenerateCsr("DorritecCert", Uuid, "tpm20.csr.der"));   // no #9999: nothing written
        }

        [Fact]
        public void CertificatesForAnotherTpmFail()
        {
            // Each Replace swaps one extension's data for random bytes of the given length, and
            // every such certificate must then fail verification; for the first, the message
            // mentions the SRK.
            var otherSrk = Certificate("DorritecCert#9999", TpmCa.Replace(7, TpmCa.Random(280)));
            Assert.Contains("SRK", Assert.ThrowsAny<Exception>(() => TpmHelper.VerifyTpm(otherSrk)).Message);
            Assert.ThrowsAny<Exception>(() => TpmHelper.GetEcPrivateKeyFromTpm(otherSrk, out _));

            var foreignKey = Certificate("DorritecCert#9999", TpmCa.Replace(6, TpmCa.Random(126)));
            Assert.ThrowsAny<Exception>(() => TpmHelper.VerifyTpm(foreignKey));
            var foreignSeal = Certificate("PSVCert#9999", TpmCa.Replace(18, TpmCa.Random(200)));
            Assert.ThrowsAny<Exception>(() => TpmHelper.VerifyTpm(foreignSeal));
        }

        [Fact]
        public void UserPinIsSealedOnFirstUseAndUnsealedAfter()
        {
            byte[] pin = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();
            Assert.Equal(pin, TpmHelper.DeObfuscate(TpmHelper.Obfuscate(pin)));
            string file = Path.Combine(Path.GetTempPath(), "pin-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(file, TpmHelper.Obfuscate(pin));
            try
            {
                // The first read returns the PIN as lowercase hex and rewrites the file with a
                // sealed form whose length is no longer 16.
                Assert.Equal("101112131415161718191a1b1c1d1e1f", TpmHelper.GetUserPin(file));
                byte[] sealedPin = File.ReadAllBytes(file);
                Assert.NotEqual(16, sealedPin.Length);
                // The second read unseals the stored form and leaves the file unchanged byte for
                // byte.
                Assert.Equal("101112131415161718191a1b1c1d1e1f", TpmHelper.GetUserPin(file));
                Assert.Equal(sealedPin, File.ReadAllBytes(file));
            }
            finally { File.Delete(file); }
            // Once the file is gone, GetUserPin throws.
            Assert.Throws<Exception>(() => TpmHelper.GetUserPin(file));
        }
    }
}

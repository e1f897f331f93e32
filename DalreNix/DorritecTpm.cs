/*
 * Signs a challenge with a TPM key that a certificate in the store describes, and returns r and s
 * together in one 64-byte buffer. DorritecSignChallenge looks up the certificate, ends the whole
 * process if none matches, and hands the certificate to TpmSign. TpmSign checks that the SRK
 * public key read from the TPM equals the one carried in the certificate, then loads the
 * certificate's EC key blobs into the TPM. It signs a fixed test hash and verifies that signature
 * before it signs the real challenge.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DalreNix {
public class DorritecTpm {

    /// <summary>
    /// Returns 0 when signing succeeds and 1 when TpmSign returns false; the exceptions TpmSign
    /// throws on a TPM or certificate mismatch are not caught here and reach the caller.
    /// </summary>
    public int DorritecSignChallenge(string certName, byte[] challenge, out byte[] sigBytes)
    {
        X509Certificate2 tpmSigCert;
        if (!HpaFindCert.VerifyCertInStore(certName, out tpmSigCert))
        {
            if (certName != null)
            {
                HpaLogger.Error("No certificate found in store that matches " + certName + ".");
            }

            HpaLogger.Close();
            // Ends the process instead of returning, so nothing after this block runs when no
            // certificate matches; the logger is closed before the process ends.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        HpaLogger.Info("Found Certificate: " + tpmSigCert.Subject);

        if (!TpmSign(tpmSigCert, challenge, out sigBytes))
        {
            string errMsg = String.Format("Error signing challenge: {0} result: {1}", challenge, sigBytes);
            HpaLogger.Error(errMsg);
            Console.WriteLine(errMsg);
            return 1;
        }

        HpaLogger.Info("Success");

        return 0;
    }

    private static bool TpmSign(
        X509Certificate2 certificate2,
        byte[] hashBytesToSign,
        out byte[] sigBytes
    )
    {
        // The buffer has a fixed size of 64 bytes: r is copied to the front and s right after it,
        // so their lengths together must fit, e.g. two 32-byte values fill bytes 0-31 and 32-63.
        sigBytes = new byte[64];

        HpaLogger.Debug("Challenge:");
        HpaLogger.DumpBytes(HpaLogger.ErrorLevel.Debug, hashBytesToSign, -1);

        TpmCertExtData tpmCertExtDataFromCert = TpmHelper.ParseDorritecCert(certificate2);

        var tpm20 = DorritecTpm20.CreateTpm2();
        byte[] srkPublic = DorritecTpm20.GetSrkPublicKey20(tpm20);
        DorritecTpm20.DeleteTpm2(tpm20);
        // The SRK public key read from the TPM must equal the one recorded in the certificate;
        // otherwise the blobs loaded below come from a different TPM, and the method throws rather
        // than returning false.
        if (!Org.BouncyCastle.Utilities.Arrays.AreEqual(
            srkPublic, tpmCertExtDataFromCert.Tpm20SrkPublic))
        {
            throw new Exception("Wrong TPM. SRK Public Key does not match Certificate. Aborting certificate installation.");
        }

        DorritecTpm20.SetTpmPublicPrivateBlobs(
            tpmCertExtDataFromCert.Tpm20EcPublic,
            tpmCertExtDataFromCert.Tpm20EcPrivate);

        byte[] xPublic;
        byte[] yPublic;
        DorritecTpm20.GetPublicKey(hashBytesToSign, out xPublic, out yPublic);

        // A known five-byte message is hashed, signed and checked against the public key read
        // above, so a mismatch between the loaded blobs and the TPM is caught before the real
        // challenge is signed.
        byte[] testData = new byte[5] { 1, 2, 3, 4, 5 };
        byte[] testHashBytes;

        byte[] r;
        byte[] s;
        string errMsg;

        using (SHA256 sha = SHA256.Create())
        {
            testHashBytes = sha.ComputeHash(testData);
        }

        DorritecTpm20.SignHash(testHashBytes, out r, out s);

        if (!BCHelper.VerifySignature(xPublic, yPublic, testData, r, s, out errMsg))
        {
            throw new Exception("TPM does not match Certificate");
        }

        DorritecTpm20.SignHash(hashBytesToSign, out r, out s);

        // The method's result comes from EncodeSignature, but r and s are copied into sigBytes
        // whatever that result is.
        bool returnValue = BCHelper.EncodeSignature(r, s, out errMsg);

        Buffer.BlockCopy(r, 0, sigBytes, 0, r.Length);
        Buffer.BlockCopy(s, 0, sigBytes, r.Length, s.Length);

        return returnValue;
    }
}
}

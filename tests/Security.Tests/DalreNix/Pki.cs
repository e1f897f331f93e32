using System;
using System.IO;
using System.Linq;
using DalreNix;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Security.Tests.DalreNix
{
    /// <summary>Key material for the tests, made the way the libraries' callers make it.</summary>
    internal static class Pki
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (byte[] Public, byte[] Private) EcKeyPair()
        {
            VelneVik.EcKeyPairGeneration(out byte[] pub, out byte[] priv, "prime256v1");
            return (pub, priv);
        }

        /// <summary>A P-256 private key as OpenSSL writes it in DER (what VelneVik.GetOpensslPrivateKey reads).</summary>
        public static byte[] OpensslKey(byte[] publicKey, byte[] privateKey) =>
            new ECPrivateKeyStructure(256, new BigInteger(1, privateKey), new DerBitString(publicKey), SecObjectIdentifiers.SecP256r1).GetDerEncoded();

        /// <summary>SHA-256 with ECDSA over data, as raw r and s of 32 bytes each.</summary>
        public static (byte[] R, byte[] S) Sign(byte[] privateKey, byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, VelneVik.GetEcPrivateKeyParameters(privateKey));
            signer.BlockUpdate(data, 0, data.Length);
            var seq = (Asn1Sequence)Asn1Object.FromByteArray(signer.GenerateSignature());
            return (Fixed(((DerInteger)seq[0]).Value), Fixed(((DerInteger)seq[1]).Value));
        }

        private static byte[] Fixed(BigInteger value)
        {
            byte[] b = value.ToByteArrayUnsigned();
            return new byte[32 - b.Length].Concat(b).ToArray();
        }

        public static byte[] X(byte[] publicKey) => publicKey.Skip(1).Take(32).ToArray();

        public static byte[] Y(byte[] publicKey) => publicKey.Skip(33).Take(32).ToArray();
    }
}

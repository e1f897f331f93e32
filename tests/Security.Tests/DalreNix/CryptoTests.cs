/*
 * Exercises the static crypto helpers on in-memory data. EC key pairs from Pki feed ECDH
 * agreement, the shared secret feeds a KDF salted by a field name, and that key feeds symmetric
 * encryption. Further tests cover RSA block encryption, DER length and tag encoding, OpenSSL key
 * parsing, signature-name mapping, PEM text, CNG key blobs and PKCS#11 settings. The tests share
 * no state, and most expectations are pinned by concrete sizes such as 65-byte points, 48-byte
 * ciphertexts and 128-byte RSA blocks.
 */
using System;
using System.Linq;
using System.Text;
using DalreNix;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Security.Tests.DalreNix
{
    public class CryptoTests
    {
        [Fact]
        public void EcKeysAgreeAndEncryptWithTheDerivedKey()
        {
            var alice = Pki.EcKeyPair();
            var bob = Pki.EcKeyPair();
            // 65 bytes is a P-256 point in uncompressed form: one prefix byte plus 32-byte X and
            // 32-byte Y, the layout that Pki.X and Pki.Y slice.
            Assert.Equal(65, alice.Public.Length);
            Assert.True(VelneVik.VerifyEcKeyPair(alice.Public, alice.Private));
            // bob's public key paired with alice's private key must be rejected, so the check
            // compares the two halves rather than only validating each one alone.
            Assert.False(VelneVik.VerifyEcKeyPair(bob.Public, alice.Private));

            // Each side combines its own private key with the other side's public key, so ECDH
            // must give both sides the same secret.
            byte[] ab = VelneVik.GetSharedSecret(VelneVik.GetEcPublicKeyParameters(bob.Public, Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, "ECDH"), VelneVik.GetEcPrivateKeyParameters(alice.Private));
            byte[] ba = VelneVik.GetSharedSecret(VelneVik.GetEcPublicKeyParameters(alice.Public, Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, "ECDH"), VelneVik.GetEcPrivateKeyParameters(bob.Private));
            Assert.Equal(ab, ba);

            // The field name salts the derivation. The test expects a 32-byte key that changes
            // with the name and treats an empty name and null alike.
            byte[] key = VelneVik.ComputeKdf2Secret(ab, "SerialNumber");
            Assert.Equal(32, key.Length);
            Assert.NotEqual(key, VelneVik.ComputeKdf2Secret(ab, "OtherField"));
            Assert.Equal(VelneVik.ComputeKdf2Secret(ab, ""), VelneVik.ComputeKdf2Secret(ab, null));

            // The plaintext is 42 bytes, which is not a multiple of the 16-byte block size.
            byte[] plain = Encoding.ASCII.GetBytes("forty-two bytes of programming data.......");
            byte[] cipher = VelneVik.EncryptBytes(key, plain);
            // 42 bytes pad up to three 16-byte blocks, giving 48. Decryption takes the original
            // length so it can cut the padding back off.
            Assert.Equal(48, cipher.Length);
            Assert.Equal(plain, VelneVik.DecryptBytes(key, cipher, plain.Length));
            // A key derived from another field name must make decryption throw rather than return
            // wrong bytes.
            Assert.ThrowsAny<Exception>(() => VelneVik.DecryptBytes(VelneVik.ComputeKdf2Secret(ab, "OtherField"), cipher, plain.Length));
        }

        [Fact]
        public void RsaKeysEncryptAndDecryptBlocks()
        {
            // A 1024-bit key keeps generation quick. The modulus bit length confirms that the size
            // argument is honored.
            Assert.True(VelneVik.RsaKeyPairGeneration(out AsymmetricKeyParameter pub, out AsymmetricKeyParameter priv, 1024));
            Assert.Equal(1024, ((RsaKeyParameters)pub).Modulus.BitLength);
            byte[] secret = Encoding.ASCII.GetBytes("wrapped secret");
            byte[] cipher = VelneVik.RsaEncryptDecrypt(secret, pub, true);
            // One 1024-bit RSA block is 128 bytes, even for a 14-byte input.
            Assert.Equal(128, cipher.Length);
            Assert.Equal(secret, VelneVik.RsaEncryptDecrypt(cipher, priv, false));
            Assert.NotEqual(cipher, VelneVik.RsaEncryptDecrypt(secret, pub, true));         // padded: not deterministic

            byte[] zeros = new byte[200];                                                   // two blocks, leading zeros kept
            zeros[199] = 1;
            // 200 bytes exceed one block's payload, so the helper must split the input into blocks
            // and restore each block's leading zeros on decryption. The trailing 1 keeps the value
            // nonzero, so a lost leading zero would shorten the result and fail the comparison.
            Assert.Equal(zeros, VelneVik.RsaEncryptDecrypt(VelneVik.RsaEncryptDecrypt(zeros, pub, true), priv, false));
        }

        [Fact]
        public void Asn1LengthsAndPkiTags()
        {
            // Lengths up to 127 take one byte. From 128 on, a first byte of 0x80 plus n says that
            // n big-endian length bytes follow, so 256 becomes 0x82 01 00.
            Assert.Equal(new byte[] { 0x7F }, VelneVik.Asn1Length(127));
            Assert.Equal(new byte[] { 0x81, 0x80 }, VelneVik.Asn1Length(128));
            Assert.Equal(new byte[] { 0x82, 0x01, 0x00 }, VelneVik.Asn1Length(256u));
            Assert.Equal(new byte[] { 0x83, 0x01, 0x00, 0x00 }, VelneVik.Asn1Length(65536UL));
            // The boundary values on either side of one-byte and two-byte forms, plus a three-byte
            // length, must each decode back to themselves.
            foreach (ulong n in new ulong[] { 0, 127, 128, 255, 256, 70000 })
                Assert.Equal(n, VelneVik.GetAsn1Length(VelneVik.Asn1Length(n)));

            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // 300 is 0x012C, so the prefix is OCTET STRING tag 0x04 followed by the long form 0x82
            // 0x01 0x2C.
            byte[] tagged = VelneVik.PrependPkiTagLength(data);
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, tagged.Take(4).ToArray());
            Assert.Equal(data, VelneVik.GetPkiTagData(tagged));

            // A leading 0x80 byte would read as negative in a DER INTEGER, so a zero byte is
            // prepended. A 0x7F byte already reads as positive and is left as it is.
            Assert.Equal(new byte[] { 0, 0x80 }, VelneVik.PositiveOnly(new byte[] { 0x80 }));
            Assert.Equal(new byte[] { 0x7F }, VelneVik.PositiveOnly(new byte[] { 0x7F }));
        }

        [Fact]
        public void OpensslKeysAndSignatureNames()
        {
            var pair = Pki.EcKeyPair();
            // The DER key from Pki.OpensslKey must parse back into the same key pair and the P-256
            // curve OID.
            Assert.Equal(PkiError.Success, VelneVik.ParseOpensslPrivateKey(Pki.OpensslKey(pair.Public, pair.Private), out byte[] priv, out byte[] pub, out string oid));
            Assert.True(VelneVik.VerifyEcKeyPair(pub, priv));
            Assert.Equal(pair.Public, pub);
            Assert.Equal("1.2.840.10045.3.1.7", oid);

            // Name parsing ignores case and accepts SHA-1 written with a hyphen. Names outside the
            // supported set, such as MD5 or SHA-224, throw.
            Assert.Equal(VelneVik.SHA256_ECDSA, VelneVik.ParseSignatureAlgo("sha256withecdsa"));
            Assert.Equal(VelneVik.SHA1_RSA, VelneVik.ParseSignatureAlgo("SHA-1withRSA"));
            // IsSignatureRsa accepts a dotted OID as well as an algorithm name.
            Assert.True(VelneVik.IsSignatureRsa("1.2.840.113549.1.1.11"));
            Assert.False(VelneVik.IsSignatureRsa("SHA384ECDSA"));
            Assert.Throws<Exception>(() => VelneVik.ParseSignatureAlgo("MD5withRSA"));
            Assert.Throws<Exception>(() => VelneVik.IsSignatureRsa("SHA224withECDSA"));
        }

        [Fact]
        public void PemRoundTrip()
        {
            byte[] bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            string pem = PemHelper.WriteBytesAsPem(PemType.BYTE_ARRAY, bytes);
            Assert.StartsWith("-----BEGIN BYTE ARRAY-----", pem);
            // The PEM text is wrapped so that no line, the header included, exceeds 64 characters.
            Assert.True(pem.Split('\n').All(line => line.TrimEnd('\r').Length <= 64));
            Assert.Equal(bytes, PemHelper.ReadBytesFromPem(pem, out string tag));
            Assert.Equal("BYTE ARRAY", tag);
            // The default enum value must produce the BYTE ARRAY header as well.
            Assert.Equal(pem, PemHelper.WriteBytesAsPem(new PemType(), bytes));
            // Text without PEM markers gives null for both the bytes and the tag, rather than
            // throwing.
            Assert.Null(PemHelper.ReadBytesFromPem("no pem here", out tag));
            Assert.Null(tag);
            PemHelper.TestPkcs8Plain();
        }

        [Fact]
        public void CngKeyBlobs()
        {
            // The algorithm id selects both the public key-blob magic and the key size in bits. A
            // plain id string such as ECDH_P256 also works, and a non-EC id such as RSA throws
            // CryptographicException.
            BCryptMethods.MapAlgorithmIdToMagic(BCryptTypes.BCRYPT_ECDSA_P521_ALGORITHM, out var magic, out int bits);
            Assert.Equal((BCryptTypes.KeyBlobMagicNumber.ECDsaPublicP521, 521), (magic, bits));
            BCryptMethods.MapAlgorithmIdToMagic("ECDH_P256", out magic, out bits);
            Assert.Equal((BCryptTypes.KeyBlobMagicNumber.ECDHPublicP256, 256), (magic, bits));
            // Pins the enum's numeric value, not only its name.
            Assert.Equal(0x314B4345, (int)magic);
            Assert.Throws<System.Security.Cryptography.CryptographicException>(() => BCryptMethods.MapAlgorithmIdToMagic("RSA", out _, out _));

            // The blob is a header of six uints in machine byte order: magic, bit length, exponent
            // length 3, modulus length 256 and two prime lengths. The exponent 01 00 01 follows,
            // then a 256-byte modulus of 0xAA and both primes of 0xBB.
            byte[] Blob(uint magicNumber, int primes) =>
                new[] { magicNumber, 2048u, 3u, 256u, (uint)primes, (uint)primes }.SelectMany(BitConverter.GetBytes)
                    .Concat(new byte[] { 1, 0, 1 }).Concat(Enumerable.Repeat((byte)0xAA, 256)).Concat(Enumerable.Repeat((byte)0xBB, primes * 2)).ToArray();

            // With prime lengths of zero, as in a public-only blob, the primes come back null.
            BCryptMethods.ExtractBCryptRsaKey(Blob(0x31415352, 0), out uint keyBits, out byte[] exponent, out byte[] modulus, out byte[] p1, out byte[] p2);
            Assert.Equal(2048u, keyBits);
            Assert.Equal(new byte[] { 1, 0, 1 }, exponent);
            Assert.Equal(256, modulus.Length);
            Assert.Null(p1);
            // With 128-byte primes, the modulus still ends in 0xAA, so the first prime starts
            // right after it.
            BCryptMethods.ExtractBCryptRsaKey(Blob(0x32415352, 128), out _, out _, out modulus, out p1, out p2);
            Assert.Equal(0xAA, modulus[255]);
            Assert.Equal(Enumerable.Repeat((byte)0xBB, 128), p1);
            Assert.Equal(128, p2.Length);
            // An unknown magic gives zero bits and a null exponent instead of throwing.
            BCryptMethods.ExtractBCryptRsaKey(Blob(0x12345678, 0), out keyBits, out exponent, out _, out _, out _);
            Assert.Equal((0u, null), (keyBits, exponent));

            // The blob is 104 bytes: an 8-byte header, then X, Y and d of 32 bytes each. Because
            // each byte holds its own index, the slices reveal their offsets. A blob one byte
            // short throws.
            byte[] ecBlob = Enumerable.Range(0, 104).Select(i => (byte)i).ToArray();
            var ec = new EcKeyBlob(ecBlob);
            Assert.Equal(ecBlob.Skip(8).Take(32), ec.xPublic);
            Assert.Equal(ecBlob.Skip(40).Take(32), ec.yPublic);
            Assert.Equal(ecBlob.Skip(72).Take(32), ec.dPrivate);
            Assert.ThrowsAny<ArgumentException>(() => new EcKeyBlob(new byte[103]));
        }

        [Fact]
        public void Pkcs11SettingsAreDerivedFromTheStrings()
        {
            // Both init-argument variants must request OS locking.
            Assert.Equal((uint)CKF.CKF_OS_LOCKING_OK, p11Settings.InitArgs40.Flags);
            Assert.Equal((uint)CKF.CKF_OS_LOCKING_OK, p11Settings.InitArgs81.Flags);
            Assert.Equal(Encoding.UTF8.GetBytes("1111"), p11Settings.NormalUserPinArray);
            Assert.Equal(Encoding.UTF8.GetBytes("1234"), p11Settings.SecurityOfficerPinArray);
            // The private-key URI must carry the object label, the key type and the user PIN as
            // attributes.
            Assert.StartsWith("pkcs11:", p11Settings.PrivateKeyUri);
            Assert.Contains("object=TestHpaCryptoki", p11Settings.PrivateKeyUri);
            Assert.Contains("type=private", p11Settings.PrivateKeyUri);
            Assert.Contains("pin-value=1111", p11Settings.PrivateKeyUri);
        }
    }
}

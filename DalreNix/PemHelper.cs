using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using PemObject = Org.BouncyCastle.Utilities.IO.Pem.PemObject;
namespace DalreNix
{
       /// <summary>
    /// Scoped tags for Pem type classification
    /// <see href="http://www.openssl.org/docs/crypto/PEM_write_bio_PrivateKey.html"/>
    /// </summary>
    /// <remarks>We do not support PKCS encryption algorithms/scopes for keys presently</remarks>
    /// <remarks>Not used for reading in the library</remarks>
    public class PemType
    {
        /// <summary>
        /// DER Format of X.509
        /// <see href="http://tools.ietf.org/html/rfc3447"/>
        /// </summary>
        public const string PUBLIC_KEY = "PUBLIC KEY";

        /// <summary>
        /// DER Format of RSAPublicKey
        /// <see href="https://www.ietf.org/rfc/rfc3447.txt"/>
        /// </summary>
        public const string RSA_PUBLIC_KEY = "RSA PUBLIC KEY";


        /// <summary>
        /// DER Format of PKCS#10
        /// </summary>
        public const string CERTIFICATE_REQUEST = "CERTIFICATE REQUEST";

        /// <summary>
        /// DER Format of PKCS#10
        /// </summary>
        public const string NEW_CERTIFICATE_REQUEST = "NEW CERTIFICATE REQUEST";

        public const string CERTIFICATE = "CERTIFICATE";
        public const string X509_CERTIFICATE = "X509 CERTIFICATE";
        public const string BYTE_ARRAY = "BYTE ARRAY";

    }    

    /// <summary>
    /// Handles conversions between different structures and bytearray pem formats
    /// </summary>
    public class PemHelper
    {
 

        /// <summary>
        /// Tests conversion from keypairobject to PKCS8 Pem Format and back
        /// </summary>
        public static void TestPkcs8Plain()
        {
            //Store the keypair in an object and get its private key associate with it
            var kpg = GeneratorUtilities.GetKeyPairGenerator("RSA");
            // Fresh 1024-bit RSA key per call, so the check never depends on stored data.
            kpg.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            var object1 = kpg.GenerateKeyPair().Private;

            //Write the private key out in unencrypted PKCS#8 format in memory
            var stringWriter = new StringWriter();
            var pemWriter = new PemWriter(stringWriter);
            // No encryptor is given, so the output is an unencrypted PKCS#8 "PRIVATE KEY" block.
            var pkcs8Generator = new Pkcs8Generator(object1);
            pemWriter.WriteObject(pkcs8Generator);
            // Closing the writer flushes it, and StringWriter keeps its text after Close, so
            // ToString below still works.
            pemWriter.Writer.Close();

            //Read the same keypair out
            var password = new Password("hello".ToCharArray());
            // The password is only consulted for encrypted PEM entries, so it is not used to read
            // the unencrypted block written above.
            var pemReader = new PemReader(new StringReader(stringWriter.ToString()), password);
            var object2 = (AsymmetricKeyParameter) pemReader.ReadObject();
            pemReader.Reader.Close();

            //Check the integrity of the two classes of objects
            // and ensure that the two objects originally stored and read back out are the same
            if (!Arrays.AreEqual(object1.ToString().ToCharArray(),
                object2.ToString().ToCharArray()))
            {
                throw new Exception("FailedGuidHashCheck: GUID HASH check failed (Canary).");
            }
        }

        /// <summary>
        /// Encodes a byte array into a PEM string. A PemType instance names no tag, so the bytes
        /// are written as a BYTE ARRAY.
        /// </summary>
        public static string WriteBytesAsPem(PemType tag, byte[] bytes4Pem)
        {
            return WriteBytesAsPem(PemType.BYTE_ARRAY, bytes4Pem);
        }

        /// <summary>
        /// The tag becomes the BEGIN/END label, and the bytes are Base64 encoded in 64-character
        /// lines. Example: 3 bytes give 4 Base64 characters.
        /// </summary>
        public static string WriteBytesAsPem(string tag, byte[] bytes4Pem)
        {
            var stringWriter = new StringWriter();
            var pemWriter = new PemWriter(stringWriter);
            // PemObject is a PemObjectGenerator, so the writer emits its type and content as
            // given.
            object pemObj = new PemObject(tag, bytes4Pem);
            pemWriter.WriteObject(pemObj);
            pemWriter.Writer.Close();
            return stringWriter.ToString();
        }


        /// <summary>
        /// Decodes a byte array from a PEM string
        /// </summary>
        public static byte[] ReadBytesFromPem(string pemString, out string tag)
        {
            // On a null return the tag stays null.
            tag = null;
            var reader = new PemReader(new StringReader(pemString));
            //Use the utility function Opensslpemreader
            PemObject pemRead = reader.ReadPemObject(); //Read the PEM object
            // Only the first PEM block is read. Null means no BEGIN line was found, for example on
            // empty input.
            if (pemRead == null) return null;
            tag = pemRead.Type;
            return pemRead.Content;
        }
    }

    internal class Password : IPasswordFinder
    {
        private readonly char[] password;

        public Password(char[] word)
        {
            // Copying on input lets the caller wipe its own array without changing the stored
            // password.
            this.password = (char[]) word.Clone();
        }

        public char[] GetPassword()
        {
            // Each caller gets its own copy, so clearing the returned array leaves the stored one
            // intact.
            return (char[]) password.Clone();
        }
    }
}

using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace DalreNix
{
    /// <summary>
    /// Reads password-protected PKCS#12 (.pfx/.p12) files with BouncyCastle, which takes EC keys.
    /// </summary>
    public static class PfxHelper
    {
        private static Pkcs12Store Open(string path, string password)
        {
            using (var stream = File.OpenRead(path))
            {
                return new Pkcs12Store(stream, password.ToCharArray());
            }
        }

        /// <summary>
        /// The file's certificates: those without a key first, then the key's chain from its root
        /// down to the key's own certificate, which so comes last.
        /// </summary>
        public static X509Certificate2Collection DecryptCertificate2Collection(string path, string password, ref bool isPkcs12)
        {
            Pkcs12Store store = Open(path, password);
            isPkcs12 = true;
            var aliases = store.Aliases.Cast<string>().ToList();
            var collection = new X509Certificate2Collection();
            foreach (string alias in aliases.Where(a => !store.IsKeyEntry(a) && store.IsCertificateEntry(a)))
            {
                collection.Add(new X509Certificate2(store.GetCertificate(alias).Certificate.GetEncoded()));
            }
            foreach (string alias in aliases.Where(store.IsKeyEntry))
            {
                foreach (var entry in (store.GetCertificateChain(alias) ?? new X509CertificateEntry[0]).Reverse())
                {
                    collection.Add(new X509Certificate2(entry.Certificate.GetEncoded()));
                }
            }
            return collection;
        }

        public static X509Certificate2 GetLastCertificate(X509Certificate2Collection collection)
        {
            return collection.Count == 0 ? null : collection[collection.Count - 1];
        }

        /// <summary>The PKCS#8 DER of the file's private key, or null when it holds none.</summary>
        public static byte[] GetPkcs8FromPFX(string path, string password)
        {
            Pkcs12Store store = Open(path, password);
            string alias = store.Aliases.Cast<string>().FirstOrDefault(store.IsKeyEntry);
            return alias == null ? null : PrivateKeyInfoFactory.CreatePrivateKeyInfo(store.GetKey(alias).Key).GetDerEncoded();
        }

        /// <summary>The EC private scalar of a PKCS#8 key (big-endian), or null for another key type.</summary>
        public static byte[] GetPrivateKeyFromPkcs8(byte[] pkcs8)
        {
            return pkcs8 == null ? null : (PrivateKeyFactory.CreateKey(pkcs8) as ECPrivateKeyParameters)?.D.ToByteArrayUnsigned();
        }
    }
}

using System;
using System.Security.Cryptography.X509Certificates;

namespace DalreNix
{
    public static class HpaFindCert
    {
        /// <summary>
        /// Looks in the LocalMachine My store for a certificate whose subject contains name. True
        /// with the certificate when there is one, false when there is none; several throw.
        /// </summary>
        public static bool VerifyCertInStore(string name, out X509Certificate2 cert)
        {
            cert = null;
            if (string.IsNullOrEmpty(name))
                return false;

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                foreach (var candidate in store.Certificates)
                {
                    if (candidate.Subject == null || !candidate.Subject.Contains(name))
                        continue;
                    if (cert != null)
                        throw new Exception("Multiple certificates found in store that match " + name);
                    cert = candidate;
                }
            }
            finally
            {
                store.Close();
            }
            return cert != null;
        }
    }
}

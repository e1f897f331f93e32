/*
 * Logs a certificate's title, then its subject, issuer, serial number, validity dates in the "u"
 * sortable format and thumbprint, one indented line each, through HpaLogger.Show.
 */
using System.Security.Cryptography.X509Certificates;

namespace DalreNix
{
    public class HpaShowCert
    {
        public void ShowCert(X509Certificate2 cert, string title)
        {
            HpaLogger.Show(title);
            HpaLogger.Show("  Subject:       " + cert.Subject);
            HpaLogger.Show("  Issuer:        " + cert.Issuer);
            HpaLogger.Show("  Serial number: " + cert.SerialNumber);
            HpaLogger.Show("  Valid from:    " + cert.NotBefore.ToString("u"));
            HpaLogger.Show("  Valid to:      " + cert.NotAfter.ToString("u"));
            HpaLogger.Show("  Thumbprint:    " + cert.Thumbprint);
        }
    }
}

/*
 * Five named states; Unknown has value zero, so it is the enum's default.
 */
using System.Security.Cryptography.X509Certificates;

namespace DalreNix
{
    public enum CertChainState
    {
        Unknown,
        Invalid,
        ValidCert,
        UntrustedRoot,
        ValidCertChain
    }
}

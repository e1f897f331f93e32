namespace DalreNix
{
    /// <summary>
    /// A device certificate with its chain, as issued for one TPM-held key (DER bytes each).
    /// </summary>
    public class Vault
    {
        public byte[] DerCertificate { get; set; }
        public byte[] RootCert { get; set; }
        public byte[] IntermediateCert { get; set; }
        public byte[] DorritecSigningCert { get; set; }
        public bool UseTpmKey { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>Format string of the title shown for the certificate; {0} is the serial number.</summary>
        public string CertTemplate { get; set; }
    }
}

/*
 * Holds the state of one DSX object as public fields, grouped into source, target, verification,
 * TPM and group-signature parts, plus a completion flag read and written through get and set
 * methods. Nothing here checks or fills in the fields: array and certificate fields start null and
 * InternalArraySize starts at zero until a caller assigns them.
 */
using System;
using System.Text;
using BouncyCastle = Org.BouncyCastle;

namespace DalreNix
{
    public class DsxObject
    {
        /// <summary>
        /// readonly fixes only the reference, so any code holding the array can still overwrite the
        /// four bytes inside it.
        /// </summary>
        public readonly static Byte[] DsxVersion = { 0x01, 0x00, 0x02, 0x09 };
        /// <summary>
        /// These two counts are static but not readonly, so a change made anywhere applies to every
        /// DsxObject.
        /// </summary>
        public static int MaxEncodedDerOffsetSize = 9;
        public static int VersionFieldLength = 8;
        
        /// <summary>
        /// The constructor sets this to false, and it changes only through SetComplete; nothing in
        /// this class sets it to true on its own.
        /// </summary>
        private bool _complete;
        
        public DsxObject()
        {
            _complete = false;
        }
        
        public bool GetComplete()
        {
            return _complete;
        }
        
        public void SetComplete(bool completeFlag)
        {
            _complete = completeFlag;
        }
        
        /// <summary>
        /// These are public fields with no accessors, so any caller can replace them or set them to
        /// null at any time, and nothing here keeps them consistent with each other.
        /// </summary>
        public byte[]                               Version;
        public byte[]                               SignatureOffsetBytes;
        public Int32                                InternalArraySize;
        public byte[]                               DataLength;
        /// <summary>
        /// Mode holds the enum's default value until it is assigned, because the constructor does
        /// not set it.
        /// </summary>
        public DsxMode                              Mode;
        public byte[]                               Timestamp;
        public byte[]                               VerificationGuid;
        public byte[]                               Data;
        public byte[]                               DataHash;
        public byte[]                               DataDecryptPublicKey;
        public byte[]                               EncryptOid;
        public byte[]                               SignatureOid;
        public byte[]                               DataHashOid;

        // Source
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection
                                                    SourceCertificate2Collection;
        public System.Security.Cryptography.X509Certificates.X509Certificate2
                                                    SourceCertificate2;

        // Target
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection
                                                    TargetCertificate2Collection;
        public System.Security.Cryptography.X509Certificates.X509Certificate2
                                                    TargetCertificate2;
        public byte[]                               TargetPublicKey;
        
        // Verify
        public byte[]                               StartTimestamp;
        public byte[]                               EndTimestamp;
        public byte[]                               AlgoName;
        public byte[]                               AlgoGuid;
        public byte[]                               FieldName;
        public byte[]                               FieldGuid;
        public byte[]                               FileSignature;
        public byte[]                               SignaturePublicKey;

        // TPM Specific: Used only for TPM Based Signing
        public System.Security.Cryptography.X509Certificates.X509Certificate2
                                                    TpmCertificate2;
        
        // Group Signature: Used only for Group Signature Encoding/Decoding
        public System.Security.Cryptography.X509Certificates.X509Certificate2
                                                    GroupCert;
        public byte[]                               GroupPublicKey;
    }
}

/*
 * Defines two enumerations, tag kinds and modes, whose first member Invalid takes value zero.
 */
namespace DalreNix
{

    public enum DsxTag
    {
        /// <summary>
        /// Values run implicitly from zero, so default(DsxTag) is Invalid and File is 1; reordering
        /// members changes every value.
        /// </summary>
        Invalid,
        File,
        Version,
        Mode,
        Timestamp,
        EncryptionOid,
        SignatureOid,
        DataHashOid,
        AlgoName,
        AlgoGuid,
        FieldName,
        FieldGuid,
        Data,
        DataHash,
        DataLength,
        DataDecryptPublicKey,
        SourceCert,
        SourceCollection,
        TargetCert,
        TargetCollection,
        TargetPublicKey,
        FileSignature,
        StartTimestamp,
        EndTimestamp,
        DerSignature,
        VerificationGuid,
        Notes,
        SignatureOffset,
        SignaturePublicKey,
        TpmCert,
        GroupCert,
        GroupPublicKey
    };

    public enum DsxMode
    {
        /// <summary>
        /// Likewise default(DsxMode) is Invalid; Response is 5.
        /// </summary>
        Invalid,
        Encrypt,
        Dump,
        Decrypt,
        Request,
        Response,
    }
}

/*
 * Groups TPM, HSM and key byte arrays as public fields with no behavior; each field stays null
 * until other code assigns it.
 */
namespace DalreNix
{
    /// <summary>
    /// No member checks, copies or relates the arrays it is given.
    /// </summary>
    public class TpmCertExtData
    {
        public byte[] Tpm20EcPublic;
        public byte[] Tpm20EcPrivate;
        public byte[] Tpm20SrkPublic;
        public byte[] DorriTecUuid;
        public byte[] Tpm12SrkPublic;

        public byte[] HsmManufacturerId;
        public byte[] HsmModel;
        public byte[] HsmSerialNumber;
        public byte[] HsmHardwareVersion;
        public byte[] HsmFirmwareVersion;
        public byte[] HsmCkaIdBytes;
        public byte[] HsmSubjectCN;
        public byte[] BcEcPublic;
        public byte[] BcEcPrivate;
        public byte[] TpmWrapPublic;
        public byte[] TpmWrapPrivate;


    }
}

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;

namespace DalreNix
{
    public partial class VelneVik
    {
        /// <summary>
        /// An EC public key on the named curve from its point bytes: 04 || X || Y as GetPublicKey
        /// makes them (or compressed), or X || Y alone.
        /// </summary>
        public static ECPublicKeyParameters GetEcPublicKeyParameters(byte[] publicKey, DerObjectIdentifier curveOid, string algorithm)
        {
            X9ECParameters curve = ECNamedCurveTable.GetByOid(curveOid);
            if (publicKey.Length % 2 == 0)
            {
                publicKey = PrependByte(publicKey, 0x04);
            }
            return new ECPublicKeyParameters(algorithm, curve.Curve.DecodePoint(publicKey), curveOid);
        }
    }
}

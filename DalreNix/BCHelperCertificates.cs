/*
 * Reissues an X.509 certificate from a template with BouncyCastle. UpdateCertificateExtended reads
 * the template and the optional signing certificate, and rebuilds each to-be-signed field from
 * either the arguments or the template. It then DER-encodes that structure, signs the bytes and
 * passes them with the signature to AddSignature. GetSigningKey turns the raw private key into a
 * BouncyCastle key parameter on a curve taken from the signing certificate, and IsHex decides
 * whether the alternative-name text is read as hex or ASCII. The signing certificate, when
 * present, drives the issuer name, the authority key identifier and the EC curve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace DalreNix {
    public partial class BCHelper {
        /// <summary>
        /// Builds a certificate from a template: the given public key (04 || X || Y on the
        /// template's curve, or a DER SubjectPublicKeyInfo), subject CN and other distinguished-name
        /// pairs ("O=...,OU=..."), serial number, validity, and subject alternative name, issued by
        /// the signing certificate's subject and signed with the private key (an EC scalar or
        /// OpenSSL EC DER, or a PKCS#1 RSA DER) by the named algorithm. Empty arguments keep what
        /// the template has. Certificate type 2 is the Wi-SUN form: it never expires (99991231235959Z)
        /// and its alternative name is a hardware module name whose type is the customer sub-OID
        /// under the AlbeRo enterprise number.
        /// </summary>
        public static byte[] UpdateCertificateExtended(byte[] templateCertBytes, byte[] signingCertBytes, byte[] privateKeyBytes, byte[] updatedPublicKey, string updatedSubjectCn, byte[] updatedSerialNo, string startDate, string endDate, string subjectAltName, string signatureType, string distinguishedNamePairs, int certificateType, string wiSunCustomerSubOid) {
            var parser = new X509CertificateParser();
            X509Certificate template = parser.ReadCertificate(templateCertBytes);
            // Null or empty signing bytes mean no issuer certificate. The null then keeps the
            // template's issuer and authority key identifier, and makes GetSigningKey fall back to
            // P-256.
            X509Certificate signingCert = signingCertBytes == null || signingCertBytes.Length == 0 ? null : parser.ReadCertificate(signingCertBytes);
            TbsCertificateStructure templateTbs = template.CertificateStructure.TbsCertificate;

            // One OID string feeds the TBS signature field, the signer and the RSA check, so the
            // algorithm named in the certificate matches the one that signs it. An empty type
            // sends the template's own algorithm OID through the same parsing.
            string signatureOid = VelneVik.ParseSignatureAlgo(string.IsNullOrEmpty(signatureType) ? template.SigAlgOid : signatureType);
            var signatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(signatureOid));

            // Public key
            SubjectPublicKeyInfo publicKeyInfo = templateTbs.SubjectPublicKeyInfo;
            if (updatedPublicKey != null && updatedPublicKey.Length > 0) {
                // A leading 0x30 is a DER SEQUENCE tag, so the bytes are taken as a whole
                // SubjectPublicKeyInfo. Anything else, such as an uncompressed 04 || X || Y point,
                // becomes the key bits under the template's algorithm identifier, and so on the
                // template's curve.
                publicKeyInfo = updatedPublicKey[0] == 0x30
                    ? SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(updatedPublicKey))
                    : new SubjectPublicKeyInfo(templateTbs.SubjectPublicKeyInfo.AlgorithmID, updatedPublicKey);
            }

            // Subject: the template's names with the CN and the given pairs replaced or added
            var oids = new ArrayList(template.SubjectDN.GetOidList());
            var values = new ArrayList(template.SubjectDN.GetValueList());
            var replacements = new List<KeyValuePair<DerObjectIdentifier, string>>();
            if (!string.IsNullOrEmpty(distinguishedNamePairs)) {
                var pairs = new X509Name(distinguishedNamePairs);
                for (int i = 0; i < pairs.GetOidList().Count; i++) {
                    replacements.Add(new KeyValuePair<DerObjectIdentifier, string>((DerObjectIdentifier)pairs.GetOidList()[i], (string)pairs.GetValueList()[i]));
                }
            }
            // The CN is queued after the pairs, so it overrides a CN given among them.
            if (!string.IsNullOrEmpty(updatedSubjectCn)) {
                replacements.Add(new KeyValuePair<DerObjectIdentifier, string>(X509Name.CN, updatedSubjectCn));
            }
            foreach (var pair in replacements) {
                // IndexOf finds only the first matching attribute, and unmatched attributes are
                // appended at the end. Example: a template with CN=A,O=X, pairs "O=Y,OU=Z" and CN
                // B gives CN=B,O=Y,OU=Z.
                int at = oids.IndexOf(pair.Key);
                if (at < 0) {
                    oids.Add(pair.Key);
                    values.Add(pair.Value);
                }
                else {
                    values[at] = pair.Value;
                }
            }

            // Validity
            DateTime notBefore = string.IsNullOrEmpty(startDate) ? template.NotBefore : DateTime.Parse(startDate);
            // DateTime.Parse reads the current culture's formats. For type 2 the parsed end date
            // is overwritten just below.
            DateTime notAfter = string.IsNullOrEmpty(endDate) ? template.NotAfter : DateTime.Parse(endDate);
            if (certificateType == 2) {
                notAfter = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            }

            // Extensions: the template's, with fresh key identifiers and the new alternative name
            var extensionsGenerator = new X509ExtensionsGenerator();
            X509Extensions templateExtensions = templateTbs.Extensions;
            if (templateExtensions != null) {
                foreach (DerObjectIdentifier oid in templateExtensions.ExtensionOids) {
                    // The subject key identifier is always regenerated, because the key may have
                    // changed. The authority key identifier is replaced only when a signing
                    // certificate supplies a new one, and the alternative name only when a new one
                    // is given. Skipping them here keeps each OID added once, since the generator
                    // rejects duplicates.
                    if (oid.Equals(X509Extensions.SubjectKeyIdentifier) || (oid.Equals(X509Extensions.AuthorityKeyIdentifier) && signingCert != null)
                        || (oid.Equals(X509Extensions.SubjectAlternativeName) && !string.IsNullOrEmpty(subjectAltName))) {
                        continue;
                    }
                    X509Extension extension = templateExtensions.GetExtension(oid);
                    extensionsGenerator.AddExtension(oid, extension.IsCritical, extension.GetParsedValue());
                }
            }
            // Regenerated extensions come after the copied ones, so their position can differ from
            // the template's. The identifier is a SHA-1 hash of the final key, whether that key
            // was updated or kept.
            extensionsGenerator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, SubjectKeyIdentifier.CreateSha1KeyIdentifier(publicKeyInfo));
            if (signingCert != null) {
                extensionsGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(signingCert.CertificateStructure.SubjectPublicKeyInfo));
            }
            if (!string.IsNullOrEmpty(subjectAltName)) {
                GeneralName altName;
                if (certificateType == 2) {
                    string hwType = "1.3.6.1.4.1" + VelneVik.ALBERO_PEN + (wiSunCustomerSubOid ?? string.Empty).Trim('.');
                    // Even-length, all-hex text is decoded to bytes; any other text gives its
                    // ASCII bytes. For example, "0A1B" gives the two bytes 0x0A 0x1B, while "ABC"
                    // gives three ASCII bytes.
                    byte[] hwSerialNum = IsHex(subjectAltName) ? Hex.Decode(subjectAltName) : Encoding.ASCII.GetBytes(subjectAltName);
                    var hardwareModuleName = new DerSequence(new DerObjectIdentifier(hwType.TrimEnd('.')), new DerOctetString(hwSerialNum));
                    // The OtherName holds the hardware module name OID, followed by an explicitly
                    // tagged [0] sequence of hardware type and serial number.
                    altName = new GeneralName(GeneralName.OtherName, new DerSequence(new DerObjectIdentifier(VelneVik.ID_ON_HARDWARE_MODULE_NAME), new DerTaggedObject(true, 0, hardwareModuleName)));
                }
                else {
                    altName = new GeneralName(GeneralName.Rfc822Name, subjectAltName);
                }
                extensionsGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(altName));
            }

            var tbsGenerator = new V3TbsCertificateGenerator();
            // BigInteger(1, ...) reads the bytes as unsigned, so {0x80} becomes serial 128 rather
            // than -128.
            tbsGenerator.SetSerialNumber(new DerInteger(updatedSerialNo == null || updatedSerialNo.Length == 0 ? template.SerialNumber : new BigInteger(1, updatedSerialNo)));
            tbsGenerator.SetSignature(signatureAlgorithm);
            // With a signing certificate, its subject becomes the issuer; without one, the
            // template's issuer is kept.
            tbsGenerator.SetIssuer(signingCert != null ? signingCert.SubjectDN : template.IssuerDN);
            tbsGenerator.SetStartDate(new Time(notBefore));
            tbsGenerator.SetEndDate(new Time(notAfter));
            tbsGenerator.SetSubject(new X509Name(oids, values));
            tbsGenerator.SetSubjectPublicKeyInfo(publicKeyInfo);
            tbsGenerator.SetExtensions(extensionsGenerator.Generate());
            // The signature covers exactly these DER bytes, which are also what AddSignature
            // receives.
            byte[] tbsBytes = tbsGenerator.GenerateTbsCertificate().GetDerEncoded();

            // Signature
            ISigner signer = SignerUtilities.GetSigner(signatureOid);
            // The key format follows the signature algorithm: an RSA OID requires a PKCS#1 private
            // key, and any other OID an EC one.
            signer.Init(true, GetSigningKey(privateKeyBytes, signingCert, VelneVik.IsSignatureRsa(signatureOid)));
            signer.BlockUpdate(tbsBytes, 0, tbsBytes.Length);

            return AddSignature(tbsBytes, signer.GenerateSignature(), signatureOid);
        }

        private static bool IsHex(string text) {
            // An odd length cannot be whole bytes, so such text falls back to ASCII.
            if (text.Length % 2 != 0) {
                return false;
            }
            foreach (char c in text) {
                if (!Uri.IsHexDigit(c)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The issuer's private key: a PKCS#1 RSA DER, or an EC key (OpenSSL DER or the bare scalar)
        /// on the signing certificate's curve (P-256 without one).
        /// </summary>
        private static AsymmetricKeyParameter GetSigningKey(byte[] privateKeyBytes, X509Certificate signingCert, bool isRsa) {
            if (isRsa) {
                var rsa = RsaPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(privateKeyBytes));
                return new RsaPrivateCrtKeyParameters(rsa.Modulus, rsa.PublicExponent, rsa.PrivateExponent, rsa.Prime1, rsa.Prime2, rsa.Exponent1, rsa.Exponent2, rsa.Coefficient);
            }

            byte[] scalar = privateKeyBytes;
            // A bare scalar is at most 66 bytes (P-521), so only longer input starting with a
            // SEQUENCE tag is parsed as an OpenSSL key. The parse's other outputs are discarded.
            if (privateKeyBytes[0] == 0x30 && privateKeyBytes.Length > 66) {
                VelneVik.ParseOpensslPrivateKey(privateKeyBytes, out scalar, out _, out _);
            }
            DerObjectIdentifier curve = Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1;
            // Only a named-curve OID in the issuer's key parameters is used; an RSA issuer or
            // explicit curve parameters leave P-256.
            if (signingCert != null && signingCert.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID.Parameters is DerObjectIdentifier signingCurve) {
                curve = signingCurve;
            }
            return new ECPrivateKeyParameters("ECDSA", new BigInteger(1, scalar), curve);
        }
    }
}

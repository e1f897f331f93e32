/*
 * Each step reads files that earlier steps wrote into the same temp folder, so the calls must run
 * in this order. The program returns 0 only when the decrypted output equals the plain text byte
 * for byte, and 1 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DalreNix;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Math;

// A target key pair and certificate, a file encrypted for it, parsed, reported and decrypted.
string dir = Path.Combine(Path.GetTempPath(), "dsx-example");
// CreateDirectory does nothing when the folder already exists, and the File.Write calls below
// replace files from an earlier run, so the example can be run again.
Directory.CreateDirectory(dir);
string certFile = Path.Combine(dir, "target.cer"), keyFile = Path.Combine(dir, "target.key.der");
string plainFile = Path.Combine(dir, "plain.txt"), dsxFile = Path.Combine(dir, "plain.dsx"), outFile = Path.Combine(dir, "plain.out");

// The ECPrivateKeyStructure below reads privateKey as an unsigned big-endian scalar (BigInteger
// with sign 1) and pairs it with this certificate's public key on P-256.
BCHelper.CreateSelfSignedCertificate("CN=DSX Example Target, O=DalreNix", null, "", "", "", null, null, out byte[] certBytes, out byte[] privateKey);
File.WriteAllBytes(certFile, certBytes);
// The private key as OpenSSL writes an EC key in DER, which VelneVik.GetOpensslPrivateKey reads.
var ecKey = new ECPrivateKeyStructure(256, new BigInteger(1, privateKey), new DerBitString(new X509Certificate2(certBytes).GetPublicKey()), SecObjectIdentifiers.SecP256r1);
File.WriteAllBytes(keyFile, ecKey.GetDerEncoded());
File.WriteAllText(plainFile, "Serial numbers 1000-1999 for the Bellevue line.\n");
Console.WriteLine($"Target certificate {certFile}, key {keyFile}");

DsxHelper.Encryption("", "", certFile, plainFile, dsxFile, "SerialNumber");
Console.WriteLine($"Encrypted {plainFile} into {dsxFile} ({new FileInfo(dsxFile).Length} bytes), DSX version {DsxHelper.GetDsxVersion()}");

DsxHelper.Parse(dsxFile, out DsxObject dsx);
DsxHelper.Report(dsx);

DsxHelper.Decrypt(dsx, keyFile, dsxFile, outFile, "SerialNumber");
// SequenceEqual is true only when both arrays have the same length and equal bytes at every
// position.
bool same = File.ReadAllBytes(plainFile).SequenceEqual(File.ReadAllBytes(outFile));
Console.WriteLine($"Decrypted into {outFile}: {(same ? "the bytes match the original" : "THE BYTES DIFFER")}");
return same ? 0 : 1;

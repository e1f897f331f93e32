// Part of the Tpm2Lib stand-in (see TbsDevice.cs): the TPM 2.0 constants and structures the
// callers use, with their TPM wire forms (big-endian, sized buffers with a 2-byte size).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Tpm2Lib
{
    public enum TpmAlgId : ushort
    {
        /// <summary>
        /// Only the algorithms used here are defined. Tpm2Lib's TpmAlgId names many more, such as
        /// SHA-384 and the symmetric-cipher object type.
        /// </summary>
        None = 0x0000, Rsa = 0x0001, Sha1 = 0x0004, Hmac = 0x0005, Aes = 0x0006, Keyedhash = 0x0008,
        Xor = 0x000A, Sha256 = 0x000B, Null = 0x0010, Rsassa = 0x0014, Rsaes = 0x0015, Oaep = 0x0017,
        Ecdsa = 0x0018, Ecc = 0x0023, Cfb = 0x0043
    }

    /// <summary>
    /// Only NIST P-256 is defined in this stub. Tpm2Lib's EccCurve also lists the other TPM curves.
    /// </summary>
    public enum EccCurve : ushort { None = 0x0000, NistP256 = 0x0003 }

    [Flags]
    public enum ObjectAttr : uint
    {
        FixedTPM = 0x2, StClear = 0x4, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40,
        AdminWithPolicy = 0x80, NoDA = 0x400, EncryptedDuplication = 0x800, Restricted = 0x10000,
        Decrypt = 0x20000, Sign = 0x40000
    }

    /// <summary>Handle types: the top byte of a handle.</summary>
    public enum Ht : byte { Transient = 0x80, Persistent = 0x81 }

    public enum TpmRh : uint { Owner = 0x40000001, Null = 0x40000007, Pw = 0x40000009, Endorsement = 0x4000000B, Platform = 0x4000000C }

    public enum TpmCc : uint
    {
        Create = 0x153, Load = 0x157, RsaDecrypt = 0x159, Sign = 0x15D, Unseal = 0x15E, FlushContext = 0x165,
        LoadExternal = 0x167, ReadPublic = 0x173, RsaEncrypt = 0x174, VerifySignature = 0x177, GetRandom = 0x17B
    }

    /// <summary>Response codes; format-one codes without their handle, session or parameter number.</summary>
    public enum TpmRc : uint
    {
        Success = 0x000, Initialize = 0x100, Failure = 0x101, AuthMissing = 0x125, ObjectMemory = 0x902, Retry = 0x922,
        Asymmetric = 0x081, Attributes = 0x082, Hash = 0x083, Value = 0x084, Hierarchy = 0x085, KeySize = 0x087,
        Handle = 0x08B, AuthFail = 0x08E, Scheme = 0x092, Size = 0x095, Symmetric = 0x096, Tag = 0x097,
        Selector = 0x098, Insufficient = 0x09A, Signature = 0x09B, Key = 0x09C, Integrity = 0x09F, Ticket = 0x0A0,
        BadAuth = 0x0A2, Curve = 0x0A6, EccPoint = 0x0A7
    }

    [Flags]
    public enum Behavior { Default = 0, Passthrough = 1, Strict = 2 }

    public enum Auth { Pw }

    /// <summary>Reads and writes the TPM wire form.</summary>
    internal class TpmBuffer
    {
        private readonly List<byte> _out = new List<byte>();
        private readonly byte[] _in;
        public int Pos;

        public TpmBuffer() { }
        public TpmBuffer(byte[] data, int pos = 0) { _in = data; Pos = pos; }

        public byte[] ToArray() => _out.ToArray();
        public int Length => _out.Count;
        public void SetU32(int at, uint v) { for (int i = 0; i < 4; i++) _out[at + i] = (byte)(v >> (24 - 8 * i)); }

        public void U8(byte v) => _out.Add(v);
        public void U16(ushort v) { _out.Add((byte)(v >> 8)); _out.Add((byte)v); }
        public void U32(uint v) { U16((ushort)(v >> 16)); U16((ushort)v); }
        public void Bytes(byte[] v) => _out.AddRange(v ?? new byte[0]);
        public void B2(byte[] v) { U16((ushort)(v?.Length ?? 0)); Bytes(v); }

        /// <summary>Writes a structure behind a 2-byte size.</summary>
        public void Sized(TpmStructure s)
        {
            byte[] b = s == null ? new byte[0] : s.GetTpmRepresentation();
            B2(b);
        }

        public byte RU8()
        {
            if (Pos >= _in.Length) throw new Exception("TPM data ends early");
            return _in[Pos++];
        }
        public ushort RU16() => (ushort)(RU8() << 8 | RU8());
        public uint RU32() => (uint)RU16() << 16 | RU16();
        public byte[] RBytes(int n)
        {
            if (Pos + n > _in.Length) throw new Exception("TPM data ends early");
            var b = new byte[n];
            Array.Copy(_in, Pos, b, 0, n);
            Pos += n;
            return b;
        }
        public byte[] R2B() => RBytes(RU16());
    }

    /// <summary>A structure with a TPM wire form.</summary>
    public abstract class TpmStructure
    {
        internal abstract void ToTpm(TpmBuffer b);
        internal abstract void FromTpm(TpmBuffer b);

        public byte[] GetTpmRepresentation()
        {
            var b = new TpmBuffer();
            ToTpm(b);
            return b.ToArray();
        }

        /// <summary>The TPM form behind a 2-byte big-endian size.</summary>
        public byte[] GetTpm2BRepresentation()
        {
            var b = new TpmBuffer();
            b.Sized(this);
            return b.ToArray();
        }
    }

    public static class Marshaller
    {
        public static T FromTpmRepresentation<T>(byte[] data) where T : TpmStructure, new()
        {
            var t = new T();
            t.FromTpm(new TpmBuffer(data));
            return t;
        }
    }

    public class TpmHandle
    {
        public uint handle;

        /// <summary>The object's name, as the TPM returned it when the object was loaded.</summary>
        public byte[] Name { get; internal set; } = new byte[0];

        /// <summary>The password its commands carry (empty unless the object has one).</summary>
        internal byte[] Auth { get; set; } = new byte[0];

        public TpmHandle(uint h) { handle = h; }
        public TpmHandle(Ht type, uint offset) { handle = (uint)type << 24 | offset; }

        public static TpmHandle Persistent(uint offset) => new TpmHandle(Ht.Persistent, offset);

        public static implicit operator TpmHandle(TpmRh rh) => new TpmHandle((uint)rh);
    }

    // Union members: what a structure of each selector may hold.
    public interface IPublicParmsUnion { }
    public interface IPublicIdUnion { }
    public interface IAsymSchemeUnion { }
    public interface ISigSchemeUnion { }
    public interface ISignatureUnion { }

    /// <summary>A scheme: its algorithm and, unless it is null, its hash.</summary>
    public class SchemeBase : TpmStructure, IAsymSchemeUnion, ISigSchemeUnion
    {
        public TpmAlgId scheme;
        public TpmAlgId hashAlg;

        internal SchemeBase(TpmAlgId scheme, TpmAlgId hashAlg) { this.scheme = scheme; this.hashAlg = hashAlg; }

        private bool HasHash => scheme != TpmAlgId.Null && scheme != TpmAlgId.Rsaes;

        internal override void ToTpm(TpmBuffer b)
        {
            b.U16((ushort)scheme);
            if (HasHash) b.U16((ushort)hashAlg);
        }

        internal override void FromTpm(TpmBuffer b)
        {
            scheme = (TpmAlgId)b.RU16();
            hashAlg = HasHash ? (TpmAlgId)b.RU16() : TpmAlgId.Null;
        }

        internal static SchemeBase Read(TpmBuffer b)
        {
            var s = new SchemeBase(TpmAlgId.Null, TpmAlgId.Null);
            s.FromTpm(b);
            return s;
        }
    }

    public class SigSchemeEcdsa : SchemeBase { public SigSchemeEcdsa(TpmAlgId hashAlg) : base(TpmAlgId.Ecdsa, hashAlg) { } }
    public class SchemeOaep : SchemeBase { public SchemeOaep(TpmAlgId hashAlg) : base(TpmAlgId.Oaep, hashAlg) { } }
    public class SchemeRsassa : SchemeBase { public SchemeRsassa(TpmAlgId hashAlg) : base(TpmAlgId.Rsassa, hashAlg) { } }
    public class NullAsymScheme : SchemeBase { public NullAsymScheme() : base(TpmAlgId.Null, TpmAlgId.Null) { } }
    public class NullSigScheme : SchemeBase { public NullSigScheme() : base(TpmAlgId.Null, TpmAlgId.Null) { } }
    public class NullKdfScheme : SchemeBase { public NullKdfScheme() : base(TpmAlgId.Null, TpmAlgId.Null) { } }
    public class NullSchemeKeyedhash : SchemeBase { public NullSchemeKeyedhash() : base(TpmAlgId.Null, TpmAlgId.Null) { } }

    /// <summary>TPMT_SYM_DEF_OBJECT; the default is the null algorithm.</summary>
    public class SymDefObject : TpmStructure
    {
        public TpmAlgId Algorithm = TpmAlgId.Null;
        public ushort KeyBits;
        public TpmAlgId Mode = TpmAlgId.Null;

        internal override void ToTpm(TpmBuffer b)
        {
            b.U16((ushort)Algorithm);
            if (Algorithm == TpmAlgId.Null) return;
            b.U16(KeyBits);
            b.U16((ushort)Mode);
        }

        internal override void FromTpm(TpmBuffer b)
        {
            Algorithm = (TpmAlgId)b.RU16();
            if (Algorithm == TpmAlgId.Null) return;
            KeyBits = b.RU16();
            Mode = (TpmAlgId)b.RU16();
        }
    }

    public class EccParms : TpmStructure, IPublicParmsUnion
    {
        public SymDefObject symmetric = new SymDefObject();
        public SchemeBase scheme = new NullAsymScheme();
        public EccCurve curveID;
        public SchemeBase kdf = new NullKdfScheme();

        public EccParms() { }
        public EccParms(SymDefObject symmetric, SchemeBase scheme, EccCurve curveID, SchemeBase kdf)
        {
            this.symmetric = symmetric; this.scheme = scheme; this.curveID = curveID; this.kdf = kdf;
        }

        internal override void ToTpm(TpmBuffer b) { symmetric.ToTpm(b); scheme.ToTpm(b); b.U16((ushort)curveID); kdf.ToTpm(b); }
        internal override void FromTpm(TpmBuffer b) { symmetric.FromTpm(b); scheme = SchemeBase.Read(b); curveID = (EccCurve)b.RU16(); kdf = SchemeBase.Read(b); }
    }

    public class RsaParms : TpmStructure, IPublicParmsUnion
    {
        public SymDefObject symmetric = new SymDefObject();
        public SchemeBase scheme = new NullAsymScheme();
        public ushort keyBits;
        public uint exponent;

        public RsaParms() { }
        public RsaParms(SymDefObject symmetric, SchemeBase scheme, ushort keyBits, uint exponent)
        {
            this.symmetric = symmetric; this.scheme = scheme; this.keyBits = keyBits; this.exponent = exponent;
        }

        internal override void ToTpm(TpmBuffer b) { symmetric.ToTpm(b); scheme.ToTpm(b); b.U16(keyBits); b.U32(exponent); }
        internal override void FromTpm(TpmBuffer b) { symmetric.FromTpm(b); scheme = SchemeBase.Read(b); keyBits = b.RU16(); exponent = b.RU32(); }
    }

    public class KeyedhashParms : TpmStructure, IPublicParmsUnion
    {
        public SchemeBase scheme = new NullSchemeKeyedhash();

        public KeyedhashParms() { }
        public KeyedhashParms(SchemeBase scheme) { this.scheme = scheme; }

        internal override void ToTpm(TpmBuffer b) => scheme.ToTpm(b);
        internal override void FromTpm(TpmBuffer b) => scheme = SchemeBase.Read(b);
    }

    /// <summary>A sized buffer whose TPM form is its 2-byte size and bytes.</summary>
    public abstract class SizedBuffer : TpmStructure
    {
        public byte[] buffer = new byte[0];

        internal override void ToTpm(TpmBuffer b) => b.B2(buffer);
        internal override void FromTpm(TpmBuffer b) => buffer = b.R2B();
    }

    public class Tpm2bPublicKeyRsa : SizedBuffer, IPublicIdUnion { }

    public class Tpm2bDigestKeyedhash : SizedBuffer, IPublicIdUnion { }

    /// <summary>TPM2B_PRIVATE: the key blob the TPM wraps under the parent.</summary>
    public class TpmPrivate : SizedBuffer { }

    public class EccPoint : TpmStructure, IPublicIdUnion
    {
        public byte[] x = new byte[0];
        public byte[] y = new byte[0];

        internal override void ToTpm(TpmBuffer b) { b.B2(x); b.B2(y); }
        internal override void FromTpm(TpmBuffer b) { x = b.R2B(); y = b.R2B(); }
    }

    /// <summary>TPMT_PUBLIC. Its type follows from the parameters.</summary>
    public class TpmPublic : TpmStructure
    {
        public TpmAlgId nameAlg;
        public ObjectAttr objectAttributes;
        public byte[] authPolicy = new byte[0];
        public IPublicParmsUnion parameters;
        public IPublicIdUnion unique;

        public TpmPublic() { }
        public TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy, IPublicParmsUnion parameters, IPublicIdUnion unique)
        {
            this.nameAlg = nameAlg; this.objectAttributes = objectAttributes; this.authPolicy = authPolicy ?? new byte[0];
            this.parameters = parameters; this.unique = unique;
        }

        /// <summary>
        /// Any parameters other than RsaParms or EccParms, null included, give Keyedhash in this
        /// stub. Tpm2Lib also has symmetric-cipher parameters with their own type.
        /// </summary>
        public TpmAlgId type => parameters is RsaParms ? TpmAlgId.Rsa : parameters is EccParms ? TpmAlgId.Ecc : TpmAlgId.Keyedhash;

        internal override void ToTpm(TpmBuffer b)
        {
            b.U16((ushort)type);
            b.U16((ushort)nameAlg);
            b.U32((uint)objectAttributes);
            b.B2(authPolicy);
            ((TpmStructure)parameters).ToTpm(b);
            ((TpmStructure)unique).ToTpm(b);
        }

        internal override void FromTpm(TpmBuffer b)
        {
            var t = (TpmAlgId)b.RU16();
            nameAlg = (TpmAlgId)b.RU16();
            objectAttributes = (ObjectAttr)b.RU32();
            authPolicy = b.R2B();
            TpmStructure p, u;
            switch (t)
            {
                case TpmAlgId.Rsa: p = new RsaParms(); u = new Tpm2bPublicKeyRsa(); break;
                case TpmAlgId.Ecc: p = new EccParms(); u = new EccPoint(); break;
                case TpmAlgId.Keyedhash: p = new KeyedhashParms(); u = new Tpm2bDigestKeyedhash(); break;
                // A symmetric-cipher public area, which Tpm2Lib can read, throws
                // NotSupportedException in this stub, as does any other type not listed above.
                default: throw new NotSupportedException($"Public area of type {t}");
            }
            p.FromTpm(b);
            u.FromTpm(b);
            parameters = (IPublicParmsUnion)p;
            unique = (IPublicIdUnion)u;
        }

        public static explicit operator byte[](TpmPublic p) => p.GetTpmRepresentation();

        public override string ToString() =>
            $"TpmPublic {type}, name alg {nameAlg}, attributes {objectAttributes}: {BitConverter.ToString(GetTpmRepresentation())}";
    }

    /// <summary>TPM2B_PUBLIC: a public area behind its size.</summary>
    public class Tpm2bPublic : TpmStructure
    {
        public TpmPublic publicArea = new TpmPublic();

        internal override void ToTpm(TpmBuffer b) => b.Sized(publicArea);
        internal override void FromTpm(TpmBuffer b) { b.RU16(); publicArea.FromTpm(b); }
    }

    /// <summary>TPMS_SENSITIVE_CREATE.</summary>
    public class SensitiveCreate : TpmStructure
    {
        public byte[] userAuth = new byte[0];
        public byte[] data = new byte[0];

        public SensitiveCreate() { }
        public SensitiveCreate(byte[] userAuth, byte[] data) { this.userAuth = userAuth ?? new byte[0]; this.data = data ?? new byte[0]; }

        internal override void ToTpm(TpmBuffer b) { b.B2(userAuth); b.B2(data); }
        internal override void FromTpm(TpmBuffer b) { userAuth = b.R2B(); data = b.R2B(); }
    }

    public class PcrSelection
    {
        public TpmAlgId hash;
        public byte[] pcrSelect = new byte[0];
    }

    /// <summary>TPMS_CREATION_DATA, kept in its TPM form.</summary>
    public class CreationData
    {
        public byte[] Data;
    }

    public class TkCreation
    {
        public TpmRh hierarchy;
        public byte[] digest;
    }

    public class TkHashcheck
    {
        public TpmRh hierarchy;
        public byte[] digest;

        public TkHashcheck(TpmRh hierarchy, byte[] digest) { this.hierarchy = hierarchy; this.digest = digest ?? new byte[0]; }
    }

    public class SignatureEcc : TpmStructure, ISignatureUnion
    {
        public TpmAlgId hash;
        public byte[] signatureR = new byte[0];
        public byte[] signatureS = new byte[0];

        internal override void ToTpm(TpmBuffer b) { b.U16((ushort)hash); b.B2(signatureR); b.B2(signatureS); }
        internal override void FromTpm(TpmBuffer b) { hash = (TpmAlgId)b.RU16(); signatureR = b.R2B(); signatureS = b.R2B(); }
    }

    /// <summary>TPMT_SIGNATURE; ECDSA signatures only.</summary>
    public class Signature
    {
        public ISignatureUnion signature;

        public TpmAlgId sigAlg => signature is SignatureEcc ? TpmAlgId.Ecdsa : TpmAlgId.Null;
    }

    public class AuthValue
    {
        public byte[] AuthVal = new byte[0];
    }

    public class TpmHash
    {
        public TpmAlgId HashAlg;
        public byte[] HashData;

        public static TpmHash FromData(TpmAlgId alg, byte[] data)
        {
            // This stub hashes only with SHA-1 and SHA-256 and throws NotSupportedException for
            // any other algorithm. Tpm2Lib's TpmHash also computes SHA-384 and SHA-512.
            HashAlgorithm h = alg == TpmAlgId.Sha1 ? (HashAlgorithm)SHA1.Create() : alg == TpmAlgId.Sha256 ? SHA256.Create() : throw new NotSupportedException($"Hash {alg}");
            return new TpmHash { HashAlg = alg, HashData = h.ComputeHash(data) };
        }
    }

    public static class Globs
    {
        public static byte[] GetRandomBytes(int count)
        {
            var b = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
    }
}

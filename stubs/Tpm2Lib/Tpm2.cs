// Part of the Tpm2Lib stand-in (see TbsDevice.cs): the TPM 2.0 commands the callers send.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tpm2Lib
{
    public class TpmBehavior
    {
        /// <summary>When set, only commands sent through tpm[Auth.Pw] carry an authorization session.</summary>
        public bool Strict;
    }

    /// <summary>
    /// Sends TPM 2.0 commands. Handles that need authorization get a password session with an
    /// empty password: always, or in strict mode only for the command sent through this[Auth.Pw].
    /// A TPM error throws, unless _ExpectError named it for this command.
    /// </summary>
    public class Tpm2 : IDisposable
    {
        private const ushort NoSessions = 0x8001, Sessions = 0x8002, HashcheckTag = 0x8024;

        private readonly TbsDevice _device;
        private bool _passwordNext;
        private TpmRc? _expected;

        public TpmBehavior _Behavior { get; } = new TpmBehavior();

        /// <summary>The passwords of the objects created in this process, by object name.</summary>
        private static readonly Dictionary<string, byte[]> CreatedAuth = new Dictionary<string, byte[]>();

        /// <summary>An object's name: its name algorithm and the hash of its public area.</summary>
        private static byte[] NameOf(TpmPublic pub)
        {
            byte[] alg = { (byte)((ushort)pub.nameAlg >> 8), (byte)pub.nameAlg };
            return alg.Concat(TpmHash.FromData(pub.nameAlg, pub.GetTpmRepresentation()).HashData).ToArray();
        }

        /// <param name="behavior">Not used: strict authorization starts off whatever is passed here,
        /// as the callers expect (they switch _Behavior.Strict on and off around the commands that
        /// must carry tpm[Auth.Pw]).</param>
        public Tpm2(TbsDevice device, Behavior behavior = Behavior.Default)
        {
            _device = device;
        }

        public Tpm2 this[Auth auth] { get { _passwordNext = true; return this; } }

        public Tpm2 _ExpectError(TpmRc rc) { _expected = rc; return this; }

        public void Dispose() => _device.Close();

        /// <summary>
        /// Sends one command. Returns the response handles and a reader at the response parameters,
        /// or null when the TPM answered the expected error.
        /// </summary>
        private TpmBuffer Run(TpmCc cc, TpmHandle[] handles, int authHandles, Action<TpmBuffer> parameters, int responseHandles, out uint[] outHandles)
        {
            bool session = authHandles > 0 && (!_Behavior.Strict || _passwordNext);
            TpmRc? expected = _expected;
            _passwordNext = false;
            _expected = null;

            var cmd = new TpmBuffer();
            cmd.U16(session ? Sessions : NoSessions);
            cmd.U32(0);
            cmd.U32((uint)cc);
            foreach (TpmHandle h in handles) cmd.U32(h.handle);
            if (session)
            {
                cmd.U32((uint)handles.Take(authHandles).Sum(h => 9 + h.Auth.Length));
                for (int i = 0; i < authHandles; i++)
                {
                    cmd.U32((uint)TpmRh.Pw);
                    cmd.B2(null);               // nonce
                    cmd.U8(0);                  // session attributes
                    cmd.B2(handles[i].Auth);    // the password
                }
            }
            parameters?.Invoke(cmd);
            cmd.SetU32(2, (uint)cmd.Length);

            TpmBuffer resp;
            ushort tag;
            uint rc;
            int tries = 0;
            do
            {
                resp = new TpmBuffer(_device.DispatchCommand(cmd.ToArray()));
                tag = resp.RU16();
                resp.RU32();
                rc = resp.RU32();
            } while (rc == (uint)TpmRc.Retry && ++tries < 10);
            outHandles = new uint[responseHandles];
            if (rc != 0)
            {
                var code = (TpmRc)((rc & 0x80) != 0 ? rc & 0xBF : rc);
                if (expected.HasValue && expected.Value == code)
                    return null;
                throw new Exception($"TPM error {code} (0x{rc:X}) in {cc}");
            }
            if (expected.HasValue)
                throw new Exception($"{cc} succeeded where TPM error {expected.Value} was expected");
            for (int i = 0; i < responseHandles; i++) outHandles[i] = resp.RU32();
            if (tag == Sessions) resp.RU32();   // parameter size
            return resp;
        }

        private TpmBuffer Run(TpmCc cc, TpmHandle[] handles, int authHandles, Action<TpmBuffer> parameters)
            => Run(cc, handles, authHandles, parameters, 0, out _);

        public TpmPublic ReadPublic(TpmHandle objectHandle, out byte[] name, out byte[] qualifiedName)
        {
            var r = Run(TpmCc.ReadPublic, new[] { objectHandle }, 0, null);
            name = qualifiedName = null;
            if (r == null) return null;
            var pub = new Tpm2bPublic();
            pub.FromTpm(r);
            name = r.R2B();
            qualifiedName = r.R2B();
            return pub.publicArea;
        }

        public TpmPrivate Create(TpmHandle parentHandle, SensitiveCreate inSensitive, TpmPublic inPublic, byte[] outsideInfo, PcrSelection[] creationPCR,
            out TpmPublic outPublic, out CreationData creationData, out byte[] creationHash, out TkCreation creationTicket)
        {
            var r = Run(TpmCc.Create, new[] { parentHandle }, 1, b =>
            {
                b.Sized(inSensitive);
                b.Sized(inPublic);
                b.B2(outsideInfo);
                b.U32((uint)(creationPCR?.Length ?? 0));
                foreach (var s in creationPCR ?? new PcrSelection[0])
                {
                    b.U16((ushort)s.hash);
                    b.U8((byte)s.pcrSelect.Length);
                    b.Bytes(s.pcrSelect);
                }
            });
            outPublic = null; creationData = null; creationHash = null; creationTicket = null;
            if (r == null) return null;
            var priv = new TpmPrivate();
            priv.FromTpm(r);
            var pub = new Tpm2bPublic();
            pub.FromTpm(r);
            outPublic = pub.publicArea;
            if (inSensitive.userAuth.Length > 0)
                lock (CreatedAuth)
                    CreatedAuth[BitConverter.ToString(NameOf(outPublic))] = inSensitive.userAuth;
            creationData = new CreationData { Data = r.R2B() };
            creationHash = r.R2B();
            r.RU16();
            creationTicket = new TkCreation { hierarchy = (TpmRh)r.RU32(), digest = r.R2B() };
            return priv;
        }

        /// <summary>
        /// The loaded object's handle. It carries the object's password when this process created
        /// the object with one, so that commands on it are authorized automatically.
        /// </summary>
        private TpmHandle LoadedHandle(TpmBuffer r, uint[] handles)
        {
            if (r == null) return null;
            var loaded = new TpmHandle(handles[0]) { Name = r.R2B() };
            lock (CreatedAuth)
                loaded.Auth = CreatedAuth.TryGetValue(BitConverter.ToString(loaded.Name), out byte[] auth) ? auth : new byte[0];
            return loaded;
        }

        public TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic)
        {
            var r = Run(TpmCc.Load, new[] { parentHandle }, 1, b => { inPrivate.ToTpm(b); b.Sized(inPublic); }, 1, out uint[] h);
            return LoadedHandle(r, h);
        }

        /// <param name="inPrivate">The TPMT_SENSITIVE of the key, or null to load its public part only.</param>
        public TpmHandle LoadExternal(byte[] inPrivate, TpmPublic inPublic, TpmHandle hierarchy)
        {
            var r = Run(TpmCc.LoadExternal, new TpmHandle[0], 0, b => { b.B2(inPrivate); b.Sized(inPublic); b.U32(hierarchy.handle); }, 1, out uint[] h);
            return LoadedHandle(r, h);
        }

        public ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, ISigSchemeUnion inScheme, TkHashcheck validation)
        {
            var r = Run(TpmCc.Sign, new[] { keyHandle }, 1, b =>
            {
                b.B2(digest);
                ((TpmStructure)inScheme).ToTpm(b);
                b.U16(HashcheckTag);
                b.U32((uint)validation.hierarchy);
                b.B2(validation.digest);
            });
            return r == null ? null : ReadSignature(r);
        }

        private static ISignatureUnion ReadSignature(TpmBuffer r)
        {
            var alg = (TpmAlgId)r.RU16();
            if (alg != TpmAlgId.Ecdsa)
                throw new NotSupportedException($"Signature algorithm {alg}");
            var sig = new SignatureEcc();
            sig.FromTpm(r);
            return sig;
        }

        public void VerifySignature(TpmHandle keyHandle, byte[] digest, ISignatureUnion signature)
        {
            Run(TpmCc.VerifySignature, new[] { keyHandle }, 0, b =>
            {
                b.B2(digest);
                b.U16((ushort)TpmAlgId.Ecdsa);
                ((TpmStructure)signature).ToTpm(b);
            });
        }

        public void FlushContext(TpmHandle flushHandle)
        {
            Run(TpmCc.FlushContext, new TpmHandle[0], 0, b => b.U32(flushHandle.handle));
        }

        private byte[] Rsa(TpmCc cc, TpmHandle keyHandle, int authHandles, byte[] data, IAsymSchemeUnion scheme, byte[] label)
        {
            var r = Run(cc, new[] { keyHandle }, authHandles, b =>
            {
                b.B2(data);
                ((TpmStructure)scheme).ToTpm(b);
                // The label is a NUL-terminated string; the TPM adds the terminator when it is absent.
                b.B2(label);
            });
            return r?.R2B();
        }

        public byte[] RsaEncrypt(TpmHandle keyHandle, byte[] message, IAsymSchemeUnion inScheme, byte[] label)
            => Rsa(TpmCc.RsaEncrypt, keyHandle, 0, message, inScheme, label);

        public byte[] RsaDecrypt(TpmHandle keyHandle, byte[] cipherText, IAsymSchemeUnion inScheme, byte[] label)
            => Rsa(TpmCc.RsaDecrypt, keyHandle, 1, cipherText, inScheme, label);

        /// <summary>Asks the TPM as often as it takes: each answer holds at most a digest's worth.</summary>
        public byte[] GetRandom(ushort bytesRequested)
        {
            var result = new byte[bytesRequested];
            int have = 0;
            while (have < bytesRequested)
            {
                var r = Run(TpmCc.GetRandom, new TpmHandle[0], 0, b => b.U16((ushort)(bytesRequested - have)));
                if (r == null) return null;
                byte[] part = r.R2B();
                if (part.Length == 0) throw new Exception("TPM returned no random bytes");
                Array.Copy(part, 0, result, have, part.Length);
                have += part.Length;
            }
            return result;
        }

        public byte[] Unseal(TpmHandle itemHandle) => Run(TpmCc.Unseal, new[] { itemHandle }, 1, null)?.R2B();
    }
}

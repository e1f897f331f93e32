#!/usr/bin/env python3
# Part of the TPM 1.2 stand-in: takes ownership of a fresh swtpm TPM 1.2 with the TCG well-known
# secret (20 zero bytes) as both the owner and the SRK secret. (swtpm_setup's --owner-well-known
# sets SHA-1 of those bytes instead.) TPM_TakeOwnership with the secrets encrypted to the
# endorsement key by RSA-OAEP (SHA-1, MGF1, label "TCPA"), authorized through an OIAP session.
# Usage: tpm12_owner.py PORT
import hashlib
import hmac
import os
import socket
import struct
import sys

WELL_KNOWN = b"\0" * 20


def transact(port, tag, ordinal, body):
    with socket.create_connection(("127.0.0.1", port)) as s:
        s.sendall(struct.pack(">HII", tag, 10 + len(body), ordinal) + body)
        reply = b""
        while len(reply) < 10 or len(reply) < struct.unpack(">I", reply[2:6])[0]:
            part = s.recv(4096)
            if not part:
                break
            reply += part
    rc = struct.unpack(">I", reply[6:10])[0]
    if rc != 0:
        sys.exit("tpm12_owner: TPM ordinal 0x%x failed with 0x%x" % (ordinal, rc))
    return reply


def mgf1(seed, length):
    out = b""
    for counter in range((length + 19) // 20):
        out += hashlib.sha1(seed + struct.pack(">I", counter)).digest()
    return out[:length]


def oaep_encrypt(n, e, message, label=b"TCPA"):
    k = (n.bit_length() + 7) // 8
    db = hashlib.sha1(label).digest() + b"\0" * (k - len(message) - 42) + b"\x01" + message
    seed = os.urandom(20)
    masked_db = bytes(a ^ b for a, b in zip(db, mgf1(seed, k - 21)))
    masked_seed = bytes(a ^ b for a, b in zip(seed, mgf1(masked_db, 20)))
    return pow(int.from_bytes(b"\0" + masked_seed + masked_db, "big"), e, n).to_bytes(k, "big")


def main():
    port = int(sys.argv[1])
    # TPM_ReadPubek: TPM_PUBKEY = key parms (algorithm, schemes, parm size, RSA parms) + key
    pubek = transact(port, 0xC1, 0x7C, os.urandom(20))[10:]
    parm_size = struct.unpack(">I", pubek[8:12])[0]
    exp_size = struct.unpack(">I", pubek[20:24])[0]
    e = int.from_bytes(pubek[24:24 + exp_size], "big") if exp_size else 65537
    at = 12 + parm_size
    key_len = struct.unpack(">I", pubek[at:at + 4])[0]
    n = int.from_bytes(pubek[at + 4:at + 4 + key_len], "big")

    owner, srk = oaep_encrypt(n, e, WELL_KNOWN), oaep_encrypt(n, e, WELL_KNOWN)
    # TPM_KEY for the SRK: storage key, RSA 2048 with OAEP, authorization always
    srk_params = struct.pack(">BBBBHIB", 1, 1, 0, 0, 0x0011, 0, 1)
    srk_params += struct.pack(">IHHI", 1, 3, 1, 12) + struct.pack(">III", 2048, 2, 0)
    srk_params += struct.pack(">III", 0, 0, 0)
    params = struct.pack(">HI", 5, len(owner)) + owner + struct.pack(">I", len(srk)) + srk + srk_params

    oiap = transact(port, 0xC1, 0x0A, b"")
    handle, nonce_even = oiap[10:14], oiap[14:34]
    nonce_odd = os.urandom(20)
    digest = hashlib.sha1(struct.pack(">I", 0x0D) + params).digest()
    auth = hmac.new(WELL_KNOWN, digest + nonce_even + nonce_odd + b"\0", hashlib.sha1).digest()
    transact(port, 0xC2, 0x0D, params + handle + nonce_odd + b"\0" + auth)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
# Stand-in for the FPGA application (the afpwrapper service that Ready talks to on 127.0.0.1:32000).
# Usage: fpga_app.py PORT READYFILE NAME...
# One request a connection, answered in the reply format that Ready parses:
#   ready NAME                      -> <error> 0 </error> for a known NAME, <error> 1 </error> otherwise
#   info NAME                       -> a line naming NAME and the last firmware path handed over by put
#   put FILE                        -> reads the firmware path written in FILE and keeps it
#   eewrite NAME OFFSET COUNT b...  -> stores the bytes in NAME's emulated EEPROM
#   eeread NAME OFFSET COUNT        -> <error> 0 </error><bytes>v v ...</bytes>
# The EEPROMs live in memory; unwritten bytes read as 255, as an erased EEPROM does.
import socket
import sys

OK, FAIL = "<error> 0 </error>", "<error> 1 </error>"


def answer(words, names, state):
    cmd, args = words[0], words[1:]
    if cmd == "put" and len(args) == 1:
        with open(args[0]) as f:
            state["firmware"] = f.read()
        return OK
    if not args or args[0] not in names:
        return FAIL
    name = args[0]
    if cmd == "ready":
        return OK
    if cmd == "info":
        return "fpga {} firmware {}".format(name, state["firmware"] or "none")
    eeprom = state["eeprom"].setdefault(name, {})
    offset, count = int(args[1]), int(args[2])
    if cmd == "eewrite":
        values = [int(v) for v in args[3:]]
        if len(values) != count or any(v < 0 or v > 255 for v in values):
            return FAIL
        for i, v in enumerate(values):
            eeprom[offset + i] = v
        return OK
    if cmd == "eeread":
        return OK + "<bytes>" + " ".join(str(eeprom.get(offset + i, 255)) for i in range(count)) + "</bytes>"
    return FAIL


def main():
    port, ready_file, names = int(sys.argv[1]), sys.argv[2], set(sys.argv[3:])
    state = {"firmware": "", "eeprom": {}}
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(8)
    open(ready_file, "w").close()
    while True:
        conn, _ = server.accept()
        with conn:
            words = conn.recv(4096).decode("ascii", "replace").split()
            if not words:
                continue
            try:
                reply = answer(words, names, state)
            except (ValueError, IndexError, OSError):
                reply = FAIL
            conn.sendall(reply.encode("ascii"))


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Plays the browser's part: starts the helper, sends each JSON line of stdin as one native
messaging message (4-byte length in native byte order, then the UTF-8 JSON) and prints each
reply and each unsolicited event as it arrives. When stdin ends, the helper's stdin is closed,
as the browser does, and the script ends with the helper.

    echo '{"action":"ping"}' | python3 examples/send.py [path/to/SecureSessionHelper]
"""
import os, select, struct, subprocess, sys, threading

here = os.path.dirname(os.path.abspath(__file__))
helper = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "..", "src", "bin", "Debug", "net48", "SecureSessionHelper")
proc = subprocess.Popen([helper], stdin=subprocess.PIPE, stdout=subprocess.PIPE)


def read_exactly(n):
    data = b""
    while len(data) < n:
        chunk = os.read(proc.stdout.fileno(), n - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def print_messages():
    # The windows that the helper starts may keep its stdout open, so the end of the stream is
    # not awaited: reading stops once the helper has exited and nothing more is waiting.
    while True:
        if not select.select([proc.stdout], [], [], 0.2)[0]:
            if proc.poll() is not None:
                return
            continue
        header = read_exactly(4)
        body = header and read_exactly(struct.unpack("=i", header)[0])
        if body is None:
            return
        print(body.decode("utf-8"), flush=True)


reader = threading.Thread(target=print_messages)
reader.start()
for line in sys.stdin:
    if line.strip():
        data = line.strip().encode("utf-8")
        proc.stdin.write(struct.pack("=I", len(data)) + data)
        proc.stdin.flush()
proc.stdin.close()
proc.wait()
reader.join()

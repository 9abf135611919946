#!/usr/bin/env python3
# Stand-in for the Linux agent daemon's capture sockets of one relay session, for running the session
# host by hand: listens on
# /run/zenrotec-agent/capture/ZenroTec.Agent.Capture[.Input].<id>.sock (or --dir), answers the helper's
# "hello" with "ready", prints each capture-protocol frame the helper sends (type, size), and sends the
# input frames given on stdin as lines "move X Y", "click X Y", "key VK" (Windows virtual-key code).
# Usage: capture-endpoint.py <relay-session-id-N> [--dir DIR] [--owner UID]
import os, socket, struct, sys, threading

args = sys.argv[1:]
if not args:
    sys.exit("usage: capture-endpoint.py <relay-session-id> [--dir DIR] [--owner UID]")
relay = args[0]
directory = args[args.index("--dir") + 1] if "--dir" in args else "/run/zenrotec-agent/capture"
owner = int(args[args.index("--owner") + 1]) if "--owner" in args else None
os.makedirs(directory, exist_ok=True)

def listen(name):
    path = os.path.join(directory, name + ".sock")
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    if owner is not None:
        os.chown(path, owner, -1)
    server.listen(1)
    return server

def accept(server):
    conn, _ = server.accept()
    line = b""
    while not line.endswith(b"\n"):
        chunk = conn.recv(1)
        if not chunk:
            raise SystemExit("helper closed before hello")
        line += chunk
    if line != b"hello\n":
        raise SystemExit("unexpected handshake %r" % line)
    conn.sendall(b"ready\n")
    return conn

frames = listen("ZenroTec.Agent.Capture." + relay)
inputs = listen("ZenroTec.Agent.Capture.Input." + relay)
print("listening in %s for %s" % (directory, relay), flush=True)
frame_conn = accept(frames)
input_conn = accept(inputs)
print("helper connected", flush=True)

def pump_input():
    for line in sys.stdin:
        parts = line.split()
        if not parts:
            continue
        if parts[0] == "move":
            body = bytes([1]) + struct.pack("<ii", int(parts[1]), int(parts[2]))
        elif parts[0] == "click":
            x, y = int(parts[1]), int(parts[2])
            for down in (1, 0):
                body = bytes([2]) + struct.pack("<iiBBxx", x, y, 0, down)
                input_conn.sendall(struct.pack("<i", len(body)) + body)
            continue
        elif parts[0] == "key":
            vk = int(parts[1], 0)
            for down in (1, 0):
                body = bytes([4]) + struct.pack("<HB", vk, down)
                input_conn.sendall(struct.pack("<i", len(body)) + body)
            continue
        else:
            print("unknown input: " + line.strip(), flush=True)
            continue
        input_conn.sendall(struct.pack("<i", len(body)) + body)

threading.Thread(target=pump_input, daemon=True).start()
counts = {}
while True:
    header = frame_conn.recv(4, socket.MSG_WAITALL)
    if len(header) < 4:
        print("helper closed the frame socket", flush=True)
        break
    (length,) = struct.unpack("<i", header)
    frame = frame_conn.recv(length, socket.MSG_WAITALL)
    kind = frame[0]
    counts[kind] = counts.get(kind, 0) + 1
    if counts[kind] <= 3 or counts[kind] % 100 == 0:
        print("frame type %d size %d (#%d)" % (kind, len(frame), counts[kind]), flush=True)

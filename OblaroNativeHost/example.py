#!/usr/bin/env python3
"""The browser's part: starts the native host as the browser does, sends the first JSON message as a
frame and prints each reply frame. For bridge-connect, each further message is forwarded once the
bridge is ready, and the frames relayed back are printed.
Usage: python3 OblaroNativeHost/example.py '{"type":"wake-oblaro"}' ['{"more":1}' ...]"""
import json, os, struct, subprocess, sys

folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "bin", "Debug", "net48")
host = subprocess.Popen([os.path.join(folder, "OblaroNativeHost"), "chrome-extension://your-extension-id-1/"],
                        stdin=subprocess.PIPE, stdout=subprocess.PIPE,
                        env=dict(os.environ, LD_PRELOAD=os.path.join(folder, "libkernel32.so")))

def send(text):
    data = json.dumps(json.loads(text)).encode("utf-8")
    host.stdin.write(struct.pack("<I", len(data)) + data)
    host.stdin.flush()

def receive():
    prefix = host.stdout.read(4)
    if len(prefix) < 4:
        return None
    frame = host.stdout.read(struct.unpack("<I", prefix)[0]).decode("utf-8")
    print(frame, flush=True)
    return frame

send(sys.argv[1])
if receive() and json.loads(sys.argv[1]).get("type") == "bridge-connect":
    for message in sys.argv[2:]:
        send(message)
        receive()
host.stdin.close()
print("exit code", host.wait())

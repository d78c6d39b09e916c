#!/usr/bin/env python3
"""Stand-in for Chrome's side of native messaging.

Starts the helper given as the arguments, sends each JSON line of standard input to it as one frame
(a 4-byte little-endian length, then the UTF-8 text) and prints each reply frame as one line.
Ends when input ends or the helper closes its output, and exits with the helper's exit code.
Usage: python3 stubs/chrome/chrome.py HELPER [ARG...] < requests.jsonl
"""
import struct
import subprocess
import sys

helper = subprocess.Popen(sys.argv[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for line in sys.stdin:
    body = line.strip().encode("utf-8")
    if not body:
        continue
    helper.stdin.write(struct.pack("<I", len(body)) + body)
    helper.stdin.flush()
    header = helper.stdout.read(4)
    if len(header) < 4:
        break
    print(helper.stdout.read(struct.unpack("<I", header)[0]).decode("utf-8"), flush=True)
helper.stdin.close()
sys.exit(helper.wait())

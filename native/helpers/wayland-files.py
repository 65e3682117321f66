#!/usr/bin/python3 -I
# Run by `wl-paste --type text/uri-list --watch`: frames the offered file list on stdin for the program
# as a 4-byte little-endian length followed by the bytes. Over 1 MiB only the length is sent (the program refuses it).
import struct, sys

LIMIT = 1_048_576
data = sys.stdin.buffer.read(LIMIT + 1)
sys.stdout.buffer.write(struct.pack("<I", len(data)) + (data if len(data) <= LIMIT else b""))
sys.stdout.buffer.flush()

#!/usr/bin/env python3
"""Writes the blank placeholder pictures loaded as pack resources: Assets/Devices/*.png
(device pictures, shown in a 96 x 72 box, 4:3) and RetroFluxer.ico (the logo in the
X-ray image export, drawn at 56 x 56). Fully transparent; plain zlib PNG writing."""
import os, struct, zlib

def png(w, h):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    rows = b"".join(b"\0" + b"\0\0\0\0" * w for _ in range(h))   # filter 0, RGBA all zero
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))

def ico(size):
    data = png(size, size)
    head = struct.pack("<HHH", 0, 1, 1)
    entry = struct.pack("<BBBBHHII", size % 256, size % 256, 0, 0, 1, 32, len(data), 6 + 16)
    return head + entry + data

here = os.path.dirname(os.path.abspath(__file__))
for name in ("amiga", "c64", "atari", "atari8", "apple2"):
    with open(os.path.join(here, "Devices", name + ".png"), "wb") as f:
        f.write(png(192, 144))
with open(os.path.join(here, "..", "RetroFluxer.ico"), "wb") as f:
    f.write(ico(64))

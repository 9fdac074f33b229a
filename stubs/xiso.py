#!/usr/bin/env python3
"""
Stand-in tool for the user's disc image: writes FOLDER as an unpacked Xbox disc image (XISO) in
the layout Disc.cs reads. Usage: python3 stubs/xiso.py FOLDER IMAGE
"""
import os, struct, sys

SECTOR = 2048
image = bytearray(33 * SECTOR)


def place(data):
    # Appends data at the next free sector and returns its sector and size.
    sector = len(image) // SECTOR
    image.extend(data + bytes(-len(data) % SECTOR))
    return sector, len(data)


def table(folder):
    # Directory entry: left, right, sector, size, attributes (0x10 folder), name length, name,
    # padded to four bytes; no entry crosses a 2048-byte slice.
    blob = bytearray()
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if os.path.isdir(path):
            (sector, size), attributes = table(path), 0x10
        else:
            with open(path, "rb") as f:
                (sector, size), attributes = place(f.read()), 0x20
        encoded = name.encode("cp1252")
        entry = struct.pack("<HHIIBB", 0, 0, sector, size, attributes, len(encoded)) + encoded
        entry += bytes(-len(entry) % 4)
        if len(blob) % SECTOR + len(entry) > SECTOR:
            blob.extend(bytes(-len(blob) % SECTOR))
        blob.extend(entry)
    return place(bytes(blob))


if __name__ == "__main__":
    root = table(sys.argv[1])
    image[32 * SECTOR:32 * SECTOR + 28] = b"MICROSOFT*XBOX*MEDIA" + struct.pack("<II", *root)
    with open(sys.argv[2], "wb") as f:
        f.write(image)

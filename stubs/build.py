"""
Stand-in for the Windows builder in Builder.zip. No C++ compiler or game is rebuilt here: it speaks
the launcher's protocol ("STEP <percent> <text>" lines, object files in obj/ during the step at 76,
"FAIL <text>" and a non-zero exit) and makes the build's files from the game files the launcher
copied into ../game, always the same bytes for the same input.
Run in the kit folder: python -B -u build.py [--check]
"""
import hashlib, os, shutil, sys, time

VERSION = os.path.dirname(os.getcwd())
GAME = os.path.join(VERSION, "game")
SESSION = '''#!/usr/bin/env python3
# Stand-in game session written by the stand-in builder: checks the game data that HUNTER_RC_DATA
# names and logs the session in the player folder beside the launcher.
import os, sys
data = os.environ.get("HUNTER_RC_DATA", "")
xbe = os.path.join(data, "default.xbe")
if not os.path.isfile(xbe) or open(xbe, "rb").read(4) != b"XBEH":
    sys.stderr.write("No game data in " + data + "\\n")
    sys.exit(3)
with open(os.path.join("..", "..", "Player", "session.log"), "a") as log:
    log.write("Played with game data in " + data + "\\n")
'''


def fail(text):
    print("FAIL " + text)
    sys.exit(1)


def read(*parts):
    with open(os.path.join(GAME, *parts), "rb") as f:
        return f.read()


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def upscale(texture):
    # Doubles every texel line across and down, the stand-in for the HD material rebuild.
    header, _, body = texture.partition(b"\n")
    lines = [bytes(c for c in line for _ in "xx") for line in body.splitlines()]
    return b"DDS HD " + header + b"\n" + b"".join(line + b"\n" + line + b"\n" for line in lines)


def check():
    print("STEP 3 Checking the Windows compiler")
    compiler = shutil.which(os.environ.get("CC", "cc"))
    if not compiler:
        fail("C++ Build Tools not found. Install them, then import again.")
    print("Compiler: " + compiler)


def build():
    if not os.path.isfile(os.path.join(GAME, "default.xbe")):
        fail("Game files are missing from " + GAME)
    print("STEP 16 Converting game data")
    textures = sorted(os.listdir(os.path.join(GAME, "Media", "Textures")))
    graphics = b""
    for number, name in enumerate(t for t in textures if t.endswith(".xpr")):
        print("STEP %d Rebuilding HD materials (%s)" % (40 + number, name))
        hd = upscale(read("Media", "Textures", name))
        write(os.path.join(GAME, "Media", "Textures", "HD", name[:-4] + ".dds"), hd)
        graphics += b"%s %d\n" % (name.encode(), len(hd)) + hd
    print("STEP 60 Packing graphics and audio")
    audio = b"".join(b"%s %d\n" % (n.encode(), len(read("Media", "Audio", n))) + read("Media", "Audio", n) for n in sorted(os.listdir(os.path.join(GAME, "Media", "Audio"))))
    write(os.path.join(VERSION, "packs", "graphics.pak"), graphics)
    write(os.path.join(VERSION, "packs", "audio.pak"), audio)
    print("STEP 76 Compiling Rebirth for Windows")
    for number in range(12):
        time.sleep(0.25)
        write(os.path.join("obj", "unit%02d.obj" % number), b"object %d\n" % number)
    print("STEP 90 Linking " + "Hunter The Reckoning Rebirth.exe")
    digest = hashlib.sha256(read("default.xbe")).hexdigest().encode()
    write(os.path.join(VERSION, "Hunter The Reckoning Rebirth.exe"), b"MZ stand-in Rebirth build of default.xbe " + digest + b"\n")
    write(os.path.join(VERSION, "Session.exe"), SESSION.encode())
    os.chmod(os.path.join(VERSION, "Session.exe"), 0o755)


if __name__ == "__main__":
    if "--check" in sys.argv:
        check()
    else:
        build()

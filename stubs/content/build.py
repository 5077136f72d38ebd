#!/usr/bin/env python3
"""Builds the stand-in release content that the release feed stand-in (stubs/feed/build_feed.py) publishes.

Stands in for the published builds of BRIROREL (the game), Mod Machine Engine, the BRIROREL server
utility and the launcher download. Each release folder is <product folder>/common plus
<product folder>/<overlay> from stubs/content, plus the stand-in programs of stubs/content/programs
compiled with Mono's mcs (they run under Mono), plus a few generated data files so that releases have
several chunks and an update reuses most of them.

Writes <out>/<product>/<release>/... and <out>/launcher/BRIROREL-Setup.exe, then <out>/.complete.
Usage: build.py [--out DIR] [--force]
"""
import argparse
import hashlib
import json
import os
import random
import shutil
import subprocess
import sys
import tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
PROGRAMS = os.path.join(HERE, "programs")
DEFAULT_OUT = os.path.join(os.path.dirname(HERE), ".build", "content")
MIB = 1024 * 1024


def fingerprint():
    """Hash of every input file, so a changed input rebuilds the content."""
    sha = hashlib.sha256()
    for folder, dirs, files in sorted(os.walk(HERE)):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(folder, name)
            sha.update(os.path.relpath(path, HERE).encode())
            with open(path, "rb") as f:
                sha.update(hashlib.sha256(f.read()).digest())
    return sha.hexdigest()


def compile_cs(output, sources, constants=None, library=False, references=()):
    """mcs: one program from StandIn.cs-style sources plus a generated BuildInfo class."""
    with tempfile.TemporaryDirectory() as temp:
        info = os.path.join(temp, "BuildInfo.cs")
        lines = ["static class BuildInfo {"]
        for name, value in sorted((constants or {}).items()):
            kind = "int" if isinstance(value, int) else "string"
            lines.append("    public const %s %s = %s;" % (kind, name, json.dumps(value)))
        lines.append("}")
        with open(info, "w") as f:
            f.write("\n".join(lines) + "\n")
        command = ["mcs", "-nologo", "-optimize+", "-sdk:4.5", "-target:" + ("library" if library else "exe"),
                   "-out:" + output] + ["-r:" + r for r in references] + \
                  [os.path.join(PROGRAMS, s) for s in sources] + [info]
        result = subprocess.run(command, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
        if result.returncode != 0:
            sys.exit("mcs failed for %s:\n%s" % (output, result.stdout))


def data(seed, size):
    """Deterministic incompressible bytes: stands in for cooked game data of that size."""
    return random.Random(seed).randbytes(size)


def copy_tree(source, target):
    if os.path.isdir(source):
        shutil.copytree(source, target, dirs_exist_ok=True)


def write(path, content):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(content)


def build(out):
    spec = json.load(open(os.path.join(HERE, "releases.json")))
    os.makedirs(out, exist_ok=True)
    programs = os.path.join(out, "programs")
    os.makedirs(programs, exist_ok=True)
    web = ["System.Web.Extensions.dll"]
    # Programs that are the same in every release are compiled once, so an update reuses them.
    compile_cs(os.path.join(programs, "BRIROREL.exe"), ["StandIn.cs", "BRIROREL.cs"], references=web + ["System.Drawing.dll"])
    compile_cs(os.path.join(programs, "MME.exe"), ["StandIn.cs", "MME.cs"], references=web)
    compile_cs(os.path.join(programs, "DC2Server.exe"), ["StandIn.cs", "DC2Server.cs"])
    compile_cs(os.path.join(programs, "ModMachineServer.exe"), ["StandIn.cs", "ModMachineServer.cs"])
    compile_cs(os.path.join(programs, "Game.dll"), ["ShowcaseGame.cs"], library=True)

    def release_folder(section, release):
        folder = os.path.join(out, spec[section]["product"], release["release"])
        if os.path.isdir(folder):
            shutil.rmtree(folder)
        copy_tree(os.path.join(HERE, spec[section]["folder"], "common"), folder)
        copy_tree(os.path.join(HERE, spec[section]["folder"], release.get("overlay", "")), folder)
        return folder

    for release in spec["engine"]["releases"]:
        folder = release_folder("engine", release)
        compile_cs(os.path.join(folder, "ModMachineEngine.dll"), ["ModMachineEngine.cs"],
                   {"Release": release["release"]}, library=True)
        shutil.copy(os.path.join(programs, "MME.exe"), folder)
        shutil.copy(os.path.join(programs, "Game.dll"), os.path.join(folder, "mods", "showcase"))

    for release in spec["game"]["releases"]:
        folder = release_folder("game", release)
        shutil.copy(os.path.join(programs, "BRIROREL.exe"), folder)
        compile_cs(os.path.join(folder, "BrirorelGame.dll"), ["BrirorelGame.cs"],
                   {"Number": release["sequence"]}, library=True)
        # Generated data: the same in every release except the last MiB of the demo-01 map, so an
        # update downloads only what changed and reuses the rest (whole files, chunks and assets).
        write(os.path.join(folder, "assets", "audio", "wind.ogg"), data("wind", 3 * MIB // 2))
        write(os.path.join(folder, "assets", "terrain", "desert-shield.dcheight"), data("terrain", 2 * MIB))
        write(os.path.join(folder, "maps", "demo-01.dcmap"),
              data("demo-01", 2 * MIB) + data("demo-01-" + str(release["sequence"]), MIB))

    for release in spec["server"]["releases"]:
        folder = release_folder("server", release)
        for name in ("DC2Server.exe", "ModMachineServer.exe"):
            shutil.copy(os.path.join(programs, name), folder)

    launcher = os.path.join(out, "launcher")
    os.makedirs(launcher, exist_ok=True)
    compile_cs(os.path.join(launcher, "BRIROREL-Setup.exe"), ["Setup.cs"], {"Version": spec["launcher"]["version"]})
    with open(os.path.join(out, ".complete"), "w") as f:
        f.write(fingerprint() + "\n")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--out", default=DEFAULT_OUT)
    parser.add_argument("--force", action="store_true", help="rebuild even when the inputs are unchanged")
    args = parser.parse_args()
    stamp = os.path.join(args.out, ".complete")
    if not args.force and os.path.exists(stamp) and open(stamp).read().strip() == fingerprint():
        print("content up to date: " + args.out)
        return
    build(args.out)
    print("content built: " + args.out)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Builds the release feed stand-in: a complete signed feed as Updater.cs reads it.

Stands in for the published BRIROREL release service (feedBaseUrl), the Mod Machine Engine feed
(engineFeedBaseUrl) and the server utility feed (serverFeedBaseUrl) of src/Resources/installer-config.json.
Signs with stubs/feed/feed-test-key.pem (RSASSA-PKCS1-v1_5, SHA-256, through the openssl command),
whose public half is the config's publicKeyModulus.

Layout of one feed root (served at https://localhost:8443/<root>/):
  channels/<channel>.json            signed head: latest release, expiry, release history
  manifests/<sha256>.json            signed manifest; the name is the SHA-256 of the file
  chunks/<id>.gz                     one gzip member per chunk; id = SHA-256 of the raw bytes
  packs/<id>.bin                     concatenated chunk .gz files; id = SHA-256 of the pack
  channels/mods-<channel>.json       signed mod catalogue (mods_catalog), packages at packs/<sha256>.bin
  channels/launcher-<channel>.json   signed launcher listing (launcher_listing)
  downloads/BRIROREL-Setup.exe       the launcher download that listing describes

Default run (what stubs/feed/start.sh does): from the content that stubs/content/build.py made and
stubs/content/releases.json, write <out>/feed (game, mod catalogue, launcher listing), <out>/engine,
<out>/server, and test variants of the game feed that the Updater must refuse:
  <out>/bad-signature  head payload changed after signing
  <out>/expired        head signed with an expiry in the past
  <out>/rollback       head and history end at an older release than the main feed
  <out>/bad-chunk      signed without packs; one served chunk does not match its hash
and the utility feeds one release behind, so that a utility installed from them has an update on the
main feed: <out>/engine-previous, <out>/server-previous.
The main feed's mod catalogue lists the first version of each mod of stubs/content/mods/catalog.json;
  <out>/mods-update    the game feed with a catalogue of each mod's last version (updates show)
  <out>/mods-bad       the game feed with a catalogue changed after signing (cannot be read)
Opt-in (--launcher-update VERSION, launcher_update): a separate served root <out>/../launcher-update
whose feed lists this program rebuilt at a higher AssemblyVersion, with two listings to refuse; the
default feed keeps the listing at this build's version, so game installs are not held back.
Other issues can import this module and call build_product, mods_catalog and launcher_listing.
"""
import argparse
import base64
import datetime
import gzip
import hashlib
import json
import os
import shutil
import subprocess
import sys
import tempfile
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
STUBS = os.path.dirname(HERE)
KEY = os.path.join(HERE, "feed-test-key.pem")
DEFAULT_CONTENT = os.path.join(STUBS, ".build", "content")
DEFAULT_OUT = os.path.join(STUBS, ".build", "feed")
RELEASES = os.path.join(STUBS, "content", "releases.json")
MODS = os.path.join(STUBS, "content", "mods")  # catalog.json and the mod folders it names
DEFAULT_UPDATE_OUT = os.path.join(STUBS, ".build", "launcher-update")
MAX_CHUNK = 4 * 1024 * 1024
CHUNK = 1024 * 1024          # the stand-in uses 1 MiB chunks, so small releases still have several
PACK_LIMIT = 4 * 1024 * 1024  # chunks are grouped into packs of at most this many download bytes


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def utc(days):
    """expiresUtc exactly as the Updater parses it: yyyy-MM-ddTHH:mm:ssZ."""
    moment = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(days=days)
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def sign(payload, key=KEY):
    """RSASSA-PKCS1-v1_5 with SHA-256 over the payload bytes (RSACryptoServiceProvider.VerifyData)."""
    result = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload,
                            stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    if result.returncode != 0:
        sys.exit("openssl signing failed: " + result.stderr.decode())
    return result.stdout


def envelope(document, key=KEY):
    """{"payload": b64(UTF-8 JSON), "signature": b64(signature)}, UTF-8 without a BOM."""
    payload = json.dumps(document, separators=(",", ":")).encode("utf-8")
    signed = {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(sign(payload, key)).decode()}
    return json.dumps(signed, separators=(",", ":")).encode("utf-8")


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    temporary = path + ".writing"
    with open(temporary, "wb") as f:
        f.write(data)
    os.replace(temporary, path)


def gzip_member(raw):
    """One gzip member with a fixed time stamp, so the same chunk always gives the same bytes."""
    return gzip.compress(raw, compresslevel=6, mtime=0)


def release_files(folder):
    """'/'-separated paths of every file under folder, sorted; run logs of the stand-ins are left out."""
    paths = []
    for base, dirs, files in os.walk(folder):
        dirs.sort()
        for name in files:
            if name.endswith(".run.log") or name.startswith("."):
                continue
            paths.append(os.path.relpath(os.path.join(base, name), folder).replace(os.sep, "/"))
    return sorted(paths)


def build_release(root, product, channel, folder, release, sequence, notes=None, requires_engine=None,
                  packs=True, chunk_size=CHUNK, key=KEY):
    """Writes the chunks, packs and signed manifest of one release; returns its ReleaseRef."""
    assert 0 < chunk_size <= MAX_CHUNK
    files, chunks, order = [], {}, []
    for path in release_files(folder):
        with open(os.path.join(folder, path), "rb") as f:
            data = f.read()
        ids = []
        for at in range(0, len(data), chunk_size):
            raw = data[at:at + chunk_size]
            chunk_id = sha256(raw)
            ids.append(chunk_id)
            if chunk_id not in chunks:
                packed = gzip_member(raw)
                write(os.path.join(root, "chunks", chunk_id + ".gz"), packed)
                chunks[chunk_id] = {"size": len(raw), "downloadBytes": len(packed), "compressedSha256": sha256(packed)}
                order.append((chunk_id, packed))
        files.append({"path": path, "sha256": sha256(data), "size": len(data), "chunks": ids})
    manifest = {
        "schemaVersion": 1, "sequence": sequence,
        # Protocol 3 is required when the release depends on the engine.
        "minimumLauncherVersion": 3 if requires_engine else 1,
        "engineAbi": 1 if product == "modmachine-engine" else 0,
        "requiresEngine": requires_engine,
        "product": product, "channel": channel, "release": release,
        "userdataLayout": "install-root-v1", "releaseNotes": notes,
        "files": files, "chunks": chunks,
    }
    if packs:
        manifest["packs"] = {}
        group, size = [], 0
        for chunk_id, packed in order + [(None, None)]:
            if group and (chunk_id is None or size + len(packed) > PACK_LIMIT):
                blob = b"".join(p for _, p in group)
                pack_id = sha256(blob)
                write(os.path.join(root, "packs", pack_id + ".bin"), blob)
                manifest["packs"][pack_id] = {"downloadBytes": len(blob), "chunks": [c for c, _ in group]}
                group, size = [], 0
            if chunk_id is not None:
                group.append((chunk_id, packed))
                size += len(packed)
    signed = envelope(manifest, key)
    digest = sha256(signed)
    write(os.path.join(root, "manifests", digest + ".json"), signed)
    return {"sequence": sequence, "release": release, "manifestSha256": digest}


def write_head(root, product, channel, history, expires=None, key=KEY):
    """channels/<channel>.json: the last entry of history is the head; history is oldest first."""
    latest = history[-1]
    head = {"schemaVersion": 1, "sequence": latest["sequence"], "product": product, "channel": channel,
            "release": latest["release"], "manifestSha256": latest["manifestSha256"],
            "expiresUtc": expires or utc(365), "releases": history}
    write(os.path.join(root, "channels", channel + ".json"), envelope(head, key))
    return head


def engine_requirement(ref):
    """The EngineRequirement a game or server release names for an engine ReleaseRef."""
    return {"product": "modmachine-engine", "release": ref["release"], "sequence": ref["sequence"], "abi": 1,
            "manifestSha256": ref["manifestSha256"]}


def build_product(root, product, channel, releases, expires=None, packs=True, key=KEY):
    """releases: oldest first, each {folder, release, sequence, notes?, requiresEngine?}. Writes a whole
    product feed under root and returns its ReleaseRefs by release name."""
    history = []
    for item in releases:
        history.append(build_release(root, product, channel, item["folder"], item["release"], item["sequence"],
                                     item.get("notes"), item.get("requiresEngine"), packs, key=key))
    write_head(root, product, channel, history, expires, key)
    return {ref["release"]: ref for ref in history}


def mods_catalog(root, channel, mods, expires=None, unpublished_games=None, key=KEY):
    """channels/mods-<channel>.json (Updater.CheckMods) and each package at packs/<sha256>.bin.
    mods: each {id, name, version, package (path of a .mmmod.zip, or a folder to zip), minimumBuild,
    maximumBuild?, description?, publisher?, publisherType?, artworkId?, artworkVersion?}."""
    listed = []
    for mod in mods:
        package = mod["package"]
        if os.path.isdir(package):
            with tempfile.TemporaryDirectory() as temp:
                archive = os.path.join(temp, "package.zip")
                with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
                    for path in release_files(package):
                        z.write(os.path.join(package, path), path)
                data = open(archive, "rb").read()
        else:
            data = open(package, "rb").read()
        digest = sha256(data)
        write(os.path.join(root, "packs", digest + ".bin"), data)
        entry = {k: v for k, v in mod.items() if k != "package"}
        entry.update({"sha256": digest, "size": len(data)})
        entry.setdefault("maximumBuild", 0)
        listed.append(entry)
    catalog = {"schemaVersion": 1, "product": "mod-machine-mods", "channel": channel,
               "expiresUtc": expires or utc(365), "mods": listed}
    if unpublished_games is not None:
        catalog["unpublishedGames"] = unpublished_games
    write(os.path.join(root, "channels", "mods-" + channel + ".json"), envelope(catalog, key))
    return catalog


def mod_package(folder, overlay, archive):
    """A .mmmod.zip as MachineMods.Export writes it: mod-package.json, overrides/**, README.md, AGENTS.md
    and .agents/skills/** of the folder (overlay copied over it), '/' paths sorted ordinally, times fixed
    at 2000-01-01; project.json and userdata stay out."""
    with tempfile.TemporaryDirectory() as temp:
        shutil.copytree(folder, temp, dirs_exist_ok=True)
        if overlay:
            shutil.copytree(overlay, temp, dirs_exist_ok=True)
        paths = [p for p in release_files(temp) if p in ("mod-package.json", "README.md", "AGENTS.md")
                 or p.startswith("overrides/") or p.startswith(".agents/skills/")]
        with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
            for path in sorted(paths):
                info = zipfile.ZipInfo(path, (2000, 1, 1, 0, 0, 0))
                info.compress_type = zipfile.ZIP_DEFLATED
                z.writestr(info, open(os.path.join(temp, path), "rb").read())
        return json.load(open(os.path.join(temp, "mod-package.json")))


def catalog_mods(spec, temp, which):
    """The mods_catalog entries of stubs/content/mods/catalog.json at one version of each mod
    (which: 0 the first, -1 the last), their packages zipped into temp."""
    entries = []
    for mod in spec["mods"]:
        version = mod["versions"][which]
        archive = os.path.join(temp, "%s-%s.mmmod.zip" % (mod["id"], version["version"]))
        overlay = version.get("overlay") and os.path.join(MODS, version["overlay"])
        package = mod_package(os.path.join(MODS, version["folder"]), overlay, archive)
        assert (package["id"], package["version"]) == (mod["id"], version["version"]), archive
        entry = {k: v for k, v in mod.items() if k != "versions"}
        entry.update({"version": version["version"], "package": archive,
                      "description": version.get("description", mod.get("description"))})
        entries.append(entry)
    return entries


def launcher_listing(root, channel, executable, version, notes=None, expires=None, key=KEY):
    """channels/launcher-<channel>.json (Updater.CheckLauncher / DownloadLauncher) and
    downloads/BRIROREL-Setup.exe. version has four parts and must equal the executable's
    AssemblyVersion; a version above the running launcher's makes it update itself."""
    assert len(version.split(".")) == 4, "launcher versions have four parts"
    data = open(executable, "rb").read()
    write(os.path.join(root, "downloads", "BRIROREL-Setup.exe"), data)
    listing = {"schemaVersion": 1, "product": "brirorel-launcher", "channel": channel, "version": version,
               "sha256": sha256(data), "size": len(data), "expiresUtc": expires or utc(365), "notes": notes}
    write(os.path.join(root, "channels", "launcher-" + channel + ".json"), envelope(listing, key))
    return listing


def build_launcher(version, folder):
    """Builds src/ModMachine.csproj (this program) with AssemblyVersion and FileVersion set to version into
    folder and returns the path of its ModMachine.exe. The build is kept, with a stamp of src/ and the
    version, and reused while both are unchanged. No build server outlives it (a caller reading this
    script's output would wait for it)."""
    source = os.path.join(os.path.dirname(STUBS), "src")
    digest = hashlib.sha256(version.encode())
    for base, dirs, files in os.walk(source):
        dirs[:] = sorted(d for d in dirs if d not in ("bin", "obj"))
        for name in sorted(files):
            digest.update(os.path.relpath(os.path.join(base, name), source).encode())
            digest.update(open(os.path.join(base, name), "rb").read())
    executable = os.path.join(folder, "bin", "ModMachine.exe")
    stamp = os.path.join(folder, ".source")
    if os.path.isfile(executable) and os.path.isfile(stamp) and open(stamp).read() == digest.hexdigest():
        return executable
    result = subprocess.run(["dotnet", "build", os.path.join(source, "ModMachine.csproj"), "-c", "Release",
                             "--no-restore", "-nologo", "-nodeReuse:false", "-p:UseSharedCompilation=false",
                             "-p:AssemblyVersion=" + version, "-p:FileVersion=" + version,
                             "-p:OutputPath=" + os.path.join(folder, "bin") + "/",
                             "-p:IntermediateOutputPath=" + os.path.join(folder, "obj") + "/"],
                            stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
    if result.returncode != 0 or not os.path.isfile(executable):
        sys.exit("building ModMachine " + version + " failed:\n" + result.stdout.decode(errors="replace")[-4000:])
    with open(stamp, "w") as f:
        f.write(digest.hexdigest())
    return executable


def launcher_update(version, out=DEFAULT_UPDATE_OUT, feed=DEFAULT_OUT, notes=None, days=365):
    """Opt-in variant: a served root like the default one (feed, engine, server, linked from the built
    default feed) whose feed lists a build of this program at version (above this build's
    AssemblyVersion, so the program offers to update itself), plus two listings it must refuse:
      <out>/launcher-bad-hash     the served file is not the one whose sha256 the listing signs
      <out>/launcher-bad-version  the listing signs the right file under a version it does not carry
    Each of the three is a whole game feed. Serve it with serve.py --root <out>: on port 8443 in a
    private network namespace, where the program's own config finds it, or on another port for tests."""
    assert len(version.split(".")) == 4, "launcher versions have four parts"
    if not os.path.isfile(os.path.join(feed, ".expires")):
        sys.exit("no default feed at " + feed + ": run stubs/feed/start.sh first")
    executable = build_launcher(version, os.path.join(os.path.dirname(out), "launcher-" + version))
    notes = notes or "Mod Machine " + version + " (stand-in listing): this program rebuilt with a higher version."
    expires = utc(days)
    staging = out + ".new"
    if os.path.isdir(staging):
        shutil.rmtree(staging)
    for name in ("feed", "engine", "server"):
        shutil.copytree(os.path.join(feed, name), os.path.join(staging, name), copy_function=os.link)
    for name in ("launcher-bad-hash", "launcher-bad-version"):
        shutil.copytree(os.path.join(feed, "feed"), os.path.join(staging, name), copy_function=os.link)
    channel = json.load(open(RELEASES))["launcher"]["channel"]
    launcher_listing(os.path.join(staging, "feed"), channel, executable, version, notes, expires)
    bad_hash = os.path.join(staging, "launcher-bad-hash")
    launcher_listing(bad_hash, channel, executable, version, notes, expires)
    served = bytearray(open(executable, "rb").read())
    served[len(served) // 2] ^= 0xFF  # same size, one byte changed
    write(os.path.join(bad_hash, "downloads", "BRIROREL-Setup.exe"), bytes(served))
    parts = version.split(".")
    parts[-1] = str(int(parts[-1]) + 1)
    launcher_listing(os.path.join(staging, "launcher-bad-version"), channel, executable, ".".join(parts), notes, expires)
    if os.path.isdir(out):
        shutil.rmtree(out)
    os.rename(staging, out)
    return out


def product_releases(spec, section, content, engines=None):
    items = []
    for item in spec[section]["releases"]:
        entry = {"folder": os.path.join(content, spec[section]["product"], item["release"]),
                 "release": item["release"], "sequence": item["sequence"], "notes": item.get("notes")}
        if item.get("engine"):
            entry["requiresEngine"] = engine_requirement(engines[item["engine"]])
        items.append(entry)
    return items


def build_all(content=DEFAULT_CONTENT, out=DEFAULT_OUT, days=365):
    spec = json.load(open(RELEASES))
    expires = utc(days)
    staging = out + ".new"
    if os.path.isdir(staging):
        shutil.rmtree(staging)
    engine, game, server = spec["engine"], spec["game"], spec["server"]
    engines = build_product(os.path.join(staging, engine["feed"]), engine["product"], engine["channel"],
                            product_releases(spec, "engine", content), expires)
    game_items = product_releases(spec, "game", content, engines)
    game_root = os.path.join(staging, game["feed"])
    refs = build_product(game_root, game["product"], game["channel"], game_items, expires)
    servers = build_product(os.path.join(staging, server["feed"]), server["product"], server["channel"],
                            product_releases(spec, "server", content, engines), expires)
    for section, section_refs in ((engine, engines), (server, servers)):
        previous = os.path.join(staging, section["feed"] + "-previous")
        shutil.copytree(os.path.join(staging, section["feed"]), previous, copy_function=os.link)
        write_head(previous, section["product"], section["channel"], list(section_refs.values())[:-1], expires)
    # The mod catalogue: the first version of each mod of stubs/content/mods/catalog.json.
    mods_spec = json.load(open(os.path.join(MODS, "catalog.json")))
    packages = tempfile.mkdtemp()
    mods_catalog(game_root, game["channel"], catalog_mods(mods_spec, packages, 0), expires)
    launcher = spec["launcher"]
    launcher_listing(game_root, launcher["channel"], os.path.join(content, "launcher", "BRIROREL-Setup.exe"),
                     launcher["version"], launcher.get("notes"), expires)

    # Variants of the game feed that must be refused. They share the content (and the engine feed).
    history = [refs[item["release"]] for item in game_items]
    for name in ("bad-signature", "expired", "rollback"):
        shutil.copytree(game_root, os.path.join(staging, name), copy_function=os.link)
    variant = os.path.join(staging, "bad-signature")
    signed = json.load(open(os.path.join(variant, "channels", game["channel"] + ".json")))
    head = json.loads(base64.b64decode(signed["payload"]))
    head["expiresUtc"] = utc(3650)  # a changed payload with the old signature
    signed["payload"] = base64.b64encode(json.dumps(head, separators=(",", ":")).encode()).decode()
    write(os.path.join(variant, "channels", game["channel"] + ".json"), json.dumps(signed).encode())
    write_head(os.path.join(staging, "expired"), game["product"], game["channel"], history, utc(-1))
    write_head(os.path.join(staging, "rollback"), game["product"], game["channel"], history[:-1], expires)
    bad = os.path.join(staging, "bad-chunk")
    build_product(bad, game["product"], game["channel"], game_items, expires, packs=False)
    launcher_listing(bad, launcher["channel"], os.path.join(content, "launcher", "BRIROREL-Setup.exe"),
                     launcher["version"], launcher.get("notes"), expires)
    # The first chunk of the latest BRIROREL.exe: same length as signed, one byte changed.
    with open(os.path.join(game_items[-1]["folder"], "BRIROREL.exe"), "rb") as f:
        victim = os.path.join(bad, "chunks", sha256(f.read(CHUNK)) + ".gz")
    damaged = bytearray(open(victim, "rb").read())
    damaged[len(damaged) // 2] ^= 0xFF
    write(victim, bytes(damaged))

    # Mod catalogue variants: mods-update lists the last version of each mod (an installed first
    # version shows New Update); mods-bad has a catalogue changed after signing (cannot be read).
    for name in ("mods-update", "mods-bad"):
        shutil.copytree(game_root, os.path.join(staging, name), copy_function=os.link)
    mods_catalog(os.path.join(staging, "mods-update"), game["channel"], catalog_mods(mods_spec, packages, -1), expires)
    shutil.rmtree(packages)
    catalog_path = os.path.join(staging, "mods-bad", "channels", "mods-" + game["channel"] + ".json")
    signed = json.load(open(catalog_path))
    catalog = json.loads(base64.b64decode(signed["payload"]))
    catalog["mods"][0]["name"] = "Changed after signing"
    signed["payload"] = base64.b64encode(json.dumps(catalog, separators=(",", ":")).encode()).decode()
    write(catalog_path, json.dumps(signed).encode())

    with open(os.path.join(staging, ".expires"), "w") as f:
        f.write(expires + "\n")
    # Swap in the new feed; a server keeps serving files of the old one until the rename.
    if os.path.isdir(out):
        old = out + ".old"
        if os.path.isdir(old):
            shutil.rmtree(old)
        os.rename(out, old)
        os.rename(staging, out)
        shutil.rmtree(old)
    else:
        os.rename(staging, out)
    return out


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--content", default=DEFAULT_CONTENT, help="output of stubs/content/build.py")
    parser.add_argument("--out", default=DEFAULT_OUT, help="folder served by stubs/feed/serve.py")
    parser.add_argument("--days", type=int, default=365, help="days until the heads expire")
    parser.add_argument("--launcher-update", metavar="VERSION",
                        help="instead: write the opt-in launcher update root (launcher_update) from the default "
                             "feed at --out, listing this program built at VERSION (e.g. 1.0.1.0)")
    parser.add_argument("--update-out", default=DEFAULT_UPDATE_OUT, help="folder of the launcher update root")
    args = parser.parse_args()
    if args.launcher_update:
        print("launcher update feed built: " + launcher_update(args.launcher_update, os.path.abspath(args.update_out),
                                                               os.path.abspath(args.out), days=args.days))
        return
    print("feed built: " + build_all(os.path.abspath(args.content), os.path.abspath(args.out), args.days))


if __name__ == "__main__":
    main()

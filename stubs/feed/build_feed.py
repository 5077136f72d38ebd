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
    build_product(os.path.join(staging, server["feed"]), server["product"], server["channel"],
                  product_releases(spec, "server", content, engines), expires)
    # The mod catalogue starts empty; the mods issue adds its packages through mods_catalog.
    mods_catalog(game_root, game["channel"], [], expires)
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
    args = parser.parse_args()
    print("feed built: " + build_all(os.path.abspath(args.content), os.path.abspath(args.out), args.days))


if __name__ == "__main__":
    main()

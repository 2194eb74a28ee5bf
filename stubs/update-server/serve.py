#!/usr/bin/env python3
"""Stand-in for the maker's update server, which can't be had here.

Zips each sample payload in payloads/<key>/, computes its size and SHA-256, writes one manifest
per module, the update index and the Command Center's own update manifest into www/ (not
committed), all with URLs for the port it serves on, then serves www/ on 127.0.0.1.

    python3 stubs/update-server/serve.py [--port 8765]

Index:                http://127.0.0.1:PORT/updates/index.json
App update manifest:  http://127.0.0.1:PORT/releases/command-center/index.json
"""
import argparse
import functools
import hashlib
import http.server
import json
import os
import shutil
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
PAYLOADS = os.path.join(HERE, "payloads")
WWW = os.path.join(HERE, "www")
CHANNEL = "stable"
MODULE_VERSIONS = {
    "fmgs-mod": "2.4.1",
    "msfs-flightmodel": "1.3.0",
    "simconnect-shim": "1.0.2",
    "wxr-radar": "0.9.5",
    "navdata": "2612.1",
    "door": "1.1.0",
}
APP_VERSION = "1.1.0"  # newer than the app's own version


def zip_payload(src, dst):
    with zipfile.ZipFile(dst, "w", zipfile.ZIP_DEFLATED) as zf:
        for folder, _, files in os.walk(src):
            for name in sorted(files):
                path = os.path.join(folder, name)
                zf.write(path, os.path.relpath(path, src))  # keeps the run bit


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def build(base):
    shutil.rmtree(WWW, ignore_errors=True)
    for sub in ("updates", "manifests", "assets", "releases/command-center"):
        os.makedirs(os.path.join(WWW, sub))

    index = {}
    for key, version in MODULE_VERSIONS.items():
        file_name = f"{key}-{version}.zip"
        asset = os.path.join(WWW, "assets", file_name)
        zip_payload(os.path.join(PAYLOADS, key), asset)
        manifest = {
            "moduleId": key,
            "channel": CHANNEL,
            "version": version,
            "fileName": file_name,
            "assetUrl": f"{base}/assets/{file_name}",
            "size": os.path.getsize(asset),
            "sha256": sha256(asset),
            "installDir": None,
            "rollbackSupported": False,
            "releaseNotes": f"{key} {version}\n- Sample release from the local update server.",
        }
        with open(os.path.join(WWW, "manifests", f"{key}.json"), "w") as f:
            json.dump(manifest, f, indent=2)
        index[key] = {CHANNEL: {"version": version, "manifest": f"{base}/manifests/{key}.json"}}

    with open(os.path.join(WWW, "updates", "index.json"), "w") as f:
        json.dump(index, f, indent=2)

    installer = f"CommandCenterSetup-{APP_VERSION}.exe"
    shutil.copy(os.path.join(HERE, "release", "CommandCenterSetup.exe"),
                os.path.join(WWW, "releases", "command-center", installer))
    with open(os.path.join(WWW, "releases", "command-center", "index.json"), "w") as f:
        json.dump({
            "latestVersion": APP_VERSION,
            "notes": [f"Command Center {APP_VERSION}", "- Sample release from the local update server."],
            "downloadUrl": f"{base}/releases/command-center/{installer}",
        }, f, indent=2)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    base = f"http://127.0.0.1:{args.port}"
    build(base)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=WWW)
    with http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler) as server:
        print(f"Update server stand-in on {base}/updates/index.json", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()

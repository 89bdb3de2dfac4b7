#!/usr/bin/env python3
"""Update-server stand-in for the RalteVio launcher (the real server cannot be had here).

publish: turns a folder of game files into a release tree, in the formats the launcher reads:
    files/<sha256>, files/<sha256>.gz (only where it is smaller), manifests/<version>.json,
    latest.json (the newest publish) and v1/version ({"min", "latest"}).
serve:   serves a release tree on 127.0.0.1 with Python's http.server, adding HTTP Range
    (206 + Content-Range) for resumed downloads; --no-range answers every request in full.

    python3 stubs/updateserver.py publish GAME_DIR VERSION TREE [--min-launcher V]
        [--launcher V] [--installer URL] [--api-min V]
    python3 stubs/updateserver.py serve TREE PORT [--no-range]
"""
import argparse
import functools
import gzip
import hashlib
import http.server
import json
import os
import re
import shutil


def publish(a):
    files = os.path.join(a.tree, "files")
    os.makedirs(files, exist_ok=True)
    os.makedirs(os.path.join(a.tree, "manifests"), exist_ok=True)
    os.makedirs(os.path.join(a.tree, "v1"), exist_ok=True)
    entries = []
    for root, _, names in os.walk(a.game_dir):
        for name in sorted(names):
            path = os.path.join(root, name)
            with open(path, "rb") as f:
                data = f.read()
            sha = hashlib.sha256(data).hexdigest()
            entry = {"path": os.path.relpath(path, a.game_dir).replace(os.sep, "/"),
                     "size": len(data), "sha256": sha}
            shutil.copyfile(path, os.path.join(files, sha))
            packed = gzip.compress(data, mtime=0)
            if len(packed) < len(data):
                with open(os.path.join(files, sha + ".gz"), "wb") as f:
                    f.write(packed)
                entry["gz_size"] = len(packed)
            entries.append(entry)
    entries.sort(key=lambda e: e["path"])
    write(a.tree, "manifests/%s.json" % a.version,
          {"version": a.version, "exe": "RalteVio.exe", "files": entries})
    latest = {"version": a.version, "manifest": "manifests/%s.json" % a.version}
    for key, value in (("installer", a.installer), ("min_launcher", a.min_launcher), ("launcher", a.launcher)):
        if value:
            latest[key] = value
    write(a.tree, "latest.json", latest)
    write(a.tree, "v1/version", {"min": a.api_min, "latest": a.version})
    print("published %s: %d files into %s" % (a.version, len(entries), a.tree))


def write(tree, relative, value):
    with open(os.path.join(tree, relative), "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)


class Handler(http.server.SimpleHTTPRequestHandler):
    ranges = True

    def do_GET(self):
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        path = self.translate_path(self.path)
        if not (self.ranges and match and os.path.isfile(path)):
            return super().do_GET()
        size = os.path.getsize(path)
        start = int(match.group(1))
        end = min(int(match.group(2) or size - 1), size - 1)
        if start >= size or start > end:
            self.send_response(416)
            self.send_header("Content-Range", "bytes */%d" % size)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        self.send_response(206)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        with open(path, "rb") as f:
            f.seek(start)
            self.wfile.write(f.read(end - start + 1))


def serve(a):
    Handler.ranges = not a.no_range
    handler = functools.partial(Handler, directory=a.tree)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
    print("serving %s on http://127.0.0.1:%d/" % (a.tree, server.server_port), flush=True)
    server.serve_forever()


def main():
    parser = argparse.ArgumentParser(description="RalteVio update-server stand-in")
    sub = parser.add_subparsers(dest="command", required=True)
    p = sub.add_parser("publish")
    p.add_argument("game_dir")
    p.add_argument("version")
    p.add_argument("tree")
    p.add_argument("--min-launcher")
    p.add_argument("--launcher")
    p.add_argument("--installer")
    p.add_argument("--api-min", default="0.0.0")
    p.set_defaults(run=publish)
    s = sub.add_parser("serve")
    s.add_argument("tree")
    s.add_argument("port", type=int)
    s.add_argument("--no-range", action="store_true")
    s.set_defaults(run=serve)
    a = parser.parse_args()
    a.run(a)


if __name__ == "__main__":
    main()

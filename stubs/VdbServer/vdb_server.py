#!/usr/bin/env python3
"""Stand-in for the vendor's signature update server (VdbUpdater's "new-format" source).

Built from a signature database in TQScanEngine's plain tiq.db format, it publishes in a
folder and serves over HTTP on a loopback address the files the updater asks for:

    /version.txt    the build number of the database (a positive integer)
    /manifest.json  {"build":N,"full":{"file":"tiq-N.db","size":S,"md5":"..."},"diffs":[]}
    /tiq-N.db       the database itself (the updater checks its md5 against the manifest)

No diffs are published, so the updater always takes the full file.

    python3 stubs/VdbServer/vdb_server.py --db new-tiq.db --build 2 [--port 0] [--host 127.0.0.1] [--dir DIR]

Prints "listening on http://HOST:PORT" once ready; point BrateLinSettings.VdbSources
("vdb_sources" in settings.json) at that address.
"""
import argparse
import functools
import hashlib
import http.server
import json
import os
import shutil
import sys
import tempfile


def publish(db, build, folder):
    name = "tiq-%d.db" % build
    dest = os.path.join(folder, name)
    shutil.copyfile(db, dest)
    with open(dest, "rb") as f:
        data = f.read()
    manifest = {
        "build": build,
        "full": {"file": name, "size": len(data), "md5": hashlib.md5(data).hexdigest()},
        "diffs": [],
    }
    with open(os.path.join(folder, "manifest.json"), "w") as f:
        json.dump(manifest, f, separators=(",", ":"))
    with open(os.path.join(folder, "version.txt"), "w") as f:
        f.write(str(build))


class Handler(http.server.SimpleHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("[vdb-server] " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="signature update server stand-in")
    ap.add_argument("--db", required=True, help="signature database in TQScanEngine's plain format")
    ap.add_argument("--build", type=int, required=True, help="build number to publish (> 0)")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=0, help="0 picks a free port")
    ap.add_argument("--dir", help="folder to publish in (default: a new temporary folder)")
    a = ap.parse_args()
    if a.build <= 0:
        ap.error("--build must be positive")
    folder = a.dir or tempfile.mkdtemp(prefix="vdb-server-")
    os.makedirs(folder, exist_ok=True)
    publish(a.db, a.build, folder)
    httpd = http.server.ThreadingHTTPServer((a.host, a.port), functools.partial(Handler, directory=folder))
    host, port = httpd.server_address[:2]
    print("listening on http://%s:%d" % (host, port), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

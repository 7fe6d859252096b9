#!/usr/bin/env python3
"""Stand-in for the patch server, which can't be had here.

Usage: patch-server.py FOLDER PORT. Writes FOLDER/patch/manifest.json for every file under
FOLDER/patch/files, then serves FOLDER over HTTP on 127.0.0.1:PORT until it is ended."""
import functools, hashlib, http.server, json, os, sys

folder, port = sys.argv[1], int(sys.argv[2])
files_dir = os.path.join(folder, "patch", "files")
files = []
for root, _, names in os.walk(files_dir):
    for name in sorted(names):
        full = os.path.join(root, name)
        path = os.path.relpath(full, files_dir).replace(os.sep, "/")
        data = open(full, "rb").read()
        files.append({"path": path, "url": "/patch/files/" + path, "size": len(data),
                      "sha256": hashlib.sha256(data).hexdigest()})
manifest = {"version": "1", "gameExecutable": "metin2client.exe", "files": files}
with open(os.path.join(folder, "patch", "manifest.json"), "w") as out:
    json.dump(manifest, out)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()

#!/usr/bin/env python3
"""Stands in for the maker's update server (the site's update manifest and download).

Serves /update.json, the manifest describing the given exe (its real size and SHA-256, the version
and flags given here), and /OrbitLauncher.exe, the file itself. The file is read on each request.
Prints "listening on <manifest url>" once ready; --port 0 picks a free port.

  python3 stubs/update-server/server.py --port 8771 --exe path/to/new/OrbitLauncher.exe --version 1.1.0 [--mandatory] [--minimum 1.0.5]
"""
import argparse, hashlib, json, os, sys
from http.server import HTTPServer, BaseHTTPRequestHandler

p = argparse.ArgumentParser()
p.add_argument("--port", type=int, default=8771)
p.add_argument("--exe", required=True)
p.add_argument("--version", required=True)
p.add_argument("--mandatory", action="store_true")
p.add_argument("--minimum")
a = p.parse_args()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(a.exe, "rb") as f:
            data = f.read()
        if self.path == "/update.json":
            host = self.headers.get("Host") or f"127.0.0.1:{self.server.server_port}"
            body = json.dumps({
                "schemaVersion": 1,
                "version": a.version,
                "downloadUrl": f"http://{host}/OrbitLauncher.exe",
                "sha256": hashlib.sha256(data).hexdigest(),
                "sizeBytes": len(data),
                "minimumVersion": a.minimum,
                "mandatory": a.mandatory,
                "releaseNotes": [f"Version {a.version}."],
            }).encode()
            kind = "application/json"
        elif self.path == "/OrbitLauncher.exe":
            body, kind = data, "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", a.port), Handler)
print(f"listening on http://127.0.0.1:{server.server_port}/update.json", flush=True)
server.serve_forever()

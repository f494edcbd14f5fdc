#!/usr/bin/env python3
"""Stand-in for the update server, which can't be had here.

    python3 stubs/update_server.py PORT FOLDER

FOLDER holds releases.json ({"api_key": ..., "releases": [...]}) and the package files.
POST /check   form type, releaseno, _api_key: the newest release above releaseno, else empty data
GET  /NAME    the file NAME of FOLDER (what d_down_url points at)
POST /upload  multipart/form-data: stores the file part in FOLDER under its base name
"""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote

FOLDER = sys.argv[2] if len(sys.argv) > 2 else "."


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, content_type="application/json; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self, code, data):
        self.send(200, json.dumps({"code": code, "data": data}, ensure_ascii=False).encode("utf-8"))

    def do_GET(self):
        path = os.path.join(FOLDER, os.path.basename(unquote(self.path.split("?")[0])))
        if not os.path.isfile(path):
            return self.send(404, b"not found", "text/plain")
        with open(path, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/check":
            self.check({k: v[0] for k, v in parse_qs(body.decode("utf-8")).items()})
        elif self.path == "/upload":
            self.upload(body)
        else:
            self.send(404, b"not found", "text/plain")

    def check(self, form):
        with open(os.path.join(FOLDER, "releases.json"), encoding="utf-8") as f:
            store = json.load(f)
        if form.get("_api_key") != store["api_key"]:
            return self.answer(401, {})
        newest = max(store["releases"], key=lambda r: r["d_release_no"], default=None)
        if newest and newest["d_release_no"] > int(form.get("releaseno", "0")):
            return self.answer(0, newest)
        self.answer(0, {})

    def upload(self, body):
        boundary = b"--" + self.headers.get_param("boundary").encode("ascii")
        fields, stored = {}, {}
        for part in body.split(boundary)[1:-1]:
            head, _, data = part[2:-2].partition(b"\r\n\r\n")
            head = head.decode("utf-8")
            name = re.search(r'; name="([^"]*)"', head).group(1)
            filename = re.search(r'filename="([^"]*)"', head)
            if filename is None:
                fields[name] = data.decode("utf-8")
                continue
            stored = {"file": re.split(r"[\\/]", filename.group(1))[-1], "size": len(data)}
            with open(os.path.join(FOLDER, stored["file"]), "wb") as f:
                f.write(data)
        self.answer(0, dict(stored, fields=fields))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

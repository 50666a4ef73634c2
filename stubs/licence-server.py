#!/usr/bin/env python3
"""Stand-in for the Dallatro licensing server, which cannot be had here.

It holds no keys, so it recognises none: each request ApiClient sends (claim a record, release a
seat, list the seats) is refused with HTTP 401 and {"error": "..."}; any other path is 404.
Usage: licence-server.py PORT (0: a free one). It listens on 127.0.0.1 and prints the port.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {("POST", "/api/licence/record"), ("POST", "/api/licence/release"), ("GET", "/api/licence/seats")}
REFUSAL = "That licence key was not recognised by the licensing server stand-in, which holds no keys."


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        known = (self.command, self.path.split("?")[0]) in ROUTES
        body = json.dumps({"error": REFUSAL if known else "Not found."}).encode()
        self.send_response(401 if known else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer

    def log_message(self, format, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()

#!/usr/bin/env python3
"""STAND-IN for the vendor's licence server, which cannot be had here.

It is not the real server and issues no licence: it refuses every activation, validation and
deactivation with HTTP 403 and a JSON message, so no key passes anywhere.

    python3 stubs/license_server.py PORT
    IMAPBACKUP_LICENSE_SERVER_URL=http://127.0.0.1:PORT   (points the program at it)
"""
import json
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler

ACTIONS = {"/api/license/activate", "/api/license/validate", "/api/license/deactivate"}
REFUSAL = ("This is a stand-in for the vendor's licence server: it accepts no licence key, "
           "so the program stays the free edition.")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        # The body is read so the client is not cut off mid-send, but nothing in it can pass.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ACTIONS:
            self.answer(403, REFUSAL)
        else:
            self.answer(404, "Unknown licence server address: " + self.path)

    def answer(self, status, message):
        body = json.dumps({"success": False, "message": message}).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: license_server.py PORT")
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

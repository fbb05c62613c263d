#!/usr/bin/env python3
"""Stand-in for the update/licence server (licences, leases, extension repository, guides).

The real server can't be had here. This stand-in listens on loopback and refuses every request
the way the program's update clients read a refusal: a non-success status with a JSON body whose
"error" names the reason. No site is ever registered, no lease, grant, package or guide is served.
usage: server.py [port]   (default 5090; Zenvavel:Updates:ServiceUrl points at it)
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"error": "not_registered",
                           "message": "This update server stand-in registers no site."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = _refuse

    def log_message(self, fmt, *args):
        sys.stderr.write("update-server stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5090
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()

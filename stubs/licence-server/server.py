#!/usr/bin/env python3
"""Stand-in for the licence and sign-in server (not the real service).

Listens on the loopback address and port of src/LicenseConfiguration.json and refuses every
request with HTTP 403 and a JSON message, which the add-in's licence client shows as it is.
No sign-in, lease or purchase is ever granted."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "..", "..", "src", "LicenseConfiguration.json")) as f:
    server = urlparse(json.load(f)["Server"])

class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        body = json.dumps({"message": "This licence server is a stand-in: sign-in, trials and purchases are refused."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
    do_GET = do_POST = do_PUT = do_DELETE = refuse
    def log_message(self, *args):
        pass

httpd = HTTPServer((server.hostname, server.port), Refuse)
print("licence-server stand-in refusing on", server.geturl(), flush=True)
try:
    httpd.serve_forever()
except KeyboardInterrupt:
    sys.exit(0)

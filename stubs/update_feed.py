#!/usr/bin/env python3
"""Stand-in for Yikou's release feed: a small local server for trying and testing the update check.

Usage: python3 stubs/update_feed.py PORT VERSION DOWNLOAD_URL
It binds to 127.0.0.1 on PORT (0 picks a free one), prints the port it got, and answers every GET
with {"version": VERSION, "url": DOWNLOAD_URL}. Point YIKOU_UPDATE_URL at http://127.0.0.1:PORT/.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, version, url = int(sys.argv[1]), sys.argv[2], sys.argv[3]
body = json.dumps({"version": version, "url": url}).encode()


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", port), Feed)
print(server.server_port, flush=True)
server.serve_forever()

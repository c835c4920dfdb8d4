#!/usr/bin/env python3
"""Stand-in for the licence web service: answers every request on 127.0.0.1 with an empty list of
paid modules, so no licence is ever granted. Usage: licence.py [port] (8089 by default)."""
import http.server
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_POST = do_GET


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()

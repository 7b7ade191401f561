# Stand-in for the download servers that zgUpdate names: serves the files under FOLDER on 127.0.0.1:PORT, whatever the host.
# Start: python3 stubs/update-server.py PORT FOLDER; run zgUpdate with http_proxy=http://127.0.0.1:PORT to reach it.
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

port, folder = int(sys.argv[1]), sys.argv[2]


class handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        file = os.path.join(folder, path.lstrip("/"))
        if not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", port), handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the agency lookup server and the update server, on 127.0.0.1.

Usage: server.py PORT UPDATE_FOLDER CLIENTS_FILE

GetCityByClientId.aspx?Id=... and GetPccByClientId.aspx?Id=... answer from CLIENTS_FILE, one line
per client: id, city and PCC, separated by tabs; an unknown id gets a page without the span. Every
other path is served as a file from UPDATE_FOLDER. Each request is logged to standard error.
"""
import http.server
import sys
import urllib.parse

port, folder, clients = int(sys.argv[1]), sys.argv[2], sys.argv[3]
LOOKUPS = {"/GetCityByClientId.aspx": ("lblCity", 1), "/GetPccByClientId.aspx": ("lblPcc", 2)}


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=folder, **kwargs)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path not in LOOKUPS:
            return super().do_GET()
        span, column = LOOKUPS[url.path]
        client = urllib.parse.parse_qs(url.query).get("Id", [""])[0]
        with open(clients, encoding="utf-8") as f:
            rows = [line.rstrip("\r\n").split("\t") for line in f]
        found = [row[column] for row in rows if len(row) == 3 and row[0] == client]
        body = '<span id="%s">%s</span>' % (span, found[0]) if found else "No agency for this id."
        data = ("<html><body><form>%s</form></body></html>" % body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the mod's web host (mods.example), which these machines cannot reach.

Serves the files of FOLDER (default: stubs/mods.example) by the URL's path, also when the
request line carries the whole URL, as a client sends it to a proxy. Point the updater at it
with http_proxy=http://127.0.0.1:PORT. Port 0 takes a free port; the port is printed.

    python3 stubs/mods_host.py PORT [FOLDER]
"""
import functools, os, sys, urllib.parse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


if __name__ == "__main__":
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "mods.example")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=folder))
    print(f"Serving {folder} on 127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()

#!/usr/bin/env python3
"""Stand-in release server for WinDesk's "Cập nhật app".

Serves a release folder (WinDesk.sha256 and WinDesk.exe) over HTTPS on 127.0.0.1:443, the address
that setup.sh gives laptop.pelvanix.example, with the certificate that setup.sh makes. The query
string is ignored. Usage: server.py [release folder, default ./release]
"""
import functools
import http.server
import os
import ssl
import sys

here = os.path.dirname(os.path.abspath(__file__))
folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "release")
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "certs", "server.crt"), os.path.join(here, "certs", "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Serving", folder, "as https://laptop.pelvanix.example", flush=True)
server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the two remote sites, https://gdgpo.czt.gd.gov.cn and https://insights-service.example:
on 127.0.0.1:443 it serves <folder>/<host of the request>/<path> for GET and POST, 404 when there is
no such file. Run stubs/setup.sh first. Usage: python3 stubs/server.py <folder>"""
import http.server, mimetypes, os, ssl, sys

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        path = os.path.join(sys.argv[1], host, self.path.split("?")[0].lstrip("/"))
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as file:
            data = file.read()
        self.send_response(200)
        self.send_header("Content-Type", mimetypes.guess_type(path)[0] or "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        # The site answers a query with the file at its path; the body is read and left.
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.do_GET()

cert = os.path.join(os.path.dirname(os.path.abspath(__file__)), "cert")
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(cert, "server.pem"), os.path.join(cert, "server.key"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

# Stand-in of downloads.example (static files) and license.example (always 403) over HTTPS on 127.0.0.1:443
import os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT, CERT, KEY = (os.path.abspath(a) for a in sys.argv[1:4])
REFUSAL = b'{"code":"LICENSE_NOT_FOUND","message":"No licence matches this request."}'


class Handler(BaseHTTPRequestHandler):
    def __getattr__(self, name):  # do_GET, do_POST, ... all go to route()
        if name.startswith("do_"):
            return self.route
        raise AttributeError(name)

    def reply(self, status, body, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def route(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        if host == "license.example":
            return self.reply(403, REFUSAL, "application/json")
        path = os.path.normpath(os.path.join(ROOT, self.path.split("?")[0].lstrip("/")))
        if host != "downloads.example" or not path.startswith(ROOT + os.sep) or not os.path.isfile(path):
            return self.reply(404, b"not found\n", "text/plain")
        if self.command not in ("GET", "HEAD"):
            return self.reply(405, b"method not allowed\n", "text/plain")
        ctype = "application/json" if path.endswith(".json") else "application/octet-stream"
        with open(path, "rb") as f:
            self.reply(200, f.read(), ctype)


ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(CERT, KEY)
httpd = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
httpd.daemon_threads = True
httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True, do_handshake_on_connect=False)
httpd.serve_forever()

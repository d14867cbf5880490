#!/usr/bin/env python3
"""Stand-in for the package mirror (api.mirror.example, mirror.example) and the install stats server
(api.install-stats.example, install-stats.example), which can't be reached here. One HTTP proxy on 127.0.0.1 that
SoftBox reaches through http_proxy: after CONNECT it speaks TLS with RUN/server.crt and RUN/server.key (made by
stubs/run, signed by the run's own CA) and answers
  GET /<file>                       from stubs/packages/ (Range "bytes=N-" gives 206), else 404;
  GET /lantedor/yandex-install?...  appends the query as a line to RUN/reports.txt and answers {"ok": true}
                                    when e and p are 32 hex digits, {"ok": false} otherwise.
Usage: server.py RUN; it writes the port it listens on to RUN/port."""
import http.server, json, os, re, ssl, sys, urllib.parse

RUN = sys.argv[1]
PACKAGES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages")
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(os.path.join(RUN, "server.crt"), os.path.join(RUN, "server.key"))
ID = re.compile(r"[0-9a-f]{32}")


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/lantedor/yandex-install":
            with open(os.path.join(RUN, "reports.txt"), "a") as reports:
                reports.write(url.query + "\n")
            fields = urllib.parse.parse_qs(url.query)
            ok = all(ID.fullmatch(fields.get(k, [""])[0]) for k in ("e", "p"))
            return self.answer(200, json.dumps({"ok": ok}).encode(), {"Content-Type": "application/json"})
        path = os.path.join(PACKAGES, os.path.basename(urllib.parse.unquote(url.path)))
        if not os.path.isfile(path):
            return self.answer(404, b"not found\n")
        with open(path, "rb") as f:
            body = f.read()
        size, start = len(body), 0
        wanted = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if wanted:
            start = int(wanted.group(1))
            if start >= size:
                return self.answer(416, b"", {"Content-Range": "bytes */%d" % size})
            return self.answer(206, body[start:], {"Content-Range": "bytes %d-%d/%d" % (start, size - 1, size)})
        self.answer(200, body)

    def answer(self, status, body, headers={}):
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
with open(os.path.join(RUN, "port"), "w") as f:
    f.write(str(server.server_address[1]))
server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the 六青小站 website, which can't be had here: serves the setup check over HTTPS on
localhost for the pairings it issued, and takes the forwarder's reports.
Usage: site.py PORT PAIRING.json... (makes stubs/site.crt and site.key with openssl when missing)"""
import http.server, json, os, ssl, subprocess, sys, time

here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, "site.crt"), os.path.join(here, "site.key")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-keyout", key, "-out", cert,
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)
pairings = {}
for name in sys.argv[2:]:
    with open(name, encoding="utf-8") as f:
        p = json.load(f)
    pairings[p["token"]] = p
reported = {}


class Site(http.server.BaseHTTPRequestHandler):
    def pairing(self):
        auth = self.headers.get("Authorization", "")
        return pairings.get(auth[7:]) if auth.startswith("Bearer ") else None

    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self, path, then):
        p = self.pairing()
        if self.path != path:
            self.reply(404, {"error": "not found"})
        elif p is None:
            self.reply(401, {"error": "unknown token"})
        else:
            self.reply(200, then(p))

    def do_GET(self):
        self.answer("/api/live-bridge/setup-check", lambda p: {"room": p["room"], "source": p["source"],
                    "connected": time.time() - reported.get(p["token"], 0) < 60})

    def do_POST(self):
        self.answer("/api/live-bridge/report", lambda p: reported.update({p["token"]: time.time()}) or {"ok": True})


server = http.server.ThreadingHTTPServer(("localhost", int(sys.argv[1])), Site)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("listening", flush=True)
server.serve_forever()

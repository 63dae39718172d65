#!/usr/bin/env python3
"""Stand-in for the mod pack's update server, which these machines lack.

Serves a pack folder over HTTPS on localhost: /manifest.json is built on each request from the
folder (version.txt, and one entry per file under files/ with its real size and SHA-256); every
other path serves the file itself. At first start it makes a self-signed certificate for
localhost with openssl and adds it to Mono's trust store with `cert-sync --user`.

Usage: python3 stubs/update-server.py [FOLDER [PORT]]   (defaults: stubs/pack, 8443)
"""
import hashlib, http.server, json, os, ssl, subprocess, sys, urllib.parse

here = os.path.dirname(os.path.abspath(__file__))
root = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "pack"))
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
cert, key = os.path.join(here, ".cert", "localhost.pem"), os.path.join(here, ".cert", "localhost.key")

if not os.path.exists(cert):
    os.makedirs(os.path.dirname(cert), exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True)
    subprocess.run(["cert-sync", "--user", cert], check=True)


class Handler(http.server.SimpleHTTPRequestHandler):
    extensions_map = {**http.server.SimpleHTTPRequestHandler.extensions_map, ".txt": "text/plain; charset=utf-8"}

    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=root, **kwargs)

    def do_GET(self):
        if urllib.parse.urlsplit(self.path).path != "/manifest.json":
            return super().do_GET()
        files, base = [], os.path.join(root, "files")
        for folder, _, names in sorted(os.walk(base)):
            for name in sorted(names):
                path = os.path.join(folder, name)
                rel = os.path.relpath(path, base).replace(os.sep, "/")
                with open(path, "rb") as f:
                    digest = hashlib.file_digest(f, "sha256").hexdigest()
                files.append({"path": rel, "size": os.path.getsize(path), "sha256": digest, "url": "files/" + urllib.parse.quote(rel)})
        with open(os.path.join(root, "version.txt"), encoding="utf-8") as f:
            version = f.read().strip()
        body = json.dumps({"version": version, "changelog_url": f"https://localhost:{port}/changelog.txt", "files": files}, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("localhost", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Serving {root} at https://localhost:{port}/manifest.json", flush=True)
server.serve_forever()

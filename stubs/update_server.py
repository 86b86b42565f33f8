#!/usr/bin/env python3
"""Stand-in for the game's update server, on 127.0.0.1 only.

publish SRC OUT --port N   writes what the launcher's Patcher reads: OUT/objects/<2 hex>/<sha256>,
                           manifest.json, manifest.json.sig (RSA PKCS#1 SHA-256 over its exact bytes,
                           key in OUT/key.pem, made by openssl when missing) and a launcher.json
                           with the URLs on that port and the public key.
serve OUT --port N         serves OUT over HTTP (a Range request gets 206 and the rest of the file),
                           answers POST /token with a new {"token": ...}, and a news.json put in OUT.
"""
import argparse, base64, functools, hashlib, http.server, json, os, re, secrets, shutil, subprocess


def store(out, path):
    data = open(path, "rb").read()
    h = hashlib.sha256(data).hexdigest()
    os.makedirs(os.path.join(out, "objects", h[:2]), exist_ok=True)
    shutil.copyfile(path, os.path.join(out, "objects", h[:2], h))
    return {"s": len(data), "h": h}


def publish(a):
    os.makedirs(a.out, exist_ok=True)
    files = []
    for root, _, names in os.walk(a.src):
        for name in sorted(names):
            full = os.path.join(root, name)
            rel = os.path.relpath(full, a.src).replace(os.sep, "/")
            entry = dict(p=rel, **store(a.out, full))
            if rel in a.once:
                entry["once"] = True
            files.append(entry)
    manifest = {"format": 1, "version": a.version, "exe": a.exe, "files": files, "delete": a.delete}
    if a.launcher:
        manifest["launcher"] = dict(p="MT2Launcher.exe", **store(a.out, a.launcher))
    raw = json.dumps(manifest, indent=1).encode()
    open(os.path.join(a.out, "manifest.json"), "wb").write(raw)

    key = os.path.join(a.out, "key.pem")
    if not os.path.exists(key):
        subprocess.run(["openssl", "genrsa", "-out", key, "2048"], check=True, capture_output=True)
    sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=raw, check=True, capture_output=True).stdout
    open(os.path.join(a.out, "manifest.json.sig"), "wb").write(base64.b64encode(sig) + b"\n")

    text = subprocess.run(["openssl", "rsa", "-in", key, "-noout", "-text"], check=True, capture_output=True, text=True).stdout
    modulus = re.search(r"modulus:\s*([0-9a-f:\s]+)publicExponent", text).group(1)
    n = bytes.fromhex(re.sub(r"[:\s]", "", modulus)).lstrip(b"\0")
    e = int(re.search(r"publicExponent: (\d+)", text).group(1))
    base = "http://127.0.0.1:%d/" % a.port
    cfg = {"manifest_url": base + "manifest.json", "news_url": base + "news.json", "website_url": base,
           "register_url": base + "register", "token_url": base + "token", "require_signature": True,
           "public_key": {"n": base64.b64encode(n).decode(), "e": base64.b64encode(e.to_bytes(3, "big")).decode()},
           "client_dir": "client", "exe_args": a.exe_args}
    json.dump(cfg, open(os.path.join(a.out, "launcher.json"), "w"), indent=1)


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        m = re.match(r"bytes=(\d+)-$", self.headers.get("Range", ""))
        path = self.translate_path(self.path)
        if not m or not os.path.isfile(path):
            return super().do_GET()
        data = open(path, "rb").read()
        start = int(m.group(1))
        self.send_response(206)
        self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])

    def do_POST(self):
        if self.path != "/token":
            return self.send_error(404)
        json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))  # the launcher sends its versions
        body = json.dumps({"token": secrets.token_hex(16)}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def serve(a):
    handler = functools.partial(Handler, directory=a.out)
    http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler).serve_forever()


p = argparse.ArgumentParser()
sub = p.add_subparsers(dest="cmd", required=True)
pub = sub.add_parser("publish")
pub.add_argument("src")
pub.add_argument("out")
pub.add_argument("--port", type=int, required=True)
pub.add_argument("--version", default="1")
pub.add_argument("--exe", default="game.exe")
pub.add_argument("--exe-args", default="")
pub.add_argument("--launcher", help="a launcher build to offer as self-update")
pub.add_argument("--once", action="append", default=[])
pub.add_argument("--delete", action="append", default=[])
srv = sub.add_parser("serve")
srv.add_argument("out")
srv.add_argument("--port", type=int, required=True)
a = p.parse_args()
publish(a) if a.cmd == "publish" else serve(a)

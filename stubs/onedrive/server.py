#!/usr/bin/env python3
"""Stands in for Microsoft's sign-in service and the OneDrive Graph calls that Orbit Launcher makes.

On --port (plain http, 127.0.0.1):
  /oauth2/v2.0/authorize   sends the browser back to the localhost redirect_uri with a one-time code and the state
  /oauth2/v2.0/token       swaps the code for tokens once its PKCE verifier hashes (S256) to the challenge, and a
                           refresh token for new ones; anything else is invalid_grant
  /v1.0/me/drive...        the Graph calls of src/OneDrive.cs on the app folder (approot, its children, an item
                           by name, simple upload, createUploadSession, delete by id), bearer token required
On a second, https port (a self-signed certificate for 127.0.0.1, since Orbit Launcher sends pieces to https only):
  /upload/<id>             the upload session: PUT pieces by Content-Range, GET how far it got, DELETE to cancel
  /approot                 the folder's page that webUrl names, listing its files

The files sent are kept in --folder. Tokens live while the server runs, so restarting it signs everyone out.
The certificate is made once with openssl in ~/.config/orbit-onedrive-stub/ and put in the current user's Mono
trust store (~/.config/.mono/new-certs/Trust, as `cert-sync --user` does), so Mono's HttpClient accepts it.
Prints "listening on <authority> <graph>" once ready; --port 0 picks free ports.

  python3 stubs/onedrive/server.py --port 8772 --folder run/onedrive
"""
import argparse, base64, hashlib, json, os, re, secrets, shutil, ssl, subprocess, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qsl, unquote, urlencode

p = argparse.ArgumentParser()
p.add_argument("--port", type=int, default=8772)
p.add_argument("--folder", required=True)
p.add_argument("--account", default="you@localhost")
a = p.parse_args()
os.makedirs(a.folder, exist_ok=True)

config = os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config")
tls = os.path.join(config, "orbit-onedrive-stub")
cert, key = os.path.join(tls, "cert.pem"), os.path.join(tls, "key.pem")
if not os.path.exists(cert):
    os.makedirs(tls, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=127.0.0.1",
                    "-addext", "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
trust = os.path.join(config, ".mono", "new-certs", "Trust")
os.makedirs(trust, exist_ok=True)
name_hash = subprocess.run(["openssl", "x509", "-hash", "-noout", "-in", cert], check=True, capture_output=True, text=True).stdout.strip()
shutil.copyfile(cert, os.path.join(trust, name_hash + ".0"))

lock = threading.Lock()
codes, refresh_tokens, access_tokens, sessions = {}, set(), {}, {}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def item_id(name):
    return hashlib.sha1(name.encode()).hexdigest()[:16].upper()


def item(name):
    path = os.path.join(a.folder, name)
    st = os.stat(path)
    return {"id": item_id(name), "name": name, "size": st.st_size, "eTag": f'"{item_id(name)},{st.st_mtime_ns}"',
            "file": {}}


def store(name, data):
    tmp = os.path.join(a.folder, "." + name + ".part")
    with open(tmp, "wb") as f:
        f.write(data)
    os.replace(tmp, os.path.join(a.folder, name))


def files():
    return sorted(n for n in os.listdir(a.folder) if not n.startswith(".") and os.path.isfile(os.path.join(a.folder, n)))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=None, headers=()):
        data = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "text/html; charset=utf-8" if isinstance(body, bytes) else "application/json")
        for h in headers:
            self.send_header(*h)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, code, message):
        self.reply(status, {"error": {"code": code, "message": message}})

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def log_message(self, *args):
        pass

    def do_GET(self): self.route("GET")
    def do_PUT(self): self.route("PUT")
    def do_POST(self): self.route("POST")
    def do_DELETE(self): self.route("DELETE")


class SignInAndGraph(Handler):
    def route(self, method):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path == "/oauth2/v2.0/authorize" and method == "GET":
            return self.authorize(query)
        if url.path == "/oauth2/v2.0/token" and method == "POST":
            return self.token(dict(parse_qsl(self.body().decode())))
        if not url.path.startswith("/v1.0/"):
            return self.error(404, "itemNotFound", "No such address.")
        self.body_bytes = self.body()
        auth = self.headers.get("Authorization", "")
        with lock:
            live = access_tokens.get(auth[len("Bearer "):]) if auth.startswith("Bearer ") else None
        if live is None or live < time.time():
            return self.error(401, "InvalidAuthenticationToken", "Access token is missing or has expired.")
        self.graph(method, url.path[len("/v1.0"):])

    def authorize(self, q):
        redirect = q.get("redirect_uri", "")
        if not re.match(r"^http://(localhost|127\.0\.0\.1)(:\d+)?/", redirect) or not q.get("client_id"):
            return self.reply(400, b"<p>Unknown redirect address or app.</p>")
        answer = {"state": q.get("state", "")}
        if q.get("response_type") != "code" or q.get("code_challenge_method") != "S256" or not q.get("code_challenge"):
            answer.update(error="invalid_request", error_description="A code with an S256 challenge is needed.")
        else:
            code = secrets.token_urlsafe(24)
            with lock:
                codes[code] = (q["client_id"], redirect, q["code_challenge"])
            answer["code"] = code
        self.reply(302, None, [("Location", redirect + "?" + urlencode(answer))])

    def token(self, form):
        grant = form.get("grant_type")
        with lock:
            if grant == "authorization_code":
                client, redirect, challenge = codes.pop(form.get("code", ""), (None, None, None))
                ok = (client == form.get("client_id") and redirect == form.get("redirect_uri")
                      and b64url(hashlib.sha256(form.get("code_verifier", "").encode()).digest()) == challenge)
            else:
                ok = grant == "refresh_token" and form.get("refresh_token") in refresh_tokens
            if not ok:
                return self.reply(400, {"error": "invalid_grant", "error_description": "The code or sign-in is not valid."})
            access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
            access_tokens[access] = time.time() + 3600
            refresh_tokens.add(refresh)
        self.reply(200, {"token_type": "Bearer", "access_token": access, "refresh_token": refresh, "expires_in": 3600,
                         "scope": form.get("scope", "")})

    def graph(self, method, path):
        raw = urlsplit(self.path).path[len("/v1.0"):]
        named = re.match(r"^/me/drive/special/approot:/([^/]+):(/content|/createUploadSession)?$", raw)
        if method == "GET" and path == "/me/drive":
            free = shutil.disk_usage(a.folder).free
            return self.reply(200, {"owner": {"user": {"displayName": "Stand-in account", "email": a.account}},
                                    "quota": {"remaining": free}})
        if method == "GET" and path == "/me/drive/special/approot":
            return self.reply(200, {"id": "APPROOT", "name": "Orbit Launcher",
                                    "webUrl": f"https://127.0.0.1:{upload_server.server_port}/approot"})
        if method == "GET" and path == "/me/drive/special/approot/children":
            return self.reply(200, {"value": [item(n) for n in files()]})
        if named:
            name, action = unquote(named.group(1)), named.group(2)
            if method == "GET" and action is None:
                if name not in files():
                    return self.error(404, "itemNotFound", "The item doesn't exist.")
                return self.reply(200, item(name))
            if method == "PUT" and action == "/content":
                store(name, self.body_bytes)
                return self.reply(201, item(name))
            if method == "POST" and action == "/createUploadSession":
                sid = secrets.token_urlsafe(16)
                with lock:
                    sessions[sid] = {"name": name, "data": bytearray()}
                return self.reply(200, {"uploadUrl": f"https://127.0.0.1:{upload_server.server_port}/upload/{sid}",
                                        "expirationDateTime": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(time.time() + 86400))})
        gone = re.match(r"^/me/drive/items/([^/]+)$", raw)
        if method == "DELETE" and gone:
            for n in files():
                if item_id(n) == unquote(gone.group(1)):
                    os.remove(os.path.join(a.folder, n))
                    return self.reply(204)
            return self.error(404, "itemNotFound", "The item doesn't exist.")
        self.error(400, "invalidRequest", f"{method} {path} is not a call this stand-in knows.")


class Uploads(Handler):
    def route(self, method):
        path = urlsplit(self.path).path
        if method == "GET" and path == "/approot":
            rows = "".join(f"<li>{n} ({os.path.getsize(os.path.join(a.folder, n))} bytes)</li>" for n in files())
            return self.reply(200, f"<!doctype html><title>Orbit Launcher</title><h1>Apps / Orbit Launcher</h1><ul>{rows}</ul>".encode())
        m = re.match(r"^/upload/([^/]+)$", path)
        piece = self.body() if method == "PUT" else b""
        with lock:
            session = sessions.get(m.group(1)) if m else None
            if session is None:
                return self.error(404, "itemNotFound", "The upload session doesn't exist.")
            data = session["data"]
            if method == "DELETE":
                del sessions[m.group(1)]
                return self.reply(204)
            if method == "GET":
                return self.reply(200, {"nextExpectedRanges": [f"{len(data)}-"]})
            r = re.match(r"^bytes (\d+)-(\d+)/(\d+)$", self.headers.get("Content-Range", ""))
            if not r or int(r.group(2)) - int(r.group(1)) + 1 != len(piece):
                return self.error(400, "invalidRange", "Content-Range doesn't match the bytes sent.")
            start, total = int(r.group(1)), int(r.group(3))
            if start != len(data):
                return self.error(416, "invalidRange", f"Expected the piece starting at {len(data)}.")
            data += piece
            if len(data) < total:
                return self.reply(202, {"nextExpectedRanges": [f"{len(data)}-"]})
            del sessions[m.group(1)]
            store(session["name"], bytes(data))
        self.reply(201, item(session["name"]))


server = ThreadingHTTPServer(("127.0.0.1", a.port), SignInAndGraph)
upload_server = ThreadingHTTPServer(("127.0.0.1", 0), Uploads)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
upload_server.socket = context.wrap_socket(upload_server.socket, server_side=True)
threading.Thread(target=upload_server.serve_forever, daemon=True).start()
base = f"http://127.0.0.1:{server.server_port}"
print(f"listening on {base}/oauth2/v2.0/ {base}/v1.0", flush=True)
server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the messenger's own web services (Python 3, standard library only).

One HTTPS server (default 127.0.0.1:443) answers for several host names, routed by the Host
header. Nothing is canned: answers come from the request, from the data files and from the
prosody server that stubs/setup-server.sh starts.

Endpoints
  messenger-api.example
    POST /api/reserve-uin   no body: a random free number (5-10 digits, no prosody account, not
                            reserved) -> {"uin","token"}; {"uin":"N"}: N -> {"uin","token"}, or 400
                            {"error"} (not 5-10 digits) / 409 {"error"} (account exists).
                            Reserving a number again gives it a new token (the old one stops working).
    POST /api/register      {"uin","token","password","email"}: 409 {"error"} unless token is the one
                            last reserved for uin (a token works once) or if the account exists; else
                            `prosodyctl [--config $STUB_PROSODY_CONFIG] register <uin> <domain> <password>`
                            -> {"queued": false}; the number and email go to registrations.jsonl
    POST /api/report        JSON object -> one line in $STUB_RUN_DIR/reports.jsonl; anything else 400
  feedback.example
    POST /api/feedback      JSON object -> one line in $STUB_RUN_DIR/feedback.jsonl; anything else 400
  messenger.example
    GET  /api/latest-version  {"version"} from $STUB_DATA_DIR/latest-version.json
    GET  /api/broadcast     {"id","message"} from $STUB_DATA_DIR/broadcast.json (the program shows it
                            once, when id > the last id it saw, which starts at 0: id 0 = no broadcast)
    GET  /api/download, /portal/...  tiny HTML pages (the program opens them in a browser)
    POST /api/xmpp/bosh     each BOSH <body/> is forwarded to prosody's http-bind and its answer
                            returned (less the <starttls/> offer prosody 0.12.3 wrongly makes there,
                            and less the xmlns it puts on <stream:features>).
                            TEST SWITCH: while the file $STUB_DATA_DIR/bosh-off exists (looked at on
                            every request) this answers 503, so the client's BOSH tier fails.
    POST /api/xmpp/open     -> {"sessionId"}: a connection to prosody's direct-TLS c2s port; the bridge
                            does the TLS itself and relays plaintext XMPP (the client sends no STARTTLS)
    POST /api/xmpp/send/ID  the body bytes go to prosody; 410 once the connection is closed
    GET  /api/xmpp/recv/ID  waits up to 25 s: 200 with what prosody sent, 204 if nothing came, 410 once
                            the connection is closed; an unknown ID gets 404 here and on send/close
    DELETE /api/xmpp/close/ID  closes it
  emoji-service.example
    GET  /api/emoji/manifest.json, /api/emoji/<file>   files of $STUB_DATA_DIR/emoji/
  chat-service.example
    POST /api/file-upload?filename=NAME  body -> $STUB_RUN_DIR/uploads/<id>/NAME,
                            answers {"url": "https://chat-service.example/files/<id>/NAME"}
    GET  /files/<id>/NAME   the same bytes

Environment (only the certificate is required)
  STUB_CERT, STUB_KEY   TLS certificate and key (PEM), one for every host name
  STUB_BIND, STUB_PORT  listen address and port (127.0.0.1, 443)
  STUB_DATA_DIR         data, default stubs/data: latest-version.json, broadcast.json,
                        emoji/manifest.json and the emoji/*.png it names; the bosh-off switch
  STUB_RUN_DIR          what is received, default stubs/run/webservices (not committed)
  STUB_PROSODY_CONFIG   prosody config for prosodyctl; unset: prosodyctl's default
  STUB_PROSODY_DATA     prosody's data dir, to see which accounts exist; default: `prosodyctl about`
  STUB_XMPP_DOMAIN      VirtualHost of the accounts (203.0.113.10)
  STUB_BOSH_URL         prosody's http-bind (http://127.0.0.1:5280/http-bind)
  STUB_C2S_TLS          prosody's direct-TLS c2s host:port (127.0.0.1:5223)
"""
import http.client, json, os, random, re, secrets, socket, ssl, subprocess, sys, threading, time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

env = os.environ.get
HERE = os.path.dirname(os.path.abspath(__file__))
DATA = env("STUB_DATA_DIR") or os.path.join(HERE, "data")
RUN = env("STUB_RUN_DIR") or os.path.join(HERE, "run", "webservices")
DOMAIN = env("STUB_XMPP_DOMAIN", "203.0.113.10")
BOSH = urllib.parse.urlsplit(env("STUB_BOSH_URL", "http://127.0.0.1:5280/http-bind"))
C2S_HOST, _, C2S_PORT = env("STUB_C2S_TLS", "127.0.0.1:5223").rpartition(":")
STARTTLS = re.compile(rb"<starttls [^>]*urn:ietf:params:xml:ns:xmpp-tls[^>]*(/>|>.*?</starttls>)", re.S)
FEATURES = re.compile(rb"<stream:features xmlns=['\"]jabber:client['\"]>")

lock = threading.Lock()   # guards reservations, sessions and the .jsonl files
reservations = {}         # uin -> token
sessions = {}             # sessionId -> Bridge
prosody_data = env("STUB_PROSODY_DATA")

def prosodyctl(*args):
    # Run as root, prosodyctl switches to the prosody user by itself.
    config = ["--config", env("STUB_PROSODY_CONFIG")] if env("STUB_PROSODY_CONFIG") else []
    return subprocess.run(["prosodyctl"] + config + list(args), capture_output=True, text=True,
                          timeout=60, stdin=subprocess.DEVNULL)

def account_exists(uin):
    global prosody_data
    if not prosody_data:
        m = re.search(r"Data directory:\s*(\S+)", prosodyctl("about").stdout)
        prosody_data = m.group(1) if m else "/var/lib/prosody"
    enc = lambda s: re.sub(r"[^A-Za-z0-9]", lambda c: "%%%02x" % ord(c.group()), s)  # prosody's file names
    return os.path.exists(os.path.join(prosody_data, enc(DOMAIN), "accounts", enc(uin) + ".dat"))

def append_jsonl(name, obj):
    os.makedirs(RUN, exist_ok=True)
    with lock, open(os.path.join(RUN, name), "a", encoding="utf-8") as f:
        f.write(json.dumps(obj, ensure_ascii=False) + "\n")

def read_data(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as f:
        return json.load(f)

def safe_name(name):
    name = os.path.basename(name.replace("\\", "/")).strip()
    return None if name in ("", ".", "..") else name

class Bridge:
    """One XMPP connection to prosody's direct-TLS port. TLS runs on memory BIOs under one lock, so
    the pump thread (reading) and the request threads (writing) never use the SSL object at once."""

    def __init__(self):
        self.raw = socket.create_connection((C2S_HOST, int(C2S_PORT)), timeout=15)
        self.lock, self.cond = threading.Lock(), threading.Condition()
        self.buf, self.closed, self.used = bytearray(), False, time.time()
        ctx = ssl.create_default_context()
        ctx.check_hostname, ctx.verify_mode = False, ssl.CERT_NONE
        self.inc, self.out = ssl.MemoryBIO(), ssl.MemoryBIO()
        self.tls = ctx.wrap_bio(self.inc, self.out, server_hostname=DOMAIN)
        try:
            while True:
                try:
                    self.tls.do_handshake()
                    break
                except ssl.SSLWantReadError:
                    self.flush()
                    data = self.raw.recv(65536)
                    if not data:
                        raise ConnectionError("closed during the TLS handshake")
                    self.inc.write(data)
            self.flush()
            self.raw.settimeout(None)
        except BaseException:
            self.raw.close()
            raise
        threading.Thread(target=self.pump, daemon=True).start()

    def flush(self):
        self.raw.sendall(self.out.read())

    def send(self, data):
        with self.lock:
            self.tls.write(data)
            self.flush()

    def pump(self):
        eof = False
        try:
            while not eof:
                data, got = self.raw.recv(65536), bytearray()
                if not data:
                    break
                with self.lock:
                    self.inc.write(data)
                    while True:
                        try:
                            chunk = self.tls.read(65536)
                        except ssl.SSLWantReadError:
                            break
                        except ssl.SSLZeroReturnError:
                            chunk = b""
                        if not chunk:   # TLS close_notify: prosody ended the connection
                            eof = True
                            break
                        got += chunk
                    self.flush()
                with self.cond:
                    self.buf += got
                    self.cond.notify_all()
        except (OSError, ssl.SSLError):
            pass
        self.close()
        self.raw.close()

    def recv(self, wait):
        with self.cond:
            self.cond.wait_for(lambda: self.buf or self.closed, timeout=wait)
            data = bytes(self.buf)
            self.buf.clear()
            return data

    def close(self):
        with self.cond:
            self.closed = True
            self.cond.notify_all()
        try:
            self.raw.shutdown(socket.SHUT_RDWR)   # the pump thread then ends and closes the socket
        except OSError:
            pass

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive; every answer has a Content-Length
    timeout = 300

    def log_message(self, fmt, *args):
        host = self.headers.get("Host", "-") if hasattr(self, "headers") else "-"
        sys.stderr.write("%s %s %s\n" % (time.strftime("%H:%M:%S"), host, fmt % args))

    def body(self):
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = bytearray()
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():   # trailers
                    pass
                return bytes(data)
            data += self.rfile.read(size)
            self.rfile.readline()

    def json_body(self):
        try:
            obj = json.loads(self.body().decode("utf-8"))
        except ValueError:   # also UnicodeDecodeError
            return None
        return obj if isinstance(obj, dict) else None

    def answer(self, status, data=b"", ctype="application/json; charset=utf-8"):
        if isinstance(data, (dict, list)):
            data = json.dumps(data, ensure_ascii=False)
        if isinstance(data, str):
            data = data.encode("utf-8")
        self.send_response(status)
        if status != 204:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def error(self, status, message):
        self.answer(status, {"error": message})

    do_GET = do_HEAD = do_POST = do_PUT = do_DELETE = lambda self: self.route()

    def route(self):
        host = self.headers.get("Host", "").split(":")[0].lower()
        path, _, query = self.path.partition("?")
        self.query = urllib.parse.parse_qs(query)
        try:
            for h, pattern, fn in ROUTES:
                m = re.fullmatch(pattern, "%s %s" % (self.command, path))
                if h == host and m:
                    return fn(self, *m.groups())
            self.error(404, "no such endpoint: %s %s%s" % (self.command, host, path))
        except (ConnectionError, ssl.SSLError, socket.timeout):   # the client went away
            pass
        except Exception as e:   # a bug or a broken data file: say so rather than drop the connection
            self.log_message("error: %r", e)
            self.error(500, "%s: %s" % (type(e).__name__, e))

    # messenger-api.example
    def reserve_uin(self):
        raw = self.body().strip()
        if raw:
            try:
                uin = str(json.loads(raw.decode("utf-8")).get("uin") or "").strip()
            except (ValueError, AttributeError):
                return self.error(400, "The request is not a JSON object.")
            if not re.fullmatch(r"[0-9]{5,10}", uin):
                return self.error(400, "A number has 5 to 10 digits.")
            if account_exists(uin):
                return self.error(409, "Number %s is already taken." % uin)
        else:
            for _ in range(1000):
                digits = random.randint(5, 10)
                uin = str(random.randint(10 ** (digits - 1), 10 ** digits - 1))
                if uin not in reservations and not account_exists(uin):
                    break
            else:
                return self.error(503, "No free number was found.")
        token = secrets.token_hex(16)
        with lock:
            reservations[uin] = token
        self.answer(200, {"uin": uin, "token": token})

    def register(self):
        req = self.json_body()
        if req is None:
            return self.error(400, "The request is not a JSON object.")
        uin, token, password = (str(req.get(k) or "") for k in ("uin", "token", "password"))
        if not password:
            return self.error(400, "A password is needed.")
        with lock:
            if not token or reservations.get(uin) != token:
                return self.error(409, "The reservation of this number is no longer valid. "
                                       "A new number was reserved: click Register again.")
            del reservations[uin]
        if account_exists(uin):
            return self.error(409, "Number %s is already taken." % uin)
        r = prosodyctl("register", uin, DOMAIN, password)
        if r.returncode != 0 or not account_exists(uin):
            return self.error(500, "Could not create the account: " + (r.stdout + r.stderr).strip()[-300:])
        append_jsonl("registrations.jsonl", {"uin": uin, "email": req.get("email"),
                                             "time": time.strftime("%Y-%m-%dT%H:%M:%S%z")})
        self.answer(200, {"queued": False})

    def store(self, name):
        obj = self.json_body()
        if obj is None:
            return self.error(400, "The body is not a JSON object.")
        append_jsonl(name, obj)
        self.answer(200, {"ok": True})

    # messenger.example
    def latest_version(self):
        self.answer(200, {"version": str(read_data("latest-version.json")["version"])})

    def broadcast(self):
        b = read_data("broadcast.json")
        self.answer(200, {"id": int(b.get("id", 0)), "message": str(b.get("message", ""))})

    def page(self, *_):
        if "/download" in self.path:
            title, text = "Download", "The latest version is %s." % read_data("latest-version.json")["version"]
        else:
            title, text = "Web portal", "Sign in to manage your account."
        self.answer(200, "<!doctype html><title>Messenger: %s</title><h1>%s</h1><p>%s</p>\n"
                    % (title, title, text), "text/html; charset=utf-8")

    def bosh(self):
        data = self.body()
        if os.path.exists(os.path.join(DATA, "bosh-off")):
            return self.answer(503, "BOSH is switched off (bosh-off in the data dir)", "text/plain")
        conn = http.client.HTTPConnection(BOSH.hostname, BOSH.port or 80, timeout=120)
        try:   # X-Forwarded-Proto: prosody then counts the session as encrypted (allows PLAIN)
            conn.request("POST", BOSH.path, data, {"Host": DOMAIN, "X-Forwarded-Proto": "https",
                         "X-Forwarded-For": self.client_address[0],
                         "Content-Type": self.headers.get("Content-Type", "text/xml; charset=utf-8")})
            r = conn.getresponse()
            status, ctype, reply = r.status, r.getheader("Content-Type", "text/xml"), r.read()
        except OSError as e:
            self.log_message("bosh: %r", e)
            return self.answer(502, "prosody http-bind unreachable: %s" % e, "text/plain")
        finally:
            conn.close()
        # prosody 0.12.3 offers <starttls/> on BOSH (its HTTP connections could do it); TLS can't be
        # negotiated inside BOSH and the client would try, so that offer is removed. It also gives
        # <stream:features> the default xmlns='jabber:client', which XEP-0206's examples (and the
        # client, which looks for the bare tag) do not have: that is removed too.
        self.answer(status, FEATURES.sub(b"<stream:features>", STARTTLS.sub(b"", reply)), ctype)

    def xmpp_open(self):
        self.body()
        try:
            bridge = Bridge()
        except (OSError, ssl.SSLError) as e:
            return self.error(502, "prosody c2s unreachable: %s" % e)
        sid = secrets.token_hex(16)
        with lock:
            for old in [k for k, s in sessions.items() if s.closed or time.time() - s.used > 600]:
                sessions.pop(old).close()
            sessions[sid] = bridge
        self.answer(200, {"sessionId": sid})

    def session(self, sid):
        s = sessions.get(sid)
        if s:
            s.used = time.time()
            return s
        self.error(404, "no such session")

    def xmpp_send(self, sid):
        data, s = self.body(), self.session(sid)
        try:
            if s and not s.closed:
                s.send(data)
                return self.answer(200, {"sent": len(data)})
        except (OSError, ssl.SSLError):
            s.close()
        if s:
            self.error(410, "the XMPP connection is closed")

    def xmpp_recv(self, sid):
        s = self.session(sid)
        if not s:
            return
        data = s.recv(25)   # the client gives up after 35 s
        if data:
            self.answer(200, data, "text/xml; charset=utf-8")
        elif s.closed:
            with lock:
                sessions.pop(sid, None)
            self.error(410, "the XMPP connection is closed")
        else:
            self.answer(204)

    def xmpp_close(self, sid):
        self.body()
        with lock:
            s = sessions.pop(sid, None)
        if not s:
            return self.error(404, "no such session")
        s.close()
        self.answer(200, {"closed": True})

    # emoji-service.example, chat-service.example
    def send_file(self, path, ctype):
        if not os.path.isfile(path):
            return self.error(404, "no such file")
        with open(path, "rb") as f:
            self.answer(200, f.read(), ctype)

    def emoji(self, name):
        path = os.path.join(DATA, "emoji", safe_name(urllib.parse.unquote(name)) or "-")
        if path.endswith(".json") and os.path.isfile(path):   # parsed: a broken manifest gives a 500
            with open(path, encoding="utf-8") as f:
                return self.answer(200, json.load(f))
        self.send_file(path, "image/png" if path.endswith(".png") else "application/octet-stream")

    def upload(self):
        name, data = safe_name((self.query.get("filename") or [""])[0]), self.body()
        if not name:
            return self.error(400, "filename is missing")
        fid = secrets.token_hex(8)
        os.makedirs(os.path.join(RUN, "uploads", fid))
        with open(os.path.join(RUN, "uploads", fid, name), "wb") as f:
            f.write(data)
        self.answer(200, {"url": "https://chat-service.example/files/%s/%s" % (fid, urllib.parse.quote(name))})

    def download(self, fid, name):
        name = safe_name(urllib.parse.unquote(name)) or "-"
        self.send_file(os.path.join(RUN, "uploads", fid, name), "application/octet-stream")

API, MSG, GET = "messenger-api.example", "messenger.example", "(?:GET|HEAD)"
ROUTES = [
    (API, "POST /api/reserve-uin", Handler.reserve_uin),
    (API, "POST /api/register", Handler.register),
    (API, "POST /api/report", lambda h: h.store("reports.jsonl")),
    ("feedback.example", "POST /api/feedback", lambda h: h.store("feedback.jsonl")),
    (MSG, GET + " /api/latest-version", Handler.latest_version),
    (MSG, GET + " /api/broadcast", Handler.broadcast),
    (MSG, GET + " /api/download/?", Handler.page),
    (MSG, GET + " /portal(/.*)?", Handler.page),
    (MSG, "POST /api/xmpp/bosh", Handler.bosh),
    (MSG, "POST /api/xmpp/open", Handler.xmpp_open),
    (MSG, "POST /api/xmpp/send/([0-9a-f]+)", Handler.xmpp_send),
    (MSG, "GET /api/xmpp/recv/([0-9a-f]+)", Handler.xmpp_recv),
    (MSG, "(?:DELETE|POST) /api/xmpp/close/([0-9a-f]+)", Handler.xmpp_close),
    ("emoji-service.example", GET + " /api/emoji/([^/]+)", Handler.emoji),
    ("chat-service.example", "(?:POST|PUT) /api/file-upload", Handler.upload),
    ("chat-service.example", GET + " /files/([0-9a-f]+)/([^/]+)", Handler.download),
]

class Server(ThreadingHTTPServer):
    daemon_threads = allow_reuse_address = True

    def finish_request(self, request, client_address):
        # The TLS handshake happens here, in the connection's own thread, not in the accept loop.
        request.settimeout(30)
        try:
            tls = CTX.wrap_socket(request, server_side=True)
        except (OSError, ssl.SSLError):
            return
        try:
            self.RequestHandlerClass(tls, client_address, self)
        finally:
            tls.close()

if __name__ == "__main__":
    if not (env("STUB_CERT") and env("STUB_KEY")):
        sys.exit("webservices.py: set STUB_CERT and STUB_KEY")
    CTX = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CTX.load_cert_chain(env("STUB_CERT"), env("STUB_KEY"))
    addr = (env("STUB_BIND", "127.0.0.1"), int(env("STUB_PORT", "443")))
    httpd = Server(addr, Handler)
    print("webservices.py: https://%s:%d data=%s run=%s" % (addr + (DATA, RUN)), flush=True)
    httpd.serve_forever()

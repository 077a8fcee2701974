#!/usr/bin/env python3
"""Stand-in for the mobile print server that the renderer pairs with (the real one is a server that
commands other machines; it is not rebuilt here). Python 3, standard library only, plus the `openssl` tool.

It is an HTTPS server (host/port from settings.json, default 127.0.0.1 on the standard port 443) that answers the renderer's REST
client with real state, kept in memory and saved as state.json in the state directory (settings "stateDir",
relative to settings.json, default state/ next to this file; or --state DIR). Job files (jobs/), uploads
(uploads/) and the server certificate (key.pem, cert.pem and its DER copy cert.cer, made at start when missing) live there too.

Protocol (JSON member names are case-sensitive; the server's address is its host alone on port 443, as a real
server's is, so that the renderer finds its pairing by the caller's address; on any other port "host:port"; every application
answer is HTTP 200 with "errorCode" (0 = ok) and "errorDesc"; malformed JSON -> HTTP 400; unknown path -> 404).
Error codes: 5001 invalid auth key, 5003 unknown renderer id, 61 no job waiting, 64 unknown job.
  POST   /iprint/renderer                 register ProxyRenderer {"authKey",...} -> {"rendererID","serverDns","serverVersion"};
                                          auth key not in settings "authKeys" -> 5001. Each success issues a new id.
  DELETE /iprint/renderer                 {"rendererID"} -> removes it; unknown -> 5003
  PUT    /iprint/renderer                 update {"rendererID",...}: stores rendererName, restServerPort, secureServer,
                                          rendererState, formats, supportedFormats; unknown -> 5003
  PUT    /iprint/renderer?op=heartbeat    {"rendererID"} -> counts it, records the time; {"serverDns": announced address}
  GET    /iprint/renderer/job/joburi?rendererId=ID        oldest queued job not yet handed out (then handed out) or 61
  GET    /iprint/renderer/job/jobfiles/<jobId>?rendererId=ID  raw job bytes; unknown job -> HTTP 404
                                          (unknown renderer -> HTTP 403 with a 5003 body, as there is no JSON answer here)
  POST   /iprint/renderer/job/upload/<jobId>?rendererId=ID    raw PostScript body, kept as uploads/<jobId>.ps; unknown job -> 64
  PUT    /iprint/renderer/job/jobstatus/<jobId>/state/?rendererId=ID  {"state","errorCode","errorDesc"} recorded; unknown job -> 64
  GET    /iprint/renderers/printers?rendererId=ID  {"printerAgentList":[{"id","IPAddress","driverURI"}]}
  PUT    /iprint/renderers/printer?op=enable_ack|disable_ack   {"printerAgentList":[...]} recorded
  GET    /iprint/drivers/<name>           {"driverName","driverTimestamp","driverUriOnRMS","driverVersion"}; unknown -> 404
  GET    /iprint/drivers/<name>/package   zip of the folder drivers/<name>/ (built per request)
  Driver timestamp/version come from settings "drivers"/<name>, else "driverDefaults".
The renderer's own API (plain HTTP): POST http://<renderer>:8080/msr/register with ProxyRenderer {"authKey","serverDns",
"rendererName","defaultDriver","formats":{...}} makes the renderer register here (see `pair`).
Admin paths on the same server (no auth; local stand-in): GET /admin/state, POST /admin/jobs, /admin/dns, /admin/printers.

Run (every command accepts --settings FILE and --state DIR):
  mobileserver.py serve                         prints "listening on https://HOST:PORT", serves until killed
  mobileserver.py state                         state as JSON (from the running server, else from the state file)
  mobileserver.py pair RENDERER_HOST[:PORT] [--key KEY] [--name NAME] [--driver NAME]
  mobileserver.py add-job FILE [--format F] [--printer ID] [--pages R] [--copies N] [--media N] [--landscape] [--mono] [--duplex]
  mobileserver.py set-dns ADDRESS               heartbeats announce ADDRESS from now on ("" = the server's own address)
  mobileserver.py add-printer ID IP [--driver NAME]
add-job, set-dns and add-printer talk to the running server; when it is down they apply the same change to the state file.
"""
import argparse, base64, io, json, os, ssl, subprocess, sys, threading, time, zipfile
import urllib.error, urllib.parse, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
OK, INVALID_KEY, UNKNOWN_RENDERER, NO_JOB, UNKNOWN_JOB = 0, 5001, 5003, 61, 64
DESC = {OK: "", INVALID_KEY: "invalid auth key", UNKNOWN_RENDERER: "unknown renderer id",
        NO_JOB: "no job waiting", UNKNOWN_JOB: "unknown job"}


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())


def answer(code=OK, **extra):
    d = {"errorCode": code, "errorDesc": DESC.get(code, "")}
    d.update(extra)
    return d


class Config:
    def __init__(self, args):
        path = args.settings or os.path.join(HERE, "settings.json")
        with open(path) as f:
            self.s = json.load(f)
        base = os.path.dirname(os.path.abspath(path))
        self.host = self.s.get("host", "127.0.0.1")
        self.port = int(self.s.get("port", 443))
        self.address = self.host if self.port == 443 else "%s:%d" % (self.host, self.port)
        self.state_dir = os.path.abspath(args.state or os.path.join(base, self.s.get("stateDir", "state")))
        self.drivers_dir = os.path.join(base, self.s.get("driversDir", "drivers"))
        self.keys = self.s.get("authKeys", ["stand-in-key"])

    def driver_uri(self, name):
        return "https://%s/iprint/drivers/%s" % (self.address, name) if name else ""


class State:
    """The server's state; every change goes through one of these methods under the lock and is saved."""

    def __init__(self, cfg):
        self.cfg, self.lock = cfg, threading.RLock()
        self.path = os.path.join(cfg.state_dir, "state.json")
        self.d = {"nextRendererId": 1, "issuedIds": [], "renderers": {}, "nextJobId": 1, "jobs": [],
                  "serverDns": "", "printerAgents": [], "printerAcks": []}
        if os.path.exists(self.path):
            with open(self.path) as f:
                self.d.update(json.load(f))

    def save(self):
        os.makedirs(self.cfg.state_dir, exist_ok=True)
        with open(self.path + ".tmp", "w") as f:
            json.dump(self.d, f, indent=1)
        os.replace(self.path + ".tmp", self.path)

    def job(self, job_id):
        return next((j for j in self.d["jobs"] if str(j["jobId"]) == str(job_id)), None)

    def add_job(self, meta, data):
        opts = {"color": not meta.get("mono"), "mediaType": int(meta.get("media", 1)),
                "duplex": bool(meta.get("duplex")), "copies": int(meta.get("copies", 1)),
                "pageRange": meta.get("pages") or "all", "printMailBody": True,
                "landscapeMode": bool(meta.get("landscape")), "rendererPrinter": "", "rendererPort": "",
                "convet2Pdf": False}
        with self.lock:
            job_id = self.d["nextJobId"]
            self.d["nextJobId"] += 1
            doc = os.path.basename(meta.get("docName") or "job")
            rel = os.path.join("jobs", "%d_%s" % (job_id, doc))
            os.makedirs(os.path.join(self.cfg.state_dir, "jobs"), exist_ok=True)
            with open(os.path.join(self.cfg.state_dir, rel), "wb") as f:
                f.write(data)
            self.d["jobs"].append({"jobId": job_id, "name": doc, "docName": doc,
                                   "format": meta.get("format") or os.path.splitext(doc)[1].lstrip("."),
                                   "printerId": meta.get("printer") or "", "userId": self.cfg.s.get("userId", "admin"),
                                   "email": "", "printingOptions": opts, "file": rel, "bytes": len(data),
                                   "queuedAt": now(), "handedTo": None, "handedAt": None, "state": 0,
                                   "statuses": [], "upload": None})
            self.save()
            return answer(jobId=job_id)

    def set_dns(self, body):
        with self.lock:
            self.d["serverDns"] = body.get("serverDns") or ""
            self.save()
            return answer(serverDns=self.d["serverDns"] or self.cfg.address)

    def add_printer(self, pa):
        with self.lock:
            agents = [p for p in self.d["printerAgents"] if p["id"] != pa["id"]]
            self.d["printerAgents"] = agents + [pa]
            self.save()
            return answer(printerAgentList=self.d["printerAgents"])


class Handler(BaseHTTPRequestHandler):
    timeout = 60

    def setup(self):
        super().setup()
        self.request.do_handshake()   # in this request's thread, not in the accepting one

    def reply(self, status, body, ctype="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def raw_body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def do_GET(self):
        self.route()

    do_POST = do_PUT = do_DELETE = do_GET

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(url.query)
        self.op = q.get("op", [""])[0]
        self.rid = q.get("rendererId", [""])[0]
        segs = [urllib.parse.unquote(s) for s in url.path.split("/") if s]
        key, full = self.command + " " + "/".join(segs[:4]), self.command + " " + "/".join(segs)
        try:
            if segs[:2] == ["iprint", "drivers"] and len(segs) in (3, 4) and self.command == "GET":
                return self.driver(segs[2], len(segs) == 4 and segs[3] == "package", len(segs) == 3)
            if len(segs) == 5 and key in ("GET iprint/renderer/job/jobfiles", "POST iprint/renderer/job/upload") \
                    or len(segs) == 6 and key == "PUT iprint/renderer/job/jobstatus" and segs[5] == "state":
                return self.job_call(segs[3], segs[4])
            handler = {"POST iprint/renderer": self.register, "DELETE iprint/renderer": self.unregister,
                       "PUT iprint/renderer": self.heartbeat if self.op == "heartbeat" else self.update,
                       "GET iprint/renderer/job/joburi": self.next_job,
                       "GET iprint/renderers/printers": self.printers,
                       "PUT iprint/renderers/printer": self.ack if self.op in ("enable_ack", "disable_ack") else None,
                       "GET admin/state": self.admin_state, "POST admin/jobs": self.admin_job,
                       "POST admin/dns": lambda: STATE.set_dns(self.json_body()),
                       "POST admin/printers": lambda: STATE.add_printer(self.json_body())}.get(full)
            if handler is None:
                return self.reply(404, {"errorCode": 404, "errorDesc": "unknown path"})
            self.reply(200, handler())
        except ValueError as e:
            self.reply(400, {"errorCode": 400, "errorDesc": "malformed request: %s" % e})

    def json_body(self):
        body = json.loads(self.raw_body() or b"null")
        if not isinstance(body, dict):
            raise ValueError("JSON object expected")
        return body

    def known(self, rid):
        return rid in STATE.d["renderers"]

    # --- renderer calls -------------------------------------------------------------------------------------
    def register(self):
        body = self.json_body()
        with STATE.lock:
            if body.get("authKey") not in CFG.keys:
                return answer(INVALID_KEY)
            rid = "renderer-%d" % STATE.d["nextRendererId"]
            STATE.d["nextRendererId"] += 1
            STATE.d["issuedIds"].append(rid)
            body.pop("authKey", None)
            body.update(rendererID=rid, registeredAt=now(), heartbeats=0, lastHeartbeat=None)
            STATE.d["renderers"][rid] = body
            STATE.save()
        return answer(rendererID=rid, serverDns=CFG.address, serverVersion=CFG.s.get("serverVersion", "1.0"))

    def unregister(self):
        rid = self.json_body().get("rendererID")
        with STATE.lock:
            if STATE.d["renderers"].pop(rid, None) is None:
                return answer(UNKNOWN_RENDERER)
            STATE.save()
        return answer()

    def update(self):
        body = self.json_body()
        with STATE.lock:
            r = STATE.d["renderers"].get(body.get("rendererID"))
            if r is None:
                return answer(UNKNOWN_RENDERER)
            for k in ("rendererName", "restServerPort", "secureServer", "rendererState", "formats", "supportedFormats"):
                if k in body:
                    r[k] = body[k]
            r["updatedAt"] = now()
            STATE.save()
        return answer()

    def heartbeat(self):
        rid = self.json_body().get("rendererID")
        with STATE.lock:
            r = STATE.d["renderers"].get(rid)
            if r is None:
                return answer(UNKNOWN_RENDERER)
            r["heartbeats"] = r.get("heartbeats", 0) + 1
            r["lastHeartbeat"] = now()
            STATE.save()
            return answer(serverDns=STATE.d["serverDns"] or CFG.address)

    def next_job(self):
        with STATE.lock:
            if not self.known(self.rid):
                return answer(UNKNOWN_RENDERER)
            job = next((j for j in STATE.d["jobs"] if j["handedTo"] is None), None)
            if job is None:
                return answer(NO_JOB)
            job.update(handedTo=self.rid, handedAt=now())
            STATE.save()
            fields = ("jobId", "name", "docName", "format", "printerId", "userId", "email", "printingOptions")
            return answer(jobURI="/iprint/renderer/job/jobfiles/%d" % job["jobId"], partId=0, state=0,
                          **{k: job[k] for k in fields})

    def job_call(self, what, job_id):
        data = self.raw_body()
        with STATE.lock:
            job = STATE.job(job_id)
            if not self.known(self.rid):
                status = 403 if what == "jobfiles" else 200
                return self.reply(status, answer(UNKNOWN_RENDERER))
            if job is None:
                return self.reply(404 if what == "jobfiles" else 200, answer(UNKNOWN_JOB))
            if what == "jobfiles":
                with open(os.path.join(CFG.state_dir, job["file"]), "rb") as f:
                    return self.reply(200, f.read(), "application/octet-stream")
            if what == "upload":
                rel = os.path.join("uploads", "%d.ps" % job["jobId"])
                os.makedirs(os.path.join(CFG.state_dir, "uploads"), exist_ok=True)
                with open(os.path.join(CFG.state_dir, rel), "wb") as f:
                    f.write(data)
                job["upload"] = {"file": rel, "bytes": len(data), "rendererId": self.rid, "time": now()}
            else:
                body = json.loads(data or b"null")
                if not isinstance(body, dict):
                    raise ValueError("JSON object expected")
                job["state"] = body.get("state", job["state"])
                job["statuses"].append({"state": body.get("state"), "errorCode": body.get("errorCode"),
                                        "errorDesc": body.get("errorDesc"), "rendererId": self.rid, "time": now()})
            STATE.save()
        self.reply(200, answer())

    def printers(self):
        with STATE.lock:
            if not self.known(self.rid):
                return answer(UNKNOWN_RENDERER)
            return answer(printerAgentList=STATE.d["printerAgents"])

    def ack(self):
        body = self.json_body()
        with STATE.lock:
            STATE.d["printerAcks"].append({"op": self.op, "rendererId": self.rid, "time": now(),
                                           "printerAgentList": body.get("printerAgentList", [])})
            STATE.save()
        return answer()

    def driver(self, name, package, info):
        folder = os.path.join(CFG.drivers_dir, name)
        if not (package or info) or not os.path.isdir(folder) or name not in os.listdir(CFG.drivers_dir):
            return self.reply(404, {"errorCode": 404, "errorDesc": "unknown driver"})
        if info:
            conf = dict(CFG.s.get("driverDefaults", {}), **CFG.s.get("drivers", {}).get(name, {}))
            return self.reply(200, {"driverName": name, "driverTimestamp": conf.get("timestamp", "2026-12-01T10:00:00Z"),
                                    "driverUriOnRMS": CFG.driver_uri(name), "driverVersion": conf.get("version", "1.0.0.0")})
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            for root, _, files in os.walk(folder):
                for fn in sorted(files):
                    p = os.path.join(root, fn)
                    z.write(p, os.path.relpath(p, folder))
        self.reply(200, buf.getvalue(), "application/zip")

    # --- admin calls ----------------------------------------------------------------------------------------
    def admin_state(self):
        with STATE.lock:
            return json.loads(json.dumps(STATE.d))

    def admin_job(self):
        body = self.json_body()
        return STATE.add_job(body, base64.b64decode(body.pop("data", "")))


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        sys.stderr.write("%s - connection error: %s\n" % (client_address[0], sys.exc_info()[1]))


def make_cert(sdir):
    os.makedirs(sdir, exist_ok=True)
    key, pem, der = (os.path.join(sdir, n) for n in ("key.pem", "cert.pem", "cert.cer"))
    if not (os.path.exists(key) and os.path.exists(pem)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost",
                        "-keyout", key, "-out", pem], check=True, capture_output=True)
        if os.path.exists(der):
            os.remove(der)
    if not os.path.exists(der):
        subprocess.run(["openssl", "x509", "-in", pem, "-outform", "der", "-out", der], check=True, capture_output=True)
    return key, pem


def serve():
    key, pem = make_cert(CFG.state_dir)
    STATE.save()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(pem, key)
    httpd = Server((CFG.host, CFG.port), Handler)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True, do_handshake_on_connect=False)
    print("listening on https://%s" % CFG.address, flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


def admin(method, path, body=None):
    """Calls the running server; returns None when it is not running."""
    pem = os.path.join(CFG.state_dir, "cert.pem")
    if not os.path.exists(pem):
        return None
    data = json.dumps(body).encode() if body is not None else None
    req = urllib.request.Request("https://%s%s" % (CFG.address, path), data=data, method=method,
                                 headers={"Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(req, context=ssl.create_default_context(cafile=pem), timeout=10) as r:
            return json.loads(r.read())
    except urllib.error.HTTPError:
        raise
    except (urllib.error.URLError, ConnectionError):
        return None


def offline(fn, *a):
    with STATE.lock:
        return fn(*a)


def main():
    p = argparse.ArgumentParser(description="Stand-in for the mobile print server.")
    common = argparse.ArgumentParser(add_help=False)
    common.add_argument("--settings")
    common.add_argument("--state")
    sub = p.add_subparsers(dest="cmd", required=True)
    sub.add_parser("serve", parents=[common])
    sub.add_parser("state", parents=[common])
    sp = sub.add_parser("pair", parents=[common])
    sp.add_argument("renderer")
    sp.add_argument("--key")
    sp.add_argument("--name")
    sp.add_argument("--driver", default="generic")
    sp = sub.add_parser("add-job", parents=[common])
    sp.add_argument("file")
    sp.add_argument("--format")
    sp.add_argument("--printer", default="")
    sp.add_argument("--pages", default="all")
    sp.add_argument("--copies", type=int, default=1)
    sp.add_argument("--media", type=int, default=1)
    for flag in ("--landscape", "--mono", "--duplex"):
        sp.add_argument(flag, action="store_true")
    sp = sub.add_parser("set-dns", parents=[common])
    sp.add_argument("address")
    sp = sub.add_parser("add-printer", parents=[common])
    sp.add_argument("id")
    sp.add_argument("ip")
    sp.add_argument("--driver", default="")
    args = p.parse_args()

    global CFG, STATE
    CFG = Config(args)
    STATE = State(CFG)
    if args.cmd == "serve":
        return serve()
    if args.cmd == "state":
        result = admin("GET", "/admin/state") or STATE.d
    elif args.cmd == "pair":
        host = args.renderer if ":" in args.renderer else args.renderer + ":8080"
        body = {"authKey": args.key or CFG.keys[0], "serverDns": CFG.address,
                "rendererName": args.name or host.rsplit(":", 1)[0], "defaultDriver": CFG.driver_uri(args.driver),
                "formats": {"Word": None, "Excel": None, "Powerpoint": None, "Adobe": None,
                            "inBuiltPDFRenderer": "pdf", "xps": None}}
        req = urllib.request.Request("http://%s/msr/register" % host, data=json.dumps(body).encode(),
                                     method="POST", headers={"Content-Type": "application/json"})
        try:
            with urllib.request.urlopen(req, timeout=60) as r:
                print("HTTP %d %s" % (r.status, r.read().decode(errors="replace")))
                return 0
        except urllib.error.HTTPError as e:
            print("HTTP %d %s" % (e.code, e.read().decode(errors="replace")))
        except urllib.error.URLError as e:
            print("cannot reach renderer: %s" % e.reason)
        return 1
    elif args.cmd == "add-job":
        with open(args.file, "rb") as f:
            data = f.read()
        meta = {"docName": os.path.basename(args.file), "format": args.format, "printer": args.printer,
                "pages": args.pages, "copies": args.copies, "media": args.media, "landscape": args.landscape,
                "mono": args.mono, "duplex": args.duplex}
        result = admin("POST", "/admin/jobs", dict(meta, data=base64.b64encode(data).decode())) \
            or offline(STATE.add_job, meta, data)
    elif args.cmd == "set-dns":
        body = {"serverDns": args.address}
        result = admin("POST", "/admin/dns", body) or offline(STATE.set_dns, body)
    else:
        pa = {"id": args.id, "IPAddress": args.ip, "driverURI": CFG.driver_uri(args.driver)}
        result = admin("POST", "/admin/printers", pa) or offline(STATE.add_printer, pa)
    print(json.dumps(result, indent=1))
    return 0


if __name__ == "__main__":
    sys.exit(main())

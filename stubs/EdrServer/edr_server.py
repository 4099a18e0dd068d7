#!/usr/bin/env python3
# Stand-in for the EDR management console (not the real server): a plain HTTP listener on
# loopback that takes what the service's EDR agent sends and keeps it in files.
#   POST /api/agent/events     {"device_id","hwid","events":[...]} -> each event appended to <out>/events.jsonl
#   POST /api/agent/heartbeat  heartbeat body appended to <out>/heartbeats.jsonl; answers no policy, no command
#   POST /api/agent/telemetry  zip body saved as <out>/telemetry/<time>_<reason>.zip
#   POST /api/agent/register   always refused (403): registration is where the console decides on the
#                              EDR licence, and this stand-in accepts none.
# Start: python3 stubs/EdrServer/edr_server.py --port 8787 --out /tmp/edr-console
# (--port 0 takes a free port; the first line printed is "listening on 127.0.0.1:<port>").
import argparse, json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

OUT = "."

def append(name, line):
    with open(os.path.join(OUT, name), "a", encoding="utf-8") as f:
        f.write(line + "\n")

class Handler(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urlparse(self.path)
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if url.path == "/api/agent/register":
            append("registrations.jsonl", data.decode("utf-8", "replace"))
            return self.answer(403, {"error": "licence not recognised"})
        if url.path == "/api/agent/events":
            try:
                doc = json.loads(data.decode("utf-8"))
            except ValueError:
                return self.answer(400, {"error": "bad json"})
            events = doc.get("events") or []
            for ev in events:
                ev["_device"] = doc.get("device_id", "")
                ev["_signed"] = bool(self.headers.get("X-Agent-Signature"))
                append("events.jsonl", json.dumps(ev))
            return self.answer(200, {"accepted": len(events)})
        if url.path == "/api/agent/heartbeat":
            append("heartbeats.jsonl", data.decode("utf-8", "replace"))
            return self.answer(200, {"ok": True})
        if url.path == "/api/agent/telemetry":
            reason = (parse_qs(url.query).get("reason") or ["bundle"])[0]
            reason = "".join(c for c in reason if c.isalnum() or c in "-_") or "bundle"
            os.makedirs(os.path.join(OUT, "telemetry"), exist_ok=True)
            with open(os.path.join(OUT, "telemetry", "%d_%s.zip" % (time.time() * 1000, reason)), "wb") as f:
                f.write(data)
            return self.answer(200, {"ok": True})
        return self.answer(404, {"error": "no such route"})

    def log_message(self, fmt, *args):
        sys.stderr.write("[edr-console] " + (fmt % args) + "\n")

def main():
    global OUT
    ap = argparse.ArgumentParser(description="EDR management console stand-in (loopback)")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--out", default="edr-console")
    a = ap.parse_args()
    OUT = a.out
    os.makedirs(OUT, exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("listening on 127.0.0.1:%d" % srv.server_address[1], flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass

if __name__ == "__main__":
    main()

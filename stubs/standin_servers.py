#!/usr/bin/env python3
"""Stand-in servers for a try or a test on this machine, on 127.0.0.1 only (default port 18080).

This is not the product's licence or rating service, which can't be had here:
  POST /activate                 licence activation: always refused, {"result": "invalid"}
  GET  /rating/api/config.php    rating policy: a plain config that lets the prompt show
  POST /rating/api/rating.php    rating events and stars: recorded; a rate gets an event number
  POST /rating/api/uploadlog.php feedback: recorded; an empty answer means accepted
  GET  /rating/go.php            the review page a prompt opens
  GET  /posted                   everything posted so far, as a JSON array (for tests)
"""
import json, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

POSTED, LOCK = [], threading.Lock()
CONFIG = {"enabled": 1, "maxPerYear": 5, "quietAfterNagSec": 0, "trialAllowed": 1,
          "minSuccess": 0, "minDays": 0, "cooldownRated": 0, "cooldownLater": 0}


class Handler(BaseHTTPRequestHandler):
    # Connections stay open between requests, as with the real servers; every answer carries its length.
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, kind="application/json"):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/rating/api/config.php":
            self.answer(200, json.dumps(CONFIG))
        elif path == "/rating/go.php":
            self.answer(200, "<p>Thank you for rating.</p>", "text/html")
        elif path == "/posted":
            with LOCK:
                self.answer(200, json.dumps(POSTED))
        else:
            self.answer(404, "{}")

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        kind = self.headers.get("Content-Type", "")
        fields = dict(parse_qsl(body)) if kind.startswith("application/x-www-form-urlencoded") else {"multipart": body}
        with LOCK:
            POSTED.append({"path": path, "fields": fields})
            number = len(POSTED)
        if path == "/activate":
            self.answer(200, json.dumps({"result": "invalid"}))
        elif path == "/rating/api/rating.php":
            rate = fields.get("action") == "rate"
            self.answer(200, json.dumps({"event_id": number, "review_title": "Stand-in reviews"} if rate else {"ok": True}))
        elif path == "/rating/api/uploadlog.php":
            self.answer(200, "", "text/plain")
        else:
            self.answer(404, "{}")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

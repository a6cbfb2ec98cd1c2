#!/usr/bin/env python3
"""Stand-in for taldavan's licence server and credentials server (services2.taldavan.example).

    server.py PORT CREDENTIALS_JSON

Serves on 127.0.0.1:PORT until it is ended.
- POST /api/license: the licence server; this stand-in always refuses (403).
- POST /api/credentials: the credentials server; JSON {customer, password, url} with basic auth.
  CREDENTIALS_JSON holds a list of records: CustomerPassword (what -p gives) and the DocuWare login
  (Customer, User, Password, Url, Org, TrustedUser); the right customer and CustomerPassword answer
  the record without CustomerPassword and with RC "OK", anything else an RC that says why.
"""
import base64, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            request = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.answer(400, {"error": "no JSON body"})
        if self.path.rstrip("/") == "/api/license":
            return self.answer(403, {"error": "no licence for this customer"})
        if self.path.rstrip("/") != "/api/credentials":
            return self.answer(404, {"error": "unknown endpoint"})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic ") or ":" not in base64.b64decode(auth[6:]).decode(errors="replace"):
            return self.answer(401, {"error": "basic authentication required"})
        with open(sys.argv[2]) as f:
            records = json.load(f)
        customer = str(request.get("customer", ""))
        record = next((r for r in records if r.get("Customer", "").lower() == customer.lower()), None)
        if record is None:
            return self.answer(200, {"RC": "Customer %s unknown" % customer})
        if record.get("CustomerPassword") != request.get("password"):
            return self.answer(200, {"RC": "Wrong password for customer %s" % customer})
        answer = {k: v for k, v in record.items() if k != "CustomerPassword"}
        answer["RC"] = "OK"
        return self.answer(200, answer)

    def log_message(self, fmt, *args):
        sys.stderr.write("taldavan stand-in: " + fmt % args + "\n")


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

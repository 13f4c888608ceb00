#!/usr/bin/env python3
"""Stand-in for the company's server that WeServerRequest talks to (licence requests and remote
log messages), for tests on this machine. It always refuses a licence and keeps every log message
it is sent; GET /messages lists them as JSON. Start: python3 company_server.py PORT"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

messages = []


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(messages)

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])) or b"{}")
        if request.get("request") == "LogMsg":
            messages.append(request)
            self.answer({"result": "1"})
        elif request.get("request") == "GetLicense":
            self.answer({"state": "refused", "message": "No licence for this account."})
        else:
            self.answer({"error": "Unknown request"})

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

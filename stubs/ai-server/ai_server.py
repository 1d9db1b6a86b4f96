#!/usr/bin/env python3
"""Stand-in for the AI service and the AI report backend (not the real services).

Loopback only. Answers are built from each request:
  POST /v1/responses                 cloud model: needs "Authorization: Bearer <key>"; replies with
                                     the fault codes and the question it finds in "input", plus a
                                     "JALVALIX_COMMAND: READ_FAULTS" line when asked to read faults.
  POST /api/v1/ai/<name>             backend AI routes: need the X-JALVALIX-Upload-Token header.
  POST /api/v1/diagnostic-reports    keeps the report (memory and --store folder), returns report_id.
  GET  /api/v1/diagnostic-reports/<id>  returns a kept report.
Bad input gets 400, a wrong key or token 401, unknown paths 404.

  python3 stubs/ai-server/ai_server.py --port 8766 --key test-key --token test-token
"""
import argparse
import json
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CODE = re.compile(r"\b[PCBU][0-9A-F]{4,5}\b", re.I)
REPORTS = {}


def codes_in(text):
    seen = []
    for c in CODE.findall(text):
        if c.upper() not in seen:
            seen.append(c.upper())
    return seen


def question_in(text):
    part = text.rsplit("USER REQUEST:", 1)[-1].strip()
    return part.splitlines()[0][:200] if part else ""


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
        except ValueError:
            return None
        return body if isinstance(body, dict) and isinstance(body.get("input"), str) and body["input"].strip() else None

    def do_GET(self):
        m = re.fullmatch(r"/api/v1/diagnostic-reports/([\w-]+)", self.path)
        if not m or m.group(1) not in REPORTS:
            return self.reply(404, {"message": "no such report"})
        if self.headers.get("X-JALVALIX-Upload-Token") != self.server.token:
            return self.reply(401, {"message": "upload token rejected"})
        self.reply(200, REPORTS[m.group(1)])

    def do_POST(self):
        if self.path == "/v1/responses":
            return self.answer()
        if self.path == "/api/v1/diagnostic-reports" or self.path.startswith("/api/v1/ai/"):
            return self.backend()
        self.reply(404, {"message": "unknown path " + self.path})

    def answer(self):
        if self.headers.get("Authorization") != "Bearer " + self.server.key:
            return self.reply(401, {"error": {"message": "invalid API key"}})
        body = self.read_json()
        if body is None:
            return self.reply(400, {"error": {"message": "body must be JSON with a non-empty input"}})
        text = body["input"]
        codes = codes_in(text)
        question = question_in(text)
        lines = ["Answer to: " + (question or "(no question)")]
        lines.append("Fault codes seen: " + (", ".join(codes) if codes else "none"))
        for c in codes:
            lines.append("- " + c + ": check wiring, supply and live values for this code.")
        if re.search(r"read (the )?faults?", question, re.I):
            lines += ["", "JALVALIX_COMMAND: READ_FAULTS"]
        out = "\n".join(lines)
        self.reply(200, {"id": "resp-%d" % id(out), "model": body.get("model", ""),
                         "output": [{"type": "message", "content": [{"type": "output_text", "text": out}]}]})

    def backend(self):
        if self.headers.get("X-JALVALIX-Upload-Token") != self.server.token:
            return self.reply(401, {"message": "upload token rejected"})
        body = self.read_json()
        if body is None:
            return self.reply(400, {"message": "body must be JSON with a non-empty input"})
        codes = codes_in(body["input"])
        result = {"severity": "high" if codes else "info",
                  "fault_summary": ", ".join(codes) if codes else "no fault codes"}
        if self.path == "/api/v1/diagnostic-reports":
            rid = "rep-%04d" % (len(REPORTS) + 1)
            REPORTS[rid] = dict(body, report_id=rid)
            if self.server.store:
                os.makedirs(self.server.store, exist_ok=True)
                with open(os.path.join(self.server.store, rid + ".json"), "w", encoding="utf-8") as f:
                    json.dump(REPORTS[rid], f)
            result["report_id"] = rid
            result["text"] = "Report %s received for route %s: %s." % (rid, body.get("route", ""), result["fault_summary"])
        else:
            result["text"] = "%s for %s: %s." % (self.path.rsplit("/", 1)[-1], body.get("route", ""), result["fault_summary"])
        self.reply(200, result)

    def log_message(self, fmt, *args):
        pass


def main():
    p = argparse.ArgumentParser(description="Loopback stand-in for the AI service and report backend.")
    p.add_argument("--port", type=int, default=8766)
    p.add_argument("--key", default=os.environ.get("JALVALIX_AI_API_KEY", "test-key"))
    p.add_argument("--token", default="test-token")
    p.add_argument("--store", default="", help="folder to keep uploaded reports in")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.key, server.token, server.store = a.key, a.token, a.store
    print("ai stand-in on http://127.0.0.1:%d" % a.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

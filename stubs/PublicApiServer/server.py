"""Stand-in for the public API server, which can't be had here.

A plain sign-in stand-in (any non-empty e-mail and password get a new token for an hour, no user
database) and GetEntityListByQuery over the entities in data.json beside this file. Listens on
127.0.0.1, at port 1900 unless the setting PUBLIC_API_PORT says otherwise.
"""
import json
import os
import secrets
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")) as data:
    ENTITIES = json.load(data)
TOKENS = {}  # token -> when it expires


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, data=None, error=None):
        errors = [{"Code": status, "Message": error}] if error else []
        body = json.dumps({"IsError": bool(errors), "Errors": errors, "Data": data}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.lower() != "/api/logon/getauthenticationtoken":
            return self.answer(404, error="Unknown call")
        query = parse_qs(url.query)
        if not query.get("email") or not query.get("password"):
            return self.answer(401, error="E-mail and password are required")
        token = secrets.token_hex(16)
        TOKENS[token] = datetime.now(timezone.utc) + timedelta(hours=1)
        self.answer(200, {"Token": token, "Expires": TOKENS[token].isoformat(timespec="seconds")})

    def do_POST(self):
        if urlsplit(self.path).path.lower() != "/api/publicapi/getentitylistbyquery":
            return self.answer(404, error="Unknown call")
        expires = TOKENS.get(self.headers.get("Authentication-Token", ""))
        if expires is None or expires < datetime.now(timezone.utc):
            return self.answer(401, error="Missing, unknown or expired Authentication-Token")
        try:
            query = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            entities = ENTITIES.get(str(query["EntityType"]))
            page, size = int(query["Page"]), int(query["PageSize"])
        except (ValueError, TypeError, KeyError):
            return self.answer(400, error="The body must hold EntityType, Page and PageSize")
        if entities is None:
            return self.answer(400, error="Unknown EntityType: %s" % query["EntityType"])
        if page < 1 or size < 1:
            return self.answer(400, error="Page and PageSize must be at least 1")
        self.answer(200, {"TotalCount": len(entities), "Entities": entities[(page - 1) * size:page * size]})


if __name__ == "__main__":
    port = int(os.environ.get("PUBLIC_API_PORT", "1900"))
    print("Public API stand-in on http://127.0.0.1:%d/api/" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

#!/usr/bin/env python3
# Stand-in for Dropbox's sign-in (OAuth 2) service, for trying frmDropboxSetup on this machine.
# It knows one app (the key and secret it is started with), listens on 127.0.0.1 only, and keeps
# its codes in memory. Start: python3 stubs/dropbox_oauth.py --port 8765 --app-key KEY --app-secret SECRET
import argparse
import json
import secrets
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

args = None
codes = {}  # issued code -> used yet


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, error, description):
        self.answer(400, json.dumps({"error": error, "error_description": description}), "application/json")

    # The page a user sees after clicking Allow: a new one-time code to copy.
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path != "/oauth2/authorize":
            return self.answer(404, "not found", "text/plain")
        if query.get("client_id") != [args.app_key] or query.get("response_type") != ["code"]:
            return self.answer(400, "Invalid client_id or response_type", "text/plain")
        code = secrets.token_urlsafe(32)
        codes[code] = False
        self.answer(200, code + "\n", "text/plain")

    def do_POST(self):
        if urlsplit(self.path).path != "/oauth2/token":
            return self.answer(404, "not found", "text/plain")
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if form.get("client_id") != args.app_key or form.get("client_secret") != args.app_secret:
            return self.error("invalid_client", "Invalid client_id or client_secret")
        code = form.get("code")
        if form.get("grant_type") != "authorization_code" or code not in codes or codes[code]:
            return self.error("invalid_grant", "code doesn't exist or has expired")
        codes[code] = True
        account = "dbid:" + secrets.token_hex(8)
        self.answer(200, json.dumps({
            "access_token": secrets.token_urlsafe(48),
            "token_type": "bearer",
            "expires_in": 14400,
            "refresh_token": secrets.token_urlsafe(48),
            "account_id": account,
            "uid": str(secrets.randbelow(10 ** 9)),
        }), "application/json")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Dropbox OAuth 2 stand-in")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--app-key", required=True)
    parser.add_argument("--app-secret", required=True)
    args = parser.parse_args()
    HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()

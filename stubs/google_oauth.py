#!/usr/bin/env python3
"""Stand-in for Google sign-in (OAuth 2.0) and Gmail sending, for GmailOAuthService and MailService.

Not Google: a plain local HTTP server with the paths the program calls:
  GET  /o/oauth2/v2/auth                  consent page: redirects at once to redirect_uri with a code and the state
                                          (a plain HTTP GET is enough, no browser needed)
  POST /token                             authorization_code (+ PKCE code_verifier, S256) -> access/refresh/id token;
                                          refresh_token -> access token
  POST /revoke                            revokes a refresh token and its access tokens
  POST /gmail/v1/users/me/messages/send   {"raw": base64url message} -> writes <dir>/<id>.eml
Tokens live in memory. Start:
  python3 stubs/google_oauth.py --port 8790 --dir /tmp/gmail-sent [--account utente@gmail.com]
  export WELLEVIK_GOOGLE_OAUTH="http://127.0.0.1:8790 <client id>"
"""
import argparse, base64, hashlib, json, os, secrets, urllib.parse
from http.server import HTTPServer, BaseHTTPRequestHandler

codes, refresh_tokens, access_tokens = {}, {}, {}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = dict(urllib.parse.parse_qsl(url.query))
        if url.path != "/o/oauth2/v2/auth":
            return self.reply(404, {"error": "not_found"})
        redirect = q.get("redirect_uri", "")
        if not redirect.startswith("http://127.0.0.1:") or not q.get("client_id") or q.get("response_type") != "code":
            return self.reply(400, {"error": "invalid_request"})
        code = secrets.token_urlsafe(16)
        codes[code] = dict(q)
        sep = "&" if "?" in redirect else "?"
        back = {"code": code, "state": q["state"]} if "state" in q else {"code": code}
        self.reply(302, None, [("Location", redirect + sep + urllib.parse.urlencode(back))])

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urllib.parse.urlsplit(self.path).path
        if path == "/gmail/v1/users/me/messages/send":
            return self.send_message(raw)
        form = dict(urllib.parse.parse_qsl(raw.decode()))
        if path == "/token":
            return self.token(form)
        if path == "/revoke":
            token = form.get("token", "")
            if token not in refresh_tokens:
                return self.reply(400, {"error": "invalid_token"})
            del refresh_tokens[token]
            for a in [a for a, r in access_tokens.items() if r == token]:
                del access_tokens[a]
            return self.reply(200, {})
        self.reply(404, {"error": "not_found"})

    def token(self, form):
        grant = form.get("grant_type")
        if grant == "authorization_code":
            req = codes.pop(form.get("code", ""), None)
            if req is None or req["client_id"] != form.get("client_id") or req["redirect_uri"] != form.get("redirect_uri"):
                return self.reply(400, {"error": "invalid_grant"})
            if "code_challenge" in req and (req.get("code_challenge_method") != "S256" or req["code_challenge"] != b64url(hashlib.sha256(form.get("code_verifier", "").encode()).digest())):
                return self.reply(400, {"error": "invalid_grant"})
            refresh = secrets.token_urlsafe(24)
            refresh_tokens[refresh] = req["client_id"]
            access = self.new_access(refresh)
            claims = {"iss": "stand-in", "aud": req["client_id"], "email": ARGS.account, "email_verified": True}
            id_token = ".".join([b64url(b'{"alg":"none"}'), b64url(json.dumps(claims).encode()), ""])
            body = {"access_token": access, "expires_in": 3599, "token_type": "Bearer", "id_token": id_token, "scope": req.get("scope", "")}
            if req.get("access_type") == "offline":
                body["refresh_token"] = refresh
            return self.reply(200, body)
        if grant == "refresh_token":
            refresh = form.get("refresh_token", "")
            if refresh_tokens.get(refresh) != form.get("client_id"):
                return self.reply(400, {"error": "invalid_grant"})
            return self.reply(200, {"access_token": self.new_access(refresh), "expires_in": 3599, "token_type": "Bearer"})
        self.reply(400, {"error": "unsupported_grant_type"})

    def new_access(self, refresh):
        access = secrets.token_urlsafe(24)
        access_tokens[access] = refresh
        return access

    def send_message(self, raw):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in access_tokens:
            return self.reply(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
        try:
            data = json.loads(raw)["raw"]
            message = base64.urlsafe_b64decode(data + "=" * (-len(data) % 4))
        except (ValueError, KeyError, TypeError):
            return self.reply(400, {"error": {"code": 400, "message": "Invalid raw message"}})
        mid = secrets.token_hex(8)
        with open(os.path.join(ARGS.dir, mid + ".eml"), "wb") as f:
            f.write(message)
        self.reply(200, {"id": mid, "threadId": mid, "labelIds": ["SENT"]})


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8790)
    p.add_argument("--dir", required=True)
    p.add_argument("--account", default="utente@gmail.com")
    ARGS = p.parse_args()
    os.makedirs(ARGS.dir, exist_ok=True)
    HTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()

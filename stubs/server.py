#!/usr/bin/env python3
"""Stand-in for the company's server, its IMAP server and Mozilla's download; prints its address first.
server.py --code CODE --company NAME [--port N] [--installer FILE] [--locked ADDRESS]... ADDRESS..."""
import argparse, http.server, io, json, secrets, shlex, socketserver, threading, zipfile

ADDON = "company-addin@setup.example"
parser = argparse.ArgumentParser()
for name in ("--code", "--company", "--installer"):
    parser.add_argument(name)
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--locked", action="append", default=[])
parser.add_argument("mailboxes", nargs="*")
args = parser.parse_args()
mailboxes, tokens, passwords = args.mailboxes + args.locked, set(), {}


class Api(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body, name=None):
        data = body if name else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        if name:
            self.send_header("Content-Disposition", f'attachment; filename="{name}"')
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        return self.headers.get("Authorization", "").removeprefix("Bearer ")

    def do_GET(self):
        if self.path == "/api/setup/start" and self.bearer() == args.code:
            tokens.add(token := secrets.token_hex(16))
            self.answer(200, {"company": args.company, "token": token, "server": SERVER,
                              "mailboxes": [{"address": a} for a in mailboxes]})
        elif self.path == "/api/setup/start":
            self.answer(401, {"message": "Der Einrichtungslink ist ungültig oder abgelaufen."})
        elif self.path == "/api/setup/addon":
            with zipfile.ZipFile(xpi := io.BytesIO(), "w") as z:
                z.writestr("manifest.json", json.dumps({"name": args.company, "browser_specific_settings": {"gecko": {"id": ADDON}}}))
            self.answer(200, xpi.getvalue(), ADDON + ".xpi")
        elif self.path == "/download/thunderbird":
            with open(args.installer, "rb") as f:
                self.answer(200, f.read(), "Thunderbird Setup.exe")

    def do_POST(self):
        if self.bearer() not in tokens:
            return self.answer(401, {"message": "Die Sitzung ist abgelaufen."})
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        if unknown := [a for a in request["addresses"] if a not in mailboxes]:
            return self.answer(400, {"message": "Kein Postfach der Firma: " + ", ".join(unknown)})
        for address in request["addresses"]:
            passwords[address] = secrets.token_urlsafe(12)
            print(f"Nachricht an {address}: Thunderbird auf {request['device']} hat jetzt ein eigenes Kennwort.", flush=True)
        self.answer(200, {"server": SERVER, "accounts": [
            {"address": a, "password": passwords[a], "addin": {"token": secrets.token_hex(16)}} for a in request["addresses"]]})


class Imap(socketserver.StreamRequestHandler):
    def handle(self):
        self.wfile.write(b"* OK IMAP4rev1 ready\r\n")
        for line in self.rfile:
            tag, command, user, password = (shlex.split(line.decode()) + ["", "", ""])[:4]
            if command.upper() != "LOGIN":
                reply = "BAD Command unknown"
            elif user in args.locked:
                reply = "NO [AUTHENTICATIONFAILED] Das Postfach ist gesperrt."
            elif passwords.get(user) == password:
                reply = "OK LOGIN completed"
            else:
                reply = "NO [AUTHENTICATIONFAILED] Invalid credentials"
            self.wfile.write(f"{tag} {reply}\r\n".encode())


socketserver.ThreadingTCPServer.daemon_threads = True
imap = socketserver.ThreadingTCPServer(("127.0.0.1", 0), Imap)
web = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Api)
address = f"http://127.0.0.1:{web.server_address[1]}"
SERVER = {"imapHost": "127.0.0.1", "imapPort": imap.server_address[1], "imapTls": False,
          "smtpHost": "127.0.0.1", "smtpPort": 587, "davUrl": address + "/dav/"}
threading.Thread(target=imap.serve_forever, daemon=True).start()
print(address, flush=True)
web.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the game portal's web service (game-portal.example), which cannot be had here.

Implements the contract the launcher calls: sign-in with admin address confirmation, the client
and launcher update manifests and files (with Range and RFS delta indexes), the registration
documents, registration, password reset and the anti-cheat lease and report endpoints.
Codes that the real portal e-mails are printed on the console as "CODE <kind> <login> <code>".
Python 3 standard library only; listens on 127.0.0.1.
"""
import argparse
import base64
import hashlib
import json
import os
import re
import secrets
import ssl
import struct
import threading
import time
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CODE_LIFETIME = 600  # seconds; the launcher tells the user a code lasts 10 minutes
MAX_BLOCK = 4 * 1024 * 1024  # RfsDeltaIndexer.MaxBlockSize
LEGAL_VERSION = "2026-12-01.1"
LEGAL = {
    "agreement": "# Пользовательское соглашение\n\nИспользуя лаунчер и игру, вы соглашаетесь с условиями сервиса.\n",
    "rules": "# Правила игры\n\nЗапрещено использовать сторонние программы, дающие преимущество в игре.\n",
    "offer": "# Публичная оферта\n\nПлатные услуги оказываются на условиях настоящей оферты.\n",
    "privacy": "# Политика конфиденциальности\n\nМы храним логин, почту и сведения, нужные для защиты аккаунта.\n",
}

ARGS = None        # the parsed command line
lock = threading.Lock()
tokens = {}        # token -> login
nonces = {}        # token -> set of issued lease nonces
ip_requests = {}   # request id -> {"login", "address", "code", "expires"}
reset_codes = {}   # login (lower case) -> {"code", "expires"}


# ---- account data ------------------------------------------------------------------------------

def accounts_path():
    return os.path.join(ARGS.data, "accounts.json")


def load_accounts():
    with open(accounts_path(), encoding="utf-8") as f:
        return json.load(f)["accounts"]


def save_accounts(accounts):
    # Written to a temp file first so a crash never leaves half a data file.
    temp = accounts_path() + ".tmp"
    with open(temp, "w", encoding="utf-8") as f:
        json.dump({"accounts": accounts}, f, ensure_ascii=False, indent=2)
    os.replace(temp, accounts_path())


def find(accounts, login):
    login = (login or "").strip().lower()
    return next((a for a in accounts if a["login"].lower() == login), None)


def password_hash(salt, password):
    return hashlib.sha256((salt + password).encode("utf-8")).hexdigest()


def set_password(account, password):
    account["salt"] = secrets.token_hex(16)
    account["passwordSha256"] = password_hash(account["salt"], password)


def append_record(name, record):
    record = dict(record, time=datetime.now(timezone.utc).isoformat())
    with open(os.path.join(ARGS.data, name), "a", encoding="utf-8") as f:
        f.write(json.dumps(record, ensure_ascii=False) + "\n")


def new_code():
    return "%06d" % secrets.randbelow(1000000)


def block_message(account):
    reason = account.get("blockReason") or "нарушение правил"
    until = account.get("blockedUntil")
    if account.get("blocked") or not until:
        return "Аккаунт заблокирован. Причина: %s." % reason
    stamp = datetime.fromisoformat(until).strftime("%d.%m.%Y %H:%M UTC")
    return "Аккаунт заблокирован до %s. Причина: %s." % (stamp, reason)


def is_blocked(account):
    until = account.get("blockedUntil")
    return bool(account.get("blocked")) or (
        bool(until) and datetime.fromisoformat(until) > datetime.now(timezone.utc))


# ---- update files ------------------------------------------------------------------------------

def sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest().upper()


def read_exactly(f, n):
    data = f.read(n)
    # Like RfsDeltaIndexer.ReadExactly this is not a "not a ZIP" case, so it is not caught below.
    if len(data) != n:
        raise EOFError("short read")
    return data


def zip_boundaries(f, length):
    """Entry boundaries exactly as RfsDeltaIndexer.ZipBoundaries; ValueError means 'not a ZIP'."""
    u16 = lambda b, i: struct.unpack_from("<H", b, i)[0]
    u32 = lambda b, i: struct.unpack_from("<I", b, i)[0]
    if length < 22:
        raise ValueError("not zip")
    tail_len = min(length, 65535 + 22)
    f.seek(length - tail_len)
    tail = read_exactly(f, tail_len)
    # The last end-of-central-directory signature whose comment ends exactly at end of file.
    eocd = tail.rfind(b"PK\x05\x06", 0, tail_len - 18)
    while eocd >= 0 and eocd + 22 + u16(tail, eocd + 20) != tail_len:
        eocd = tail.rfind(b"PK\x05\x06", 0, eocd + 3)
    if eocd < 0 or u16(tail, eocd + 4) != 0 or u16(tail, eocd + 6) != 0:
        raise ValueError("unsupported zip")
    count, dir_len, dir_pos = u16(tail, eocd + 10), u32(tail, eocd + 12), u32(tail, eocd + 16)
    if (count == 0xFFFF or dir_pos == 0xFFFFFFFF or dir_pos + dir_len != length - tail_len + eocd
            or u16(tail, eocd + 8) != count):
        raise ValueError("unsupported zip directory")
    bounds = {0, dir_pos, length}
    f.seek(dir_pos)
    for _ in range(count):
        header = read_exactly(f, 46)
        if u32(header, 0) != 0x02014B50 or u16(header, 34) != 0:
            raise ValueError("invalid zip record")
        local = u32(header, 42)
        if local >= dir_pos or (local in bounds and local != 0):
            raise ValueError("invalid zip offset")
        bounds.add(local)
        f.seek(f.tell() + u16(header, 28) + u16(header, 30) + u16(header, 32))
        if f.tell() > dir_pos + dir_len:
            raise ValueError("invalid zip directory length")
    if f.tell() != dir_pos + dir_len:
        raise ValueError("invalid zip directory")
    return sorted(bounds)


def delta_index(path):
    """The JSON bytes of what RfsDeltaIndexer.Create gives for the file."""
    with open(path, "rb") as f:
        length = os.fstat(f.fileno()).st_size
        try:
            bounds = zip_boundaries(f, length)
        except ValueError:
            bounds = [0, length]
        f.seek(0)
        whole, blocks = hashlib.sha256(), []
        for start, end in zip(bounds, bounds[1:]):
            remaining = end - start
            while remaining > 0:
                offset, count = f.tell(), min(remaining, MAX_BLOCK)
                data = read_exactly(f, count)
                whole.update(data)
                blocks.append({"Offset": offset, "Length": count,
                               "Sha256": hashlib.sha256(data).hexdigest().upper()})
                remaining -= count
    index = {"Format": 1, "Size": length, "Sha256": whole.hexdigest().upper(), "Blocks": blocks}
    return json.dumps(index).encode("utf-8")


def version_of(mtime):
    return datetime.fromtimestamp(mtime, timezone.utc).strftime("%Y%m%d-%H%M%S")


def client_manifest(host):
    files, newest = [], 0
    for folder, dirs, names in os.walk(ARGS.client):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, ARGS.client).replace(os.sep, "/")
            newest = max(newest, os.path.getmtime(full))
            entry = {"Path": rel, "Size": os.path.getsize(full), "Sha256": sha256_file(full)}
            if rel.lower().endswith(".rfs"):
                index = delta_index(full)
                entry.update(DeltaIndexPath=rel + ".delta-index.json", DeltaIndexSize=len(index),
                             DeltaIndexSha256=hashlib.sha256(index).hexdigest().upper())
            files.append(entry)
    return {"Version": version_of(newest), "BaseUrl": "https://%s/client/files" % host, "Files": files}


def launcher_build():
    """The newest .exe in the launcher folder, or None."""
    names = os.listdir(ARGS.launcher) if os.path.isdir(ARGS.launcher) else []
    builds = [os.path.join(ARGS.launcher, n) for n in names if n.lower().endswith(".exe")]
    return max(builds, key=os.path.getmtime) if builds else None


def inside(root, relative):
    """The file for a URL path under root, or None when it is missing or leaves root."""
    full = os.path.realpath(os.path.join(root, relative))
    return full if full.startswith(os.path.realpath(root) + os.sep) and os.path.isfile(full) else None


# ---- HTTP ----------------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    server_version = "PortalStandIn/1"

    def send_head(self, status, length, content_type, extra=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(length))
        for key, value in (extra or {}).items():
            self.send_header(key, value)
        self.end_headers()

    def send_body(self, status, body, content_type, extra=None):
        self.send_head(status, len(body), content_type, extra)
        self.wfile.write(body)

    def reply(self, value, status=200):
        self.send_body(status, json.dumps(value, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def fail(self, status, message, **extra):
        self.reply(dict({"Success": False, "Message": message}, **extra), status)

    def host(self):
        return self.headers.get("Host") or "localhost:%d" % ARGS.port

    def send_file(self, path):
        size = os.path.getsize(path)
        start, end, extra = 0, size - 1, {"Accept-Ranges": "bytes"}
        # One "bytes=a-b" or "bytes=a-" range, as the launcher's resumed and block downloads ask.
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
        if match:
            start, end = int(match.group(1)), min(int(match.group(2) or size - 1), size - 1)
            if start > end:
                return self.send_body(416, b"", "application/octet-stream", {"Content-Range": "bytes */%d" % size})
            extra["Content-Range"] = "bytes %d-%d/%d" % (start, end, size)
        self.send_head(206 if match else 200, end - start + 1, "application/octet-stream", extra)
        with open(path, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 1 << 20))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == "/client/manifest.json":
            return self.reply(client_manifest(self.host()))
        if path.startswith("/client/files/"):
            rel = path[len("/client/files/"):]
            # Delta indexes are made from the .rfs on request, so they always match the served file.
            rfs = rel.lower().endswith(".rfs.delta-index.json") and inside(ARGS.client, rel[:-len(".delta-index.json")])
            if rfs:
                return self.send_body(200, delta_index(rfs), "application/json; charset=utf-8")
            if inside(ARGS.client, rel):
                return self.send_file(inside(ARGS.client, rel))
        if path == "/launcher/manifest.json":
            build = launcher_build()
            if not build:
                return self.fail(404, "Сборка лаунчера не выложена.")
            return self.reply({"Version": version_of(os.path.getmtime(build)),
                               "Url": "https://%s/launcher/%s" % (self.host(), quote(os.path.basename(build))),
                               "Sha256": sha256_file(build), "Message": "Доступна новая версия лаунчера."})
        if path.startswith("/launcher/") and inside(ARGS.launcher, path[len("/launcher/"):]):
            return self.send_file(inside(ARGS.launcher, path[len("/launcher/"):]))
        if path == "/legal/manifest.json":
            return self.reply({"ready": True, "version": LEGAL_VERSION, "documents": [
                {"id": doc, "version": LEGAL_VERSION, "sha256": hashlib.sha256(text.encode("utf-8")).hexdigest(),
                 "archiveUrl": "/legal/revisions/%s/%s.md" % (LEGAL_VERSION, doc)} for doc, text in LEGAL.items()]})
        match = re.fullmatch(r"/legal/revisions/([^/]+)/([a-z]+)\.md", path)
        if match and match.group(1) == LEGAL_VERSION and match.group(2) in LEGAL:
            return self.send_body(200, LEGAL[match.group(2)].encode("utf-8"), "text/markdown; charset=utf-8")
        self.fail(404, "Не найдено.")

    def do_POST(self):
        routes = {
            "/api/v1/auth/login": self.login,
            "/api/v1/account/register": self.register,
            "/api/v1/account/password-reset": self.password_reset,
            "/api/v1/anticheat/lease/challenge": self.lease_challenge,
            "/api/v1/anticheat/lease/report": self.lease_report,
            "/api/v1/anticheat/report": self.report,
            "/api/v1/anticheat/report-program": self.report,
        }
        route = routes.get(urlsplit(self.path).path)
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if not route:
            return self.fail(404, "Не найдено.")
        try:
            body = json.loads(raw.decode("utf-8-sig") or "{}")
            if not isinstance(body, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.fail(400, "Некорректный запрос.")
        with lock:
            route(body)

    def login(self, body):
        accounts = load_accounts()
        account = find(accounts, body.get("login"))
        if not account or password_hash(account["salt"], body.get("password") or "") != account["passwordSha256"]:
            return self.fail(401, "Неверный логин или пароль.")
        if is_blocked(account):
            return self.fail(403, block_message(account), Code="account_blocked")
        address = self.client_address[0]
        if account.get("admin") and address not in account.setdefault("confirmedAddresses", []):
            request = ip_requests.get(body.get("ipRequestId") or "")
            if (body.get("resendIpCode") or not request or request["login"] != account["login"]
                    or request["address"] != address or request["expires"] < time.time()):
                request_id, code = secrets.token_hex(16), new_code()
                # A new code replaces any earlier one for this login, as a resent e-mail would.
                for old in [k for k, v in ip_requests.items() if v["login"] == account["login"]]:
                    del ip_requests[old]
                ip_requests[request_id] = {"login": account["login"], "address": address, "code": code,
                                           "expires": time.time() + CODE_LIFETIME}
                print("CODE ip-confirm %s %s" % (account["login"], code), flush=True)
                message = "Новый код отправлен на почту." if body.get("resendIpCode") else "Код подтверждения отправлен на почту."
                return self.reply({"Success": False, "RequiresIpConfirmation": True,
                                   "IpRequestId": request_id, "Message": message})
            if (body.get("ipCode") or "").strip() != request["code"]:
                return self.reply({"Success": False, "RequiresIpConfirmation": True,
                                   "IpRequestId": body["ipRequestId"], "Message": "Неверный код подтверждения."})
            del ip_requests[body["ipRequestId"]]
            account["confirmedAddresses"].append(address)
            save_accounts(accounts)
        token = secrets.token_hex(32)
        tokens[token] = account["login"]
        print("LOGIN %s from %s" % (account["login"], address), flush=True)
        self.reply({"Success": True, "Token": token,
                    "GameArguments": account.get("gameArguments") or "/login:{login} /token:{token}",
                    "ClientMode": "admin" if account.get("admin") else "standard"})

    def register(self, body):
        accounts = load_accounts()
        login, password = (body.get("login") or "").strip(), body.get("password") or ""
        legal = body.get("legal") or {}
        if not login or not password or not (legal.get("rulesAccepted") and legal.get("agreementAccepted") and legal.get("version") == LEGAL_VERSION):
            return self.reply({"Success": False, "Message": "Укажите логин и пароль и примите действующие правила."})
        if find(accounts, login):
            return self.reply({"Success": False, "Message": "Логин уже занят."})
        account = {"login": login, "email": body.get("email") or "", "admin": False,
                   "gameArguments": "/login:{login} /token:{token}"}
        set_password(account, password)
        accounts.append(account)
        save_accounts(accounts)
        self.reply({"Success": True, "Message": "Аккаунт создан. Теперь можно войти."})

    def password_reset(self, body):
        accounts = load_accounts()
        account = find(accounts, body.get("login"))
        # The first request carries only the login; the second adds the code and the new password.
        if not body.get("code") and not body.get("password"):
            if not account:
                return self.reply({"Success": False, "Message": "Аккаунт не найден."})
            code = new_code()
            reset_codes[account["login"].lower()] = {"code": code, "expires": time.time() + CODE_LIFETIME}
            print("CODE password-reset %s %s" % (account["login"], code), flush=True)
            return self.reply({"Success": True, "Message": "Код отправлен на почту."})
        pending = reset_codes.get(account["login"].lower()) if account else None
        if (not pending or pending["expires"] < time.time() or (body.get("code") or "").strip() != pending["code"]
                or not body.get("password")):
            return self.reply({"Success": False, "Message": "Неверный код."})
        del reset_codes[account["login"].lower()]
        set_password(account, body["password"])
        save_accounts(accounts)
        self.reply({"Success": True, "Message": "Пароль изменён."})

    def lease_challenge(self, body):
        token = body.get("token") or ""
        if token not in tokens:
            return self.fail(401, "Сессия не найдена.")
        nonce = base64.b64encode(secrets.token_bytes(32)).decode("ascii")
        nonces.setdefault(token, set()).add(nonce)
        self.reply({"Nonce": nonce})

    def lease_report(self, body):
        token = body.get("token") or ""
        if token not in tokens:
            return self.fail(401, "Сессия не найдена.")
        if body.get("nonce") not in nonces.get(token, set()):
            return self.fail(400, "Неизвестный nonce.")
        # Each nonce answers one report; the proof's HMAC needs the release key, so it is only kept.
        nonces[token].discard(body["nonce"])
        append_record("leases.jsonl", {"login": tokens[token], "lease": body})
        self.reply({"Success": True})

    def report(self, body):
        token = body.get("token") or ""
        if token not in tokens:
            return self.fail(401, "Сессия не найдена.")
        accounts = load_accounts()
        account = find(accounts, tokens[token])
        append_record("findings.jsonl", {"login": tokens[token], "endpoint": urlsplit(self.path).path, "report": body})
        if account:
            account["blockedUntil"] = (datetime.now(timezone.utc) + timedelta(hours=24)).isoformat(timespec="seconds")
            account["blockReason"] = "обнаружена запрещённая программа (%s)" % (body.get("detectionCode") or "без кода")
            save_accounts(accounts)
        print("BLOCK %s for 24 hours: %s" % (tokens[token], body.get("detectionCode")), flush=True)
        self.reply({"Success": True})


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Local HTTPS stand-in for the game portal.")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--data", default=os.path.join(HERE, "portal-data"), help="folder with accounts.json")
    parser.add_argument("--client", help="served client files (default DATA/client)")
    parser.add_argument("--launcher", help="served launcher build (default DATA/launcher)")
    parser.add_argument("--cert", required=True, help="PEM certificate (make one with stubs/make-cert.sh DIR)")
    parser.add_argument("--key", required=True, help="PEM private key")
    ARGS = parser.parse_args()
    ARGS.client = ARGS.client or os.path.join(ARGS.data, "client")
    ARGS.launcher = ARGS.launcher or os.path.join(ARGS.data, "launcher")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(ARGS.cert, ARGS.key)
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    # The handshake runs in each request's thread, so one stalled client cannot hold up accept().
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("Portal stand-in on https://127.0.0.1:%d (data %s, client %s, launcher %s)"
          % (ARGS.port, ARGS.data, ARGS.client, ARGS.launcher), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

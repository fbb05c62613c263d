#!/usr/bin/env python3
"""Stand-in for the sms.ir HTTP API, written from what SmsIrProvider
(001 src/Sms/Providers/SmsIrProvider.cs) calls and reads.

The real service can't be had here. This stand-in listens on loopback and keeps one account in
memory: its API key, its credit and its line numbers. Every answer is the provider's envelope
{"status": 1 on success, "message": ..., "data": ...}:
  POST   /v1/send/verify              {mobile, templateId, parameters}      data {messageId, cost}
  POST   /v1/send/bulk                {lineNumber, messageText, mobiles, sendDateTime}
                                                                            data {packId, messageIds, cost}
  GET    /v1/send/{messageId}         data {messageId, mobile, deliveryState, deliveryDateTime}
  DELETE /v1/send/scheduled/{packId}  cancels a pack that has not gone out yet, refunding its cost
  GET    /v1/credit                   data: the credit left
  GET    /v1/line                     data: the account's line numbers
A request without the account's key in X-API-KEY is refused with 401. A message costs one credit
a part (160 characters of plain ASCII, else 70); a send the credit can't cover is refused. A
message to a number that is not a mobile (09 and nine digits) fails; a scheduled one
(sendDateTime is Tehran wall-clock time, +03:30) is pending until its time and may be cancelled
until then; any other is delivered when it is sent.
usage: server.py [port] [--key KEY] [--credit N] [--line NUMBER]...
       (default 5091, key "stub-key", credit 100, line 3000505)
Point a provider at it in the admin (SMS > gateways > sms.ir): API key = the --key value, line
number = one --line value, API base address = http://127.0.0.1:<port>.
"""
import argparse, json, math, re, sys, threading, uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TEHRAN = timezone(timedelta(hours=3, minutes=30))


class Account:
    def __init__(self, key, credit, lines):
        self.key, self.credit, self.lines = key, credit, lines
        self.lock = threading.Lock()
        self.messages = {}   # message id -> {mobile, pack, due, cancelled}
        self.packs = {}      # pack id -> {ids, cost}
        self.next_id = 1000

    def send(self, mobiles, parts, due):
        """Stores one message per mobile; None when the credit can't cover them."""
        cost = parts * len(mobiles)
        with self.lock:
            if cost > self.credit:
                return None
            self.credit -= cost
            pack, ids = str(uuid.uuid4()), []
            for mobile in mobiles:
                self.next_id += 1
                ids.append(self.next_id)
                self.messages[self.next_id] = {"mobile": mobile, "pack": pack, "due": due, "cancelled": False}
            self.packs[pack] = {"ids": ids, "cost": cost}
            return pack, ids, cost


def parts_of(text):
    size = 160 if text.isascii() else 70
    return max(1, math.ceil(len(text) / size))


def state_of(message, now):
    """sms.ir's delivery codes: 1 delivered, 3 pending, 4 not sent to the operator, 6 failed."""
    if message["cancelled"]:
        return 4, None
    if not re.fullmatch(r"09\d{9}", message["mobile"]):
        return 6, None
    if message["due"] > now:
        return 3, None
    return 1, message["due"].isoformat()


class Handler(BaseHTTPRequestHandler):
    account = None

    def _answer(self, code, status, message, data=None):
        body = json.dumps({"status": status, "message": message, "data": data}).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return None

    def _handle(self):
        body = self._body() if self.command == "POST" else {}
        if self.headers.get("X-API-KEY") != self.account.key:
            return self._answer(401, 0, "invalid API key")
        if not isinstance(body, dict):
            return self._answer(400, 0, "body is not a JSON object")
        route = (self.command, self.path.split("?")[0].rstrip("/"))
        if route == ("GET", "/v1/credit"):
            return self._answer(200, 1, "ok", self.account.credit)
        if route == ("GET", "/v1/line"):
            return self._answer(200, 1, "ok", self.account.lines)
        if route == ("POST", "/v1/send/verify"):
            return self._verify(body)
        if route == ("POST", "/v1/send/bulk"):
            return self._bulk(body)
        if route[0] == "GET" and route[1].startswith("/v1/send/"):
            return self._report(route[1][len("/v1/send/"):])
        if route[0] == "DELETE" and route[1].startswith("/v1/send/scheduled/"):
            return self._cancel(route[1][len("/v1/send/scheduled/"):])
        return self._answer(404, 0, "no such endpoint")

    def _verify(self, body):
        template, mobile = body.get("templateId"), body.get("mobile")
        if not isinstance(template, int) or template <= 0 or not mobile:
            return self._answer(400, 0, "templateId and mobile are required")
        text = " ".join(str(p.get("value", "")) for p in body.get("parameters") or [] if isinstance(p, dict))
        sent = self.account.send([mobile], parts_of(text or " "), datetime.now(timezone.utc))
        if sent is None:
            return self._answer(400, 0, "insufficient credit")
        return self._answer(200, 1, "sent", {"messageId": sent[1][0], "cost": sent[2]})

    def _bulk(self, body):
        line, text, mobiles = body.get("lineNumber"), body.get("messageText"), body.get("mobiles")
        if line not in self.account.lines:
            return self._answer(400, 0, f"line {line} is not one of the account's lines")
        if not text or not mobiles or not isinstance(mobiles, list):
            return self._answer(400, 0, "messageText and mobiles are required")
        due = datetime.now(timezone.utc)
        if body.get("sendDateTime"):
            try:
                due = datetime.fromisoformat(body["sendDateTime"]).replace(tzinfo=TEHRAN)
            except ValueError:
                return self._answer(400, 0, "sendDateTime is not a date and time")
        sent = self.account.send([str(m) for m in mobiles], parts_of(text), due)
        if sent is None:
            return self._answer(400, 0, "insufficient credit")
        return self._answer(200, 1, "sent", {"packId": sent[0], "messageIds": sent[1], "cost": sent[2]})

    def _report(self, raw):
        message = self.account.messages.get(int(raw)) if raw.isdigit() else None
        if message is None:
            return self._answer(404, 0, "no such message")
        state, delivered = state_of(message, datetime.now(timezone.utc))
        return self._answer(200, 1, "ok", {"messageId": int(raw), "mobile": message["mobile"],
                                           "deliveryState": state, "deliveryDateTime": delivered})

    def _cancel(self, pack_id):
        with self.account.lock:
            pack = self.account.packs.get(pack_id)
            if pack is None:
                return self._answer(404, 0, "no such pack")
            messages = [self.account.messages[i] for i in pack["ids"]]
            if any(m["cancelled"] for m in messages) or messages[0]["due"] <= datetime.now(timezone.utc):
                return self._answer(400, 0, "the pack is not waiting to be sent")
            for message in messages:
                message["cancelled"] = True
            self.account.credit += pack["cost"]
        return self._answer(200, 1, "cancelled")

    do_GET = do_POST = do_DELETE = _handle

    def log_message(self, fmt, *args):
        sys.stderr.write("sms.ir stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="sms.ir stand-in")
    parser.add_argument("port", nargs="?", type=int, default=5091)
    parser.add_argument("--key", default="stub-key")
    parser.add_argument("--credit", type=int, default=100)
    parser.add_argument("--line", action="append")
    options = parser.parse_args()
    Handler.account = Account(options.key, options.credit, options.line or ["3000505"])
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the Microsoft Teams incoming webhook, which can't be had here.

Usage: python3 stubs/teams_webhook.py <port>
Listens on 127.0.0.1. A POSTed MessageCard (JSON with "@type": "MessageCard", a title and
sections with facts) is printed (the title, then each fact's name and value) and answered 200
with the body "1"; any other body is answered 400 with a short error text.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def card_lines(card):
    """Returns the lines to print for a MessageCard, or raises ValueError."""
    if not isinstance(card, dict) or card.get("@type") != "MessageCard":
        raise ValueError("not a MessageCard")
    if not card.get("title"):
        raise ValueError("no title")
    lines = [card["title"]]
    for section in card.get("sections") or []:
        for fact in section.get("facts") or []:
            lines.append("  %s: %s" % (fact["name"], fact["value"]))
    if len(lines) == 1:
        raise ValueError("no facts")
    return lines


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            lines = card_lines(json.loads(body.decode("utf-8")))
            status, reply = 200, "1"
            print("\n".join(lines), flush=True)
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            status, reply = 400, "Bad payload: %s" % e
        data = reply.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("teams_webhook: " + (fmt % args) + "\n")


if __name__ == "__main__":
    sys.stdout.reconfigure(encoding="utf-8")
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

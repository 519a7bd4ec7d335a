#!/usr/bin/env python3
"""Stand-in for the analytics web service that V1Api reports to (not the real service).

Usage: python3 stubs/analytics_service.py PORT
Listens on 127.0.0.1:PORT. The program reaches it through http_proxy=http://127.0.0.1:PORT, so the
request line carries the whole URL. Sessions live in memory, per projectSecret and macAddress.
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

sessions = {}  # (projectSecret, macAddress) -> list of {"number", "open", "events"}
session_count = 0


def new_session(user, query):
    global session_count
    session_count += 1
    sessions.setdefault(user, []).append({"number": session_count, "open": True, "events": []})
    return "Session %d opened" % session_count


def latest_open_session(user):
    open_sessions = [s for s in sessions.get(user, []) if s["open"]]
    return open_sessions[-1] if open_sessions else None


def add_event(user, query):
    pairs, index = [], 1
    while "param%dName" % index in query:
        pairs.append("%s=%s" % (query["param%dName" % index], query.get("param%dValue" % index, "")))
        index += 1
    event = "Event %s [%s]" % (query.get("name", ""), ", ".join(pairs))
    session = latest_open_session(user)
    if session is None:
        return event + " not recorded: no open session"
    session["events"].append(event)
    return "%s added to session %d" % (event, session["number"])


def close_latest_session(user, query):
    session = latest_open_session(user)
    if session is None:
        return "No open session"
    session["open"] = False
    return "Session %d closed with %d events" % (session["number"], len(session["events"]))


routes = {
    "/ApiV1/NewSession": new_session,
    "/ApiV1/AddEvent": add_event,
    "/ApiV1/AddEventWithParams": add_event,
    "/ApiV1/CloseLatestSession": close_latest_session,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        route = routes.get(url.path)
        if route is None:
            self.send_error(404)
            return
        query = {key: values[0] for key, values in parse_qs(url.query, keep_blank_values=True).items()}
        body = route((query.get("projectSecret"), query.get("macAddress")), query).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

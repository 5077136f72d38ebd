#!/usr/bin/env python3
"""HTTPS file server for the release feed stand-in.

Stands in for the hosts behind feedBaseUrl, engineFeedBaseUrl and serverFeedBaseUrl of
src/Resources/installer-config.json (https://localhost:8443/feed, /engine, /server): serves the folder
that stubs/feed/build_feed.py wrote, read-only, over TLS with the certificate from make-cert.sh.
GET and HEAD; "Range: bytes=L-" and "bytes=A-B" answer 206 with Content-Range, as the Updater's resume
expects; no Content-Encoding, so the bytes the Updater hashes are the bytes on disk. One line per request
goes to standard output (method, path, range, whether a bearer token came, status).
Usage: serve.py [--root DIR] [--host 127.0.0.1] [--port 8443] [--cert FILE --key FILE]
"""
import argparse
import http.server
import os
import posixpath
import re
import ssl
import sys
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
BUILD = os.path.join(os.path.dirname(HERE), ".build")


class FeedHandler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ModMachineFeedStandIn/1"
    root = None

    def log_message(self, format, *args):
        pass

    def note(self, status, extra=""):
        auth = "bearer" if self.headers.get("Authorization", "").startswith("Bearer ") else "-"
        sys.stdout.write("%s %s range=%s auth=%s -> %d%s\n" % (
            self.command, self.path, self.headers.get("Range", "-"), auth, status, extra))
        sys.stdout.flush()

    def resolve(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        parts = [p for p in posixpath.normpath(path).split("/") if p]
        if any(p in ("..", ".") or p.startswith(".") for p in parts):
            return None
        full = os.path.join(self.root, *parts)
        return full if os.path.isfile(full) else None

    def fail(self, status, message):
        body = (message + "\n").encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
        self.note(status)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        full = self.resolve()
        if full is None:
            return self.fail(404, "Not found")
        with open(full, "rb") as f:
            total = os.fstat(f.fileno()).st_size
            start, end, status = 0, total - 1, 200
            requested = self.headers.get("Range")
            if requested:
                match = re.fullmatch(r"bytes=(\d*)-(\d*)", requested.strip())
                if not match or (match.group(1) == "" and match.group(2) == ""):
                    return self.fail(416, "Invalid range")
                if match.group(1) == "":  # suffix range: the last N bytes
                    start = max(0, total - int(match.group(2)))
                else:
                    start = int(match.group(1))
                    if match.group(2) != "":
                        end = min(end, int(match.group(2)))
                if start >= total or start > end:
                    self.send_response(416)
                    self.send_header("Content-Range", "bytes */%d" % total)
                    self.send_header("Content-Length", "0")
                    self.end_headers()
                    return self.note(416)
                status = 206
            length = end - start + 1
            self.send_response(status)
            self.send_header("Content-Type", "application/json" if full.endswith(".json") else "application/octet-stream")
            self.send_header("Content-Length", str(length))
            self.send_header("Accept-Ranges", "bytes")
            self.send_header("Cache-Control", "no-store")
            if status == 206:
                self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, total))
            self.end_headers()
            self.note(status, " %d bytes" % length)
            if self.command == "HEAD":
                return
            f.seek(start)
            remaining = length
            try:
                while remaining > 0:
                    block = f.read(min(65536, remaining))
                    if not block:
                        break
                    self.wfile.write(block)
                    remaining -= len(block)
            except (BrokenPipeError, ConnectionResetError, ssl.SSLError):
                self.close_connection = True


class TlsServer(http.server.ThreadingHTTPServer):
    """The TLS handshake runs in each connection's own thread, so one slow client blocks no other."""
    daemon_threads = True
    context = None

    def finish_request(self, request, client_address):
        request = self.context.wrap_socket(request, server_side=True)
        super().finish_request(request, client_address)

    def handle_error(self, request, client_address):
        error = sys.exc_info()[1]
        if not isinstance(error, (ssl.SSLError, ConnectionError, TimeoutError)):
            super().handle_error(request, client_address)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", default=os.path.join(BUILD, "feed"))
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--cert", default=os.path.join(BUILD, "cert", "localhost.crt"))
    parser.add_argument("--key", default=os.path.join(BUILD, "cert", "localhost.key"))
    args = parser.parse_args()
    FeedHandler.root = os.path.abspath(args.root)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(args.cert, args.key)
    TlsServer.context = context
    server = TlsServer((args.host, args.port), FeedHandler)
    print("serving %s on https://%s:%d/" % (FeedHandler.root, args.host, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

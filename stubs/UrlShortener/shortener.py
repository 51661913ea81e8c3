#!/usr/bin/env python3
"""Stand-in for bit.ly's URL shortening API (api-ssl.bitly.com/v3/shorten), which this machine can't reach.
Utilities.ShortenUrl calls it through the setting bit.ly.url:
  GET or POST /v3/shorten?access_token=...&longUrl=...&format=txt  ->  the short URL alone (as bit.ly's txt format)
Each new long URL gets a new short URL on this machine, a URL it already holds gets the same one again; an
invalid URL or one of its own short URLs is refused with bit.ly's error text and status 500. A GET of a short
URL redirects to its long URL.   Run: python3 stubs/UrlShortener/shortener.py PORT (the start script runs it)
"""
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
BASE = "http://127.0.0.1:%d/" % PORT
Codes, Urls, Lock = {}, {}, threading.Lock()  # long URL -> code, code -> long URL


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text, location=None):
        body = (text + "\n").encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        if location:
            self.send_header("Location", location)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self, form=""):
        url = urlsplit(self.path)
        if url.path != "/v3/shorten":
            long_url = Urls.get(url.path.lstrip("/"))
            return self.answer(301, long_url, long_url) if long_url else self.answer(404, "NOT_FOUND")
        long_url = parse_qs(url.query + "&" + form).get("longUrl", [""])[0]
        if long_url.startswith(BASE):
            return self.answer(500, "ALREADY_A_BITLY_LINK")
        if urlsplit(long_url).scheme not in ("http", "https") or not urlsplit(long_url).netloc:
            return self.answer(500, "INVALID_URI")
        with Lock:
            if long_url not in Codes:
                Codes[long_url] = "%x" % (len(Codes) + 4096)
                Urls[Codes[long_url]] = long_url
        self.answer(200, BASE + Codes[long_url])

    def do_POST(self):
        self.do_GET(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode())


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()

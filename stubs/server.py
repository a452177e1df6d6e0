#!/usr/bin/env python3
"""Stand-in for the program's servers, listening on 127.0.0.1 only.

As the update host it serves the files of FOLDER over GET, as a plain web host would:
the manifest (update.json) and the package zip are files that whoever publishes an update puts there.
As the activation interface it takes a POST of the fields serial and machine, prints them,
and always refuses: it never answers ok and never gives an expiry date.

Usage: python3 stubs/server.py PORT FOLDER   (port 0 takes a free port; the port is printed)
"""
import json
import sys
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class Handler(SimpleHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        fields = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8")).items()}
        print("POST", self.path, " ".join("%s=%s" % item for item in fields.items()), flush=True)
        message = "序列号 %s 无效，激活被拒绝" % fields.get("serial", "")
        body = json.dumps({"ok": False, "message": message}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), partial(Handler, directory=sys.argv[2]))
    print("listening on port", server.server_address[1], flush=True)
    server.serve_forever()

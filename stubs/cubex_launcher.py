"""Stand-in for cubex_launcher.py, the launcher script that src/Program.cs runs with Python.

--launch prints the launch that it would make (the game itself is not rebuilt) and exits;
--bridge serves the app window's page and its status on 127.0.0.1:45678 until it is stopped.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGE = b"""<!DOCTYPE html>
<html><head><title>Cubex</title></head>
<body><h1>Cubex</h1><p>The launcher bridge is running.</p></body></html>
"""


class BridgeHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/status":
            self.answer(200, "application/json", json.dumps({"status": "ready"}).encode())
        elif self.path == "/":
            self.answer(200, "text/html", PAGE)
        else:
            self.answer(404, "text/plain", b"Not found\n")

    def answer(self, code, content_type, body):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--launch", action="store_true")
    parser.add_argument("--bridge", action="store_true")
    parser.add_argument("--version")
    parser.add_argument("--username")
    parser.add_argument("--ram", type=int)
    args = parser.parse_args()
    if args.bridge:
        HTTPServer(("127.0.0.1", 45678), BridgeHandler).serve_forever()
    elif args.launch:
        print("Launching Cubex {0} as {1} with {2} GB of RAM".format(args.version, args.username, args.ram))
    else:
        parser.error("give --launch or --bridge")


if __name__ == "__main__":
    main()

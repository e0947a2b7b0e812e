#!/usr/bin/env python3
"""
Stand-in for the installer's download servers: a plain static HTTP server on 127.0.0.1. HEAD
answers with Content-Length, GET sends the file, anything missing gives 404. A leading
/installer_assets/v3 in the request path is dropped, so the site also answers under the path the
program's literal asset base uses.
Usage: serve.py PORT FOLDER
"""
import functools
import http.server
import sys

PREFIX = "/installer_assets/v3"


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        if path == PREFIX or path.startswith(PREFIX + "/"):
            path = path[len(PREFIX):] or "/"
        return super().translate_path(path)

    def list_directory(self, path):
        self.send_error(404, "No listing")
        return None


def main(argv):
    if len(argv) != 2 or not argv[0].isdigit():
        sys.stderr.write("usage: serve.py PORT FOLDER\n")
        return 2
    handler = functools.partial(Handler, directory=argv[1])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(argv[0])), handler)
    sys.stderr.write("serving %s on http://127.0.0.1:%s/\n" % (argv[1], argv[0]))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))

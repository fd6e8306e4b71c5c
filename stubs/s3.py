"""S3 stand-in: a plain replacement for the object store that S3FileUploader writes to.

It takes the AWS SDK's path-style PUT /bucket/key (the single upload TransferUtility uses for
small files), decodes an aws-chunked body, and stores the object on disk under dir/bucket/key.
GET /bucket/key returns a stored object. Point the SDK at it with the SDK's own setting,
AWS_ENDPOINT_URL_S3=http://127.0.0.1:port (an IP address, so the SDK uses path style).
Usage: python3 stubs/s3.py [port] [dir]
"""
import hashlib, os, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

ROOT = None


def aws_chunked(raw):
    """Joins the data of 'size[;chunk-signature=..]\\r\\ndata\\r\\n' chunks, up to the 0-size one."""
    out, pos = bytearray(), 0
    while True:
        end = raw.index(b"\r\n", pos)
        size = int(raw[pos:end].split(b";")[0], 16)
        if size == 0:
            return bytes(out)
        out += raw[end + 2:end + 2 + size]
        pos = end + 2 + size + 2


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def target(self):
        path = os.path.normpath(os.path.join(ROOT, unquote(urlsplit(self.path).path).lstrip("/")))
        return path if path.startswith(ROOT + os.sep) else None

    def reply(self, code, body=b"", headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_PUT(self):
        path = self.target()
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if path is None:
            return self.reply(400)
        chunked = "aws-chunked" in self.headers.get("Content-Encoding", "") or \
            self.headers.get("x-amz-content-sha256", "").startswith("STREAMING-")
        data = aws_chunked(raw) if chunked else raw
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(data)
        self.reply(200, headers=[("ETag", '"%s"' % hashlib.md5(data).hexdigest())])

    def do_GET(self):
        path = self.target()
        if path is None or not os.path.isfile(path):
            return self.reply(404)
        with open(path, "rb") as f:
            self.reply(200, f.read(), [("Content-Type", "application/octet-stream")])

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 9090
    ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(tempfile.gettempdir(), "welnovel-s3"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

#!/usr/bin/env python3
# Stand-in for an IP camera's video stream, for machines without cameras (tests, CI, tries).
# A small HTTP server that gives each client an endless live H.264 stream in MPEG-TS, encoded
# on the fly by ffmpeg from its moving test pattern (testsrc2). Paths:
#   /720p.ts  1280x720    /360p.ts  640x360    /WxH.ts  any even size from 64x64 to 1920x1080
#   /         a plain-text list of these paths
# Each client gets its own ffmpeg, which ends when the client leaves or the server stops.
# The GOP is half a second, so a new client gets a keyframe within about 0.5 s.
# Any user name and password in the address (http://user:pass@host/...) are ignored.
# Standard library only. Usage:
#   python3 stubs/camera_stream.py [PORT] [--bind ADDRESS] [--fps N]
#   (defaults: port 8554, bind 127.0.0.1, 25 frames per second)
import argparse
import http.server
import re
import signal
import subprocess
import sys
import threading

NAMED_SIZES = {"720p": (1280, 720), "360p": (640, 360)}
CHUNK = 64 * 1024
clients = set()
clients_lock = threading.Lock()


def log(message):
    print(message, flush=True)


def size_for(path):
    """The (width, height) a request path asks for, or None if the path names no stream."""
    path = path.split("?", 1)[0]
    match = re.fullmatch(r"/(\w+)\.ts", path)
    if not match:
        return None
    name = match.group(1)
    if name in NAMED_SIZES:
        return NAMED_SIZES[name]
    match = re.fullmatch(r"(\d{2,4})x(\d{2,4})", name)
    if not match:
        return None
    width, height = int(match.group(1)), int(match.group(2))
    if 64 <= width <= 1920 and 64 <= height <= 1080 and width % 2 == 0 and height % 2 == 0:
        return width, height
    return None


def ffmpeg_command(width, height, fps):
    return ["ffmpeg", "-hide_banner", "-nostdin", "-loglevel", "error",
            "-f", "lavfi", "-re", "-i", "testsrc2=size=%dx%d:rate=%d" % (width, height, fps),
            "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency",
            "-pix_fmt", "yuv420p", "-g", str(max(1, fps // 2)), "-keyint_min", str(max(1, fps // 2)),
            "-sc_threshold", "0", "-bf", "0",
            "-f", "mpegts", "-muxdelay", "0", "-flush_packets", "1", "pipe:1"]


class Handler(http.server.BaseHTTPRequestHandler):
    server_version = "CameraStreamStandIn/1.0"
    protocol_version = "HTTP/1.0"

    def log_message(self, fmt, *args):
        log("%s %s" % (self.client_address[0], fmt % args))

    def do_HEAD(self):
        self.respond(send_body=False)

    def do_GET(self):
        self.respond(send_body=True)

    def respond(self, send_body):
        if self.path.split("?", 1)[0] == "/":
            text = ("Camera stream stand-in. Endless H.264 in MPEG-TS:\n"
                    "/720p.ts  1280x720\n/360p.ts  640x360\n/WxH.ts   e.g. /1920x1080.ts\n").encode()
            self.send_response(200)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(text)))
            self.end_headers()
            if send_body:
                self.wfile.write(text)
            return
        size = size_for(self.path)
        if size is None:
            self.send_error(404, "No such stream; try /720p.ts or /360p.ts")
            return
        self.send_response(200)
        self.send_header("Content-Type", "video/mp2t")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        if not send_body:
            return
        self.wfile.flush()
        process = subprocess.Popen(ffmpeg_command(size[0], size[1], self.server.fps),
                                   stdin=subprocess.DEVNULL, stdout=subprocess.PIPE)
        with clients_lock:
            clients.add(process)
        log("client %s:%d gets %dx%d (ffmpeg pid %d)" % (self.client_address + size + (process.pid,)))
        try:
            while True:
                data = process.stdout.read1(CHUNK)
                if not data:
                    log("ffmpeg pid %d ended with code %s" % (process.pid, process.wait()))
                    break
                self.wfile.write(data)
        except (BrokenPipeError, ConnectionResetError, ConnectionAbortedError, TimeoutError, OSError):
            pass
        finally:
            stop(process)
            process.stdout.close()
            with clients_lock:
                clients.discard(process)
            log("client %s:%d left, ffmpeg pid %d stopped" % (self.client_address + (process.pid,)))


def stop(process):
    """Ends one ffmpeg: TERM, then KILL after 3 s."""
    if process.poll() is None:
        process.terminate()
        try:
            process.wait(timeout=3)
        except subprocess.TimeoutExpired:
            process.kill()
            process.wait()


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="Stand-in for an IP camera's stream: endless H.264 MPEG-TS over HTTP.")
    parser.add_argument("port", nargs="?", type=int, default=8554)
    parser.add_argument("--bind", default="127.0.0.1", help="address to listen on (default 127.0.0.1)")
    parser.add_argument("--fps", type=int, default=25, help="frame rate (default 25)")
    args = parser.parse_args()
    server = Server((args.bind, args.port), Handler)
    server.fps = max(1, min(60, args.fps))

    def shut_down(signum, frame):
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, shut_down)
    log("camera stream stand-in on http://%s:%d/ (720p.ts, 360p.ts, WxH.ts)" % (args.bind, args.port))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        with clients_lock:
            running = list(clients)
        for process in running:
            stop(process)
        server.server_close()
        log("stopped")


if __name__ == "__main__":
    sys.exit(main())

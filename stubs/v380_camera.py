#!/usr/bin/env python3
# Stand-in for a V380 pan/tilt camera, for machines without one (development and tests).
#
# It speaks only the part of the local V380 protocol that src/V380Session.cs uses, worked out
# from that file alone:
#   * login on a short connection: 520-byte request of type 1167 (device id at 13, user at 49,
#     16-char key + 48-byte double-AES password at 81), answered by 256 bytes of type 1168 with
#     the status at 4 (1001 ok, 1011 user, 1012 password, 1018 device id), the profile byte at
#     12 (30 here, so frames travel unencrypted) and the stream id at 13;
#   * video login on a second connection: 256-byte type 301 answered by a 26-byte type 401
#     (status at 4, communication word at 8), then the 256-byte start command of type 303;
#   * an endless stream of packets with a 12-byte header (127, kind, -, part count, part index,
#     payload length) carrying one 16-byte frame header (frame rate at 6-7) plus the Annex-B
#     H.264 access unit of a three-band test pattern encoded live by ffmpeg; kind 0x00 marks a
#     keyframe, 0x01 any other frame;
#   * 16-byte pan/tilt commands on the video connection (0xAA, then the words 1000, 1000, pan
#     1001 left / 1002 right / 1000 none, tilt 1003 up / 1004 down / 1000 none). The head's
#     position is kept in memory and every command is printed with the resulting position.
# All integers are little-endian, as BitConverter writes them on x86.
#
# Standard library only; the video comes from Debian's ffmpeg (libx264) run as a subprocess,
# one encoder per streaming client. Several clients may be served at the same time.
#
# Start:  python3 stubs/v380_camera.py --host 127.0.0.1 --port 8800 \
#             --device-id 12345678 --user 12345678 --password secret
# The matching camera URL is  v380://12345678:secret@127.0.0.1:8800/12345678

import argparse
import datetime
import os
import random
import shutil
import signal
import socket
import socketserver
import struct
import subprocess
import sys
import tempfile
import threading
import time
import urllib.parse

# ----------------------------------------------------------------------------------------------
# AES-128 encryption (forward direction only). The stub never decrypts the password: it
# re-encrypts the expected one with the 16 characters the client sent in clear and compares.

def _build_sbox():
    sbox = [0] * 256
    p = q = 1
    while True:
        # p runs through the multiplicative group with generator 3, q through its inverses.
        p = p ^ ((p << 1) & 0xFF) ^ (0x1B if p & 0x80 else 0)
        q ^= q << 1
        q ^= q << 2
        q ^= q << 4
        q &= 0xFF
        if q & 0x80:
            q ^= 0x09
        x = q ^ ((q << 1 | q >> 7) & 0xFF) ^ ((q << 2 | q >> 6) & 0xFF) \
            ^ ((q << 3 | q >> 5) & 0xFF) ^ ((q << 4 | q >> 4) & 0xFF)
        sbox[p] = x ^ 0x63
        if p == 1:
            break
    sbox[0] = 0x63
    return sbox


_SBOX = _build_sbox()


def _xtime(a):
    return ((a << 1) ^ 0x1B) & 0xFF if a & 0x80 else a << 1


def _expand_key(key):
    words = [list(key[i:i + 4]) for i in range(0, 16, 4)]
    rcon = 1
    for i in range(4, 44):
        t = list(words[i - 1])
        if i % 4 == 0:
            t = t[1:] + t[:1]
            t = [_SBOX[b] for b in t]
            t[0] ^= rcon
            rcon = _xtime(rcon)
        words.append([a ^ b for a, b in zip(words[i - 4], t)])
    return [sum(words[r * 4:r * 4 + 4], []) for r in range(11)]


def _encrypt_block(round_keys, block):
    s = [a ^ b for a, b in zip(block, round_keys[0])]
    for r in range(1, 11):
        s = [_SBOX[b] for b in s]
        # ShiftRows on a column-major state.
        s = [s[(i + 4 * (i % 4)) % 16] for i in range(16)]
        if r != 10:
            m = []
            for c in range(4):
                a = s[4 * c:4 * c + 4]
                t = a[0] ^ a[1] ^ a[2] ^ a[3]
                m += [a[i] ^ t ^ _xtime(a[i] ^ a[(i + 1) % 4]) for i in range(4)]
            s = m
        s = [a ^ b for a, b in zip(s, round_keys[r])]
    return bytes(s)


def aes_ecb_encrypt(key, data):
    round_keys = _expand_key(key)
    return b"".join(_encrypt_block(round_keys, data[i:i + 16]) for i in range(0, len(data), 16))


# The fixed first-layer key, exactly as V380Session.EncryptPassword uses it.
FIXED_KEY = b"PLACEHOLDER_KEY!"


def encrypt_password(password, suffix):
    """What V380Session sends for this password when it picked these 16 characters."""
    block = password.encode("ascii", "replace")[:48].ljust(48, b"\0")
    return aes_ecb_encrypt(suffix, aes_ecb_encrypt(FIXED_KEY, block))


# ----------------------------------------------------------------------------------------------
# Protocol numbers (from V380Session.cs).

LOGIN_REQUEST, LOGIN_REPLY = 1167, 1168
STATUS_OK, STATUS_USER, STATUS_PASSWORD, STATUS_DEVICE = 1001, 1011, 1012, 1018
VIDEO_LOGIN, VIDEO_REPLY, VIDEO_START = 301, 401, 303
PROFILE = 30                      # <= 30: V380Session treats the frames as unencrypted
KIND_KEY, KIND_OTHER = 0x00, 0x01  # V380Session: kind 0 or 0x28 is a keyframe
PTZ_MARK = 0xAA
PAN_NAMES = {1000: "", 1001: "left", 1002: "right"}
TILT_NAMES = {1000: "", 1003: "up", 1004: "down"}

FPS = 25
WIDTH, BAND = 1280, 240           # three bands of 1280x240 stacked to 1280x720

# Head model (stub's own choice, not part of the protocol): degrees per second and limits.
PAN_SPEED, TILT_SPEED = 30.0, 20.0
PAN_LIMIT, TILT_LIMIT = 170.0, 45.0

print_lock = threading.Lock()


def log(*parts):
    stamp = datetime.datetime.now().strftime("%H:%M:%S.%f")[:-3]
    with print_lock:
        print(stamp, *parts, flush=True)


def recv_exact(sock, n):
    data = bytearray()
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise ConnectionError("peer closed after %d of %d bytes" % (len(data), n))
        data += chunk
    return bytes(data)


def u32(b, o):
    return struct.unpack_from("<I", b, o)[0]


def u16(b, o):
    return struct.unpack_from("<H", b, o)[0]


# ----------------------------------------------------------------------------------------------
# Pan/tilt head.

class Head:
    def __init__(self, status_file):
        self.lock = threading.Lock()
        self.pan = self.tilt = 0.0
        self.dpan = self.dtilt = 0      # -1, 0, +1
        self.since = time.monotonic()
        self.status_file = status_file
        self.write_status()

    def _advance(self):
        now = time.monotonic()
        dt = now - self.since
        self.since = now
        self.pan = max(-PAN_LIMIT, min(PAN_LIMIT, self.pan + self.dpan * PAN_SPEED * dt))
        self.tilt = max(-TILT_LIMIT, min(TILT_LIMIT, self.tilt + self.dtilt * TILT_SPEED * dt))

    def describe(self):
        moving = " ".join(w for w in (("left", "", "right")[self.dpan + 1], ("down", "", "up")[self.dtilt + 1]) if w)
        return "pan %+7.2f deg  tilt %+6.2f deg  %s" % (self.pan, self.tilt, ("moving " + moving) if moving else "still")

    def command(self, pan_code, tilt_code):
        with self.lock:
            self._advance()
            self.dpan = -1 if pan_code == 1001 else 1 if pan_code == 1002 else 0
            self.dtilt = 1 if tilt_code == 1003 else -1 if tilt_code == 1004 else 0
            text = self.describe()
        self.write_status()
        return text

    def tick(self):
        with self.lock:
            if not (self.dpan or self.dtilt):
                return
            self._advance()
        self.write_status()

    def write_status(self):
        if not self.status_file:
            return
        with self.lock:
            text = "PTZ  pan %+.1f  tilt %+.1f" % (self.pan, self.tilt)
        tmp = self.status_file + ".tmp"
        with open(tmp, "w") as f:
            f.write(text)
        os.replace(tmp, self.status_file)   # atomic, so drawtext never sees half a file


# ----------------------------------------------------------------------------------------------
# Video: ffmpeg test pattern -> Annex-B -> access units.

def find_font():
    for path in ("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
                 "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"):
        if os.path.exists(path):
            return path
    if shutil.which("fc-match"):
        try:
            path = subprocess.run(["fc-match", "-f", "%{file}", "sans:bold"], capture_output=True,
                                  text=True, timeout=5).stdout.strip()
            if path and os.path.exists(path) and "'" not in path and ":" not in path:
                return path
        except Exception:
            pass
    return None


def has_drawtext(ffmpeg):
    try:
        out = subprocess.run([ffmpeg, "-hide_banner", "-filters"], capture_output=True, text=True,
                             timeout=10).stdout
        return " drawtext " in out
    except Exception:
        return False


def filter_graph(font, status_file, device_id):
    size = "%dx%d" % (WIDTH, BAND)

    def label(text, color="white", y="(h-text_h)/2", x="40", fontsize=64, extra=""):
        if not font:
            return ""
        return (",drawtext=fontfile='%s':text='%s':fontcolor=%s:fontsize=%d:x=%s:y=%s"
                ":box=1:boxcolor=black@0.45:boxborderw=10%s" % (font, text, color, fontsize, x, y, extra))

    top = "testsrc=size=%s:rate=%d" % (size, FPS) + label("OBEN", x="40")
    middle = ("testsrc2=size=%s:rate=%d,hue=h=90:s=1.4" % (size, FPS)
              + label("MITTE", x="w-text_w-40"))
    # a bar sweeping across once per second, so the bottom band visibly moves too
    bar = "color=c=0xffb000:size=24x%d:rate=%d[bar]" % (BAND, FPS)
    bottom = ("color=c=0x1d3f8f:size=%s:rate=%d[bg];[bg][bar]overlay=x='mod(n*%d/%d,W)':y=0" % (size, FPS, WIDTH, FPS)
              + label("UNTEN", x="w-text_w-40")
              + label("V380 stand-in  %s  %%{localtime}  frame %%{n}" % device_id,
                      fontsize=30, y="24", extra=""))
    if font and status_file:
        bottom += (",drawtext=fontfile='%s':textfile='%s':reload=1:fontcolor=yellow:fontsize=40"
                   ":x=40:y=h-text_h-28:box=1:boxcolor=black@0.45:boxborderw=10" % (font, status_file))
    return "%s[a];%s[b];%s;%s[c];[a][b][c]vstack=inputs=3,format=yuv420p[out0]" % (top, middle, bar, bottom)


def ffmpeg_command(ffmpeg, graph):
    return [ffmpeg, "-hide_banner", "-loglevel", "error", "-nostdin",
            "-re", "-f", "lavfi", "-i", graph,
            "-an", "-c:v", "libx264", "-profile:v", "baseline", "-preset", "ultrafast",
            "-tune", "zerolatency", "-pix_fmt", "yuv420p", "-g", str(FPS), "-keyint_min", str(FPS),
            "-sc_threshold", "0", "-bf", "0", "-crf", "26",
            "-flush_packets", "1", "-f", "h264", "pipe:1"]


def nal_units(fd):
    """Yields NAL units, each with its own start code, from an Annex-B byte stream."""
    buf = bytearray()
    cur = -1        # offset of the current unit's start code, -1 before the first one
    scan = 0
    while True:
        data = os.read(fd, 1 << 16)
        if not data:
            if cur >= 0 and len(buf) > cur:
                yield bytes(buf[cur:])
            return
        buf += data
        while True:
            i = buf.find(b"\0\0\1", scan)
            if i < 0:
                scan = max(scan, len(buf) - 3)
                break
            s = i - 1 if i > 0 and buf[i - 1] == 0 and (cur < 0 or i - 1 > cur) else i
            if cur >= 0:
                yield bytes(buf[cur:s])
            cur = s
            scan = i + 3
        keep = cur if cur >= 0 else scan
        if keep > 0:
            del buf[:keep]
            scan -= keep
            if cur >= 0:
                cur = 0


def access_units(fd):
    """Groups NAL units into access units (one picture each); yields (bytes, is_keyframe)."""
    unit, vcl, key = [], False, False
    for nal in nal_units(fd):
        h = 3 if nal[2] == 1 else 4
        if len(nal) <= h:
            continue
        t = nal[h] & 0x1F
        first_slice = t in (1, 5) and len(nal) > h + 1 and nal[h + 1] & 0x80  # first_mb_in_slice == 0
        if vcl and (t in (6, 7, 8, 9) or first_slice):
            yield b"".join(unit), key
            unit, vcl, key = [], False, False
        unit.append(nal)
        if t in (1, 5):
            vcl = True
        if t == 5:
            key = True
    if vcl:
        yield b"".join(unit), key


def packets_for(frame_no, au, keyframe, part_size):
    """One frame in the 12-byte-header packet format V380Session.Receive reassembles."""
    # 16-byte frame header: V380Session reads only bytes 6-7 (frame rate). The stub also puts its
    # frame counter at 0-3 and a millisecond timestamp at 8-15 for its own checks.
    frame = struct.pack("<IHHQ", frame_no & 0xFFFFFFFF, 0, FPS, int(time.time() * 1000)) + au
    parts = [frame[i:i + part_size] for i in range(0, len(frame), part_size)]
    kind = KIND_KEY if keyframe else KIND_OTHER
    out = bytearray()
    for index, part in enumerate(parts):
        # byte 0 = 127, 1 = kind, 2 unused, 3-4 part count, 5-6 part index, 7-8 payload length,
        # 9-11 unused
        out += struct.pack("<BBBHHHBBB", 127, kind, 0, len(parts), index, len(part), 0, 0, 0)
        out += part
    return bytes(out)


# ----------------------------------------------------------------------------------------------
# Connections.

class Camera:
    def __init__(self, args, status_file, font):
        self.args = args
        self.ffmpeg = shutil.which("ffmpeg")
        self.head = Head(status_file)
        self.graph = filter_graph(font, status_file, args.device_id)
        self.streams = {}           # stream id -> time issued by a successful login
        self.lock = threading.Lock()

    # -- login -------------------------------------------------------------------------------
    def login(self, sock, peer, first):
        request = first + recv_exact(sock, 520 - len(first))
        device = u32(request, 13)
        user = request[49:81].split(b"\0", 1)[0].decode("ascii", "replace")
        suffix, secret = request[81:97], request[97:145]
        expected_user = self.args.user.encode("ascii", "replace")[:32].decode("ascii")
        if device != self.args.device_id:
            status = STATUS_DEVICE
        elif user != expected_user:
            status = STATUS_USER
        elif secret != encrypt_password(self.args.password, suffix):
            status = STATUS_PASSWORD
        else:
            status = STATUS_OK
        stream_id = 0
        if status == STATUS_OK:
            stream_id = random.randint(1, 0xFFFFFFFF)
            now = time.monotonic()
            with self.lock:
                # V380Session opens the video connection right after the login; ids are kept
                # for 10 minutes.
                self.streams = {k: v for k, v in self.streams.items() if now - v < 600}
                self.streams[stream_id] = now
        reply = bytearray(256)
        struct.pack_into("<II", reply, 0, LOGIN_REPLY, status)
        reply[12] = PROFILE
        struct.pack_into("<I", reply, 13, stream_id)
        sock.sendall(reply)
        log("LOGIN %s device %d user %r -> %d%s" % (peer, device, user, status,
            {STATUS_OK: " ok, stream id %d" % stream_id, STATUS_USER: " wrong user",
             STATUS_PASSWORD: " wrong password", STATUS_DEVICE: " wrong device id"}[status]))

    # -- video -------------------------------------------------------------------------------
    def video(self, sock, peer, first):
        request = first + recv_exact(sock, 256 - len(first))
        device, stream_id = u32(request, 4), u32(request, 14)
        with self.lock:
            known = stream_id in self.streams
        status = 0 if device == self.args.device_id and known else -1
        reply = bytearray(26)
        struct.pack_into("<IiH", reply, 0, VIDEO_REPLY, status, 0)   # communication 0 (not 21)
        sock.sendall(reply)
        if status < 0:
            log("VIDEO %s refused: device %d, stream id %d %s" % (peer, device, stream_id,
                "known" if known else "not issued by a login"))
            return
        log("VIDEO %s video login ok (stream id %d), waiting for start" % (peer, stream_id))
        # Wait for the start command; a pan/tilt command that races ahead of it is handled too.
        while True:
            head = recv_exact(sock, 4)
            if head[0] == PTZ_MARK:
                self.ptz(peer, head + recv_exact(sock, 12))
                continue
            if u32(head, 0) != VIDEO_START:
                log("VIDEO %s unexpected message type %d, closing" % (peer, u32(head, 0)))
                return
            recv_exact(sock, 252)
            break
        if not self.ffmpeg:
            log("VIDEO %s start received, but ffmpeg is not installed; closing" % peer)
            return
        self.stream(sock, peer)

    def stream(self, sock, peer):
        stopped = threading.Event()
        sock.settimeout(None)
        proc = subprocess.Popen(ffmpeg_command(self.ffmpeg, self.graph), stdin=subprocess.DEVNULL,
                                stdout=subprocess.PIPE, stderr=subprocess.PIPE)
        errors = []
        threading.Thread(target=lambda: errors.append(proc.stderr.read()), daemon=True).start()

        def reader():
            # Everything the client sends from now on should be 16-byte pan/tilt commands.
            try:
                while not stopped.is_set():
                    self.ptz(peer, recv_exact(sock, 16))
            except (OSError, ConnectionError):
                pass
            stopped.set()
            proc.kill()          # unblocks the frame loop below if it waits on ffmpeg

        threading.Thread(target=reader, daemon=True).start()
        log("VIDEO %s streaming %dx%d @ %d fps (ffmpeg pid %d)" % (peer, WIDTH, 3 * BAND, FPS, proc.pid))
        frames = keyframes = sent = 0
        try:
            for au, key in access_units(proc.stdout.fileno()):
                if stopped.is_set():
                    break
                data = packets_for(frames, au, key, self.args.part_size)
                sock.sendall(data)
                frames += 1
                keyframes += key
                sent += len(data)
        except OSError:
            pass
        finally:
            stopped.set()
            proc.kill()
            proc.wait()
            err = b"".join(e for e in errors if e).decode("utf-8", "replace").strip()
            log("VIDEO %s ended after %d frames (%d keyframes, %d bytes)%s" % (
                peer, frames, keyframes, sent, ("; ffmpeg: " + err[-500:]) if err else ""))

    # -- pan/tilt ----------------------------------------------------------------------------
    def ptz(self, peer, command):
        if command[0] != PTZ_MARK:
            log("PTZ   %s unknown 16 bytes %s" % (peer, command.hex()))
            return
        a, b, pan_code, tilt_code = struct.unpack_from("<HHHH", command, 4)
        if pan_code not in PAN_NAMES or tilt_code not in TILT_NAMES:
            log("PTZ   %s unknown command %s" % (peer, command.hex()))
            return
        words = " ".join(w for w in (PAN_NAMES[pan_code], TILT_NAMES[tilt_code]) if w) or "stop"
        position = self.head.command(pan_code, tilt_code)
        log("PTZ   %s %-10s (pan %d, tilt %d) -> %s" % (peer, words, pan_code, tilt_code, position))


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        camera = self.server.camera
        sock = self.request
        peer = "%s:%d" % self.client_address[:2]
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        sock.settimeout(15)
        try:
            first = recv_exact(sock, 4)
            kind = u32(first, 0)
            if kind == LOGIN_REQUEST:
                camera.login(sock, peer, first)
            elif kind == VIDEO_LOGIN:
                camera.video(sock, peer, first)
            else:
                log("CONN  %s unknown message type %d, closing" % (peer, kind))
        except (OSError, ConnectionError) as e:
            log("CONN  %s closed: %s" % (peer, e))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    p = argparse.ArgumentParser(description="Stand-in for a V380 camera (login, H.264 test "
                                            "pattern, pan/tilt) on machines without one.")
    p.add_argument("--host", default="127.0.0.1", help="listen address (default 127.0.0.1)")
    p.add_argument("--port", type=int, default=8800, help="TCP port (default 8800, V380Session's default)")
    p.add_argument("--device-id", type=int, default=12345678, help="device id (default 12345678)")
    p.add_argument("--user", default=None, help="local user (default: the device id, as V380Session "
                                                "sends when the URL has no user)")
    p.add_argument("--password", default="", help="device password (default empty)")
    p.add_argument("--part-size", type=int, default=1400,
                   help="payload bytes per video packet, 1..65500 (default 1400)")
    args = p.parse_args()
    if not 0 <= args.device_id <= 0xFFFFFFFF:
        p.error("--device-id must fit in 32 bits")
    if not 1 <= args.part_size <= 65500:
        p.error("--part-size must be 1..65500")
    if args.user is None:
        args.user = str(args.device_id)

    workdir = tempfile.mkdtemp(prefix="v380stub-")
    ffmpeg = shutil.which("ffmpeg")
    font = find_font() if ffmpeg and has_drawtext(ffmpeg) else None
    status_file = os.path.join(workdir, "ptz.txt") if font else None
    camera = Camera(args, status_file, font)

    def ticker():
        while True:
            time.sleep(0.1)
            camera.head.tick()

    threading.Thread(target=ticker, daemon=True).start()
    server = Server((args.host, args.port), Handler)
    server.camera = camera
    log("V380 stand-in listening on %s:%d  device id %d  user %r  password %s  (ffmpeg: %s, labels: %s)" % (
        args.host, args.port, args.device_id, args.user, "set" if args.password else "empty",
        ffmpeg or "MISSING", "yes" if font else "no"))
    log("camera URL: v380://%s:%s@%s:%d/%d" % (urllib.parse.quote(args.user, safe=""),
        urllib.parse.quote(args.password, safe=""), args.host, args.port, args.device_id))
    # SIGTERM ends the stand-in like Ctrl+C, so the temporary directory is removed.
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        shutil.rmtree(workdir, ignore_errors=True)


if __name__ == "__main__":
    main()

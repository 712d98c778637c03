#!/usr/bin/env python3
# Stand-in for an ONVIF IP camera with a pan/tilt/zoom head, for machines without cameras
# (tests, CI, tries). Standard library only. It serves, over HTTP with SOAP 1.2:
#   /onvif/device_service  GetCapabilities, GetSystemDateAndTime, GetDeviceInformation
#   /onvif/media_service   GetProfiles, GetStreamUri, SetSynchronizationPoint
#   /onvif/ptz_service     GetNodes, GetStatus, ContinuousMove, Stop,
#                          GetPresets, SetPreset, GotoPreset, RemovePreset
# and answers WS-Discovery Probes (UDP 3702, group 239.255.255.250) with a unicast ProbeMatches.
# Every request must carry a WS-Security UsernameToken whose PasswordDigest
# Base64(SHA1(nonce + created + password)) matches the user and password given at start;
# a missing or wrong one gets a SOAP Fault env:Sender/ter:NotAuthorized with HTTP 400.
# Other faults: env:Sender with HTTP 400, env:Receiver with HTTP 500 (SOAP 1.2 HTTP binding).
# The head's position and the presets live in memory: ContinuousMove integrates the velocity
# over time until its Timeout or a Stop, SetPreset stores the position reached, GotoPreset goes
# back to it. Moves, stops and presets are printed to stdout.
# The two media profiles (1280x720 and 640x360, one video source) point at the stream stand-in
# stubs/camera_stream.py: GetStreamUri gives STREAM_BASE/720p.ts or STREAM_BASE/360p.ts (MPEG-TS
# over HTTP, not the RTSP a real camera gives).
# Usage:
#   python3 stubs/onvif_camera.py [--bind 127.0.0.1] [--port 8080] [--user admin]
#       [--password secret] [--stream-base http://127.0.0.1:8554] [--discovery ADDRESS]
#       [--max-presets 8] [--no-zoom] [--pre-auth] [--max-skew 300] [--xaddr-host HOST:PORT]
# --discovery ADDRESS joins the WS-Discovery group on the interface with that IPv4 address;
# without it there is no discovery responder.
import argparse
import base64
import datetime
import hashlib
import hmac
import http.server
import io
import random
import re
import signal
import socket
import sys
import threading
import time
import uuid
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

SOAP = "http://www.w3.org/2003/05/soap-envelope"
WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"
WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"
DIGEST_TYPE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"
TDS = "http://www.onvif.org/ver10/device/wsdl"
TRT = "http://www.onvif.org/ver10/media/wsdl"
TPTZ = "http://www.onvif.org/ver20/ptz/wsdl"
TT = "http://www.onvif.org/ver10/schema"
DN = "http://www.onvif.org/ver10/network/wsdl"
WSA = "http://schemas.xmlsoap.org/ws/2004/08/addressing"
WSD = "http://schemas.xmlsoap.org/ws/2005/04/discovery"
PAN_TILT_VELOCITY = "http://www.onvif.org/ver10/tptz/PanTiltSpaces/VelocityGenericSpace"
ZOOM_VELOCITY = "http://www.onvif.org/ver10/tptz/ZoomSpaces/VelocityGenericSpace"
PAN_TILT_POSITION = "http://www.onvif.org/ver10/tptz/PanTiltSpaces/PositionGenericSpace"
ZOOM_POSITION = "http://www.onvif.org/ver10/tptz/ZoomSpaces/PositionGenericSpace"

DEVICE_PATH, MEDIA_PATH, PTZ_PATH = "/onvif/device_service", "/onvif/media_service", "/onvif/ptz_service"
SOURCE_TOKEN, NODE_TOKEN, PTZ_CONFIG_TOKEN = "video_source_1", "ptz_node_1", "ptz_config_1"
# token, name, width, height, stream path
PROFILES = [("profile_720p", "MainStream", 1280, 720, "/720p.ts"),
            ("profile_360p", "SubStream", 640, 360, "/360p.ts")]
DEFAULT_TIMEOUT = 5.0  # seconds a ContinuousMove lasts without its own Timeout (DefaultPTZTimeout)
MAX_BODY = 256 * 1024


def log(message):
    print(time.strftime("%H:%M:%S ") + message, flush=True)


class Fault(Exception):
    """A SOAP fault: code Sender or Receiver, ONVIF subcodes (outermost first), reason text."""

    def __init__(self, code, subcodes, reason):
        super().__init__(reason)
        self.code, self.subcodes, self.reason = code, subcodes, reason


def not_authorized():
    return Fault("Sender", ["ter:NotAuthorized"], "Sender not authorized")


def invalid_arg(subcode, reason):
    return Fault("Sender", ["ter:InvalidArgVal", subcode], reason)


def clamp(value, low, high):
    return max(low, min(high, value))


def parse_duration(text):
    """Seconds in an xs:duration such as PT1.500S, PT2M or P0DT0H0M5S."""
    match = re.fullmatch(r"\s*P(?:(\d+(?:\.\d+)?)D)?(?:T(?:(\d+(?:\.\d+)?)H)?(?:(\d+(?:\.\d+)?)M)?(?:(\d+(?:\.\d+)?)S)?)?\s*", text or "")
    if not match or not any(match.groups()) or (text.strip().endswith("T")):
        raise invalid_arg("ter:InvalidTimeout", "Timeout is not an xs:duration: %r" % text)
    days, hours, minutes, seconds = (float(g) if g else 0.0 for g in match.groups())
    return ((days * 24 + hours) * 60 + minutes) * 60 + seconds


def number(text, what):
    try:
        value = float(text)
    except (TypeError, ValueError):
        raise invalid_arg("ter:InvalidArgVal", "%s is not a number: %r" % (what, text))
    if value != value or value in (float("inf"), float("-inf")):
        raise invalid_arg("ter:InvalidArgVal", "%s is not finite" % what)
    return value


class Head:
    """The PTZ head: position in the generic spaces (pan, tilt -1..1, zoom 0..1), the running
    continuous move, and the presets. A full-speed velocity (1.0) moves 0.5 units per second."""
    UNITS_PER_SECOND = 0.5

    def __init__(self, max_presets, zoom):
        self.lock = threading.Lock()
        self.pan = self.tilt = self.zoom = 0.0
        self.velocity = (0.0, 0.0, 0.0)
        self.since = time.monotonic()
        self.until = self.since
        self.max_presets = max_presets
        self.has_zoom = zoom
        self.presets = {}  # token -> [name, pan, tilt, zoom], in creation order
        self.next_preset = 1

    def settle(self):
        """Brings the position up to now; call with the lock held."""
        now = time.monotonic()
        elapsed = max(0.0, min(now, self.until) - self.since)
        vx, vy, vz = self.velocity
        if elapsed > 0:
            step = elapsed * self.UNITS_PER_SECOND
            self.pan = clamp(self.pan + vx * step, -1.0, 1.0)
            self.tilt = clamp(self.tilt + vy * step, -1.0, 1.0)
            self.zoom = clamp(self.zoom + vz * step, 0.0, 1.0)
        self.since = now
        if now >= self.until:
            self.velocity = (0.0, 0.0, 0.0)

    def moving(self):
        return any(v != 0.0 for v in self.velocity) and time.monotonic() < self.until

    def position_text(self):
        return "pan %+.3f tilt %+.3f zoom %.3f" % (self.pan, self.tilt, self.zoom)


class Camera:
    def __init__(self, args):
        self.args = args
        self.head = Head(args.max_presets, not args.no_zoom)
        self.stream_base = args.stream_base.rstrip("/")
        self.device_uuid = str(uuid.uuid5(uuid.NAMESPACE_URL, "onvif-stand-in:%s:%d" % (args.bind, args.port)))
        self.seen_nonces = {}  # nonce -> time seen, to refuse replays
        self.nonce_lock = threading.Lock()

    # ---- WS-Security -------------------------------------------------------------------------
    def check_security(self, header, operation):
        token = None if header is None else header.find("{%s}Security/{%s}UsernameToken" % (WSSE, WSSE))
        if token is None:
            if not self.args.user:
                return
            if self.args.pre_auth and operation in ("GetCapabilities", "GetSystemDateAndTime"):
                return
            log("refused %s: no UsernameToken" % operation)
            raise not_authorized()
        username = (token.findtext("{%s}Username" % WSSE) or "").strip()
        password = token.find("{%s}Password" % WSSE)
        nonce_text = (token.findtext("{%s}Nonce" % WSSE) or "").strip()
        created = (token.findtext("{%s}Created" % WSU) or "").strip()
        if password is None or password.get("Type", DIGEST_TYPE) != DIGEST_TYPE or not nonce_text or not created:
            log("refused %s: UsernameToken without PasswordDigest, Nonce and Created" % operation)
            raise not_authorized()
        try:
            nonce = base64.b64decode(nonce_text, validate=True)
        except (ValueError, TypeError):
            log("refused %s: Nonce is not Base64" % operation)
            raise not_authorized()
        expected = base64.b64encode(hashlib.sha1(nonce + created.encode("utf-8") + self.args.password.encode("utf-8")).digest()).decode()
        if not (hmac.compare_digest(username.encode(), self.args.user.encode())
                and hmac.compare_digest((password.text or "").strip().encode(), expected.encode())):
            log("refused %s: wrong user or password digest (user %r)" % (operation, username))
            raise not_authorized()
        when = parse_created(created)
        if when is None:
            log("refused %s: Created is not a UTC dateTime: %r" % (operation, created))
            raise not_authorized()
        skew = abs((datetime.datetime.now(datetime.timezone.utc) - when).total_seconds())
        if self.args.max_skew > 0 and skew > self.args.max_skew:
            log("refused %s: Created is %.0f s away from the camera clock" % (operation, skew))
            raise not_authorized()
        with self.nonce_lock:
            now = time.monotonic()
            for old in [n for n, t in self.seen_nonces.items() if now - t > 2 * max(self.args.max_skew, 300)]:
                del self.seen_nonces[old]
            if nonce in self.seen_nonces:
                log("refused %s: nonce used before (replay)" % operation)
                raise not_authorized()
            self.seen_nonces[nonce] = now

    # ---- dispatch ----------------------------------------------------------------------------
    def handle(self, path, body_xml, host):
        """Returns the response body XML (without the envelope); raises Fault."""
        try:
            if b"<!DOCTYPE" in body_xml or b"<!ENTITY" in body_xml:
                raise ValueError("DTDs are not accepted")
            root = ET.fromstring(body_xml)
        except (ET.ParseError, ValueError) as error:
            raise Fault("Sender", ["ter:WellFormed"], "Request is not well-formed XML: %s" % error)
        if root.tag != "{%s}Envelope" % SOAP:
            raise Fault("VersionMismatch" if root.tag.endswith("}Envelope") else "Sender", [],
                        "Expected a SOAP 1.2 Envelope")
        body = root.find("{%s}Body" % SOAP)
        if body is None or len(body) == 0:
            raise Fault("Sender", ["ter:InvalidArgVal"], "Empty SOAP Body")
        request = body[0]
        namespace, _, operation = request.tag[1:].partition("}")
        services = {DEVICE_PATH: (TDS, self.device), MEDIA_PATH: (TRT, self.media), PTZ_PATH: (TPTZ, self.ptz)}
        if path not in services:
            raise Fault("Receiver", ["ter:ActionNotSupported"], "No service at %s" % path)
        service_namespace, service = services[path]
        if namespace != service_namespace:
            raise Fault("Receiver", ["ter:ActionNotSupported"], "%s is not an operation of %s" % (request.tag, path))
        self.check_security(root.find("{%s}Header" % SOAP), operation)
        return service(operation, request, host)

    def xaddr(self, host, path):
        return "http://%s%s" % (host, path)

    # ---- device service ----------------------------------------------------------------------
    def device(self, operation, request, host):
        if operation == "GetCapabilities":
            categories = [c.text.strip() for c in request.findall("{%s}Category" % TDS) if c.text] or ["All"]
            known = {"All", "Analytics", "Device", "Events", "Imaging", "Media", "PTZ"}
            for category in categories:
                if category not in known:
                    raise invalid_arg("ter:InvalidArgVal", "Unknown category %r" % category)
                if category not in ("All", "Device", "Media", "PTZ"):
                    raise Fault("Receiver", ["ter:ActionNotSupported", "ter:NoSuchService"], "No %s service" % category)
            wanted = {"Device", "Media", "PTZ"} if "All" in categories else set(categories)
            parts = []
            if "Device" in wanted:
                parts.append("<tt:Device><tt:XAddr>%s</tt:XAddr><tt:System><tt:DiscoveryResolve>false</tt:DiscoveryResolve>"
                             "<tt:DiscoveryBye>false</tt:DiscoveryBye><tt:RemoteDiscovery>false</tt:RemoteDiscovery>"
                             "<tt:SystemBackup>false</tt:SystemBackup><tt:SystemLogging>false</tt:SystemLogging>"
                             "<tt:FirmwareUpgrade>false</tt:FirmwareUpgrade></tt:System></tt:Device>"
                             % escape(self.xaddr(host, DEVICE_PATH)))
            if "Media" in wanted:
                parts.append("<tt:Media><tt:XAddr>%s</tt:XAddr><tt:StreamingCapabilities><tt:RTPMulticast>false</tt:RTPMulticast>"
                             "<tt:RTP_TCP>false</tt:RTP_TCP><tt:RTP_RTSP_TCP>false</tt:RTP_RTSP_TCP></tt:StreamingCapabilities></tt:Media>"
                             % escape(self.xaddr(host, MEDIA_PATH)))
            if "PTZ" in wanted:
                parts.append("<tt:PTZ><tt:XAddr>%s</tt:XAddr></tt:PTZ>" % escape(self.xaddr(host, PTZ_PATH)))
            return "<tds:GetCapabilitiesResponse><tds:Capabilities>%s</tds:Capabilities></tds:GetCapabilitiesResponse>" % "".join(parts)
        if operation == "GetSystemDateAndTime":
            now = datetime.datetime.now(datetime.timezone.utc)
            return ("<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType>"
                    "<tt:DaylightSavings>false</tt:DaylightSavings><tt:TimeZone><tt:TZ>UTC0</tt:TZ></tt:TimeZone><tt:UTCDateTime>"
                    "<tt:Time><tt:Hour>%d</tt:Hour><tt:Minute>%d</tt:Minute><tt:Second>%d</tt:Second></tt:Time>"
                    "<tt:Date><tt:Year>%d</tt:Year><tt:Month>%d</tt:Month><tt:Day>%d</tt:Day></tt:Date></tt:UTCDateTime>"
                    "</tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>"
                    % (now.hour, now.minute, now.second, now.year, now.month, now.day))
        if operation == "GetDeviceInformation":
            return ("<tds:GetDeviceInformationResponse><tds:Manufacturer>Stand-in</tds:Manufacturer><tds:Model>ONVIF PTZ stand-in</tds:Model>"
                    "<tds:FirmwareVersion>1.0</tds:FirmwareVersion><tds:SerialNumber>%s</tds:SerialNumber><tds:HardwareId>stand-in</tds:HardwareId>"
                    "</tds:GetDeviceInformationResponse>" % self.device_uuid)
        raise Fault("Receiver", ["ter:ActionNotSupported"], "%s is not supported" % operation)

    # ---- media service -----------------------------------------------------------------------
    def profile(self, request, namespace):
        token = (request.findtext("{%s}ProfileToken" % namespace) or "").strip()
        for entry in PROFILES:
            if entry[0] == token:
                return entry
        raise invalid_arg("ter:NoProfile", "No profile with token %r" % token)

    def media(self, operation, request, host):
        if operation == "GetProfiles":
            profiles = []
            for token, name, width, height, _ in PROFILES:
                profiles.append(
                    '<trt:Profiles token="%s" fixed="true"><tt:Name>%s</tt:Name>'
                    '<tt:VideoSourceConfiguration token="video_source_config_1"><tt:Name>VideoSourceConfig</tt:Name>'
                    '<tt:UseCount>%d</tt:UseCount><tt:SourceToken>%s</tt:SourceToken>'
                    '<tt:Bounds x="0" y="0" width="1280" height="720"/></tt:VideoSourceConfiguration>'
                    '<tt:VideoEncoderConfiguration token="encoder_%s"><tt:Name>H264 %dx%d</tt:Name><tt:UseCount>1</tt:UseCount>'
                    '<tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>%d</tt:Width><tt:Height>%d</tt:Height></tt:Resolution>'
                    '<tt:Quality>5</tt:Quality><tt:RateControl><tt:FrameRateLimit>25</tt:FrameRateLimit>'
                    '<tt:EncodingInterval>1</tt:EncodingInterval><tt:BitrateLimit>%d</tt:BitrateLimit></tt:RateControl>'
                    '<tt:H264><tt:GovLength>12</tt:GovLength><tt:H264Profile>Baseline</tt:H264Profile></tt:H264>'
                    '<tt:Multicast><tt:Address><tt:Type>IPv4</tt:Type><tt:IPv4Address>0.0.0.0</tt:IPv4Address></tt:Address>'
                    '<tt:Port>0</tt:Port><tt:TTL>1</tt:TTL><tt:AutoStart>false</tt:AutoStart></tt:Multicast>'
                    '<tt:SessionTimeout>PT60S</tt:SessionTimeout></tt:VideoEncoderConfiguration>'
                    '%s</trt:Profiles>'
                    % (token, name, len(PROFILES), SOURCE_TOKEN, token, width, height, width, height,
                       2048 if width >= 1280 else 512, self.ptz_configuration()))
            return "<trt:GetProfilesResponse>%s</trt:GetProfilesResponse>" % "".join(profiles)
        if operation == "GetStreamUri":
            token, name, width, height, stream_path = self.profile(request, TRT)
            uri = self.stream_base + stream_path
            log("stream uri for %s (%dx%d): %s" % (token, width, height, uri))
            return ("<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>%s</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect>"
                    "<tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri>"
                    "</trt:GetStreamUriResponse>" % escape(uri))
        if operation == "SetSynchronizationPoint":
            token = self.profile(request, TRT)[0]
            log("synchronization point requested for %s" % token)
            return "<trt:SetSynchronizationPointResponse/>"
        raise Fault("Receiver", ["ter:ActionNotSupported"], "%s is not supported" % operation)

    # ---- PTZ service -------------------------------------------------------------------------
    def ptz_configuration(self):
        zoom = ("<tt:DefaultContinuousZoomVelocitySpace>%s</tt:DefaultContinuousZoomVelocitySpace>" % ZOOM_VELOCITY
                if self.head.has_zoom else "")
        return ('<tt:PTZConfiguration token="%s"><tt:Name>PTZ</tt:Name><tt:UseCount>%d</tt:UseCount><tt:NodeToken>%s</tt:NodeToken>'
                '<tt:DefaultContinuousPanTiltVelocitySpace>%s</tt:DefaultContinuousPanTiltVelocitySpace>%s'
                '<tt:DefaultPTZTimeout>PT%gS</tt:DefaultPTZTimeout></tt:PTZConfiguration>'
                % (PTZ_CONFIG_TOKEN, len(PROFILES), NODE_TOKEN, PAN_TILT_VELOCITY, zoom, DEFAULT_TIMEOUT))

    def range_xml(self, low, high):
        return "<tt:Min>%g</tt:Min><tt:Max>%g</tt:Max>" % (low, high)

    def node_xml(self):
        zoom = ""
        if self.head.has_zoom:
            zoom = ("<tt:AbsoluteZoomPositionSpace><tt:URI>%s</tt:URI><tt:XRange>%s</tt:XRange></tt:AbsoluteZoomPositionSpace>"
                    % (ZOOM_POSITION, self.range_xml(0, 1)))
            zoom_velocity = ("<tt:ContinuousZoomVelocitySpace><tt:URI>%s</tt:URI><tt:XRange>%s</tt:XRange></tt:ContinuousZoomVelocitySpace>"
                             % (ZOOM_VELOCITY, self.range_xml(-1, 1)))
        else:
            zoom_velocity = ""
        return ('<tptz:PTZNode token="%s" FixedHomePosition="false"><tt:Name>Stand-in head</tt:Name><tt:SupportedPTZSpaces>'
                "<tt:AbsolutePanTiltPositionSpace><tt:URI>%s</tt:URI><tt:XRange>%s</tt:XRange><tt:YRange>%s</tt:YRange></tt:AbsolutePanTiltPositionSpace>"
                "%s"
                "<tt:ContinuousPanTiltVelocitySpace><tt:URI>%s</tt:URI><tt:XRange>%s</tt:XRange><tt:YRange>%s</tt:YRange></tt:ContinuousPanTiltVelocitySpace>"
                "%s</tt:SupportedPTZSpaces><tt:MaximumNumberOfPresets>%d</tt:MaximumNumberOfPresets>"
                "<tt:HomeSupported>false</tt:HomeSupported></tptz:PTZNode>"
                % (NODE_TOKEN, PAN_TILT_POSITION, self.range_xml(-1, 1), self.range_xml(-1, 1), zoom,
                   PAN_TILT_VELOCITY, self.range_xml(-1, 1), self.range_xml(-1, 1), zoom_velocity, self.head.max_presets))

    def position_xml(self, pan, tilt, zoom):
        zoom_xml = '<tt:Zoom x="%.4f" space="%s"/>' % (zoom, ZOOM_POSITION) if self.head.has_zoom else ""
        return '<tt:PanTilt x="%.4f" y="%.4f" space="%s"/>%s' % (pan, tilt, PAN_TILT_POSITION, zoom_xml)

    def preset_token(self, request):
        token = (request.findtext("{%s}PresetToken" % TPTZ) or "").strip()
        if token not in self.head.presets:
            raise invalid_arg("ter:NoToken", "No preset with token %r" % token)
        return token

    def ptz(self, operation, request, host):
        head = self.head
        if operation == "GetNodes":
            return "<tptz:GetNodesResponse>%s</tptz:GetNodesResponse>" % self.node_xml()
        if operation == "GetNode":
            if (request.findtext("{%s}NodeToken" % TPTZ) or "").strip() != NODE_TOKEN:
                raise invalid_arg("ter:NoEntity", "No such PTZ node")
            return "<tptz:GetNodeResponse>%s</tptz:GetNodeResponse>" % self.node_xml()
        # Every other PTZ operation names a media profile; both profiles share the one head.
        profile = self.profile(request, TPTZ)[0]
        with head.lock:
            head.settle()
            if operation == "GetStatus":
                vx, vy, vz = head.velocity if head.moving() else (0.0, 0.0, 0.0)
                now = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
                zoom_status = "<tt:Zoom>%s</tt:Zoom>" % ("MOVING" if vz else "IDLE") if head.has_zoom else ""
                return ("<tptz:GetStatusResponse><tptz:PTZStatus><tt:Position>%s</tt:Position><tt:MoveStatus><tt:PanTilt>%s</tt:PanTilt>%s"
                        "</tt:MoveStatus><tt:UtcTime>%s</tt:UtcTime></tptz:PTZStatus></tptz:GetStatusResponse>"
                        % (self.position_xml(head.pan, head.tilt, head.zoom), "MOVING" if vx or vy else "IDLE", zoom_status, now))
            if operation == "ContinuousMove":
                velocity = request.find("{%s}Velocity" % TPTZ)
                if velocity is None:
                    raise invalid_arg("ter:InvalidVelocity", "Velocity is missing")
                vx, vy, vz = head.velocity if head.moving() else (0.0, 0.0, 0.0)
                pan_tilt = velocity.find("{%s}PanTilt" % TT)
                zoom = velocity.find("{%s}Zoom" % TT)
                for element, what in ((pan_tilt, "PanTilt"), (zoom, "Zoom")):
                    space = None if element is None else element.get("space")
                    if space not in (None, PAN_TILT_VELOCITY if what == "PanTilt" else ZOOM_VELOCITY):
                        raise invalid_arg("ter:SpaceNotSupported", "%s space %r is not supported" % (what, space))
                if pan_tilt is not None:
                    vx, vy = number(pan_tilt.get("x"), "PanTilt x"), number(pan_tilt.get("y"), "PanTilt y")
                if zoom is not None:
                    if not head.has_zoom:
                        raise invalid_arg("ter:InvalidVelocity", "This head has no zoom")
                    vz = number(zoom.get("x"), "Zoom x")
                if max(abs(vx), abs(vy), abs(vz)) > 1.0:
                    raise invalid_arg("ter:InvalidVelocity", "Velocity outside -1..1")
                timeout_text = request.findtext("{%s}Timeout" % TPTZ)
                timeout = DEFAULT_TIMEOUT if timeout_text is None else parse_duration(timeout_text)
                head.velocity = (vx, vy, vz)
                head.until = head.since + timeout
                log("move %s: velocity pan %+.3f tilt %+.3f zoom %+.3f for %.3f s from %s"
                    % (profile, vx, vy, vz, timeout, head.position_text()))
                return "<tptz:ContinuousMoveResponse/>"
            if operation == "Stop":
                stop_pan_tilt = (request.findtext("{%s}PanTilt" % TPTZ) or "true").strip().lower() in ("true", "1")
                stop_zoom = (request.findtext("{%s}Zoom" % TPTZ) or "true").strip().lower() in ("true", "1")
                vx, vy, vz = head.velocity
                head.velocity = (0.0 if stop_pan_tilt else vx, 0.0 if stop_pan_tilt else vy, 0.0 if stop_zoom else vz)
                log("stop %s (pan/tilt %s, zoom %s) at %s" % (profile, stop_pan_tilt, stop_zoom, head.position_text()))
                return "<tptz:StopResponse/>"
            if operation == "GetPresets":
                presets = "".join('<tptz:Preset token="%s"><tt:Name>%s</tt:Name><tt:PTZPosition>%s</tt:PTZPosition></tptz:Preset>'
                                  % (escape(token, {'"': "&quot;"}), escape(entry[0]), self.position_xml(*entry[1:]))
                                  for token, entry in head.presets.items())
                return "<tptz:GetPresetsResponse>%s</tptz:GetPresetsResponse>" % presets
            if operation == "SetPreset":
                name = request.findtext("{%s}PresetName" % TPTZ)
                token = (request.findtext("{%s}PresetToken" % TPTZ) or "").strip()
                if head.max_presets <= 0:
                    raise Fault("Receiver", ["ter:Action", "ter:TooManyPresets"], "This head stores no presets")
                if head.moving():
                    raise Fault("Receiver", ["ter:Action", "ter:MovingPTZ"], "Preset cannot be set while the head moves")
                if token and token not in head.presets:
                    raise invalid_arg("ter:NoToken", "No preset with token %r" % token)
                if name is not None and name.strip() == "":
                    raise invalid_arg("ter:InvalidPresetName", "Preset name is empty")
                if name is not None and len(name) > 64:
                    raise invalid_arg("ter:InvalidPresetName", "Preset name is longer than 64 characters")
                if name is not None and any(other[0] == name for t, other in head.presets.items() if t != token):
                    raise invalid_arg("ter:PresetExist", "Another preset is named %r" % name)
                if not token:
                    if len(head.presets) >= head.max_presets:
                        raise Fault("Receiver", ["ter:Action", "ter:TooManyPresets"], "All %d preset places are used" % head.max_presets)
                    token = "preset_%d" % head.next_preset
                    head.next_preset += 1
                    verb = "new"
                else:
                    verb = "overwritten"
                    if name is None:
                        name = head.presets[token][0]
                if name is None:
                    name = token
                head.presets[token] = [name, head.pan, head.tilt, head.zoom]
                log("preset %s %s %r at %s (%d of %d places used)"
                    % (verb, token, name, head.position_text(), len(head.presets), head.max_presets))
                return "<tptz:SetPresetResponse><tptz:PresetToken>%s</tptz:PresetToken></tptz:SetPresetResponse>" % escape(token)
            if operation == "GotoPreset":
                token = self.preset_token(request)
                name, head.pan, head.tilt, zoom = head.presets[token]
                if head.has_zoom:
                    head.zoom = zoom
                head.velocity = (0.0, 0.0, 0.0)
                log("goto preset %s %r: now at %s" % (token, name, head.position_text()))
                return "<tptz:GotoPresetResponse/>"
            if operation == "RemovePreset":
                token = self.preset_token(request)
                name = head.presets.pop(token)[0]
                log("preset removed %s %r (%d of %d places used)" % (token, name, len(head.presets), head.max_presets))
                return "<tptz:RemovePresetResponse/>"
        raise Fault("Receiver", ["ter:ActionNotSupported"], "%s is not supported" % operation)


def parse_created(text):
    """The UTC time in a wsu:Created value (xs:dateTime with Z or an offset), or None."""
    match = re.fullmatch(r"(\d{4})-(\d\d)-(\d\d)T(\d\d):(\d\d):(\d\d)(?:\.(\d{1,9}))?(Z|[+-]\d\d:\d\d)?", text)
    if not match:
        return None
    year, month, day, hour, minute, second = (int(g) for g in match.groups()[:6])
    fraction = int(((match.group(7) or "0") + "000000")[:6])
    zone = match.group(8) or "Z"
    offset = datetime.timedelta(0) if zone == "Z" else (1 if zone[0] == "+" else -1) * datetime.timedelta(hours=int(zone[1:3]), minutes=int(zone[4:6]))
    try:
        return datetime.datetime(year, month, day, hour, minute, second, fraction, datetime.timezone(offset))
    except ValueError:
        return None


ENVELOPE = ('<?xml version="1.0" encoding="UTF-8"?>\n<env:Envelope xmlns:env="%s" xmlns:tds="%s" xmlns:trt="%s" xmlns:tptz="%s" '
            'xmlns:tt="%s" xmlns:ter="http://www.onvif.org/ver10/error"><env:Header/><env:Body>%%s</env:Body></env:Envelope>'
            % (SOAP, TDS, TRT, TPTZ, TT))


def fault_xml(fault):
    subcode = ""
    for value in reversed(fault.subcodes):
        subcode = "<env:Subcode><env:Value>%s</env:Value>%s</env:Subcode>" % (value, subcode)
    return ('<env:Fault><env:Code><env:Value>env:%s</env:Value>%s</env:Code><env:Reason><env:Text xml:lang="en">%s</env:Text>'
            '</env:Reason></env:Fault>' % (fault.code, subcode, escape(fault.reason)))


class SoapHandler(http.server.BaseHTTPRequestHandler):
    server_version = "OnvifStandIn/1.0"
    protocol_version = "HTTP/1.1"  # also answers "Expect: 100-continue"
    timeout = 30

    def log_message(self, fmt, *args):
        pass

    def do_GET(self):
        self.reply(405, "text/plain; charset=utf-8", b"ONVIF stand-in: POST SOAP 1.2 requests to "
                   b"/onvif/device_service, /onvif/media_service or /onvif/ptz_service\n", [("Allow", "POST")])

    def do_POST(self):
        length = self.headers.get("Content-Length")
        if length is None or not length.isdigit() or int(length) > MAX_BODY:
            self.reply(411 if length is None else 413, "text/plain", b"Content-Length required, at most 256 KiB\n")
            self.close_connection = True
            return
        data = self.rfile.read(int(length))
        host = self.headers.get("Host") or "%s:%d" % (self.server.camera.args.bind, self.server.camera.args.port)
        if not re.fullmatch(r"[A-Za-z0-9.\-]+(:\d{1,5})?|\[[0-9A-Fa-f:.]+\](:\d{1,5})?", host):
            host = "%s:%d" % (self.server.camera.args.bind, self.server.camera.args.port)
        path = self.path.split("?", 1)[0]
        try:
            body = self.server.camera.handle(path, data, host)
            status = 200
        except Fault as fault:
            body = fault_xml(fault)
            status = 400 if fault.code in ("Sender", "VersionMismatch") else 500
            log("fault %d %s %s: %s" % (status, fault.code, "/".join(fault.subcodes), fault.reason))
        except Exception as error:  # a bug in the stand-in still answers as a camera would
            body = fault_xml(Fault("Receiver", [], "Internal error: %s" % error))
            status = 500
            log("internal error on %s: %r" % (path, error))
        self.reply(status, "application/soap+xml; charset=utf-8", (ENVELOPE % body).encode("utf-8"))

    def reply(self, status, content_type, data, extra=()):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in extra:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)


class SoapServer(http.server.ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True


# ---- WS-Discovery ------------------------------------------------------------------------------
def qname_values(text, namespaces):
    """(namespace, local name) pairs of a whitespace-separated list of QNames."""
    result = []
    for item in (text or "").split():
        prefix, _, local = item.rpartition(":")
        result.append((namespaces.get(prefix, ""), local))
    return result


def scope_matches(probe_scope, scopes, match_by):
    rfc3986 = "http://schemas.xmlsoap.org/ws/2005/04/discovery/rfc3986"
    strcmp0 = "http://schemas.xmlsoap.org/ws/2005/04/discovery/strcmp0"
    if match_by in (None, "", rfc3986):
        probe = probe_scope.rstrip("/")
        scheme, _, rest = probe.partition("://")
        segments = rest.split("/")
        for scope in scopes:
            own_scheme, _, own_rest = scope.partition("://")
            own_segments = own_rest.split("/")
            if (scheme.lower() == own_scheme.lower() and segments[0].lower() == own_segments[0].lower()
                    and own_segments[1:len(segments)] == segments[1:] and len(segments) <= len(own_segments)):
                return True
        return False
    if match_by == strcmp0:
        return probe_scope in scopes
    return False


class DiscoveryResponder(threading.Thread):
    def __init__(self, camera, interface_address, xaddr):
        super().__init__(daemon=True)
        self.camera, self.interface_address, self.xaddr = camera, interface_address, xaddr
        self.instance_id = int(time.time())
        self.message_number = 0
        self.recent = {}  # MessageIDs of probes already answered -> time
        self.scopes = ["onvif://www.onvif.org/type/video_encoder", "onvif://www.onvif.org/type/ptz",
                       "onvif://www.onvif.org/Profile/Streaming", "onvif://www.onvif.org/name/Stand-in",
                       "onvif://www.onvif.org/hardware/stand-in", "onvif://www.onvif.org/location/netns"]
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
        self.sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.sock.bind(("", 3702))
        membership = socket.inet_aton("239.255.255.250") + socket.inet_aton(interface_address)
        self.sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, membership)
        self.sock.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_IF, socket.inet_aton(interface_address))
        self.sock.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_TTL, 1)

    def run(self):
        while True:
            try:
                data, sender = self.sock.recvfrom(65535)
                self.answer(data, sender)
            except Exception as error:
                log("discovery: ignored a datagram: %r" % error)

    def answer(self, data, sender):
        if b"<!DOCTYPE" in data or b"<!ENTITY" in data:
            return
        namespaces = {}  # prefix -> namespace, for the QNames in Types (scoping is ignored)
        for _, (prefix, namespace) in ET.iterparse(io.BytesIO(data), events=("start-ns",)):
            namespaces.setdefault(prefix, namespace)
        tree = ET.fromstring(data)
        header, body = tree.find("{%s}Header" % SOAP), tree.find("{%s}Body" % SOAP)
        probe = None if body is None else body.find("{%s}Probe" % WSD)
        if header is None or probe is None:
            return
        action = (header.findtext("{%s}Action" % WSA) or "").strip()
        message_id = (header.findtext("{%s}MessageID" % WSA) or "").strip()
        if action != "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe" or not message_id:
            return
        now = time.monotonic()
        self.recent = {m: t for m, t in self.recent.items() if now - t < 30}
        if message_id in self.recent:
            return
        self.recent[message_id] = now
        types = qname_values(probe.findtext("{%s}Types" % WSD), namespaces)
        ours = {(DN, "NetworkVideoTransmitter"), (TDS, "Device")}
        if any(t not in ours for t in types):
            log("discovery: probe %s from %s:%d asks for other types, not answered" % ((message_id,) + sender))
            return
        scopes_element = probe.find("{%s}Scopes" % WSD)
        if scopes_element is not None:
            match_by = scopes_element.get("MatchBy")
            if not all(scope_matches(s, self.scopes, match_by) for s in (scopes_element.text or "").split()):
                log("discovery: probe %s from %s:%d asks for other scopes, not answered" % ((message_id,) + sender))
                return
        self.message_number += 1
        reply = ('<?xml version="1.0" encoding="UTF-8"?>\n<env:Envelope xmlns:env="%s" xmlns:wsa="%s" xmlns:d="%s" xmlns:dn="%s" xmlns:tds="%s">'
                 "<env:Header><wsa:MessageID>urn:uuid:%s</wsa:MessageID><wsa:RelatesTo>%s</wsa:RelatesTo>"
                 "<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>"
                 "<wsa:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</wsa:Action>"
                 '<d:AppSequence InstanceId="%d" MessageNumber="%d"/></env:Header>'
                 "<env:Body><d:ProbeMatches><d:ProbeMatch><wsa:EndpointReference><wsa:Address>urn:uuid:%s</wsa:Address></wsa:EndpointReference>"
                 "<d:Types>dn:NetworkVideoTransmitter tds:Device</d:Types><d:Scopes>%s</d:Scopes><d:XAddrs>%s</d:XAddrs>"
                 "<d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></env:Body></env:Envelope>"
                 % (SOAP, WSA, WSD, DN, TDS, uuid.uuid4(), escape(message_id), self.instance_id, self.message_number,
                    self.camera.device_uuid, " ".join(self.scopes), escape(self.xaddr))).encode("utf-8")
        # WS-Discovery: a target service waits a random time up to APP_MAX_DELAY (500 ms) before
        # it answers a multicast Probe; the answer goes unicast to the sender.
        delay = random.uniform(0, 0.5)
        threading.Timer(delay, self.sock.sendto, (reply, sender)).start()
        log("discovery: probe %s from %s:%d answered with %s" % ((message_id,) + sender + (self.xaddr,)))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for an ONVIF PTZ camera (device, media, PTZ services, WS-Discovery).")
    parser.add_argument("--bind", default="127.0.0.1", help="address the SOAP server listens on (default 127.0.0.1)")
    parser.add_argument("--port", type=int, default=8080, help="SOAP server port (default 8080)")
    parser.add_argument("--user", default="admin", help="the one user (default admin); empty turns authentication off")
    parser.add_argument("--password", default="admin", help="that user's password (default admin)")
    parser.add_argument("--stream-base", default="http://127.0.0.1:8554",
                        help="base address of stubs/camera_stream.py (default http://127.0.0.1:8554)")
    parser.add_argument("--discovery", metavar="ADDRESS",
                        help="IPv4 address of the interface on which to answer WS-Discovery probes")
    parser.add_argument("--xaddr-host", help="host[:port] in the XAddrs of discovery answers (default: the bind "
                        "address, or the discovery address when binding 0.0.0.0, and --port)")
    parser.add_argument("--max-presets", type=int, default=8, help="preset places of the head (default 8; 0: none)")
    parser.add_argument("--no-zoom", action="store_true", help="a head without zoom")
    parser.add_argument("--pre-auth", action="store_true",
                        help="let GetCapabilities and GetSystemDateAndTime through without a UsernameToken (ONVIF PRE_AUTH)")
    parser.add_argument("--max-skew", type=float, default=300,
                        help="refuse tokens whose Created is further than this many seconds from the clock (default 300; 0: no check)")
    args = parser.parse_args()
    camera = Camera(args)
    server = SoapServer((args.bind, args.port), SoapHandler)
    server.camera = camera
    log("ONVIF stand-in on http://%s:%d%s (media %s, ptz %s), user %r, streams from %s"
        % (args.bind, args.port, DEVICE_PATH, MEDIA_PATH, PTZ_PATH, args.user, camera.stream_base))
    if args.discovery:
        host = args.xaddr_host or "%s:%d" % (args.discovery if args.bind in ("0.0.0.0", "") else args.bind, args.port)
        responder = DiscoveryResponder(camera, args.discovery, "http://%s%s" % (host, DEVICE_PATH))
        responder.start()
        log("WS-Discovery responder on 239.255.255.250:3702 via %s, XAddrs %s" % (args.discovery, responder.xaddr))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
    sys.exit(main())

#!/usr/bin/env python3
"""Stand-in for a Chromecast (a Google Cast receiver), to try and test src/Cast.cs on this machine.

Answers mDNS queries for _googlecast._tcp.local with its name, id, 127.0.0.1 and its port; serves
Cast v2 over TLS with a self-signed certificate it makes at start; runs a Default Media Receiver
whose volume and media session it keeps (the time runs while PLAYING); fetches the media URL it is
given (duration by ffprobe) and the subtitle URL, printing the cues. Run it only inside a network
namespace whose loopback carries multicast (README): mDNS must never leave this machine.

usage: chromecast.py [name] [id] [port]
"""
import json, socket, ssl, struct, subprocess, sys, tempfile, threading, time, urllib.request, uuid

NAME = sys.argv[1] if len(sys.argv) > 1 else "Living Room TV"
ID = sys.argv[2] if len(sys.argv) > 2 else "standin0001"
PORT = int(sys.argv[3]) if len(sys.argv) > 3 else 8009
SVC = "_googlecast._tcp.local"
NS = "urn:x-cast:com.google.cast."
lock = threading.Lock()
receiver = {"level": 1.0, "app": None}
media = None  # the one media session


def dns_name(n):
    return b"".join(bytes([len(l)]) + l.encode() for l in n.split(".")) + b"\0"


def rr(name, typ, data):
    return dns_name(name) + struct.pack(">HHIH", typ, 1, 120, len(data)) + data


def mdns():
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind(("", 5353))
    s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("224.0.0.251") + socket.inet_aton("127.0.0.1"))
    inst, host = "Chromecast-%s.%s" % (ID, SVC), ID + ".local"
    while True:
        p, src = s.recvfrom(9000)
        if p[2] & 0x80:
            continue  # an answer, not a query
        i, asked = 12, False
        for _ in range(struct.unpack(">H", p[4:6])[0]):
            labels = []
            while p[i]:
                labels.append(p[i + 1:i + 1 + p[i]].decode(errors="replace"))
                i += 1 + p[i]
            asked |= ".".join(labels) == SVC and struct.unpack(">H", p[i + 1:i + 3])[0] in (12, 255)
            i += 5
        if not asked:
            continue
        txt = b"".join(bytes([len(t)]) + t for t in (("id=" + ID).encode(), ("fn=" + NAME).encode(), b"md=Chromecast"))
        answers = [rr(SVC, 12, dns_name(inst)), rr(inst, 33, struct.pack(">HHH", 0, 0, PORT) + dns_name(host)),
                   rr(inst, 16, txt), rr(host, 1, socket.inet_aton("127.0.0.1"))]
        # legacy unicast answer: to the asker's port, the question repeated
        s.sendto(p[:2] + struct.pack(">HHHHH", 0x8400, struct.unpack(">H", p[4:6])[0], 1, 0, 3) + p[12:i] + b"".join(answers), src)


def varint(v):
    out = b""
    while v >= 0x80:
        out += bytes([v & 0x7F | 0x80])
        v >>= 7
    return out + bytes([v])


def read_varint(b, i):
    v = s = 0
    while True:
        v |= (b[i] & 0x7F) << s
        s += 7
        i += 1
        if b[i - 1] < 0x80:
            return v, i


def frame(src, dst, ns, obj):
    field = lambda no, s: bytes([no << 3 | 2]) + varint(len(s.encode())) + s.encode()
    body = b"\x08\x00" + field(2, src) + field(3, dst) + field(4, ns) + b"\x28\x00" + field(6, json.dumps(obj))
    return struct.pack(">I", len(body)) + body


def parse(body):
    i, out = 0, {}
    while i < len(body):
        tag, i = read_varint(body, i)
        if tag & 7 == 0:
            _, i = read_varint(body, i)
        elif tag & 7 == 2:
            n, i = read_varint(body, i)
            out[tag >> 3] = body[i:i + n].decode()
            i += n
        else:
            raise ValueError("wire type %d" % (tag & 7))
    return out


def position(m):
    t = m["pos"] + (time.time() - m["since"] if m["state"] == "PLAYING" else 0)
    if m["duration"] and t >= m["duration"]:
        m.update(pos=m["duration"], since=time.time(), state="IDLE")
        return m["duration"]
    return t


def receiver_status(rid):
    app = receiver["app"]
    return {"type": "RECEIVER_STATUS", "requestId": rid,
            "status": {"applications": [app] if app else [], "volume": {"level": receiver["level"], "muted": False}}}


def media_status(rid):
    m = media
    status = [] if m is None else [{
        "mediaSessionId": m["id"], "playbackRate": 1, "playerState": m["state"], "currentTime": position(m),
        "supportedMediaCommands": 15, "activeTrackIds": m["active"], "volume": {"level": receiver["level"], "muted": False},
        "media": dict(m["media"], duration=m["duration"])}]
    return {"type": "MEDIA_STATUS", "requestId": rid, "status": status}


def fetch_subtitles(tracks):
    for t in tracks:
        vtt = urllib.request.urlopen(t["trackContentId"], timeout=10).read().decode("utf-8", "replace")
        for cue in vtt.replace("\r", "").split("\n\n"):
            if "-->" in cue:
                print("cue [%s]: %s" % (t.get("language", ""), cue.strip().replace("\n", " | ")), flush=True)


def load(d):
    global media
    m = d["media"]
    probe = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", m["contentId"]],
                           capture_output=True, text=True, timeout=60)
    try:
        duration = float(probe.stdout.strip())
    except ValueError:
        duration = None if m.get("streamType") == "LIVE" else -1
    if duration == -1:
        print("load failed: %s %s" % (m["contentId"], probe.stderr.strip()), flush=True)
        return {"type": "LOAD_FAILED", "requestId": d.get("requestId", 0)}
    fetch_subtitles(m.get("tracks", []))
    print("loaded %s (%s s), style %s" % (m["contentId"], duration, m.get("textTrackStyle")), flush=True)
    media = {"id": (media or {"id": 0})["id"] + 1, "media": m, "duration": duration, "active": d.get("activeTrackIds", []),
             "pos": float(d.get("currentTime", 0)), "since": time.time(), "state": "PLAYING" if d.get("autoplay", True) else "PAUSED"}
    return None


def handle(d, ns):
    global media
    t, rid = d.get("type"), d.get("requestId", 0)
    if ns == NS + "receiver":
        if t == "LAUNCH":
            receiver["app"] = {"appId": d["appId"], "displayName": "Default Media Receiver", "sessionId": str(uuid.uuid4()),
                               "transportId": "web-%d" % int(time.time()), "namespaces": [{"name": NS + "media"}]}
        elif t == "STOP":
            receiver["app"], media = None, None
        elif t == "SET_VOLUME" and "level" in d.get("volume", {}):
            receiver["level"] = max(0.0, min(1.0, float(d["volume"]["level"])))
        return receiver_status(rid)
    if ns != NS + "media" or receiver["app"] is None:
        return None
    if t == "LOAD":
        failed = load(d)
        if failed:
            return failed
    elif media is not None:
        if t == "PLAY" and media["state"] != "PLAYING":
            media.update(pos=position(media), since=time.time(), state="PLAYING")
        elif t == "PAUSE":
            media.update(pos=position(media), since=time.time(), state="PAUSED")
        elif t == "SEEK":
            media.update(pos=float(d.get("currentTime", 0)), since=time.time())
        elif t == "STOP":
            media = None
        elif t == "EDIT_TRACKS_INFO":
            media["active"] = d.get("activeTrackIds", media["active"])
    return media_status(rid)


def serve(raw, ctx):
    try:
        conn = ctx.wrap_socket(raw, server_side=True)
        buf = b""
        while True:
            while len(buf) < 4 or len(buf) < 4 + struct.unpack(">I", buf[:4])[0]:
                got = conn.recv(65536)
                if not got:
                    return
                buf += got
            n = struct.unpack(">I", buf[:4])[0]
            msg, buf = parse(buf[4:4 + n]), buf[4 + n:]
            src, dst, ns, data = msg.get(2, ""), msg.get(3, ""), msg.get(4, ""), json.loads(msg.get(6, "{}"))
            print("got %s %s from %s to %s" % (ns, data.get("type"), src, dst), flush=True)
            if ns == NS + "tp.heartbeat" and data.get("type") == "PING":
                conn.sendall(frame(dst, src, ns, {"type": "PONG"}))
                continue
            with lock:
                answer = handle(data, ns)
            if answer:
                conn.sendall(frame(dst, src, ns, answer))
    except (OSError, ValueError) as e:
        print("connection closed:", e, flush=True)
    finally:
        raw.close()


def main():
    tmp = tempfile.mkdtemp()
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", tmp + "/key.pem", "-out", tmp + "/cert.pem",
                    "-days", "2", "-subj", "/CN=" + ID], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(tmp + "/cert.pem", tmp + "/key.pem")
    srv = socket.create_server(("127.0.0.1", PORT))
    threading.Thread(target=mdns, daemon=True).start()
    print("chromecast stand-in %r id=%s on 127.0.0.1:%d" % (NAME, ID, PORT), flush=True)
    while True:
        raw, _ = srv.accept()
        threading.Thread(target=serve, args=(raw, ctx), daemon=True).start()


if __name__ == "__main__":
    main()

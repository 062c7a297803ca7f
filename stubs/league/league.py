#!/usr/bin/env python3
"""Stand-in for League of Legends and for the VelneRel desktop app's part in it, on machines without them.

Plays the one Arena match of match.json beside this file:
- the game window (title "League of Legends (TM) Client", WM_CLASS class RiotWindowClass, _NET_WM_PID), first small,
  then 1920x1080: a loading screen of six framed side panels of three portraits, then a plain game scene, and while
  Tab is held the scoreboard with the team-colour marks of the local team's current pairing;
- the Live Client Data API on https://127.0.0.1:2999 with a self-signed certificate made at start;
- the desktop app's arena-game-context.json, written every second into the data folder.

Usage: league.py <data folder> [--no-loading-screen]
(--no-loading-screen: the window shows the game scene while loading, as when the loading screen is never seen.)
"""
import colorsys
import ctypes
import http.server
import json
import os
import ssl
import subprocess
import sys
import tempfile
import threading
import time

HERE = os.path.dirname(os.path.abspath(__file__))
MATCH = json.load(open(os.path.join(HERE, "match.json")))
ORDER = ["KRUG", "MINION", "PORO", "RAPTOR", "SCUTTLE", "SENTINEL"]
# The hues of the scoreboard's team marks, as OverlayForm.ScanTeamColours names them.
COLOURS = {"KRUG": (141, 76, 26), "MINION": (21, 118, 104), "PORO": (144, 42, 117), "RAPTOR": (171, 68, 78),
           "SCUTTLE": (89, 118, 57), "SENTINEL": (41, 115, 157)}
WIDTH, HEIGHT = 1920, 1080
STARTED = time.monotonic()
TEAM_OF = {index: name for name, members in MATCH["teams"].items() for index in members}


def elapsed():
    return time.monotonic() - STARTED


def game_time():
    """None while the API is not up yet, 0 while loading, then the time since the game started."""
    now = elapsed()
    if now < MATCH["apiUnavailableSeconds"]:
        return None
    return max(0.0, now - MATCH["loadingSeconds"])


def current_round(time_now):
    return next((round_ for round_ in MATCH["rounds"] if round_["start"] <= time_now < round_["end"]), None)


def eliminated(time_now):
    return {item["team"] for item in MATCH["eliminations"] if item["time"] <= time_now}


def roster(time_now):
    round_ = current_round(time_now)
    out = eliminated(time_now)
    rows = []
    for index, player in enumerate(MATCH["players"]):
        row = dict(player)
        team = TEAM_OF[index]
        if round_:
            for first, second in round_["pairs"]:
                if team == second:
                    row["team"] = "CHAOS"
            deaths = [kill for kill in MATCH["kills"] if kill["victim"] == index and round_["start"] <= kill["time"] <= time_now]
            if deaths:
                row["isDead"], row["respawnTimer"] = True, round(round_["end"] - time_now, 1)
        if team in out:
            row["isDead"], row["respawnTimer"] = True, 0.0
        rows.append(row)
    return rows


def events(time_now):
    items = [{"EventID": 0, "EventName": "GameStart", "EventTime": 0.0}]
    for kill in MATCH["kills"]:
        if kill["time"] <= time_now:
            names = MATCH["players"]
            items.append({"EventID": len(items), "EventName": "ChampionKill", "EventTime": float(kill["time"]),
                          "KillerName": names[kill["killer"]]["riotIdGameName"], "VictimName": names[kill["victim"]]["riotIdGameName"],
                          "Assisters": [names[index]["riotIdGameName"] for index in kill["assisters"]]})
    return items


def local_pairing(time_now):
    """The local team's pairing of the current round, or of the last one between rounds."""
    local = TEAM_OF[MATCH["local"]]
    rounds = [round_ for round_ in MATCH["rounds"] if round_["start"] <= time_now]
    for round_ in reversed(rounds):
        for first, second in round_["pairs"]:
            if local in (first, second):
                return (first, second) if first == local else (second, first)
    return None


class LiveClientData(http.server.BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def do_GET(self):
        time_now = game_time()
        path = self.path.split("?")[0]
        local = MATCH["players"][MATCH["local"]]
        body = None
        if time_now is not None:
            loading = elapsed() < MATCH["loadingSeconds"]
            if path == "/liveclientdata/gamestats":
                body = {"gameMode": "CHERRY", "gameTime": round(time_now, 3), "mapName": "Map30", "mapNumber": 30, "mapTerrain": "Default"}
            elif path == "/liveclientdata/playerlist":
                body = roster(time_now)
            elif path == "/liveclientdata/eventdata":
                body = {"Events": [] if loading else events(time_now)}
            elif path == "/liveclientdata/activeplayername":
                body = local["riotId"]
            elif path == "/liveclientdata/activeplayer":
                body = {"riotId": local["riotId"], "riotIdGameName": local["riotIdGameName"], "riotIdTagLine": local["riotIdTagLine"],
                        "summonerName": local["summonerName"], "level": 1}
        data = json.dumps(body).encode() if body is not None else b'{"errorCode":"RESOURCE_NOT_FOUND","httpStatus":404,"message":"not found"}'
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def serve_api():
    folder = tempfile.mkdtemp(prefix="league-certificate-")
    key, certificate = os.path.join(folder, "key.pem"), os.path.join(folder, "certificate.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=127.0.0.1", "-days", "2",
                    "-keyout", key, "-out", certificate], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 2999), LiveClientData)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def write_context(data_folder):
    while True:
        target = os.path.join(data_folder, "arena-game-context.json")
        context = {"phase": "GameStart" if elapsed() < MATCH["loadingSeconds"] else "InProgress", "gameId": MATCH["gameId"],
                   "gameMode": "CHERRY", "region": MATCH["region"], "clientProcessId": os.getpid()}
        with open(target + ".tmp", "w") as handle:
            json.dump(context, handle)
        os.replace(target + ".tmp", target)
        time.sleep(1)


# ---- pictures, 32-bit BGRX rows ----

def canvas(colour):
    red, green, blue = colour
    return bytearray(bytes((blue, green, red, 0)) * (WIDTH * HEIGHT))


def fill(picture, left, top, right, bottom, colour):
    left, top, right, bottom = (int(round(value)) for value in (left, top, right, bottom))
    red, green, blue = colour
    pixel = bytes((blue, green, red, 0))
    for row in range(max(0, top), min(HEIGHT, bottom)):
        start = (row * WIDTH + left) * 4
        picture[start:start + (right - left) * 4] = pixel * (right - left)


def loading_screen():
    picture = canvas((12, 16, 24))
    h = HEIGHT
    gold = (200, 170, 90)
    for number, team in enumerate(ORDER):
        side, top = number // 3, (0.19, 0.425, 0.66)[number % 3]
        left = 0.021 * h if side == 0 else WIDTH - 0.343 * h
        right = 0.343 * h if side == 0 else WIDTH - 0.021 * h
        fill(picture, left, top * h, right, (top + 0.2) * h, (30, 34, 44))
        for edge in (left, right):
            fill(picture, round(edge) - 1, top * h, round(edge) + 1, (top + 0.2) * h, gold)
        fill(picture, left, top * h, right, top * h + 2, gold)
        fill(picture, left, (top + 0.2) * h - 2, right, (top + 0.2) * h, gold)
        start = 0.027 * h if side == 0 else WIDTH - 0.334 * h
        for frame, index in enumerate(MATCH["teams"][team]):
            hue = (index * 7 % 18) / 18.0
            x0, y0 = start + (frame * 0.106 + 0.006) * h, (top + 0.008) * h
            rows = int(0.18 * h)
            for row in range(rows):
                light = 0.2 + 0.6 * row / rows
                red, green, blue = (int(255 * value) for value in colorsys.hls_to_rgb(hue, light, 0.55))
                fill(picture, x0, y0 + row, x0 + 0.09 * h, y0 + row + 1, (red, green, blue))
    return picture


def scene():
    picture = canvas((58, 72, 60))
    fill(picture, 300, 620, 1620, 980, (74, 80, 70))
    fill(picture, 860, 300, 1060, 420, (90, 84, 70))
    return picture


def mark(team):
    # The team's hue, drawn as saturated as the game's marks are on screen.
    hue = colorsys.rgb_to_hls(*(value / 255.0 for value in COLOURS[team]))[0]
    return tuple(int(255 * value) for value in colorsys.hls_to_rgb(hue, 0.4, 0.6))


def scoreboard(pairing):
    picture = scene()
    fill(picture, 560, 120, 1360, 520, (14, 18, 24))
    fill(picture, 924, 200, 954, 224, mark(pairing[0]))
    fill(picture, 966, 200, 996, 224, mark(pairing[1]))
    for row in range(6):
        fill(picture, 600, 290 + row * 34, 900, 310 + row * 34, (52, 56, 62))
        fill(picture, 1020, 290 + row * 34, 1320, 310 + row * 34, (52, 56, 62))
    return picture


# ---- the window, through Xlib ----

class ClassHint(ctypes.Structure):
    _fields_ = [("res_name", ctypes.c_char_p), ("res_class", ctypes.c_char_p)]


def xlib():
    x = ctypes.cdll.LoadLibrary("libX11.so.6")
    pointer, window, long_ = ctypes.c_void_p, ctypes.c_ulong, ctypes.c_ulong
    x.XOpenDisplay.restype = pointer
    x.XOpenDisplay.argtypes = [ctypes.c_char_p]
    x.XDefaultScreen.argtypes = [pointer]
    x.XRootWindow.restype = window
    x.XRootWindow.argtypes = [pointer, ctypes.c_int]
    x.XDefaultVisual.restype = pointer
    x.XDefaultVisual.argtypes = [pointer, ctypes.c_int]
    x.XDefaultDepth.argtypes = [pointer, ctypes.c_int]
    x.XCreateSimpleWindow.restype = window
    x.XCreateSimpleWindow.argtypes = [pointer, window, ctypes.c_int, ctypes.c_int, ctypes.c_uint, ctypes.c_uint, ctypes.c_uint, long_, long_]
    x.XStoreName.argtypes = [pointer, window, ctypes.c_char_p]
    x.XSetClassHint.argtypes = [pointer, window, ctypes.POINTER(ClassHint)]
    x.XInternAtom.restype = long_
    x.XInternAtom.argtypes = [pointer, ctypes.c_char_p, ctypes.c_int]
    x.XChangeProperty.argtypes = [pointer, window, long_, long_, ctypes.c_int, ctypes.c_int, ctypes.c_void_p, ctypes.c_int]
    x.XMapRaised.argtypes = [pointer, window]
    x.XSetInputFocus.argtypes = [pointer, window, ctypes.c_int, long_]
    x.XResizeWindow.argtypes = [pointer, window, ctypes.c_uint, ctypes.c_uint]
    x.XCreatePixmap.restype = long_
    x.XCreatePixmap.argtypes = [pointer, window, ctypes.c_uint, ctypes.c_uint, ctypes.c_uint]
    x.XCreateGC.restype = pointer
    x.XCreateGC.argtypes = [pointer, long_, long_, pointer]
    x.XCreateImage.restype = pointer
    x.XCreateImage.argtypes = [pointer, pointer, ctypes.c_uint, ctypes.c_int, ctypes.c_int, ctypes.c_void_p, ctypes.c_uint, ctypes.c_uint, ctypes.c_int, ctypes.c_int]
    x.XPutImage.argtypes = [pointer, long_, pointer, pointer, ctypes.c_int, ctypes.c_int, ctypes.c_int, ctypes.c_int, ctypes.c_uint, ctypes.c_uint]
    x.XSetWindowBackgroundPixmap.argtypes = [pointer, window, long_]
    x.XClearWindow.argtypes = [pointer, window]
    x.XFlush.argtypes = [pointer]
    x.XQueryKeymap.argtypes = [pointer, ctypes.c_char_p]
    x.XKeysymToKeycode.restype = ctypes.c_ubyte
    x.XKeysymToKeycode.argtypes = [pointer, long_]
    return x


def main():
    data_folder = os.path.abspath(sys.argv[1])
    x = xlib()
    display = x.XOpenDisplay(None)
    if not display:
        sys.exit("league.py: no X display")
    screen = x.XDefaultScreen(display)
    root = x.XRootWindow(display, screen)
    window = x.XCreateSimpleWindow(display, root, 0, 0, 400, 225, 0, 0, 0)
    x.XStoreName(display, window, b"League of Legends (TM) Client")
    x.XSetClassHint(display, window, ctypes.byref(ClassHint(b"League of Legends.exe", b"RiotWindowClass")))
    pid = (ctypes.c_long * 1)(os.getpid())
    x.XChangeProperty(display, window, x.XInternAtom(display, b"_NET_WM_PID", 0), 6, 32, 0, pid, 1)
    x.XMapRaised(display, window)
    x.XFlush(display)
    serve_api()
    threading.Thread(target=write_context, args=(data_folder,), daemon=True).start()
    gc = x.XCreateGC(display, window, 0, None)
    depth = x.XDefaultDepth(display, screen)
    pixmaps = {}

    def show(name, draw):
        if name not in pixmaps:
            picture = draw()
            buffer = (ctypes.c_char * len(picture)).from_buffer(picture)
            image = x.XCreateImage(display, x.XDefaultVisual(display, screen), depth, 2, 0, buffer, WIDTH, HEIGHT, 32, 0)
            pixmap = x.XCreatePixmap(display, window, WIDTH, HEIGHT, depth)
            x.XPutImage(display, pixmap, gc, image, 0, 0, 0, 0, WIDTH, HEIGHT)
            pixmaps[name] = (pixmap, picture, buffer)
        x.XSetWindowBackgroundPixmap(display, window, pixmaps[name][0])
        x.XClearWindow(display, window)
        x.XFlush(display)

    time.sleep(1.5)
    x.XResizeWindow(display, window, WIDTH, HEIGHT)
    x.XSetInputFocus(display, window, 1, 0)
    tab = x.XKeysymToKeycode(display, 0xFF09)
    keys = ctypes.create_string_buffer(32)
    shown = None
    while True:
        x.XQueryKeymap(display, keys)
        held = keys.raw[tab // 8] & (1 << (tab % 8))
        time_now = game_time()
        pairing = local_pairing(time_now or 0)
        if elapsed() < MATCH["loadingSeconds"] and "--no-loading-screen" not in sys.argv:
            wanted, draw = "loading", loading_screen
        elif held and pairing:
            wanted, draw = "tab-" + ">".join(pairing), lambda: scoreboard(pairing)
        else:
            wanted, draw = "scene", scene
        if wanted != shown:
            show(wanted, draw)
            shown = wanted
        time.sleep(0.03)


if __name__ == "__main__":
    main()

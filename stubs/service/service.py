#!/usr/bin/env python3
"""Stand-in for the VelneRel service (https://velnerel.example) and the ArenaSweats ratings service
(https://ratings.example), which these machines can't reach: one small HTTP server on 127.0.0.1 that answers both,
computing each answer from the request and the players of the League stand-in's match file.

Reading champions from a loading-screen picture is beyond a stand-in: the six trios come from the match file.
Failure reports are kept in the folder given as the second argument.

Usage: service.py <port> <report folder>
"""
import http.server
import itertools
import json
import os
import secrets
import sys

MATCH = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "league", "match.json")))
RATINGS = {row["riot_id"].lower(): row for row in MATCH["ratings"]}
CHAMPIONS = [player["championName"] for player in MATCH["players"]]
FIELDS = ["rating", "global_rating", "player_rank", "division", "champion_rank", "wins", "games", "tophalf_percent", "badges"]
analyses, tokens = {}, set()


def details(riot_id, anonymous):
    row = None if anonymous else RATINGS.get(riot_id.lower())
    if row is None:
        return {"riot_id": riot_id, "anonymous": anonymous, "player_id": None, "rating": 0, "global_rating": None, "player_rank": None,
                "division": "unranked", "champion_rank": None, "wins": None, "games": None, "tophalf_percent": None, "badges": []}
    return dict({field: row[field] for field in FIELDS}, riot_id=riot_id, anonymous=False, player_id=row["player_id"])


def projection(request):
    teams = request["teams"]
    if len(teams) != 6 or any(len(team["players"]) != 3 for team in teams):
        return 422, {"error": "six teams of three are required"}
    local_riot_id = request["local_riot_id"].lower()
    local = next((number for number, team in enumerate(teams) if any(player["riot_id"].lower() == local_riot_id for player in team["players"])), None)
    if local is None:
        return 422, {"error": "the local player is on no team"}
    rated = [[details(player["riot_id"], player["anonymous"]) for player in team["players"]] for team in teams]
    strength = [sum(player["rating"] or 1500 for player in team) / 3.0 for team in rated]
    scenarios = []
    for places in itertools.permutations(range(1, 7)):
        # An Elo-style expectation of the local team against each other team, scored by the finishing order.
        change = sum(20 * ((1 if places[local] < places[other] else 0) - 1 / (1 + 10 ** ((strength[other] - strength[local]) / 400)))
                     for other in range(6) if other != local)
        scenarios.append({"places": list(places), "change": int(round(change))})
    token = secrets.token_hex(16)
    tokens.add(token)
    return 200, {"finish_scenarios": scenarios, "livegame_token": token, "livegame_publication": "published",
                 "teams": [{"team_name": team["team_name"], "players": players} for team, players in zip(teams, rated)]}


def loading_screen(headers, body):
    champions = json.loads(headers.get("X-Arena-Champions") or "[]")
    if sorted(champions) != sorted(CHAMPIONS):
        return 422, {"error": "the loading screen does not show these champions"}, {"X-Arena-Error-Code": "analysis-invalid-result"}
    key = str(MATCH["gameId"])
    if key not in analyses:
        analyses[key] = secrets.token_hex(8)
        return 202, {"status": "pending"}, {"Retry-After": "2"}
    players = MATCH["players"]
    return 200, {"analysis_id": analyses[key], "review_token": secrets.token_hex(8),
                 "teams": [{"team_name": name, "champions": [players[index]["championName"] for index in members]} for name, members in MATCH["teams"].items()],
                 "visible_players": [{"game_name": players[index]["riotIdGameName"], "champion": players[index]["championName"], "team_name": name}
                                     for name, members in MATCH["teams"].items() for index in members]}, {}


def receipt(request):
    row = next((row for row in MATCH["ratings"] if row["player_id"] == str(request.get("playerHash"))), None)
    if row is None:
        return {"available": False}
    # The stand-in's published rating is the match file's: none of the player's saved matches is counted in it yet.
    return {"available": True, "player_hash": row["player_id"], "rating_match_ids": [], "rating": row["rating"],
            "player_rank": row["player_rank"], "league_rank": row["division"].capitalize() + " I"}


class Service(http.server.BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        sys.stderr.write("service: " + (format % args) + "\n")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path, status, extra = self.path.split("?")[0], 200, {}
        try:
            if path == "/api/desktop/arena-loading-screen":
                status, answer, extra = loading_screen(self.headers, body)
            elif path == "/api/desktop/arena-player-cards":
                request = json.loads(body)
                answer = {"players": [details(player["riotId"], player["anonymous"]) for player in request["players"]]}
            elif path == "/api/desktop/arena-rating-projection":
                status, answer = projection(json.loads(body))
            elif path == "/api/desktop/livegame-heartbeat":
                request = json.loads(body)
                status, answer = (200, {"ok": True}) if request.get("livegame_token") in tokens else (404, {"error": "unknown livegame token"})
            elif path == "/api/desktop/arena-failure-reports":
                report = json.loads(body)
                with open(os.path.join(sys.argv[2], "report-" + str(report["report_id"]) + ".json"), "wb") as handle:
                    handle.write(body)
                status, answer = 201, {"stored": True, "report_id": report["report_id"]}
            elif path == "/api/desktop/rating-receipts":
                answer = receipt(json.loads(body))
            else:
                status, answer = 404, {"error": "not found"}
        except (ValueError, KeyError, TypeError) as error:
            status, answer = 400, {"error": str(error)}
        data = json.dumps(answer).encode()
        self.send_response(status)
        for name, value in dict(extra, **{"Content-Type": "application/json", "Content-Length": str(len(data))}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    os.makedirs(sys.argv[2], exist_ok=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service).serve_forever()

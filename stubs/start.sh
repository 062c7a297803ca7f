#!/usr/bin/env bash
# Starts the program on a machine without Windows or League of Legends, with the stand-ins of stubs/: Xvfb (when no
# display is set), the service stand-in, the program under Mono (arguments are passed on, such as --demo), then,
# as the desktop app would, the League stand-in's match. The exe runs from <data folder>/overlay.
# Settings: ARENA_DATA_FOLDER (default: a new temporary folder), ARENA_SERVICE_PORT (default 18090), LEAGUE_OPTIONS
# (passed to league.py, such as --no-loading-screen).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
data=${ARENA_DATA_FOLDER:-$(mktemp -d)}
port=${ARENA_SERVICE_PORT:-18090}
[ -f "$top/bin/ArenaSweatsOverlay.exe" ] || dotnet build "$top/ArenaSweatsOverlay.csproj"
mkdir -p "$data/overlay"
cp -a "$top/bin/." "$data/overlay/"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1920x1080x24 >/dev/null 2>&1 &
  export DISPLAY=:77
  sleep 1
fi
# Linux keeps the stream server's port for a minute after its last connections; Windows lets the program bind it again.
for wait in $(seq 60); do ss -tan | grep -q ":18763 .*" || break; sleep 1; done
echo "data folder: $data; display: $DISPLAY"
python3 "$here/service/service.py" "$port" "$data/service-reports" &
export VELNEREL_SERVICE_URL=http://127.0.0.1:$port ARENASWEATS_RATINGS_URL=http://127.0.0.1:$port
mono "$data/overlay/ArenaSweatsOverlay.exe" "$@" &
sleep 3
python3 "$here/league/league.py" "$data" ${LEAGUE_OPTIONS:-} &
wait -n

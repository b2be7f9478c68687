#!/usr/bin/env bash
# Starts the Triton160 RT as its user runs it: the local PostgreSQL, the PLC and MES stand-ins of stubs/,
# then the RT tray program under Mono (on the current X display, or under Xvfb when there is none).
# A second start is refused while one runs.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

exec 9>/tmp/triton160-rt.lock
if ! flock -n 9; then
    echo "Triton160.RT is already running，can not start again" >&2
    exit 1
fi

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth >/dev/null
fi
pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null
runuser -u postgres -- psql -qc "ALTER USER postgres PASSWORD 'postgres'"
[ -f Torrozo.RT/bin/Debug/net48/Triton160.RT.exe ] || dotnet build Triton160.sln -nologo -v q

python3 stubs/plc/plc_server.py Torrozo.RT/Config/_ioDefineTriton160.xml &
stubs=$!
python3 stubs/mes/mes_server.py 18080 2>/dev/null &
stubs="$stubs $!"
trap 'kill $stubs 2>/dev/null || true' EXIT

export MONO_IOMAP=all http_proxy=http://127.0.0.1:18080
cd Torrozo.RT/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then
    mono Triton160.RT.exe
else
    xvfb-run -a mono Triton160.RT.exe
fi

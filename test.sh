#!/usr/bin/env bash
# Starts the local PostgreSQL, builds Triton160.sln and runs the tests under Mono, with the MES and PLC
# stand-ins of stubs/ running.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth >/dev/null
fi

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
# A server still being ended from an earlier run holds its socket lock for a moment: try the start again.
for attempt in $(seq 30); do
    pg_ctlcluster 15 main start >/dev/null 2>&1 || true
    runuser -u postgres -- pg_isready -q && break
    sleep 1
done
runuser -u postgres -- psql -qc "ALTER USER postgres PASSWORD 'postgres'"

dotnet build Triton160.sln -nologo -v q

python3 stubs/mes/mes_server.py 18080 2>/dev/null &
stubs=$!
python3 stubs/plc/plc_server.py Torrozo.RT/Config/_ioDefineTriton160.xml &
stubs="$stubs $!"
trap 'kill $stubs 2>/dev/null || true' EXIT
sleep 1

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export MONO_IOMAP=all http_proxy=http://127.0.0.1:18080
unset no_proxy NO_PROXY
status=0
rm -f tests/results.xml
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Triton160.Tests/bin/Debug/net48/Triton160.Tests.dll -xml tests/results.xml -noshadow || status=$?
python3 -c "import xml.etree.ElementTree as E; a=E.parse('tests/results.xml').getroot().find('assembly')
print('Tests: %s passed, %s failed' % (a.get('passed'), a.get('failed')))" || status=1
exit $status

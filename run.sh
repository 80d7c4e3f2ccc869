#!/usr/bin/env bash
# MMDPrintPDF on Debian with Mono. "./run.sh" installs what is missing, builds, and starts the
# program once, as the task scheduler would; "./run.sh test" builds and runs the tests instead.
set -euo pipefail
cd "$(dirname "$0")"
app=src/MMD_PrintPDF-master/MMDPrintPDF/MMDPrintPDF
mkdir -p data

missing=$(for p in mono-complete xvfb xauth cups cups-client sqlite3; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
# lpstat -r exits 0 either way; a cupsd still ending from an earlier run (or left a zombie) is replaced.
for _ in $(seq 50); do
  [ "$(LC_ALL=C lpstat -r 2>/dev/null)" = "scheduler is running" ] && break
  pgrep -x -r R,S,D cupsd >/dev/null || cupsd
  sleep 0.2
done
lpstat -p MMD_Test >/dev/null 2>&1 || lpadmin -p MMD_Test -E -v file:///dev/null

dotnet build stubs/SqlServer -v q -nologo
mapfile -t settings < <(tr -d '\r' < $app/MMDSettings.ini)
listening() { (: </dev/tcp/127.0.0.1/1433) 2>/dev/null; }
start_sqlserver() {
  setsid dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$1" "${settings[1]}" "${settings[2]}" >data/sqlserver.log 2>&1 &
  for _ in $(seq 100); do listening && return; sleep 0.2; done
  echo "The SQL Server stand-in did not start: see data/sqlserver.log" >&2
  exit 1
}

if [ "${1:-}" = test ]; then
  pkill -f SqlServer.dll && sleep 1 || true
  work=$(mktemp -d)
  start_sqlserver "$work/test.db"
  trap 'pkill -f SqlServer.dll' EXIT
  MONO_EVENTLOG_TYPE=local:$work/eventlog xvfb-run -a dotnet test tests/MMDPrintPDF.Tests -nologo
else
  dotnet build $app -v q -nologo
  listening || start_sqlserver data/MMD.db
  MONO_EVENTLOG_TYPE=local:$PWD/data/eventlog xvfb-run -a mono $app/bin/Debug/net48/MMDPrintPDF.exe
fi

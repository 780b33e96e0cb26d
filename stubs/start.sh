#!/usr/bin/env bash
# Starts the app on the device program (stubs/Device, the example that does the phone's part)
# against the server stand-in (stubs/LegalReportsServer) on 127.0.0.1, port 5080 or a free one.
# The phone's files (properties, downloads) go under the folder $1 (default /tmp/valmeria-phone).
# Commands come from stdin, typed or piped:
#   printf 'wait 4\ntap Supreme Court\nwait 2\nquit\n' | bash stubs/start.sh
set -e
cd "$(dirname "$0")/.."
phone_home="${1:-/tmp/valmeria-phone}"
for project in stubs/LegalReportsServer/LegalReportsServer.csproj stubs/Device/Device.csproj; do
  out=$(dotnet build "$project" -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
done
port=5080
if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then port=0; fi
log=$(mktemp)
dotnet stubs/LegalReportsServer/bin/Debug/net10.0/LegalReportsServer.dll --urls "http://127.0.0.1:$port" >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
url=""
while [ -z "$url" ]; do
  kill -0 $server 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.2
  url=$(sed -n 's/.*Now listening on: \(http[^ ]*\).*/\1/p' "$log" | head -1)
done
echo "server stand-in: $url"
export VALMERIA_API_URL="$url"
dotnet stubs/Device/bin/Debug/net10.0/ValmeRiaDevice.dll --home "$phone_home"

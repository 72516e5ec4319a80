#!/usr/bin/env bash
# Starts the service on Linux (as root) with the stand-ins: stubs/bin first on PATH (netsh, ipconfig, msiexec
# log to $LORVIRIO_STUB_LOG), dnsmasq with stubs/hosts as upstream DNS on 127.0.0.1:5353, the stand-in
# update server on 127.0.0.1:8088 and the stand-in Agent, which the service's watchdog starts.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/agent/LorviRio.Agent.csproj -nologo -v q
export PATH="$PWD/stubs/bin:$PATH"
export LORVIRIO_STUB_LOG="${LORVIRIO_STUB_LOG:-/tmp/lorvirio-stubs.log}"
export LORVIRIO_DNS_UPSTREAM=127.0.0.1:5353
export LORVIRIO_SERVER=http://127.0.0.1:8088
export LORVIRIO_AGENT="$PWD/stubs/agent/bin/Debug/net10.0/LorviRio.Agent"
export LORVIRIO_AGENT_RULES="${LORVIRIO_AGENT_RULES:-$PWD/stubs/agent/rules.json}"
trap 'kill $(jobs -p) 2>/dev/null; pkill -x LorviRio.Agent || true' EXIT
dnsmasq --keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --addn-hosts="$PWD/stubs/hosts" \
    --listen-address=127.0.0.1 --bind-interfaces --port=5353 --pid-file= &
python3 -m http.server 8088 --bind 127.0.0.1 --directory stubs/update-server >/dev/null 2>&1 &
dotnet run --project LorviRio.Service

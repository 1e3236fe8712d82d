#!/usr/bin/env bash
# Stand-in for a Crestron processor with Shelly devices on its LAN: builds the host example and the
# stand-ins, starts the license server and three devices on 127.0.0.1 (free ports), then runs the
# host with the driver on this terminal. Poke a device: echo "press 0 single_push" > $RUN/<name>.in
set -euo pipefail
cd "$(dirname "$0")/../.."
RUN=/tmp/evvonia-shelly
mkdir -p "$RUN"

for p in stubs/CrestronHost/CrestronHost.csproj stubs/ShellyDevice/ShellyDevice.csproj stubs/LicenseServer/LicenseServer.csproj; do
    out=$(dotnet build "$p" --nologo -v q 2>&1) || { echo "$out"; exit 1; }
done
OUT=bin/Debug/net10.0

listening() { (exec 9<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
PORT=$((20000 + RANDOM % 20000))
next_port() { # PORT: the next port nobody listens on
    PORT=$((PORT + 1))
    while listening "$PORT"; do PORT=$((PORT + 1)); done
}

PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT

# start NAME FD PORT COMMAND...: stdin from the pipe $RUN/NAME.in (held open on FD), output to $RUN/NAME.log
start() {
    local name=$1 fd=$2 port=$3; shift 3
    rm -f "$RUN/$name.in"; mkfifo "$RUN/$name.in"
    eval "exec $fd<>\"\$RUN/\$name.in\""
    "$@" <"$RUN/$name.in" >"$RUN/$name.log" 2>&1 3>&- 4>&- 5>&- 6>&- &
    PIDS+=($!)
    for _ in $(seq 100); do listening "$port" && return; sleep 0.1; done
    echo "$name did not start, see $RUN/$name.log" >&2; exit 1
}

next_port; LIC=$PORT;   start license 3 "$LIC" dotnet stubs/LicenseServer/$OUT/LicenseServer.dll "$LIC"
next_port; SALA=$PORT;  start sala 4 "$SALA" dotnet stubs/ShellyDevice/$OUT/ShellyDevice.dll --port "$SALA" --app Pro2 --name Sala \
    --components switch:0,switch:1,input:0=button,input:1=switch
next_port; LUZES=$PORT; start luzes 5 "$LUZES" dotnet stubs/ShellyDevice/$OUT/ShellyDevice.dll --port "$LUZES" --app PlusRGBWPM --name Luzes \
    --components light:0,rgbw:0,input:0=button
next_port; VARANDA=$PORT; start varanda 6 "$VARANDA" dotnet stubs/ShellyDevice/$OUT/ShellyDevice.dll --port "$VARANDA" --app Plus2PM --name Varanda \
    --components cover:0,input:0=button,temperature:0,humidity:0 --password segredo

echo "licence server :$LIC, devices sala :$SALA, luzes :$LUZES, varanda :$VARANDA (password segredo); pipes and logs in $RUN"
EVVONIA_LICENSE_URL="http://127.0.0.1:$LIC/" dotnet stubs/CrestronHost/$OUT/CrestronHost.dll --store "$RUN/host-store.json" \
    "ips=127.0.0.1:$SALA,127.0.0.1:$LUZES,127.0.0.1:$VARANDA" password=segredo licenseKey= language=pt pollSeconds=5 \
    3>&- 4>&- 5>&- 6>&-

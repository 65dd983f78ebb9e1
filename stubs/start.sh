#!/usr/bin/env bash
# Starts the stand-ins for the devices and the vendor's server on this machine (build the sln first):
# two socat pseudo-terminal pairs as the serial lines, DeviceSim on their far ends, and VendorServer
# on 127.0.0.1. It prints the settings to use as shell exports:
#   DEO_CTRL_PORT (CTRL_COM), DEO_SENSOR_PORT (COLLECTOR_COM), DEO_STATE_FILE (the devices' inputs
#   and readings), DEO_SERVER_URL (SERVER_URL) and DEO_SHIM (the LD_PRELOAD that Mono's SerialPort needs).
# `start.sh stop` ends them. DEO_RUN_DIR and DEO_SERVER_PORT choose the folder and port.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=${DEO_RUN_DIR:-/tmp/deodorization-standins}
port=${DEO_SERVER_PORT:-18080}
shim=$here/ioctl_shim/ioctl_shim.so

if [ "${1:-}" = stop ]; then
    [ -f "$dir/pids" ] && kill $(cat "$dir/pids") 2>/dev/null || true
    rm -f "$dir/pids"
    exit 0
fi

mkdir -p "$dir/www/deodorization"
[ -f "$shim" ] || gcc -shared -fPIC -o "$shim" "$here/ioctl_shim/ioctl_shim.c" -ldl
[ -f "$dir/state" ] || printf 'input1=1\ninput2=0\nsensor1=734\nsensor2=1250\nsensor3=0\nsensor4=2000\n' > "$dir/state"
if [ ! -f "$dir/www/deodorization/version.json" ]; then
    echo "installer 1.20.2" > "$dir/www/deodorization/alrara1.20.2.exe"
    printf '{"version":"1.20.2","url":"http://127.0.0.1:%s/deodorization/alrara1.20.2.exe","changelog":""}\n' "$port" \
        > "$dir/www/deodorization/version.json"
fi

: > "$dir/pids"
for line in ctrl nh3; do
    rm -f "$dir/$line" "$dir/$line-dev"
    socat "pty,raw,echo=0,link=$dir/$line" "pty,raw,echo=0,link=$dir/$line-dev" > /dev/null 2>&1 &
    echo $! >> "$dir/pids"
done
for i in $(seq 50); do
    [ -e "$dir/ctrl-dev" ] && [ -e "$dir/nh3-dev" ] && break
    sleep 0.1
done
LD_PRELOAD=$shim mono "$here/DeviceSim/bin/Debug/net48/DeviceSim.exe" "$dir/ctrl-dev" "$dir/nh3-dev" "$dir/state" > "$dir/devices.log" 2>&1 &
echo $! >> "$dir/pids"
mono "$here/VendorServer/bin/Debug/net48/VendorServer.exe" "$port" "$dir/www" > "$dir/server.log" 2>&1 &
echo $! >> "$dir/pids"
sleep 1

echo "export DEO_CTRL_PORT=$dir/ctrl"
echo "export DEO_SENSOR_PORT=$dir/nh3"
echo "export DEO_STATE_FILE=$dir/state"
echo "export DEO_SERVER_URL=http://127.0.0.1:$port"
echo "export DEO_SHIM=$shim"

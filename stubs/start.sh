#!/usr/bin/env bash
# Starts Update.exe as it runs on the device, with the stand-ins from stubs/:
#   bash stubs/start.sh firmware.hex
# Builds if needed, lays out the stick at "/USB Disk" (Update.exe, libcoredll.so, Firmware/ with
# Setting.ini and the image), puts a copy of Update.exe at the resident application's path, starts
# the bootloader stand-in (device.py) on COM5 in the working folder $RUN_DIR (/tmp/fwupdate by
# default) and runs the program there under MONO_IOMAP=all with the serial-line stand-in
# preloaded. Removing "/USB Disk/Update.exe" plays pulling the stick. NO_DEVICE=1 starts no
# bootloader stand-in, so no device answers on COM5. The stand-ins end with the program.
set -eu
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
hex=$(realpath "$1")
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/bin/Debug/net48
run=${RUN_DIR:-/tmp/fwupdate}
stick="/USB Disk"
dotnet build -nologo -v q "$root/Update.csproj" >&2

mkdir -p "$stick/Firmware" /ResidentFlash/EL828 "$run"
rm -f "$stick"/Firmware/*.hex "$run/COM5"
cp "$out/Update.exe" "$out/libcoredll.so" "$stick/"
cp "$out/Firmware/Setting.ini" "$hex" "$stick/Firmware/"
cp "$out/Update.exe" /ResidentFlash/EL828/EL828.exe

cd "$run"
if [ -z "${NO_DEVICE:-}" ]; then
    python3 "$root/stubs/device.py" COM5 &
    trap 'kill $! 2>/dev/null' EXIT
    while [ ! -e COM5 ]; do sleep 0.1; done
fi
MONO_IOMAP=all LD_PRELOAD=$out/libmodemlines.so mono "$stick/Update.exe"

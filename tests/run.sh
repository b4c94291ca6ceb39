#!/usr/bin/env bash
# The test command: installs what is missing (Debian's Mono, its Windows Forms and Xvfb), builds
# Update.exe, the stand-ins and the tests, and runs the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")/.."
packages="mono-devel libmono-system-windows-forms4.0-cil xvfb python3 gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
dotnet build -nologo tests/Tests.csproj
MONO_IOMAP=all xvfb-run -a env LD_PRELOAD="$PWD/bin/Debug/net48/libmodemlines.so" \
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow

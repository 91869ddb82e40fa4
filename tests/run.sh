#!/bin/bash
# Installs what a clean Debian machine needs, builds, starts the stand-ins of stubs/ and runs the
# tests on a free Xvfb display, once it is ready, with HOME pointed at a fresh folder; stops
# what it started, by id.
set -u
cd "$(dirname "$0")/.."
packages="mono-complete libgdiplus ca-certificates-mono xvfb xauth openvpn oathtool openssl xdg-utils"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $packages >/dev/null || exit 1
fi
dotnet build -c Release tests/VeltaNex.Tests/VeltaNex.Tests.csproj -nologo -v q || exit 1
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
bash stubs/start.sh || exit 1
display=$(mktemp)
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$display" >/dev/null 2>&1 &
xvfb=$!
for i in $(seq 300); do [ -s "$display" ] && break; sleep 0.1; done
home=$(mktemp -d)
HOME=$home DISPLAY=:$(head -1 "$display") mono "$runner" tests/VeltaNex.Tests/bin/Release/net48/VeltaNex.Tests.dll -parallel none -noshadow
rc=$?
kill $xvfb; wait $xvfb 2>/dev/null
bash stubs/stop.sh
rm -rf "$home" "$display"
exit $rc

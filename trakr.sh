#!/usr/bin/env bash
# Builds Trakr and runs it here against the stand-ins in stubs/:
#   ./trakr.sh test      builds and runs the tests
#   ./trakr.sh install   the installer, into a fresh TRAKR_HOME
#   ./trakr.sh tray      the installed tray app from that TRAKR_HOME
set -e
cd "$(dirname "$0")"
screen="-screen 0 1024x768x24"
tray="trayer --edge top --align right --widthtype pixel --width 24 --height 24 2>/dev/null"
if [ "$1" = test ]; then
  dotnet build src/Trakr.csproj
  exec xvfb-run -a -s "$screen" sh -c "$tray & dotnet test tests"
fi
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "$screen" sh -c "$tray & \"$0\" $1"
dotnet build src/Trakr.csproj
export TRAKR_HOME=${TRAKR_HOME:-/tmp/trakr-home} TRAKR_SITE=http://127.0.0.1:${SITE_PORT:-8765}
export TRAKR_NODE_DIST=$TRAKR_SITE/dist PATH=$PWD/stubs:$PATH
stubs/site "${SITE_PORT:-8765}" & trap "kill $!" EXIT
sleep 1
if [ "$1" = install ]; then
  rm -rf "$TRAKR_HOME"; mkdir -p "$TRAKR_HOME"
  mono src/bin/Debug/net48/TrakrSetup.exe
else
  # What the install leaves here, laid down behind its runtime check: this machine's node and Trakr.exe.
  mkdir -p "$TRAKR_HOME/runtime"; ln -sf "$(command -v node)" "$TRAKR_HOME/runtime/node.exe"
  cp src/bin/Debug/net48/TrakrSetup.exe "$TRAKR_HOME/Trakr.exe"
  mono "$TRAKR_HOME/Trakr.exe"
fi

#!/usr/bin/env bash
# Builds the agent and runs its tests against the stand-ins in stubs/: the winspool.drv library
# over CUPS, the loopback printers and an X display (Xvfb on :98 when none is given). The tests
# get a throw-away HOME, so they never touch a real data folder or registry.
set -e
RAIZ=$(cd "$(dirname "$0")/.." && pwd)
gcc -shared -fPIC -o "$RAIZ/stubs/libwinspool.drv.so" "$RAIZ/stubs/winspool.c" -lcups
bash "$RAIZ/stubs/impresoras.sh"
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1
export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
dotnet build "$RAIZ/tests" -nologo -v q

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:98
  xdpyinfo >/dev/null 2>&1 || { Xvfb :98 -screen 0 1024x768x24 >/dev/null 2>&1 & }
  for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.2; done
fi
export LD_LIBRARY_PATH="$RAIZ/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
HOME=$(mktemp -d)
export HOME
unset XDG_DATA_HOME XDG_CONFIG_HOME
dotnet test "$RAIZ/tests" --no-build -nologo

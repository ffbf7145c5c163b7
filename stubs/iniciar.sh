#!/usr/bin/env bash
# Starts the agent on Linux the way a user starts it on Windows: builds it and the winspool.drv
# stand-in when needed, sets up the stand-in printers (stubs/impresoras.sh), gives Mono's
# registry the Run key that Windows always has, and runs the exe with mono. With no $DISPLAY it
# starts Xvfb on :99 with trayer as the system tray. Arguments go on to the agent.
set -e
RAIZ=$(cd "$(dirname "$0")/.." && pwd)
EXE="$RAIZ/src/bin/Debug/net48/PrintAgent.exe"

if [ ! -f "$RAIZ/stubs/libwinspool.drv.so" ] || [ "$RAIZ/stubs/winspool.c" -nt "$RAIZ/stubs/libwinspool.drv.so" ]; then
  gcc -shared -fPIC -o "$RAIZ/stubs/libwinspool.drv.so" "$RAIZ/stubs/winspool.c" -lcups
fi
dotnet build "$RAIZ/src" -v q -nologo >&2
bash "$RAIZ/stubs/impresoras.sh"
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  if ! xdpyinfo >/dev/null 2>&1; then
    nohup Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.2; done
    nohup trayer --expand true --widthtype request >/dev/null 2>&1 &
  fi
fi
export LD_LIBRARY_PATH="$RAIZ/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono "$EXE" "$@"

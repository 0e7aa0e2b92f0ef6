#!/usr/bin/env bash
# Stand-in for the Edicom PAC and SAT's CFDI status service (stubs/ServidorPac, see the README) on
# http://127.0.0.1:58080, its state and log under .tmp/servidor-pac. `start [--servicio-local]
# [--ServidorPac:Clave=valor ...]` builds and starts it in the background if it isn't running
# (--servicio-local also serves GET admin/logs/tail on http://127.0.0.1:58081); `stop` stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
datos=.tmp/servidor-pac
pid=$datos/pid
corriendo() { [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null; }

case "${1:-}" in
  stop)
    if corriendo; then kill "$(cat "$pid")"; fi
    rm -f "$pid"
    ;;
  start)
    shift
    if corriendo; then exit 0; fi
    mkdir -p "$datos"
    dotnet build stubs/ServidorPac -nologo -v q -clp:ErrorsOnly -o "$datos/bin" >"$datos/build.log" 2>&1 \
      || { cat "$datos/build.log" >&2; exit 1; }
    nohup dotnet "$datos/bin/ServidorPac.dll" "--ServidorPac:DirectorioDatos=$datos" "$@" \
      >"$datos/consola.log" 2>&1 &
    echo $! >"$pid"
    for _ in $(seq 50); do
      if (exec 3<>/dev/tcp/127.0.0.1/58080) 2>/dev/null; then exit 0; fi
      corriendo || break
      sleep 0.2
    done
    cat "$datos/consola.log" >&2
    exit 1
    ;;
  *)
    echo "usage: scripts/servidor-pac.sh start [--servicio-local] [--ServidorPac:Clave=valor ...]|stop" >&2
    exit 2
    ;;
esac

#!/usr/bin/env bash
# Stand-in for the shop's receipt printers: each printer is a raw TCP listener on loopback
# (netcat) that appends every job's bytes to a file, behind a raw CUPS queue of the same name,
# as a Windows printer sits behind the spooler. Starts cupsd when it is not running.
# Queues: Ticket (the default) and Cocina. Bytes land in $IMPRESORAS_DIR/<name>.bin.
set -e
DIR=${IMPRESORAS_DIR:-/tmp/printagent-impresoras}
mkdir -p "$DIR"

corriendo() { lpstat -r 2>/dev/null | grep -qx "scheduler is running"; }
if ! corriendo; then
  cupsd
  for _ in $(seq 50); do corriendo && break; sleep 0.2; done
fi

for impresora in Ticket:9211 Cocina:9212; do
  nombre=${impresora%%:*} puerto=${impresora##*:}
  touch "$DIR/$nombre.bin"
  if ! nc -z 127.0.0.1 "$puerto" 2>/dev/null; then
    nohup nc -dlk 127.0.0.1 "$puerto" >>"$DIR/$nombre.bin" 2>/dev/null &
  fi
  lpadmin -p "$nombre" -E -v "socket://127.0.0.1:$puerto" -m raw 2>/dev/null
done
lpadmin -d Ticket

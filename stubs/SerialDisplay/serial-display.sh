#!/usr/bin/env bash
# Stand-in for the serial QR displays (qr_display_type 1, 3, 4): a socat pseudo-terminal pair.
# The plugin opens PORT (its qr_display_com); what reaches the other end is printed as hex and text.
# Also builds modemlines.so, which the front must be started with (LD_PRELOAD) to open PORT.
# Usage: serial-display.sh PORT
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:?usage: serial-display.sh PORT}
[ "$here/modemlines.so" -nt "$here/modemlines.c" ] || gcc -shared -fPIC -o "$here/modemlines.so" "$here/modemlines.c" -ldl
echo "serial display on $port; start the front with LD_PRELOAD=$here/modemlines.so"
exec socat -x -u "pty,raw,echo=0,link=$port" STDOUT

#!/usr/bin/env bash
# Starts the launcher here, under Mono and Xvfb, with the stand-ins of stubs/ (see README.md), and
# passes its arguments on. It lays out its working place in $PLACE (default run/, which git
# ignores), keeping what is there already, and serves the lookups and updates on 127.0.0.1:$PORT.
# $PROGRAM runs another copy of Desktop.exe in place of the one installed in the place.
set -e
root=$(cd "$(dirname "$0")" && pwd)
export PLACE=$(mkdir -p "${PLACE:-$root/run}" && cd "${PLACE:-$root/run}" && pwd)
port=${PORT:-8642}
if [ -z "$DISPLAY_READY" ]; then
    DISPLAY_READY=1 exec xvfb-run -a "$0" "$@"
fi
export SWDIR=$PLACE/sw/ MACHINEDIR=$PLACE/machine/ MONO_IOMAP=all LD_LIBRARY_PATH=$PLACE/sw
mkdir -p "$SWDIR" "$MACHINEDIR" "$PLACE/client"
cp -r "$root/src/Desktop/bin/Debug/net48/." "$SWDIR"
ln -sf Desktop.exe "$SWDIR/desktop.exe"
sed -i "s|<value>[^<]*</value>|<value>http://127.0.0.1:$port/</value>|" "$SWDIR/Desktop.exe.config"
[ -e "$SWDIR/SmartpointFolder.txt" ] || printf '%s\\Smartpoint.exe' "$PLACE/client" > "$SWDIR/SmartpointFolder.txt"
[ -e "$MACHINEDIR/dat32com.ini" ] || cp "$root/stubs/dat32com.ini" "$MACHINEDIR"
[ -e "$PLACE/clients.txt" ] || cp "$root/stubs/clients.txt" "$PLACE"
[ -e "$PLACE/updates" ] || cp -r "$root/stubs/updates" "$PLACE"
python3 "$root/stubs/server.py" "$port" "$PLACE/updates" "$PLACE/clients.txt" 2>>"$PLACE/server.log" &
trap "kill $!" EXIT
mono "${PROGRAM:-${SWDIR}Desktop.exe}" "$@"
# The program may go on in processes it started itself (a new version, the news window).
while pgrep -f "^[^ ]*mono[^ ]* $PLACE/" >/dev/null; do
    sleep 1
done

#!/usr/bin/env bash
# Stand-in peer, not the app: plays the total station's serial port for tests and the text screen.
# Usage: total-station.sh PORT receive DIR   (rz -y into DIR, one session after another)
#        total-station.sh PORT send FILE     (sz FILE, again and again)
# socat listens on 127.0.0.1:PORT (the "RFCOMM" link that stubs/Android connects to) and, for each
# connection, runs lrzsz in a loop, so the link stays up between transfers and after a cancel.
# When the connection closes, its socat ends, and with it (parent-death signals) the loop and the
# lrzsz it runs: lrzsz left alone on a closed link would spin. Killing this script ends the listener.
set -u
if [ "${1:-}" = --session ]; then
    # One connection, started by socat below with TS_MODE and TS_TARGET: stdin/stdout are the link.
    # rz is ready again at once; a failed rz (cancelled, timed out) pauses a little first. sz offers
    # the file again a second later, as a person would start it on the instrument: at once, its
    # ZRQINIT would reach the phone before the phone has seen that the last session ended.
    alive() { local s; s=$(cat "/proc/$PPID/stat" 2>/dev/null) || return 1; s=${s##*) }; [ "${s%% *}" != Z ]; }
    if [ "$TS_MODE" = receive ]; then cd "$TS_TARGET" || exit 1; set -- rz -q -y; else set -- sz -q "$TS_TARGET"; fi
    while alive; do
        if [ "$1" = sz ]; then setpriv --pdeathsig TERM "$@"; sleep 1; else setpriv --pdeathsig TERM "$@" || sleep 0.2; fi
    done
    exit 0
fi
[ $# -eq 3 ] || { echo "usage: $0 PORT receive DIR | PORT send FILE" >&2; exit 2; }
case $2 in
    receive) [ -d "$3" ] || { echo "no folder $3" >&2; exit 2; } ;;
    send) [ -f "$3" ] || { echo "no file $3" >&2; exit 2; } ;;
    *) echo "mode is receive or send" >&2; exit 2 ;;
esac
export TS_MODE=$2 TS_TARGET
TS_TARGET=$(realpath "$3")
exec socat -t 0.2 TCP-LISTEN:"$1",bind=127.0.0.1,reuseaddr,fork EXEC:"setpriv --pdeathsig TERM bash $(realpath "$0") --session"

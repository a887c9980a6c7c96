#!/usr/bin/env bash
# End-to-end tests: the built ZxjsqUpdater.exe under mono, one case per job, each in its own app folder
# and TMPDIR against the stand-ins in stubs/ and a site on 127.0.0.1. Needs a display (xvfb-run -a).
source "$(dirname "$0")/../stubs/start.sh"
build || { echo "0 passed, 1 failed"; exit 1; }
W=$(mktemp -d)
trap 'rm -rf "$W"' EXIT

# slow_serve SITE_DIR PORT: like serve, with the setup made 1 MB long and sent at about 400 KB/s
slow_serve() {
  head -c 1000000 /dev/zero >> "$1/zxjsq_setup.exe"
  python3 -c '
import functools, http.server as h, sys, time
class H(h.SimpleHTTPRequestHandler):
    def copyfile(self, src, dst):
        for b in iter(lambda: src.read(20000), b""): dst.write(b); time.sleep(0.05)
h.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), functools.partial(H, directory=sys.argv[1])).serve_forever()' "$1" "$2" 2> /dev/null &
  SITE_PID=$!
  wait_port "$2"
}

# close WINDOW: sends WM_DELETE_WINDOW, as a window manager's close button does (there is none under Xvfb)
close() {
  /usr/bin/python3 -c '
import sys; from Xlib import display, X, protocol
d = display.Display(); w = d.create_resource_object("window", int(sys.argv[1])); a = d.intern_atom
w.send_event(protocol.event.ClientMessage(window=w, client_type=a("WM_PROTOCOLS"), data=(32, [a("WM_DELETE_WINDOW"), X.CurrentTime, 0, 0, 0]))); d.flush()' "$1"
}

# run NAME PORT LOCAL_VERSION_TXT SITE_VERSION SITE_URL [noserve|slow_serve]: starts the updater (60 s at most) in the background
run() {
  C=$W/$1
  mkdir -p "$C/tmp"
  layout "$C/app" "$C/site" "$2" "$3" "$4" "$5"
  SITE_PID=
  [ "$6" = noserve ] || ${6:-serve} "$C/site" "$2"
  (cd "$C/app" && TMPDIR=$C/tmp timeout 60 mono ZxjsqUpdater.exe) &
  UPDATER=$!
}

# finish: true when the updater ended by itself and started the main program once
finish() {
  wait $UPDATER; local rc=$?
  [ -z "$SITE_PID" ] || kill $SITE_PID
  for i in $(seq 100); do grep -q '^zxjsq_app.exe' "$C/tmp/zxjsq_stub.log" 2>/dev/null && break; sleep 0.1; done
  sleep 0.5
  [ $rc = 0 ] && [ "$(grep -c '^zxjsq_app.exe' "$C/tmp/zxjsq_stub.log")" = 1 ] &&
    [ "$(grep -c LaunchMain "$C/tmp/zxjsq_updater.log")" = 1 ] && ! grep -q ThreadAbort "$C/tmp/zxjsq_updater.log"
}

case_up_to_date() {
  run up_to_date 18701 version=1.2.0 1.2 /zxjsq_setup.exe
  finish && grep -q 无新版 "$C/app/updater_log.txt" && ! grep -q setup "$C/tmp/zxjsq_stub.log" &&
    [ ! -e "$C/tmp/zxjsq_setup_update.exe" ]
}

# updated: the setup ran silently, then the main program
updated() {
  [ "$(tr -d '\r' < "$C/tmp/zxjsq_stub.log")" = "$(printf 'zxjsq_setup_update.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-\nzxjsq_app.exe ')" ]
}

case_update() {
  run update 18702 1.9.0 1.10.0 /zxjsq_setup.exe
  finish && updated
}

# the user closes the progress window while the setup downloads: the update still runs to its end
case_update_window_closed() {
  run update_window_closed 18705 1.9.0 1.10.0 /zxjsq_setup.exe slow_serve
  local w= closed=no
  for i in $(seq 100); do xdotool search --name 'MB / ' > /dev/null && w=$(xdotool search --name ' - ') && break; sleep 0.1; done
  [ -n "$w" ] && [ ! -e "$C/tmp/zxjsq_stub.log" ] && close "$w" && closed=yes
  finish && [ $closed = yes ] && updated
}

case_site_unreachable() {
  run site_unreachable 18703 version=1.0 2.0 /zxjsq_setup.exe noserve
  finish && grep -q 官网检查异常 "$C/app/updater_log.txt"
}

case_download_fails() {
  run download_fails 18704 version=1.0 2.0 http://127.0.0.1:18704/missing.exe
  local box= shown=no
  for i in $(seq 300); do box=$(xdotool search --name '^OK$') && break; sleep 0.1; done
  if [ -n "$box" ] && [ ! -e "$C/tmp/zxjsq_stub.log" ]; then
    shown=yes
    xdotool mousemove --window "$box" 5 5 click 1
  fi
  finish && [ $shown = yes ]
}

PASS=0 FAIL=0
for t in up_to_date update update_window_closed site_unreachable download_fails; do
  if case_$t; then
    PASS=$((PASS + 1)); echo "ok   $t"
  else
    FAIL=$((FAIL + 1)); echo "FAIL $t"; tail -n +1 "$C"/tmp/*.log "$C"/app/updater_log.txt
  fi
done
echo "$PASS passed, $FAIL failed"
[ $FAIL = 0 ]

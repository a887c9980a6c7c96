#!/usr/bin/env bash
# End-to-end tests: the built ZxjsqUpdater.exe under mono, one case per job, each in its own app folder
# and TMPDIR against the stand-ins in stubs/ and a site on 127.0.0.1. Needs a display (xvfb-run -a).
source "$(dirname "$0")/../stubs/start.sh"
build || { echo "0 passed, 1 failed"; exit 1; }
W=$(mktemp -d)
trap 'rm -rf "$W"' EXIT

# run NAME PORT LOCAL_VERSION_TXT SITE_VERSION SITE_URL [noserve]: starts the updater (60 s at most) in the background
run() {
  C=$W/$1
  mkdir -p "$C/tmp"
  layout "$C/app" "$C/site" "$2" "$3" "$4" "$5"
  SITE_PID=
  [ "$6" = noserve ] || serve "$C/site" "$2"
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

case_update() {
  run update 18702 1.9.0 1.10.0 /zxjsq_setup.exe
  finish && [ "$(tr -d '\r' < "$C/tmp/zxjsq_stub.log")" = "$(printf 'zxjsq_setup_update.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-\nzxjsq_app.exe ')" ]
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
for t in up_to_date update site_unreachable download_fails; do
  if case_$t; then
    PASS=$((PASS + 1)); echo "ok   $t"
  else
    FAIL=$((FAIL + 1)); echo "FAIL $t"; tail -n +1 "$C"/tmp/*.log "$C"/app/updater_log.txt
  fi
done
echo "$PASS passed, $FAIL failed"
[ $FAIL = 0 ]

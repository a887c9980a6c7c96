#!/usr/bin/env bash
# Start: builds the updater and the stand-in (zxjsq_app.csproj), lays out an app folder and a local
# update site in out/run, serves the site with python3 -m http.server on 127.0.0.1 (the stand-in for
# https://updates.example) and runs the updater there; the site stops when the updater exits.
# SITE_VERSION (default 1.10.0) is what the site announces, LOCAL_VERSION (default 1.9.0) the app's.
# tests/run.sh sources this file for build, layout and serve.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

build() {
  dotnet build -nologo -v q "$ROOT/src/ZxjsqUpdater.csproj" -o "$ROOT/out/app" &&
  dotnet build -nologo -v q "$ROOT/stubs/zxjsq_app.csproj" -o "$ROOT/out/stub"
}

# layout APP_DIR SITE_DIR PORT LOCAL_VERSION_TXT SITE_VERSION SITE_URL
layout() {
  mkdir -p "$1" "$2"
  cp "$ROOT/out/app/ZxjsqUpdater.exe" "$ROOT/out/stub/zxjsq_app.exe" "$1/"
  sed "s#https://updates.example#http://127.0.0.1:$3#" "$ROOT/out/app/ZxjsqUpdater.exe.config" > "$1/ZxjsqUpdater.exe.config"
  printf '%s\n' "$4" > "$1/version.txt"
  cp "$ROOT/out/stub/zxjsq_app.exe" "$2/zxjsq_setup.exe"
  printf 'version=%s\nurl=%s\n' "$5" "$6" > "$2/version.txt"
}

# wait_port PORT: returns once 127.0.0.1:PORT answers (5 s at most)
wait_port() {
  for i in $(seq 50); do (: < "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.1; done
}

# serve SITE_DIR PORT: starts the site, sets SITE_PID and returns once the port answers
serve() {
  python3 -m http.server --bind 127.0.0.1 --directory "$1" "$2" > "$1.log" 2>&1 &
  SITE_PID=$!
  wait_port "$2"
}

if [ "$0" = "${BASH_SOURCE[0]}" ]; then
  set -e
  build
  PORT=${PORT:-8765}
  RUN=$ROOT/out/run
  rm -rf "$RUN"
  layout "$RUN/app" "$RUN/site" "$PORT" "version=${LOCAL_VERSION:-1.9.0}" "${SITE_VERSION:-1.10.0}" /zxjsq_setup.exe
  serve "$RUN/site" "$PORT"
  trap 'kill $SITE_PID' EXIT
  cd "$RUN/app"
  mono ZxjsqUpdater.exe
fi

#!/bin/bash
# Builds the launcher, then drives the built exe under Xvfb as a user would, one test a job.
cd "$(dirname "$0")/.." && dotnet build -o out -nologo -v q || exit 1
Xvfb :71 -screen 0 1280x800x24 >/dev/null 2>&1 & xvfb=$!; trap 'kill $xvfb' EXIT; sleep 1
export DISPLAY=:71 XDG_DATA_HOME=$PWD/stubs
tmp=${TMPDIR:-/tmp}; sessions=$tmp/MiveRexConnectSessions; passed=0; failed=0
# Polls a command for up to $1 seconds.
within() { local end=$((SECONDS + $1)); shift; until "$@"; do ((SECONDS < end)) || return 1; sleep 0.25; done; }
start() { mono "${1:-out}/MiveRexConnect.exe" >/dev/null 2>&1 & app=$!; }
ended() { ! kill -0 $app 2>/dev/null; }
window() { w=$(xdotool search --onlyvisible --pid "$(pgrep -P $app -x chromium)" 2>/dev/null | head -1); [ -n "$w" ]; }
# The window, once the launcher's half-second loop has seen it too.
shown() { within 30 window && sleep 1; }
box() { b=$(xdotool search --onlyvisible --name '^MiveRex Connect$' | head -1); [ -n "$b" ]; }
running() { pgrep -f "server.js|$sessions" >/dev/null; }
# The program is gone, with no server, no browser and no profile left behind.
clean() { within 10 ended && ! running && [ -z "$(ls -A "$sessions")" ]; }
press_ok() { xdotool windowfocus $b key Return; }
# An install in a copy of the output folder whose server marks that it ran, then does $1.
copy() { rm -rf "$tmp/mrc-copy"; cp -r out "$tmp/mrc-copy"; echo "require('fs').writeFileSync('ran', ''); $1" > "$tmp/mrc-copy/app/desktop/server.js"; }

launch_then_window_closed() {
  start && shown && [ "$(xdotool getwindowname $w)" = "Conector local" ] && [ -n "$(ls -A "$sessions")" ] &&
  xdotool windowfocus $w key ctrl+w && clean
}
server_exit_ends_session() { start && shown && pkill -f server.js && clean; }
second_copy_wakes_first() {
  start && shown && first=$app && xdotool windowfocus "$(xdotool search --maxdepth 0 --name '')" &&
  start && within 5 ended && ! box && [ "$(pgrep -fc server.js)" = 1 ] && [ "$(xdotool getwindowfocus)" = $w ] &&
  app=$first && xdotool key ctrl+w && clean
}
older_copy_holding_lock() {
  flock -o "$tmp/Local_MiveRexConnect-S-1-22-1-$(id -u).lock" sleep 20 & holder=$!
  sleep 0.5; start && ! within 1 box && within 5 box && press_ok && clean; local result=$?; pkill -P $holder; kill $holder; return $result
}
incomplete_install() {
  copy ''; rm "$tmp/mrc-copy/node.exe"; start "$tmp/mrc-copy" && within 10 box && press_ok && clean && [ ! -e "$tmp/mrc-copy/ran" ]
}
first_line_not_loopback() {
  copy "console.log('http://localhost:1/' + 'x'.repeat(65)); process.stdin.resume()"
  start "$tmp/mrc-copy" && within 20 box && press_ok && clean && [ -e "$tmp/mrc-copy/ran" ]
}

mkdir -p "$sessions"
for test in launch_then_window_closed server_exit_ends_session second_copy_wakes_first older_copy_holding_lock incomplete_install first_line_not_loopback; do
  pkill -f "MiveRexConnect.exe|server.js|$sessions"; sleep 0.5; rm -rf "${sessions:?}"/*
  if $test; then passed=$((passed + 1)); echo "ok $test"; else failed=$((failed + 1)); echo "FAILED $test"; fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]

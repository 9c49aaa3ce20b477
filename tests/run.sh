#!/usr/bin/env bash
# Builds the installer, then runs each job in test mode (XMQR_TEST_ROOT) in a fresh folder under its own Xvfb.
set -u
cd "$(dirname "$0")/.."
ROOT=$PWD EXE=$PWD/bin/Debug/net48/CaiDat.exe
dotnet build -nologo -v q > /tmp/caidat-build.log 2>&1 || { cat /tmp/caidat-build.log; echo "0 passed, 1 failed"; exit 1; }
n=90; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
Xvfb :$n -nolisten tcp > /dev/null 2>&1 & XVFB=$!
trap 'kill $XVFB' EXIT
sleep 1
export DISPLAY=:$n LANG=C.UTF-8 PATH="$ROOT/stubs:$PATH"

# run [NAME=VALUE…] mono ARGS…: one run in test mode, its output in $T/out; a crash fails the test.
run() { (cd "$T" && env XMQR_TEST_ROOT="$T" "$@") > "$T/out" 2>&1 || { echo "  exit $?: $(cat "$T/out")"; return 1; }; }
line() { grep -qxF -- "$2" "$1" || { echo "  no line '$2' in $1"; return 1; }; }
no() { if grep -qF -- "$2" "$1"; then echo "  '$2' in $1"; return 1; fi; }
same() { cmp -s "$1" "$2" || { echo "  $2 differs from $1"; return 1; }; }
gone() { if [ -e "$1" ]; then echo "  $1 still there"; return 1; fi; }
setup() { T=$(mktemp -d) D=$T/local/XuongMaQR M="$T/prog/Xưởng Mã QR"; }
# link FILE PATH ARGUMENTS ICON: the stand-in's text link holds these fields.
link() { line "$1" "Path=$2"; line "$1" "Arguments=$3"; line "$1" "IconLocation=$4,0"; line "$1" "WorkingDirectory=$D"; }

test_install() {
  run mono "$EXE"
  line "$T/out" "Cài Xưởng Mã QR vào máy này?"
  line "$T/out" "Cài đặt xong!"
  line "$T/out" "(Máy chưa có Chrome hoặc Edge nên app sẽ mở bằng trình duyệt mặc định.)"
  same stubs/app.html "$D/Xuong Ma QR.html"
  same stubs/app.ico "$D/app.ico"
  same "$EXE" "$D/XuongMaQR-GoCaiDat.exe"
  link "$T/desk/Xưởng Mã QR.lnk" "$D/Xuong Ma QR.html" "" "$D/app.ico"
  link "$M/Xưởng Mã QR.lnk" "$D/Xuong Ma QR.html" "" "$D/app.ico"
  link "$M/Gỡ cài đặt Xưởng Mã QR.lnk" "$D/XuongMaQR-GoCaiDat.exe" /go "$D/XuongMaQR-GoCaiDat.exe"
}

test_browser() {
  run "ProgramFiles(x86)=$ROOT/stubs" MONO_IOMAP=all mono "$EXE"
  local chrome="$ROOT/stubs/Google\\Chrome\\Application\\chrome.exe"
  local args="--app=\"file://$D/Xuong%20Ma%20QR.html\" --window-size=1340,920"
  link "$T/desk/Xưởng Mã QR.lnk" "$chrome" "$args" "$D/app.ico"
  link "$M/Xưởng Mã QR.lnk" "$chrome" "$args" "$D/app.ico"
  link "$M/Gỡ cài đặt Xưởng Mã QR.lnk" "$D/XuongMaQR-GoCaiDat.exe" /go "$D/XuongMaQR-GoCaiDat.exe"
  line "$T/out" "Cài đặt xong!"
  no "$T/out" "Máy chưa có Chrome"
}

test_update() {
  run mono "$EXE"
  echo old > "$D/Xuong Ma QR.html"
  run mono "$EXE"
  line "$T/out" "Máy này đã có Xưởng Mã QR."
  same stubs/app.html "$D/Xuong Ma QR.html"
  run mono "$D/XuongMaQR-GoCaiDat.exe"
  line "$T/out" "Cài đặt xong!"
  no "$T/out" "Có lỗi"
}

test_uninstall() {
  run mono "$EXE"
  run mono "$D/XuongMaQR-GoCaiDat.exe" /GO
  line "$T/out" "Gỡ Xưởng Mã QR khỏi máy này?"
  line "$T/out" "Đã gỡ xong Xưởng Mã QR."
  gone "$T/desk/Xưởng Mã QR.lnk"
  gone "$M"
  for i in $(seq 50); do [ -e "$D" ] || break; sleep 0.2; done
  gone "$D"
  run mono "$EXE" /go
  line "$T/out" "Đã gỡ xong Xưởng Mã QR."
  no "$T/out" "Có lỗi"
}

test_error() {
  mkdir -p "$T/local" && touch "$D"
  run mono "$EXE"
  line "$T/out" "Có lỗi xảy ra:"
}

pass=0 failed=0
for t in test_install test_browser test_update test_uninstall test_error; do
  setup
  (set -e; $t)
  if [ $? = 0 ]; then pass=$((pass + 1)); echo "ok   $t"; else failed=$((failed + 1)); echo "FAIL $t"; fi
  rm -rf "$T"
done
echo "$pass passed, $failed failed"
[ $failed = 0 ]

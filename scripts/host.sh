# Sourced by test.sh and start.sh. Wine under Xvfb stands in for the Windows host, and
# stubs/server for the PatchVault web service (see README.md).

if ! command -v wine >/dev/null || ! command -v Xvfb >/dev/null || ! command -v curl >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wine wine64 xvfb xauth curl >/dev/null
fi

case "$(uname -m)" in aarch64|arm64) RID=win-arm64 ;; *) RID=win-x64 ;; esac
export WINEDEBUG=${WINEDEBUG:--all} WINEDLLOVERRIDES="av_libglesv2=d"

# A display for the windows and the tray: an Xvfb one when none is set.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:97
  pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 2; }
fi

# Makes the Wine prefix on first use.
wineboot -i >/dev/null 2>&1

# Starts the stub web service on 127.0.0.1:$1 unless something answers there already.
start_stub() {
  curl -s -o /dev/null "http://127.0.0.1:$1/stub/characters" && return 0
  dotnet build stubs/server -c Release -o out/stub -v q -nologo >/dev/null
  nohup dotnet out/stub/PatchVault.StubServer.dll "$1" >"out/stub-$1.log" 2>&1 &
  STUB_PID=$!
  for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$1/stub/characters" && return 0; sleep 0.2; done
  echo "The stub server did not start; see out/stub-$1.log" >&2
  return 1
}

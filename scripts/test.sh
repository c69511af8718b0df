#!/usr/bin/env bash
# Builds everything and runs every test: the test executable, published for Windows, runs under
# Wine against a stub server of its own, in a Wine prefix of its own.
set -euo pipefail
cd "$(dirname "$0")/.."
export WINEPREFIX=${PATCHVAULT_TEST_PREFIX:-$HOME/.wine-patchvault-tests}
. scripts/host.sh

dotnet publish tests/PatchVault.Tests.csproj -c Release -r "$RID" --self-contained -o out/tests -v q -nologo
start_stub 5081
trap '[ -n "${STUB_PID:-}" ] && kill "$STUB_PID"' EXIT

export PATCHVAULT_TEST_SERVER=http://127.0.0.1:5081/
status=0
timeout 1200 wine out/tests/PatchVault.Tests.exe | tee out/tests.log || status=$?

# The plain closing line, from xunit's summary.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' out/tests.log | tail -1 |
  { read -r total errors failed skipped && echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; } || true
exit "$status"

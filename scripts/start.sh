#!/usr/bin/env bash
# Starts PatchVault under Wine, against the stub web service on 127.0.0.1 (see README.md).
set -euo pipefail
cd "$(dirname "$0")/.."
export WINEPREFIX=${WINEPREFIX:-$HOME/.wine}
. scripts/host.sh

port=${PATCHVAULT_STUB_PORT:-5080}
start_stub "$port"
dotnet publish src/PatchVault.App.csproj -c Release -r "$RID" --self-contained -o out/app -v q -nologo

# Points the app at the stub server unless its settings already name a service.
settings="$(winepath -u "$(wine cmd /c echo %LOCALAPPDATA% | tr -d '\r')")/PatchVault/settings.json"
python3 - "$settings" "http://127.0.0.1:$port/" <<'PY'
import json, os, sys
path, url = sys.argv[1:]
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
if not (settings.get("BaseUrl") or "").strip():
    settings["BaseUrl"] = url
    os.makedirs(os.path.dirname(path), exist_ok=True)
    json.dump(settings, open(path, "w"), indent=2)
PY

exec wine out/app/PatchVault.exe

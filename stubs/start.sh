#!/usr/bin/env bash
# Builds the patcher and the game stand-in, serves sample files with the stand-in patch server on
# 127.0.0.1 and starts the patcher from a fresh game folder, run/game. Usage: bash stubs/start.sh [PORT]
set -euo pipefail
cd "$(dirname "$0")/.."
port=${1:-8765}
dotnet build src -v q -nologo
dotnet build stubs/GameStandIn -v q -nologo
rm -rf run && mkdir -p run/server/patch
cp -r stubs/samples run/server/patch/files
cp stubs/GameStandIn/bin/Debug/net48/GameStandIn.exe run/server/patch/files/metin2client.exe
cp stubs/GameStandIn/bin/Debug/net48/GameStandIn.exe run/server/patch/files/config.exe
cp -r src/bin/Debug/net48 run/game
python3 stubs/patch-server.py run/server "$port" &
trap 'kill $!' EXIT
until [ -f run/server/patch/manifest.json ]; do sleep 0.1; done
sleep 0.5
cd run/game && PATCH_SERVER_URL=http://127.0.0.1:$port mono ZenviZa.exe

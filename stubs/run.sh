#!/bin/sh
# Starts the WinHero launcher under Mono with its stand-ins: the asset server (python3's
# http.server on 127.0.0.1:8765 serving launcher_version.json, version.json, latest.zip made
# from the stand-in client, and winheroLauncher.exe), stubs/WinHeroLauncher.ini put beside the
# launcher, and the kernel32 stand-in preloaded. Run it as root, with a display.
# LAUNCHER picks the launcher to start (default: the one built here); arguments are passed on.
set -e
cd "$(dirname "$0")/.."
dotnet build -nologo -v q src/WinHeroLauncher/WinHeroLauncher.csproj
dotnet build -nologo -v q stubs/WinHero/WinHero.csproj
gcc -shared -fPIC -o stubs/kernel32/kernel32.so stubs/kernel32/kernel32.c
built=$PWD/src/WinHeroLauncher/bin/Debug/net48/WinHeroLauncher.exe
LAUNCHER=${LAUNCHER:-$built}
srv=$(mktemp -d)
cp stubs/launcher_version.json stubs/version.json "$srv"
cp "$built" "$srv/winheroLauncher.exe"
(cd stubs/WinHero/bin/Debug/net48 && python3 -m zipfile -c "$srv/latest.zip" WinHero.exe)
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$srv" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
cp stubs/WinHeroLauncher.ini "$(dirname "$LAUNCHER")"
LD_PRELOAD=$PWD/stubs/kernel32/kernel32.so mono "$LAUNCHER" "$@"

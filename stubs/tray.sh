#!/bin/sh
# Stands in for the Windows layout the tray expects. Mono reads the tray's
# C:\ProgramData\Syrifen\Agent\... constants as plain file names in the working folder, so this
# links those names to the agent's data folder, then starts the tray under Mono with stubs/ on
# PATH (so "Open log folder" reaches the explorer.exe stand-in). Needs a display with a
# notification area (Xvfb plus trayer).
#   stubs/tray.sh [Syrifen.Tray.exe]   data folder: $SYRIFEN_DATA (default /usr/share/Syrifen/Agent)
#                                      working folder: $SYRIFEN_TRAY_DIR (default /tmp/syrifen-tray)
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
exe=$(readlink -f "${1:-$stubs/../Syrifen.Tray/bin/Debug/net48/Syrifen.Tray.exe}")
data=${SYRIFEN_DATA:-/usr/share/Syrifen/Agent}
work=${SYRIFEN_TRAY_DIR:-/tmp/syrifen-tray}
mkdir -p "$work"
cd "$work"
for name in status.json logs shared/tray-policy.json shared/check-update.trigger shared/schedule.json; do
    ln -sfn "$data/$name" "C:\\ProgramData\\Syrifen\\Agent\\$(printf %s "$name" | tr / '\\')"
done
PATH="$stubs:$PATH" exec mono "$exe"

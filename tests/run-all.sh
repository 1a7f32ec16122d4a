#!/usr/bin/env bash
# Installs what is missing (Mono with WinForms, Xvfb), builds every project and runs both test suites.
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
command -v mono >/dev/null || need+=(mono-devel)
[ -e /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need+=(libmono-system-windows-forms4.0-cil)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi
dotnet build Syrifen.sln
dotnet test tests/Syrifen.Agent.Tests --no-build
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Syrifen.Tray.Tests/bin/Debug/net48/Syrifen.Tray.Tests.dll -noappdomain

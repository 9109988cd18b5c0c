#!/usr/bin/env bash
# Builds every part into out/ and runs the tests under Mono (windows under Xvfb). See README.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build DalviVia.slnx -c Release -nologo -v q || exit 1
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
log=$(mktemp)
# Mono's HKEY_LOCAL_MACHINE in a scratch folder, with the Uninstall key the updater needs (README).
export MONO_REGISTRY_PATH=$(mktemp -d)
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall"
xvfb-run -a mono "$runner" tests/bin/Release/Tests.dll -parallel none "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
# The closing line CI reads: "N passed, N failed, N skipped".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1 |
  { read -r t e f s && echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
rm -rf "$log" "$MONO_REGISTRY_PATH"
exit "$rc"

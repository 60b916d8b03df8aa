#!/usr/bin/env bash
# Temiz bir makinede: kurulum, derleme ve testler (Xvfb altında).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build stubs/RemoteHost/RemoteHost.csproj -c Release -nologo -v q
dotnet build tests/UzakMasaustu.Tests -nologo -v q
export PATH="$PWD/stubs:$PATH" http_proxy=http://127.0.0.1:8080 no_proxy=127.0.0.1,localhost
log=$(mktemp)
set +e
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/UzakMasaustu.Tests --no-build -nologo 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$log"
exit "$rc"

#!/usr/bin/env bash
# Programı bir kişi için başlatır; README'deki gibi scripts/setup.sh'ten sonra xvfb-run içinde çalıştırılır.
# Uzak bilgisayar (stubs/RemoteHost): oda 123 456 789, şifre 1234; komutları bu terminalden alır.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/RemoteHost/RemoteHost.csproj -c Release -nologo -v q
dotnet build src/UzakMasaustu.csproj -nologo -v q
mkdir -p "$HOME/Desktop"
export PATH="$PWD/stubs:$PATH" http_proxy=http://127.0.0.1:8080 no_proxy=127.0.0.1,localhost

dotnet stubs/RemoteHost/bin/Release/net10.0/RemoteHost.dll --room 123456789 --password 1234 <&0 &
host=$!
until (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null; do sleep 0.5; done
mono src/bin/Debug/net48/UzakMasaustu.exe &
app=$!
trap 'kill $host $app 2>/dev/null' EXIT
echo "Program açık (DISPLAY=$DISPLAY XAUTHORITY=${XAUTHORITY:-}). Komutlar: text <metin> | files <yol>... | paste | pause | resume | stop"
wait $app

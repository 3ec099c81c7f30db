#!/usr/bin/env bash
# Starts the program with its stand-ins: the SQL Server stand-in (databases in .data/sql, created from db/*.sql),
# the outside-services stand-in (HTTP and SMTP, kept in .data/services) and the API over HTTPS at ApiUrl of src/App.config.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v makecert >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
dotnet build -c Release -v q -nologo stubs/SqlServer
dotnet build -c Release -v q -nologo stubs/Services
dotnet build -c Release -v q -nologo src
mkdir -p .data/sql .data/services
port=$(sed -n 's|.*key="ApiUrl" value="https://[^:]*:\([0-9]*\)/".*|\1|p' src/App.config)
certs="$HOME/.config/.mono/httplistener"
if [ ! -f "$certs/$port.cer" ]; then
  mkdir -p "$certs"
  (cd "$certs" && makecert -r -eku 1.3.6.1.5.5.7.3.1 -n "CN=127.0.0.1" -sv "$port.pvk" "$port.cer" >/dev/null)
fi
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll --port 14330 --data .data/sql --schemas db &
dotnet stubs/Services/bin/Release/net10.0/Services.dll --port 18080 --smtp-port 18025 --data .data/services &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 2
mono src/bin/Release/net48/PrestadoresAPI.exe

#!/usr/bin/env bash
# Builds and runs the tests: installs Mono from Debian when it is missing.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v makecert >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
dotnet test tests/PrestadoresAPI.Tests "$@"

#!/usr/bin/env bash
# Builds and runs the tests: installs Mono from Debian when it is missing.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v makecert >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
# The tests book appointments relative to the clock, and the program lists today's: run them at a local hour near midday.
h=$((10#$(date -u +%H)))
if [ "$h" -le 12 ]; then export TZ="Etc/GMT-$((12 - h))"; else export TZ="Etc/GMT+$((h - 12))"; fi
dotnet test tests/PrestadoresAPI.Tests "$@"

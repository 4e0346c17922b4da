#!/usr/bin/env bash
# Builds the program and its tests, starts the stand-in feed servers (stubs/feeds.py) and runs
# every test through them. The build comes first, so that restore does not go through the proxy.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/AuPropMon.Tests
work=$(mktemp -d)
mkdir "$work/feeds"
python3 stubs/feeds.py "$work/feeds" "$work/ca.pem" "$work/port" &
feeds=$!
trap 'kill $feeds 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 100); do [ -s "$work/port" ] && break; sleep 0.2; done
export HTTPS_PROXY="http://127.0.0.1:$(cat "$work/port")" SSL_CERT_FILE="$work/ca.pem" FEEDS_ROOT="$work/feeds"
dotnet test tests/AuPropMon.Tests --no-build

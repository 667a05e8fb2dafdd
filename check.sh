#!/usr/bin/env bash
# すべてをビルドし、Xvfb の画面で Mono を使って全テストを実行します。
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v Xvfb >/dev/null || missing+=(xvfb)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build tests/MovieSplitter.Tests.csproj

display_file=$(mktemp)
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$display_file" &
xvfb=$!
trap 'kill $xvfb; rm -f "$display_file"' EXIT
while [ ! -s "$display_file" ]; do
  kill -0 $xvfb
  sleep 0.1
done
export DISPLAY=":$(cat "$display_file")"

cd tests/bin/Debug/net48
mono xunit.console.exe MovieSplitter.Tests.dll

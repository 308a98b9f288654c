#!/usr/bin/env bash
# Stand-in for the update server: serves the version list and a package zip for each version in
# PACKAGES (v1.1 is listed without a package) on 127.0.0.1, port $1 (8000 by default).
# Each zip holds the stand-in program and a currentVersionFixes.txt naming its version.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8000}
PACKAGES="1.2 1.0"
root=$(mktemp -d)
trap 'rm -rf "$root"' EXIT
cp "$here/currentVersionFixes.txt" "$root/"
for version in $PACKAGES; do
  package=$(mktemp -d)
  install -m 755 "$here/LyricVideoStudio.linux" "$package/"
  printf 'v%s\n' "$version" > "$package/currentVersionFixes.txt"
  python3 -m zipfile -c "$root/LyricVideoStudio_linux_$version.zip" "$package"/*
  rm -rf "$package"
done
cd "$root"
python3 -m http.server --bind 127.0.0.1 "$port"

#!/usr/bin/env bash
# Builds everything and runs every test (`./build.sh`), or runs the example on a music folder
# (`./build.sh example FOLDER`). Installs the Debian packages the stand-ins need when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for package in gcc pkg-config libavformat-dev libavcodec-dev libflac-dev; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
if [ "${1:-test}" = example ]; then
    shift
    dotnet run --project example/Calrenia.DN.Example -- "$@"
else
    dotnet build Calrenia.DN.sln
    dotnet test Calrenia.DN.sln --no-build
fi

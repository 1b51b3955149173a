#!/usr/bin/env bash
# Builds the local sytaro stand-in, libsytaro.so, next to this script.
# Optional first argument: a directory to copy libsytaro.so into.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
gcc -shared -fPIC -O2 -o "$here/libsytaro.so" "$here/sytaro.c" -lcrypto
if [ $# -ge 1 ]; then
    mkdir -p "$1"
    cp "$here/libsytaro.so" "$1/"
fi

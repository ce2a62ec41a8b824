#!/bin/sh
# Builds the Linux stand-ins for Windows DLLs used under Mono:
# libole32.so (spell-checker COM class via hunspell) and libuser32.so.
# Usage: stubs/build-native.sh [output-dir]   (default: stubs/lib)
# Needs Debian packages: gcc, libhunspell-dev (and hunspell-en-us at run time).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/lib}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -Wextra -o "$out/libole32.so" "$here/ole32.c" -lhunspell
gcc -shared -fPIC -O2 -Wall -Wextra -o "$out/libuser32.so" "$here/user32.c"
echo "built $out/libole32.so $out/libuser32.so"

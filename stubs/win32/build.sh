#!/usr/bin/env bash
# Builds the stand-in for the Windows DLLs (see win32.c) next to this script, as libwin32.so.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libwin32.so win32.c -lgdiplus -lX11 -lpthread

#!/usr/bin/env bash
# Builds the stand-in for the Windows DLLs (see win32.c) next to this script, as libwin32.so. It is never
# unloaded (nodelete), since its hot-key thread runs on while Mono closes its libraries at exit.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wl,-z,nodelete -o libwin32.so win32.c -lgdiplus -lX11 -lpthread

#!/bin/bash
# Stand-in for Windows' notepad (C:\Windows\System32\notepad.exe; run.sh installs it at
# /Windows/System32/notepad.exe, where MONO_IOMAP=all maps that path): prints the file it is given,
# backslashes read as slashes.
f=$(printf '%s' "$*" | tr '\\' '/')
echo "=== notepad: $f ==="
cat -- "$f"

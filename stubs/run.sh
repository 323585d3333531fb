#!/bin/bash
# Stand-in environment for zConfig under Mono: builds the pseudo-terminal shim (ttyshim.c), sets
# LD_PRELOAD, MONO_IOMAP=all and PATH (explorer.exe stand-in), installs the notepad stand-in, maps
# updates.example to 127.0.0.1 and starts the update server (pyftpdlib on port 21, folder stubs/ftp).
#   bash stubs/run.sh CMD ARGS...  runs CMD (under xvfb-run when there is no DISPLAY), exits with its status
#   bash stubs/run.sh              builds the program and starts it with the controller stand-in
#                                  on ./COM4 and /dev/ttyUSB0 (a name that Mono's port list shows),
#                                  which takes its console commands from this terminal
set -u
cd "$(dirname "$(readlink -f "${BASH_SOURCE[0]}")")/.." || exit 1
out=stubs/out
mkdir -p "$out"
pids=()
trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done' EXIT
trap 'exit 130' INT TERM HUP

[ "$out/ttyshim.so" -nt stubs/ttyshim.c ] ||
    gcc -shared -fPIC -O2 -o "$out/ttyshim.so" stubs/ttyshim.c -ldl || exit 1
install -D -m 755 stubs/notepad.sh /Windows/System32/notepad.exe ||
    echo "run.sh: cannot install /Windows/System32/notepad.exe" >&2
grep -Eq '^127\.0\.0\.1[[:space:]].*\bupdates\.example\b' /etc/hosts ||
    echo '127.0.0.1 updates.example' >> /etc/hosts ||
    echo "run.sh: cannot map updates.example in /etc/hosts" >&2

# the user and password exactly as Mono's FtpWebRequest sends them for CheckNewVersion's URI
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -d stubs/ftp -u firmware -P '<FTP_PASSWORD>' \
    < /dev/null > "$out/ftp.log" 2>&1 &
pids+=($!)

export LD_PRELOAD=$PWD/$out/ttyshim.so${LD_PRELOAD:+:$LD_PRELOAD}
export MONO_IOMAP=all
export PATH=$PWD/stubs/bin:$PATH
x=()
[ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)

if [ $# -gt 0 ]; then
    "${x[@]}" "$@"
    exit $?
fi

dotnet build src/zConfig.csproj || exit $?
/usr/bin/python3 stubs/controller.py ./COM4 /dev/ttyUSB0 <&0 &
pids+=($!)
for _ in $(seq 50); do [ -L /dev/ttyUSB0 ] && break; sleep 0.1; done
"${x[@]}" mono src/bin/Debug/net48/zConfig.exe

#!/usr/bin/env bash
# Stand-in environment for the Windows host: runs CMD [ARGS] with the stand-ins of stubs/ in place
# of Windows' own tools, hosts file and DLLs. It builds winapi.c into stubs/run, copies
# stubs/system32 there when absent (the stand-ins keep their state in that copy, never in the
# checkout), puts both first on PATH and LD_LIBRARY_PATH, preloads the library for kernel32 and
# runs CMD from stubs/run/system32: under Mono Environment.SystemDirectory is "", so the program
# finds its tools and drivers/etc/hosts from the current folder. Relative paths among the
# arguments ("src/...", "--selftest=report.txt") still name files where env.sh was called.
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
run="$stubs/run"
caller=$PWD
mkdir -p "$run"
if [ ! -e "$run/libwinapi.so" ] || [ "$stubs/winapi.c" -nt "$run/libwinapi.so" ]; then
    gcc -shared -fPIC -O2 -o "$run/libwinapi.so" "$stubs/winapi.c"
    ln -sf libwinapi.so "$run/libadvapi32.so"
    ln -sf libwinapi.so "$run/libwininet.so"
fi
[ -d "$run/system32" ] || cp -r "$stubs/system32" "$run/system32"

args=()
for arg in "$@"; do
    case "$arg" in
        /*) ;;
        --*=*)
            value=${arg#*=}
            case "$value" in
                /* | '') ;;
                */* | *.*) arg="${arg%%=*}=$caller/$value" ;;
            esac
            ;;
        *) if [ -e "$arg" ]; then arg="$caller/$arg"; fi ;;
    esac
    args+=("$arg")
done

export PATH="$run/system32:$PATH"
export LD_LIBRARY_PATH="$run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$run/libwinapi.so${LD_PRELOAD:+:$LD_PRELOAD}"
cd "$run/system32"
exec "${args[@]}"

#!/usr/bin/env bash
# Starts NetRescue under Mono in the stand-in environment (stubs/env.sh), passing its switches on;
# under xvfb-run where there is no display. Build it first: dotnet build src -c Release
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
exe="$here/../src/bin/Release/net48/NetRescue.exe"
# Points the diagnosis at this machine in place of the public servers it names.
export NETRESCUE_PROBE_HOST=${NETRESCUE_PROBE_HOST:-127.0.0.1}
# A copy restarted as administrator runs in the program's folder: it finds the stand-ins' hosts
# file through this link.
ln -sfn "$here/run/system32/drivers" "$(dirname "$exe")/drivers"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a "$here/env.sh" mono "$exe" "$@"
fi
exec "$here/env.sh" mono "$exe" "$@"

#!/usr/bin/env bash
# The build-and-test command. Needs root: the tests run in a private network namespace (unshare,
# a fresh sysfs, one veth pair: nr0 10.9.0.2/24 with its default route via nr1's 10.9.0.1), so no
# check leaves this machine and the network they see is always the same, under xvfb-run and in
# the stand-in environment (stubs/env.sh), starting from a fresh copy of the stand-ins' state.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."
dotnet build src -c Release
dotnet build tests/NetRescue.Tests -c Release
rm -rf stubs/run/system32
export NETRESCUE_PROBE_HOST=127.0.0.1
exec unshare -n -m bash -euc '
    mount -t sysfs sysfs /sys
    ip link set lo up
    ip link add nr0 type veth peer name nr1
    ip addr add 10.9.0.2/24 dev nr0
    ip addr add 10.9.0.1/24 dev nr1
    ip link set nr0 up
    ip link set nr1 up
    ip route add default via 10.9.0.1 dev nr0
    # Mono looks a pinged address up by name, so the gateway gets one in this namespace.
    hosts=$(mktemp)
    { cat /etc/hosts; echo "10.9.0.1 nr1"; } > "$hosts"
    mount --bind "$hosts" /etc/hosts
    xvfb-run -a stubs/env.sh dotnet test tests/NetRescue.Tests -c Release --no-build "$@"
' bash "$@"

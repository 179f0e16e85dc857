#!/usr/bin/env bash
# Brings the DataBadger device stand-ins up or down, as root: bash stubs/network.sh up|down
# up: network namespaces badger-host and badger-dev joined by a veth pair, the stand-in in
#     badger-dev, and a second stand-in on one end of a socat pty pair; the other end's path is
#     written to /tmp/badgerview/serial-port. Run whatever discovers devices in badger-host.
# down: ends the processes that up started, deletes the namespaces and the path file.
set -eu
cd "$(dirname "$0")/.."
state=/tmp/badgerview
stub=stubs/DataBadgerDevice/bin/Debug/net10.0/DataBadgerDevice.dll

down()
{
    if [ -f $state/pids ]; then
        while read -r pid; do
            kill "$pid" 2>/dev/null || true
        done < $state/pids
        rm -f $state/pids
    fi
    ip netns del badger-host 2>/dev/null || true
    ip netns del badger-dev 2>/dev/null || true
    rm -f $state/serial-port
}

# Waits for the line that a stand-in prints once it listens.
waitReady()
{
    for i in $(seq 1 600); do
        if grep -q ready "$1" 2>/dev/null; then
            return 0
        fi
        sleep 0.1
    done
    echo "stand-in not ready: $1" >&2
    cat "$1" >&2
    return 1
}

up()
{
    down
    command -v socat >/dev/null || { apt-get update && apt-get install -y socat; }
    dotnet build stubs/DataBadgerDevice/DataBadgerDevice.csproj -v q -nologo
    mkdir -p $state

    ip netns add badger-host
    ip netns add badger-dev
    ip link add badger-h0 type veth peer name badger-d0
    ip link set badger-h0 netns badger-host
    ip link set badger-d0 netns badger-dev
    ip -n badger-host addr add 10.231.0.1/24 brd + dev badger-h0
    ip -n badger-dev addr add 10.231.0.2/24 brd + dev badger-d0
    ip -n badger-host link set lo up
    ip -n badger-dev link set lo up
    ip -n badger-host link set badger-h0 up
    ip -n badger-dev link set badger-d0 up

    ip netns exec badger-dev dotnet $stub > $state/network.log 2>&1 &
    echo $! >> $state/pids

    # socat ends when the last holder of either end closes it, and the client closes its port
    # after every use: the serial stand-in holds one end and sleep holds the other.
    socat pty,raw,echo=0,link=$state/pty-device pty,raw,echo=0,link=$state/pty-client > /dev/null 2> $state/socat.log &
    echo $! >> $state/pids
    for i in $(seq 1 100); do
        [ -e $state/pty-device ] && [ -e $state/pty-client ] && break
        sleep 0.1
    done
    sleep infinity < $state/pty-client > /dev/null 2>&1 &
    echo $! >> $state/pids
    dotnet $stub --serial "$(readlink -f $state/pty-device)" > $state/serial.log 2>&1 &
    echo $! >> $state/pids

    waitReady $state/network.log
    waitReady $state/serial.log
    readlink -f $state/pty-client > $state/serial-port
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    *) echo "usage: $0 up|down" >&2; exit 2 ;;
esac

#!/usr/bin/env bash
# Stand-in for the LAN that the devices sit on: runs the command given to it in a new
# network namespace of its own (as root), with lo up and one veth pair, v0 holding
# 10.77.0.1/24, and a default route over v0, so that no broadcast leaves the machine.
# Usage: stubs/lan.sh COMMAND [ARGS...]
set -eu
if [ "${1:-}" != "--inside" ]; then
  exec unshare -n "$0" --inside "$@"
fi
shift
ip link set lo up
ip link add v0 type veth peer name v1
ip addr add 10.77.0.1/24 dev v0
ip link set v0 up
ip link set v1 up
ip route add default dev v0
exec "$@"

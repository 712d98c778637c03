#!/usr/bin/env bash
# Private network for the camera stand-ins (stubs/onvif_camera.py, stubs/camera_stream.py),
# for machines without cameras. Discovery.Onvif probes only from non-loopback IPv4 addresses,
# so this makes (idempotently) a network namespace "calsalor" with loopback up and a veth pair
# whose both ends are inside it:
#   cal0 10.99.0.1/24  the program's side (its WS-Discovery probe goes out here)
#   cal1 10.99.0.2/24  the camera's side (stand-ins bind this address)
# plus a multicast route 224.0.0.0/4 via cal0. accept_local lets a probe sent from 10.99.0.1
# arrive on cal1 although both addresses are local. The namespace has no link or route to the
# outside, so nothing leaves the machine. Needs root (ip netns).
# Usage:
#   stubs/netns.sh CMD ARGS...   set up if needed, then run CMD inside: ip netns exec calsalor CMD ARGS...
#   stubs/netns.sh               only set up, and show the addresses
#   stubs/netns.sh --delete      remove the namespace (ends nothing that still runs in it)
set -euo pipefail
NS=calsalor

if [ "${1:-}" = "--delete" ]; then
  if [ -e "/run/netns/$NS" ]; then ip netns delete "$NS"; fi
  exit 0
fi

setup() {
  [ -e "/run/netns/$NS" ] || ip netns add "$NS"
  ip -n "$NS" link set lo up
  ip -n "$NS" link show cal0 >/dev/null 2>&1 || ip -n "$NS" link add cal0 type veth peer name cal1
  ip -n "$NS" addr replace 10.99.0.1/24 dev cal0
  ip -n "$NS" addr replace 10.99.0.2/24 dev cal1
  ip -n "$NS" link set cal0 up
  ip -n "$NS" link set cal1 up
  ip netns exec "$NS" sysctl -q -w \
    net.ipv4.conf.all.rp_filter=0 net.ipv4.conf.cal0.rp_filter=0 net.ipv4.conf.cal1.rp_filter=0 \
    net.ipv4.conf.cal0.accept_local=1 net.ipv4.conf.cal1.accept_local=1
  ip -n "$NS" route replace 224.0.0.0/4 dev cal0
}

# Several callers may start at once (a test and its stand-ins): set up under a lock.
mkdir -p /run/netns
exec 9>"/run/$NS-netns.lock"
flock 9
setup
flock -u 9
exec 9>&-

if [ "$#" -eq 0 ]; then
  ip -n "$NS" -br addr
  ip -n "$NS" route
  exit 0
fi
exec ip netns exec "$NS" "$@"

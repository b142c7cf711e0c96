#!/usr/bin/env bash
# 测试局域网（root，可重复运行）：lan-host 为路由器，lan-a 与 lan-b 各在一侧。
set -e
ip netns list | grep -q '^lan-host' || ip netns add lan-host
for n in a:1 b:2; do
    ns=lan-${n%:*}; net=10.77.${n#*:}
    ip netns list | grep -q "^$ns" || ip netns add $ns
    if ! ip -n $ns link show eth0 >/dev/null 2>&1; then
        ip link add veth-$ns netns lan-host type veth peer name eth0 netns $ns
        ip -n lan-host addr add $net.1/24 dev veth-$ns
        ip -n lan-host link set veth-$ns up
        ip -n $ns addr add $net.2/24 dev eth0
        ip -n $ns link set eth0 up
        ip -n $ns link set lo up
        ip -n $ns route add default via $net.1
    fi
done
ip -n lan-host link set lo up
ip netns exec lan-host sysctl -qw net.ipv4.ip_forward=1

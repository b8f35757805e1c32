#!/bin/sh
# Stand-in for the registry keys that every Windows has and a new Mono registry lacks: copies the
# seed beside this script (two adapters with TCP/IP, one DHCP and one static, a third without, and
# the user's Internet Settings with the proxy off) into Mono's registry, keeping what is there.
here=$(dirname "$0")
machine=${MONO_REGISTRY_PATH:-/etc/mono/registry}
mkdir -p "$HOME/.mono/registry" "$machine"
cp -rn "$here/CurrentUser" "$HOME/.mono/registry/"
cp -rn "$here/LocalMachine" "$machine/"

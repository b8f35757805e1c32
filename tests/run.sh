#!/usr/bin/env bash
# Builds the solution and runs all tests under Mono, in a display of their own (xvfb-run), against
# the registry seed of stubs/registry in a temporary HOME and MONO_REGISTRY_PATH.
set -e
cd "$(dirname "$0")/.."
dotnet build Nexus.slnx
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net462/xunit.console.exe
tmp=$(mktemp -d)
export HOME=$tmp/home MONO_REGISTRY_PATH=$tmp/registry MONO_IOMAP=all
unset XDG_CONFIG_HOME
stubs/registry/seed.sh
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Nexus.Tests.dll -noappdomain -parallel none

#!/bin/sh
# Builds the agent and its tests, then runs the tests one at a time under Mono and Xvfb, in a
# throwaway profile with the stand-ins of stubs/ first on PATH.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/WdrtAgent.Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
P=$(mktemp -d)
export HOME=$P XDG_DATA_HOME=$P/AppData/Local XDG_CONFIG_HOME=$P/AppData/Roaming \
  MONO_REGISTRY_PATH=$P/machine-registry MONO_IOMAP=all PATH=$PWD/stubs:$PATH
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/WdrtAgent.Tests.dll -parallel none -noshadow

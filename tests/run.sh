#!/usr/bin/env bash
# Builds, brings up the device stand-ins, runs the tests inside badger-host, and takes the
# stand-ins down again whatever the tests gave; exits with dotnet test's code.
set -u
cd "$(dirname "$0")/.."
dotnet build BadgerView.sln || exit 1
trap 'bash stubs/network.sh down' EXIT
bash stubs/network.sh up || exit 1
ip netns exec badger-host dotnet test tests/BadgerView.Tests/BadgerView.Tests.csproj --no-build

#!/usr/bin/env bash
# Builds the Windows stand-in (stubs/win32/bin) and the solution, which publishes the helper for
# Windows beside setup, then runs every test: the helper's with dotnet test, setup's under Mono
# with HOME at a temporary folder (so Mono's file-backed registry is private) and Xvfb for the dialog.
set -euo pipefail
cd "$(dirname "$0")"

mkdir -p stubs/win32/bin
gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -o stubs/win32/bin/libuser32.dll.so stubs/win32/win32.c
cp stubs/win32/bin/libuser32.dll.so stubs/win32/bin/libkernel32.dll.so
cp stubs/win32/bin/libuser32.dll.so stubs/win32/bin/libdwmapi.dll.so

dotnet build SnapBack.sln
dotnet test tests/SnapBackHelper.Tests --no-build

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME=$home MONO_IOMAP=all LD_LIBRARY_PATH=$PWD/stubs/win32/bin xvfb-run -a \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/SnapBackSetup.Tests/bin/Debug/net48/SnapBackSetup.Tests.dll -noappdomain -parallel none

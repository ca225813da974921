#!/bin/sh
# Builds every program into out/ and runs all tests under Mono with a virtual display,
# with out/ on LD_LIBRARY_PATH so that the stand-ins for Windows libraries (stubs/native) are found.
set -e
cd "$(dirname "$0")"
dotnet build WellaTia.slnx -c Release
LD_LIBRARY_PATH="$PWD/out" xvfb-run -a -s "-screen 0 1280x1024x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" out/Launcher.Tests.dll -parallel none -xml out/test-results.xml
summary=$(grep -o '<assembly [^>]*>' out/test-results.xml)
echo "$(echo "$summary" | sed 's/.* passed="\([0-9]*\)".*/\1/') passed, $(echo "$summary" | sed 's/.* failed="\([0-9]*\)".*/\1/') failed"

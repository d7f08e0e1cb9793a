#!/bin/sh
# Builds both programs and the tests, then runs the tests under Mono and Xvfb (two screens, for repeat layouts; -noreset, as a reset refuses players that connect while it runs).
set -e
cd "$(dirname "$0")"
dotnet build VelmeVel.slnx -c Release
xvfb-run -a -s "-screen 0 1920x1080x24 -screen 1 1280x720x24 +xinerama -noreset" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/VelmeVel.Tests.dll -noshadow

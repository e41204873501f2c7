#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono, inside a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build Chat.slnx
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x1024x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/ChatTests/bin/Debug/net48/ChatTests.dll "$@"

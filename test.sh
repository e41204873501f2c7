#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono, inside a virtual X display with a
# window manager (a minimised window is only reported as such when one runs).
set -e
cd "$(dirname "$0")"
dotnet build Chat.slnx
export MONO_IOMAP=all
export XUNIT_CONSOLE="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a -s "-screen 0 1280x1024x24" bash -c '
  openbox > /dev/null 2>&1 & wm=$!
  timeout 1200 mono "$XUNIT_CONSOLE" tests/ChatTests/bin/Debug/net48/ChatTests.dll "$@"; rc=$?
  kill $wm
  exit $rc' tests "$@"

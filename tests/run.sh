#!/bin/sh
# Builds the program, its stand-ins and the tests, then runs the tests under mono, with HOME set to
# a fresh folder so that the registry's CurrentUser, ApplicationData and the temporary files are
# the run's own.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/IJMigrationTool.Tests.csproj
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export HOME="$(mktemp -d)" MONO_IOMAP=all
TMPDIR="$HOME" xvfb-run -a mono "$runner" bin/IJMigrationTool.Tests.dll -noshadow "$@"

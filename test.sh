#!/usr/bin/env bash
# Builds the plug-in, the SimHub stand-in and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/BrilaZo.Tests/BrilaZo.Tests.csproj -c Release
export MONO_IOMAP=all
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/BrilaZo.Tests/bin/Release/net48/BrilaZo.Tests.dll | tee /tmp/brilazo-tests.log
# xunit's summary as the plain closing line: "tests: N passed, N failed, N skipped".
awk -F'[:,] *' '/Total: /{for(i=1;i<=NF;i++){if($i~/Total$/)t+=$(i+1);if($i~/Errors$/)e+=$(i+1);if($i~/Failed$/)f+=$(i+1);if($i~/Skipped$/)s+=$(i+1)}}
  END{printf "tests: %d passed, %d failed, %d skipped\n", t-f-e-s, f+e, s}' /tmp/brilazo-tests.log

#!/usr/bin/env bash
# Builds the setup wizard and the uninstaller (net48, through the test project) and runs their tests under Mono; the uninstaller's windows need Xvfb.
set -euo pipefail
cd "$(dirname "$0")/../.."
packages="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-microsoft-csharp4.0-cil
  libmono-system-io-compression4.0-cil libmono-system-xml-linq4.0-cil xvfb xauth"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $packages >/dev/null
fi
dotnet build tests/EvsaFen.Tests/EvsaFen.Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/EvsaFen.Tests/bin/Debug/net48
xvfb-run -a mono "$runner" EvsaFen.Tests.dll

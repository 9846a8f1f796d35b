#!/usr/bin/env bash
# Builds everything and runs all tests under Mono inside a virtual X display.
# Prints "N passed, N failed" as its last line; exits non-zero when a test fails.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build MiteFen.sln -nologo -v q || exit 1
runner=$(ls "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
rm -f bin/TestResults.xml
# The licence and update servers are looked for on this machine (tests that need them start the
# stand-in on a port of their own).
csharp -e 'foreach (var name in new[] { "LicenceServer", "UpdateServer" }) Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Lormevia\Explorer", name, "http://127.0.0.1:9/api/");'
timeout 1800 xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" bin/MiteFen.Tests.dll -noshadow -parallel none -xml bin/TestResults.xml
status=$?
if [ -f bin/TestResults.xml ]; then
  passed=$(grep -o 'passed="[0-9]*"' bin/TestResults.xml | head -1 | grep -o '[0-9]*')
  failed=$(grep -o 'failed="[0-9]*"' bin/TestResults.xml | head -1 | grep -o '[0-9]*')
  total=$(grep -o 'total="[0-9]*"' bin/TestResults.xml | head -1 | grep -o '[0-9]*')
  errors=$(grep -o 'errors="[0-9]*"' bin/TestResults.xml | head -1 | grep -o '[0-9]*')
  [ "${total:-0}" -gt 0 ] || status=1
  echo "${passed:-0} passed, $(( ${failed:-0} + ${errors:-0} )) failed"
else
  echo "0 passed, 1 failed"
  status=1
fi
exit $status

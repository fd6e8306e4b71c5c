#!/usr/bin/env bash
# Starts the stand-ins the tests' App.config points at, builds the program and the tests, runs them under Mono and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
python3 stubs/tally.py 19000 & stubs=$!
python3 stubs/backend.py 19080 & stubs="$stubs $!"
python3 stubs/s3.py 19090 "$(mktemp -d)" & stubs="$stubs $!"
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:19090
trap 'kill $stubs' EXIT
dotnet build tests/Welnovel.Tests -c Debug -nologo -v q
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" tests/Welnovel.Tests/bin/Debug/net48/Welnovel.Tests.dll -xml tests/results.xml
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('tests/results.xml').getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $rc

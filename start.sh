#!/usr/bin/env bash
# Builds the program, starts the Tally (9000), back-end (8080) and S3 (9090) stand-ins, points the
# program's settings at them and opens its main window under Xvfb and Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Welnovel.csproj -nologo -v q
python3 stubs/tally.py 9000 & stubs=$!
python3 stubs/backend.py 8080 & stubs="$stubs $!"
python3 stubs/s3.py 9090 & stubs="$stubs $!"
trap 'kill $stubs' EXIT
sed -i 's|key="ApiBaseUrl" value="[^"]*"|key="ApiBaseUrl" value="http://127.0.0.1:8080/api/"|' bin/Debug/net48/Welnovel.exe.config
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:9090
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono bin/Debug/net48/Welnovel.exe

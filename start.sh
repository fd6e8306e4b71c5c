#!/usr/bin/env bash
# Builds the program and opens its main window under Xvfb and Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Welnovel.csproj -nologo -v q
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono bin/Debug/net48/Welnovel.exe

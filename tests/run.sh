#!/usr/bin/env bash
# The README's test command: every test project in the solution (headless; a virtual display for the window tests).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test Zennevo.sln --no-build -c Debug

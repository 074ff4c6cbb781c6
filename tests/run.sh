#!/usr/bin/env bash
# The README's test command: every test project in the solution (headless; a virtual display for the window tests),
# then the launcher's tests, a net48 program run by Mono (after the game's tests: the uninstall helper waits while a game runs).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all LP_NUM_THREADS=0   # LP_NUM_THREADS: Mesa llvmpipe without worker threads (a game run here could hang on exit in SDL_Quit otherwise)
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test Zennevo.sln --no-build -c Debug
xvfb-run -a -s "-screen 0 1280x800x24" mono tests/LauncherTests/bin/Debug/net48/LauncherTests.exe

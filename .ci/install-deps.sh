#!/usr/bin/env bash
# Debian packages the build, tests and runs need (decision 2 in ../shared/README.md).
set -euo pipefail
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"
PKGS="mono-runtime libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libmono-microsoft-csharp4.0-cil
 libmono-system-net-http4.0-cil libmono-system-io-compression4.0-cil libgdiplus xvfb xauth imagemagick xdotool xdg-utils
 libsdl2-2.0-0 libopenal1 libgl1-mesa-dri libgl1 fonts-dejavu-core"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  $SUDO apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq --no-install-recommends $missing
fi

#!/usr/bin/env bash
# Assembles the release the realm stand-in serves (--release DIR) from this project's own build:
# the launcher as Zennevo.exe and the game's whole output, its apphost under the name the launcher
# starts (ProjectLegacy.Game.exe). VERSION goes into both builds, so a new version is a new release.
# Usage: stubs/Realm/make-release.sh VERSION [DIR]      (DIR defaults to artifacts/release-VERSION)
set -euo pipefail
cd "$(dirname "$0")/../.."
version=${1:?usage: make-release.sh VERSION [DIR]}; out=${2:-artifacts/release-$version}
build=artifacts/build-$version
for project in Zennevo.Launcher/ZennevoLauncher.csproj ProjectLegacy.Game/ProjectLegacyGame.csproj; do
  dotnet build "$project" -v q -nologo -p:Version="$version" -p:IntermediateOutputPath=obj/release/ -p:OutDir="$PWD/$build/"
done
rm -rf "$out" && mkdir -p "$out"
cp -r "$build/." "$out/"
rm -f "$out"/*.pdb "$out"/Zennevo.exe.config
cp "$build/ProjectLegacy.Game" "$out/ProjectLegacy.Game.exe"
echo "Release $version in $out"

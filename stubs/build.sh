#!/usr/bin/env bash
# Builds the setup with what it needs from stubs/: the stand-in launcher zipped into
# src/Embedded/launcher.zip (the embedded payload), the program, and libuser32.so beside the exe.
# Needs mcs (mono-complete), gcc, python3 and the .NET SDK.
set -e
cd "$(dirname "$0")/.."
out=$(mktemp -d)
mcs -nologo -out:"$out/SkyZenrivex.exe" stubs/SkyZenrivex.cs
mkdir -p src/Embedded
rm -f src/Embedded/launcher.zip
python3 -m zipfile -c src/Embedded/launcher.zip "$out/SkyZenrivex.exe"
rm -rf "$out"
dotnet build src -nologo -v q
gcc -shared -fPIC -o src/bin/Debug/net48/libuser32.so stubs/user32.c

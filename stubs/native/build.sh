#!/usr/bin/env bash
# Builds the stand-ins for RenvitraParser.dll and kalman_filter.dll into the folder given ($1).
# On Linux, .NET loads DllImport(@".\Models\Dynamic_Resources\X.dll") only from a file whose name
# is literally that, backslashes included, beside the assembly.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:?usage: build.sh OUTPUT_FOLDER}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/"'.\Models\Dynamic_Resources\RenvitraParser.dll' "$here/RenvitraParser.c"
gcc -shared -fPIC -O2 -o "$out/"'.\Models\Dynamic_Resources\kalman_filter.dll' "$here/kalman_filter.c"

#!/usr/bin/env bash
# Builds the stand-ins: each stubs/native/<lib>/*.c into stubs/out/lib<lib>.so (plus the copies
# listed in stubs/native/<lib>/copies), then the managed stand-in projects under stubs/.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$here/out"
mkdir -p "$out"
for dir in "$here"/native/*/; do
    lib="$(basename "$dir")"
    shopt -s nullglob
    srcs=("$dir"*.c)
    shopt -u nullglob
    [ ${#srcs[@]} -gt 0 ] || continue
    # new files replace the old ones (mv), so a process that has them loaded keeps its copy
    gcc -shared -fPIC -O1 -I"$dir" -o "$out/lib$lib.so.$$" "${srcs[@]}" -ldl -lcrypto
    mv -f "$out/lib$lib.so.$$" "$out/lib$lib.so"
    if [ -f "$dir/copies" ]; then
        while IFS= read -r name || [ -n "$name" ]; do
            name="${name%$'\r'}"
            [ -n "$name" ] || continue
            mkdir -p "$(dirname "$out/$name")"
            cp "$out/lib$lib.so" "$out/$name.$$" && mv -f "$out/$name.$$" "$out/$name"
        done < "$dir/copies"
    fi
done
for proj in "$here"/*/*.csproj; do
    [ -e "$proj" ] || continue
    dotnet build "$proj" -nologo -v q -c Debug
done
echo "stand-ins built in $out"

#!/usr/bin/env bash
# Builds the solution; `./build.sh test` also runs every test assembly under Mono.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mono-complete >/dev/null
fi
# mkfs.vfat makes the FAT images of the guest core's block copy tests.
if ! command -v mkfs.vfat >/dev/null 2>&1; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq dosfstools >/dev/null
fi

dotnet build LayeringAndPortica.sln -nologo -v:q

# The advapi32 stand-in (stubs/native) goes beside upl-support.exe, wherever it was built or copied.
mkdir -p stubs/native/obj
gcc -shared -fPIC -o stubs/native/obj/libadvapi32.so stubs/native/advapi32.c
for exe in */bin/*/*/upl-support.exe tests/*/bin/*/*/upl-support.exe; do
  if [ -f "$exe" ]; then cp stubs/native/obj/libadvapi32.so "$(dirname "$exe")/"; fi
done

[ "${1:-}" = "test" ] || exit 0

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
scratch=$(mktemp -d)
export MONO_REGISTRY_PATH="$scratch/registry" MONO_IOMAP=all
passed=0; failed=0; status=0
for proj in tests/*/*.csproj; do
  name=$(basename "$proj" .csproj)
  dll="$(dirname "$proj")/bin/Debug/net48/$name.dll"
  mono "$runner" "$dll" -noshadow -nologo -xml "$scratch/$name.xml" || status=1
  if [ -f "$scratch/$name.xml" ]; then
    p=$(grep -o 'passed="[0-9]*"' "$scratch/$name.xml" | head -1 | tr -dc 0-9)
    f=$(grep -o 'failed="[0-9]*"' "$scratch/$name.xml" | head -1 | tr -dc 0-9)
    passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
  else
    status=1
  fi
done
rm -rf "$scratch"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$status" -eq 0 ]

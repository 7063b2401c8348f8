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

# The stand-ins for Windows DLLs (stubs/native, one file per DLL) go beside the exes that reach
# them, wherever they were built or copied.
mkdir -p stubs/native/obj
for c in stubs/native/*.c; do
  gcc -shared -fPIC -o "stubs/native/obj/lib$(basename "$c" .c).so" "$c"
done
beside() {
  local exe=$1; shift
  for path in */bin/*/*/"$exe" tests/*/bin/*/*/"$exe"; do
    if [ -f "$path" ]; then for dll in "$@"; do cp "stubs/native/obj/lib$dll.so" "$(dirname "$path")/"; done; fi
  done
}
beside upl-support.exe advapi32
beside ULayer.exe ole32 sysntfy

[ "${1:-}" = "test" ] || exit 0

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
scratch=$(mktemp -d)
export MONO_IOMAP=all
passed=0; failed=0; status=0
for proj in tests/*/*.csproj; do
  name=$(basename "$proj" .csproj)
  dll="$(dirname "$proj")/bin/Debug/net48/$name.dll"
  # Each test assembly has a registry of its own: Mono's cannot delete a tree that another left
  # volatile keys in. Mono looks for the stand-ins of its own Windows calls (ole32) on the
  # library path. A run that hangs (Mono unloading a test domain) fails after 15 minutes.
  MONO_REGISTRY_PATH="$scratch/$name.registry" LD_LIBRARY_PATH="$PWD/$(dirname "$dll")" \
    timeout 900 mono "$runner" "$dll" -noshadow -nologo -xml "$scratch/$name.xml" || status=1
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

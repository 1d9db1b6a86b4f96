#!/usr/bin/env bash
# Stand-in setup: builds the stand-in J2534 04.04 library (j2534stub.c) and registers it as an
# installed PassThru device in Mono's registry (HKLM\SOFTWARE\PassThruSupport.04.04\JallaLixStub),
# so the program's device scan lists it. Mono keeps HKLM in /etc/mono/registry (root needed), or
# in $MONO_REGISTRY_PATH when that is set.
# Usage: stubs/j2534/install.sh [output-dir]     (default: this folder)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(mkdir -p "${1:-$here}" && cd "${1:-$here}" && pwd)"
gcc -shared -fPIC -O2 -o "$out/libj2534stub.so" "$here/j2534stub.c"
csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\PassThruSupport.04.04\\JallaLixStub\")) { k.SetValue(\"Name\", \"J2534 stand-in (K-line ECU)\"); k.SetValue(\"Vendor\", \"JallaLix stand-in\"); k.SetValue(\"FunctionLibrary\", \"$out/libj2534stub.so\"); k.SetValue(\"ISO9141\", 1); k.SetValue(\"ISO14230\", 1); }"
echo "Registered $out/libj2534stub.so"

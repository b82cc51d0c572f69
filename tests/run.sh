#!/usr/bin/env bash
# Builds CLSExport, makes the fixtures from tests/TestLib.idl (a .tlb, a .dll holding it, the .dll
# as an .ocx), runs each job under mono and compares its output and exit code with literal lines.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
out=tests/out
rm -rf $out && mkdir -p $out
x86_64-w64-mingw32-widl -t -o $out/TestLib.tlb tests/TestLib.idl &&
  echo '1 TYPELIB "TestLib.tlb"' > $out/TestLib.rc &&
  (cd $out && x86_64-w64-mingw32-windres --preprocessor=cat TestLib.rc -O coff -o TestLib.o) &&
  x86_64-w64-mingw32-ld --dll -e 0 -o $out/TestLib.dll $out/TestLib.o &&
  cp $out/TestLib.dll $out/TestLib.ocx || exit 1

passed=0 failed=0
# [from=FILE] check NAME EXIT EXPECTED ARGS...: runs CLSExport with ARGS; its screen, then FILE.
check() {
  local name=$1 rc=$2 want=$3 got code
  shift 3
  got=$(mono bin/Release/net48/CLSExport.exe "$@"); code=$?
  [ -n "${from-}" ] && got=$got$(cat "$from")
  if [ "$got" == "$want" ] && [ $code == $rc ]; then
    passed=$((passed + 1))
  else
    failed=$((failed + 1))
    printf 'FAIL: %s (exit %s, expected %s)\n%s\n' "$name" $code $rc "$(diff <(echo "$want") <(echo "$got"))"
  fi
}

usage='CLSExport v1.0
Class Exporter v1.0 (c) Alex Sample

Usage:
CLSExport DllOrOcxToExport {-o:FileToWrite} {-all}

Display or Export classes inside the File.
    -o:FileToWrite
       Specifies the Targetfile, if not used Information is displayed on Screen
    -all
       Displays all Class Found, of not used only COClasses are used'
check "usage, no argument" 0 "$usage"
check "usage, empty first argument" 0 "$usage" "" -all

coclasses='{0badf00d-1234-4cde-8f00-abcdef012345} Circle
{feedbeef-5678-4abc-9def-0123456789ab} Square'
check "coclasses of a .dll" 1 "$coclasses" $out/TestLib.dll

all='{00000000-0000-0000-c000-000000000046} IUnknown (TKIND_INTERFACE)
{a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d} IShape (TKIND_INTERFACE)
{00000000-0000-0000-0000-000000000000} Colour (TKIND_ENUM)
{0badf00d-1234-4cde-8f00-abcdef012345} Circle (TKIND_COCLASS)
{feedbeef-5678-4abc-9def-0123456789ab} Square (TKIND_COCLASS)'
check "-all on a .tlb" 1 "$all" $out/TestLib.tlb -all
check "/ALL and a bare -o: stay on screen" 1 "$all" $out/TestLib.tlb /ALL -o:

from=$out/list.txt check "-o:FILE, the listing in the file alone" 1 "$coclasses" $out/TestLib.ocx -o:$out/list.txt

report='Exeption:

   Object reference not set to an instance of an object

   Source: CLSExport
   Data: System.Collections.ListDictionaryInternal'
check "report for a missing file" 0 "$report" $out/missing.dll
check "report for a file that is no type library" 0 "$report" tests/TestLib.idl

echo "$passed passed, $failed failed"
[ $failed == 0 ]

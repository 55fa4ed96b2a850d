#!/usr/bin/env bash
# Runs bin/find-installed-app.exe under Mono against Uninstall entries written as Mono registry files.
exe=$(cd "$(dirname "$0")/.." && pwd)/bin/find-installed-app.exe
passed=0 failed=0
top=$(mktemp -d) && chmod 755 "$top" && trap 'rm -rf "$top"' EXIT
b64() { printf '%s' "$1" | base64 -w0; }
TOOL=$(b64 '["Tool"]') ANY=$(b64 '[]')
uninstall=.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall

fresh() { # a new empty folder as current folder and home
    cd "$(mktemp -d -p "$top")" && export HOME=$PWD MONO_IOMAP=all
}

entry() { # entry KEY NAME VALUE [NAME VALUE]...: an Uninstall key of the current user
    local dir=$HOME/$uninstall/$1
    mkdir -p "$dir"; shift
    { echo '<values>'
      while [ $# -gt 0 ]; do printf '<value name="%s" type="string">%s</value>\n' "$1" "$2"; shift 2; done
      echo '</values>'; } > "$dir/values.xml"
}

check() { # check CASE EXPECTED_OUTPUT EXPECTED_CODE COMMAND...
    local name=$1 want=$2 code=$3 out rc; shift 3
    out=$("$@"); rc=$?
    if [ "$out" = "$want" ] && [ "$rc" = "$code" ]; then passed=$((passed + 1))
    else failed=$((failed + 1)); echo "FAIL $name: got '$out' ($rc), want '$want' ($code)"; fi
}

fresh; entry tool DisplayName 'Tool 2.1' DisplayIcon '"C:\Apps\tool.exe",0'; touch 'C:\Apps\tool.exe'
check 'found through DisplayIcon' "OK:$(b64 "$(pwd -P)/C:\Apps\tool.exe")" 0 mono "$exe" tool.exe "$TOOL" "$ANY"

fresh; entry tool DisplayName Tool DisplayIcon 'C:\Apps\tool.ico' InstallLocation 'C:\Apps'
mkdir 'C:\Apps'; touch 'C:\Apps/tool.exe'
check 'found through InstallLocation' "OK:$(b64 "$(pwd -P)/C:\Apps/tool.exe")" 0 mono "$exe" tool.exe "$TOOL" "$ANY"

fresh; entry tool DisplayName Tool Publisher 'ACME Inc' DisplayIcon 'C:\tool.exe'; touch 'C:\tool.exe'
check 'publisher in other case' "OK:$(b64 "$(pwd -P)/C:\tool.exe")" 0 mono "$exe" tool.exe "$TOOL" "$(b64 '["acme inc"]')"
check 'unlisted publisher' MISSING 0 mono "$exe" tool.exe "$TOOL" "$(b64 '["Other"]')"

fresh; entry pro DisplayName 'Tool Pro' DisplayIcon 'C:\tool.exe'; touch 'C:\tool.exe'
entry gone DisplayName Tool DisplayIcon 'C:\gone.exe'
check 'name only a prefix' MISSING 0 mono "$exe" tool.exe "$TOOL" "$ANY"
check 'exe of no file' MISSING 0 mono "$exe" gone.exe "$TOOL" "$ANY"

check 'two arguments' '' 2 mono "$exe" tool.exe "$TOOL"
check 'exe name with a slash' '' 2 mono "$exe" a/tool.exe "$TOOL" "$ANY"
check 'argument not base64' ERROR:LOOKUP 4 mono "$exe" tool.exe '%%' "$ANY"

fresh; entry tool DisplayName Tool DisplayIcon 'C:\tool.exe'; touch 'C:\tool.exe'; cp "$exe" .
chmod -R a+rX .; chmod 000 "$uninstall/tool/values.xml"
check 'unreadable entry' ERROR:REGISTRY_ACCESS 3 setpriv --reuid=nobody --regid=nogroup --clear-groups mono ./find-installed-app.exe tool.exe "$TOOL" "$ANY"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]

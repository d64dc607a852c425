#!/bin/bash
# Installs what is missing, builds, sets up what the stand-ins need, then:
#   ./start.sh test                      runs the tests
#   ./start.sh store <Method> [args...]  starts the extension through the store-app stand-in and makes that call
#   ./start.sh alone [args...]           starts the extension alone (a switch or the deep link)
set -e
root=$(cd "$(dirname "$0")" && pwd)
packages="mono-devel mono-csharp-shell libmono-system-windows-forms4.0-cil libmono-system-web4.0-cil libgdiplus xvfb xauth openbox xdotool wmctrl x11-utils"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi >&2
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a -s "-screen 0 1280x800x24" bash "$0" "$@"
fi
wmctrl -m >/dev/null 2>&1 || { openbox >/dev/null 2>&1 & sleep 1; }
export PATH="$root/stubs/bin:$PATH" MONO_IOMAP=all
# A run uses the data folder that WINSTORE_STUB_DATA names, else a copy of stubs/data of its own.
if [ -z "$WINSTORE_STUB_DATA" ]; then
    export WINSTORE_STUB_DATA=$(mktemp -d) && copy=$WINSTORE_STUB_DATA
    cp -r "$root/stubs/data/." "$WINSTORE_STUB_DATA"
fi
trap 'rc=$?; rm -rf "$copy"; kill $(jobs -p) 2>/dev/null || :; exit $rc' EXIT
csharp -e 'Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
    Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Word\InstallRoot").SetValue("Path", "'"$root/stubs/bin"'");' >/dev/null
[ "$1" = test ] || log=$(dotnet build "$root/stubs/StoreApp" -nologo -v q) || { echo "$log" >&2; exit 1; }
bin="$root/stubs/StoreApp/bin/Debug/net48"
case "$1" in
    test) shift; dotnet test "$root/tests" "$@" ;;
    store) shift; mono "$bin/StoreApp.exe" "$@" ;;
    alone) shift; mono "$bin/WinStore.DesktopExtension.exe" "$@" ;;
    *) sed -n 3,5p "$0"; exit 2 ;;
esac

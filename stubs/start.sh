#!/usr/bin/env bash
# Starts CyteTia as its main application does (start.sh Auto|Manual P|S) on this machine: puts the shipped
# settings where Program.IniFile points if they are not there yet, starts the update server's stand-in
# (stubs/server served on 127.0.0.1:8765) if it is not running and STANDIN_SERVER is not "off", and runs the built CyteTia.exe under mono
# on the X display in DISPLAY.
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
settings="${XDG_DATA_HOME:-$HOME/.local/share}/RenvoRia/BizCard/6.0/Setting"
if [ ! -f "$settings/CyteTia.ini" ]; then
    mkdir -p "$settings" && cp "$top/src/CyteTia/Setting/CyteTia.ini" "$settings/"
fi
if [ "$STANDIN_SERVER" != off ] && ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then
    (cd "$here/server" && exec python3 -m http.server --bind 127.0.0.1 8765 >/dev/null 2>&1 &)
    sleep 1
fi
MONO_IOMAP=all FONTCONFIG_FILE="$here/fonts.conf" exec mono "$top/src/CyteTia/bin/Debug/net48/CyteTia.exe" "$@"

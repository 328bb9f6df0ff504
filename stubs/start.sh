#!/usr/bin/env bash
# The start command (README): runs the program under mono with its stand-ins from stubs/.
set -e
cd "$(dirname "$0")/.."
bin=src/bin/Debug/net48
[ -f $bin/ecl4.connect.exe ] || dotnet build src
# A copy of the runtime named after the program, so that Program.IfRunOtherInstance sees a
# running copy by its name.
[ -f $bin/ecl4.connect ] || cp /usr/bin/mono-sgen $bin/ecl4.connect
# The stand-in registry: stubs/browser registered as Chrome under StartMenuInternet. Mono opens
# keys in lower case but lists folder names as they are, hence the link Chrome -> chrome.
clients=stubs/registry/LocalMachine/software/clients/startmenuinternet
mkdir -p $clients/chrome/shell/open/command
ln -sfn chrome $clients/Chrome
echo "<values><value name=\"\" type=\"string\">$PWD/stubs/browser</value></values>" > $clients/chrome/shell/open/command/values.xml
export MONO_REGISTRY_PATH=$PWD/stubs/registry
# Without a display, a virtual one with a tray (trayer) for the icon.
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    if [ ! -e /tmp/.X11-unix/X99 ]; then
        Xvfb :99 -screen 0 1024x768x24 &
        sleep 1
        trayer --edge top --align right --widthtype pixel --width 120 --heighttype pixel --height 24 --transparent false --SetDockType true --SetPartialStrut true &
        sleep 1
    fi
fi
exec $bin/ecl4.connect $bin/ecl4.connect.exe

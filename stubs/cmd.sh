#!/bin/sh
# Stand-in for Windows' cmd.exe (point ComSpec at this file). It understands only the command line
# MainForm.DownloadAndApplyLauncherUpdate gives it:
#   /c ping 127.0.0.1 -n 3 > nul & move /y "<new exe>" "<current exe>" > nul & start "" "<current exe>"
# Mono hands that line over split into arguments (quotes removed, "" kept as an empty argument).
# The three steps are done here: wait about 2 s (nothing is pinged), move the new file over the
# current one, and start the current one again with mono, in the background and in its own session
# so it outlives the launcher that started this script. The environment is inherited.
src= dst= exe=
while [ $# -gt 0 ]; do
    case "$1" in
        move)
            [ "$2" = "/y" ] || [ "$2" = "/Y" ] && shift
            src=$2 dst=$3
            shift $(($# < 3 ? $# : 3)) ;;
        start)
            # The first argument after start is the window title ("").
            exe=$3
            shift $(($# < 3 ? $# : 3)) ;;
        *)
            shift ;;
    esac
done
sleep 2
[ -n "$src" ] && [ -n "$dst" ] && mv -f "$src" "$dst"
[ -n "$exe" ] && setsid mono "$exe" </dev/null &
exit 0

#!/usr/bin/env bash
# Starts the Excel stand-in window on the workbook given (a new book without one), with the add-in
# loaded from bin/MiteFen.dll. Beside it runs the licence and update server stand-in on this
# machine, and the registry settings point the add-in at it.
# Without a display: xvfb-run -a bash start.sh book.xlsx
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all PATH="$here/bin:$PATH"
port=${MITEFEN_SERVER_PORT:-8765}
mono "$here/bin/MiteFenServers.exe" "$port" "${MITEFEN_UPDATE_FILE:-$here/stubs/Servers/update.txt}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
csharp -e "foreach (var name in new[] { \"LicenceServer\", \"UpdateServer\" }) Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\Software\Lormevia\Explorer\", name, \"http://127.0.0.1:$port/api/\");"
mono "$here/bin/Excel.exe" "$@"

#!/usr/bin/env bash
# Starts the Excel stand-in window on the workbook given (a new book without one), with the add-in
# loaded from bin/MiteFen.dll. Without a display: xvfb-run -a bash start.sh book.xlsx
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all PATH="$here/bin:$PATH"
exec mono "$here/bin/Excel.exe" "$@"

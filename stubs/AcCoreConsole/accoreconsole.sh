#!/bin/sh
# Stand-in for the CAD host's script console (accoreconsole.exe), which ThumbRegen runs as
# `accoreconsole /i <drawing> /s <script> /nologo`. Plain: it does not convert; it copies the drawing to the DXF path
# the script's DXFOUT names and writes the sentinel file the script's (open "...") names, as a finished run does.
cp "$2" "$(sed -n 's/.*DXFOUT" "\([^"]*\)".*/\1/p' "$4")"
echo DONE > "$(sed -n 's/.*(open "\([^"]*\)".*/\1/p' "$4")"

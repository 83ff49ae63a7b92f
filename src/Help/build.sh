#!/bin/sh
# Builds the two help files from the pages in de/ and en/ (Debian: fp-utils, chmcmd).
# The .chm files are committed; the program's build copies them to its output folder.
set -e
cd "$(dirname "$0")"
for l in de en; do (cd "$l" && chmcmd --verbosity 0 help.hhp >/dev/null); mv "$l"/*.chm .; done

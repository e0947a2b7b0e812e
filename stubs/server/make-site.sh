#!/bin/sh
# Stands in for the installer's download servers' content: builds the folder that serve.sh serves
# (manifest, sizes, product archives, Android SDK catalogue and archives), with every URL pointing
# at http://127.0.0.1:PORT/. See make_site.py for the layout.
# Usage: make-site.sh OUTDIR PORT
set -e
if [ $# -ne 2 ]; then
	echo "usage: $0 OUTDIR PORT" >&2
	exit 2
fi
exec python3 "$(dirname "$0")/make_site.py" "$1" "$2"

#!/bin/sh
# Stands in for the installer's download servers: serves FOLDER over HTTP on 127.0.0.1:PORT
# (HEAD answers with Content-Length, GET sends the file). Without FOLDER, or with a FOLDER that
# holds no manifest yet, the site is first made by make-site.sh (default folder:
# ${TMPDIR:-/tmp}/mac-installer-site-PORT). Runs in the foreground; stop it with Ctrl-C or
# kill PID.
# Usage: serve.sh PORT [FOLDER]
set -e
if [ $# -lt 1 ] || [ $# -gt 2 ]; then
	echo "usage: $0 PORT [FOLDER]" >&2
	exit 2
fi
here=$(dirname "$0")
port=$1
folder=${2:-${TMPDIR:-/tmp}/mac-installer-site-$port}
if [ ! -f "$folder/Mac/Universal/InstallationManifest.xml" ]; then
	"$here/make-site.sh" "$folder" "$port"
fi
exec python3 "$here/serve.py" "$port" "$folder"

#!/usr/bin/env bash
# Starts the installer the way a user would, on this machine: the macOS programs it runs at fixed
# paths come from stubs/mactools (XI_HOST_TOOLS), which install under XI_HOST_ROOT (default /, as
# on a Mac), and ~/Library resolves under the home folder as on a Mac (XDG_DOCUMENTS_DIR, which
# .NET reads for the Personal folder). Arguments go to the program, e.g. --manifest=URL.
here="$(cd "$(dirname "$0")/.." && pwd)"
export XI_HOST_TOOLS="$here/stubs/mactools"
export XI_HOST_ROOT="${XI_HOST_ROOT:-/}"
export XDG_DOCUMENTS_DIR="${XDG_DOCUMENTS_DIR:-$HOME}"
# A Mac always has /Applications, and the wizard's pages look at it.
mkdir -p "$XI_HOST_ROOT/Applications"
exec dotnet run --project "$here/001_MacInstaller" -- "$@"

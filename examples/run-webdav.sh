#!/usr/bin/env bash
# Starts the Exchange WebDAV stand-in (stubs/WebDAV) for the example host's run folder (default examples/run):
# the public folders are <run>/webdav/public, served at http://127.0.0.1:8086/public/, the WebDAV URL of the
# shipped configuration database. Close standard input (Ctrl-D) to stop it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$root/examples/run}
mkdir -p "$run/webdav/public"
dotnet build -v q "$root/stubs/WebDAV/WebDAVStub.csproj" >/dev/null
exec mono "$root/stubs/WebDAV/bin/Debug/WebDAVStub.exe" "$run/webdav" 8086

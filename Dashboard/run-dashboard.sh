#!/usr/bin/env bash
# Starts the Dashboard once on a data folder (default examples/run, the example host's): it prints what each
# query of the statistics plug-in returns for the duration named (Today, Week or Month; Today by default).
# The folder holds config.db (made from the shipped schema when missing: dledb id 1 names the reporting
# database, registration the serial number), GFIMON/mtastrdbu.log and GFIMON/Popstru.log (UTF-16), and the
# registry: the application key (Path, config\language) and the services
# (registry/LocalMachine/system/currentcontrolset/services/<name>: DisplayName, Status).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN:-$root/examples/run}
bin=$root/Dashboard/bin/Debug
mkdir -p "$run/GFIMON"
dotnet build -v q "$root/Dashboard/Dashboard.csproj" >/dev/null

. "$root/examples/prepare-run.sh"

cd "$run"
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" exec mono "$bin/Dashboard.exe" "$@"

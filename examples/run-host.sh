#!/usr/bin/env bash
# Starts the example host on a data folder (default examples/run), prepared by prepare-run.sh, with the
# ticket database made from its shipped schema. Close standard input (Ctrl-D) to stop it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$root/examples/run}
bin=$root/examples/ServiceHost/bin/Debug
mkdir -p "$run/temp" "$run/data"
dotnet build -v q "$root/examples/ServiceHost/ServiceHost.csproj" >/dev/null

. "$root/examples/prepare-run.sh"
makedb "$run/data/ticketmgr.mdb" "$root/SelraNix.ML.TicketManager/ticketmgr.sql"

cd "$run"
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" exec mono "$bin/ServiceHost.exe"

#!/usr/bin/env bash
# Starts the example host on a fresh data folder (default examples/run): the configuration and ticket databases made
# from the shipped schemas, registrykey.ini and the registry values the components read. Close standard
# input (Ctrl-D) to stop it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$root/examples/run}
mkdir -p "$run" "$run/temp"
dotnet build -v q "$root/examples/ServiceHost/ServiceHost.csproj" >/dev/null

# makedb DB SCHEMA: creates the database from the schema script unless it is there
makedb() { [ -f "$1" ] || python3 -c 'import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())' "$1" "$2"; }
makedb "$run/config.db" "$root/004_SelraNixMLMECS/config.sql"
mkdir -p "$run/data"
makedb "$run/data/ticketmgr.mdb" "$root/005_SelraNixMLTicketManager/ticketmgr.sql"
printf '[registrykey]\nantispamkey=SOFTWARE\\SelraNix\\AntiSpam\n' > "$run/registrykey.ini"
# The dashboard plug-in reads the product key's name beside itself and the application path from it.
printf '[registrykey]\nusekey=SOFTWARE\\SelraNix\\AntiSpam\n' > "$root/examples/ServiceHost/bin/Debug/registrykey.ini"
key="$run/registry/LocalMachine/software/selranix/antispam"
mkdir -p "$key/config"
[ -f "$key/values.xml" ] || printf '<values>\n<value name="Path"\ntype="string">%s</value>\n</values>\n' "$run" > "$key/values.xml"
[ -f "$key/config/values.xml" ] || printf '<values>\n<value name="language"\ntype="string">english</value>\n</values>\n' > "$key/config/values.xml"
engcfg="$run/registry/LocalMachine/software/selranix/antispam/engines/engcfg"
mkdir -p "$engcfg"
[ -f "$engcfg/values.xml" ] || printf '<values>\n<value name="Refresh"\ntype="int">0</value>\n</values>\n' > "$engcfg/values.xml"

cd "$run"
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" exec mono "$root/examples/ServiceHost/bin/Debug/ServiceHost.exe"

#!/usr/bin/env bash
# Sourced by the start scripts with $root (the repository), $run (the data folder) and $bin (the
# program's folder): makes the configuration database from the shipped schema, registrykey.ini
# (antispamkey in the data folder, usekey beside the program) and the registry key
# HKLM\SOFTWARE\SelraNix\AntiSpam (Path, config\language, Engines\ENGCFG\Refresh), which Mono keeps
# under $run/registry.

# makedb DB SCHEMA: creates the database from the schema script unless it is there
makedb() { [ -f "$1" ] || python3 -c 'import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())' "$1" "$2"; }
makedb "$run/config.db" "$root/SelraNix.ML.MECS/config.sql"
printf '[registrykey]\nantispamkey=SOFTWARE\\SelraNix\\AntiSpam\n' > "$run/registrykey.ini"
# The dashboard plug-in reads the product key's name beside itself and the application path from it.
printf '[registrykey]\nusekey=SOFTWARE\\SelraNix\\AntiSpam\n' > "$bin/registrykey.ini"
key="$run/registry/LocalMachine/software/selranix/antispam"
mkdir -p "$key/config" "$key/engines/engcfg"
printf '<values>\n<value name="Path"\ntype="string">%s</value>\n</values>\n' "$run" > "$key/values.xml"
[ -f "$key/config/values.xml" ] || printf '<values>\n<value name="language"\ntype="string">english</value>\n</values>\n' > "$key/config/values.xml"
[ -f "$key/engines/engcfg/values.xml" ] || printf '<values>\n<value name="Refresh"\ntype="int">0</value>\n</values>\n' > "$key/engines/engcfg/values.xml"

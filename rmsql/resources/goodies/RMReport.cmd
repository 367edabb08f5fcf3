#!/bin/sh
# Report tool for this host: RMReport.cmd /path="<folder>" collects the product's settings and log
# files into one report file in that folder (the agent's SQLObject.GenerateRMReport hands it on).
dir=
for a in "$@"; do case "$a" in /path=*) dir=${a#/path=} ;; esac; done
dir=$(printf '%s' "$dir" | tr -d '"' | tr '\\' '/')
[ -n "$dir" ] || { echo "usage: RMReport.cmd /path=\"<folder>\"" >&2; exit 1; }
mkdir -p "$dir" || exit 1
sql=$(cd "$(dirname "$0")/../SQL" && pwd)
out="$dir/RMReport_$(hostname)_$(date +%y%m%d%H%M%S).txt"
{
    echo "Recovery Manager for SQL report: $(hostname), $(date)"
    echo "== Settings =="
    cat "$MONO_REGISTRY_PATH/LocalMachine/software/zentetra/vcdba_sql/values.xml" 2>/dev/null
    for f in "$sql"/Log/*.log; do
        [ -f "$f" ] || continue
        echo "== Log file: $f =="
        cat "$f"
    done
} > "$out"

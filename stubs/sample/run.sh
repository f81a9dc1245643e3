#!/usr/bin/env bash
# Runs the example on a sample folder: run.sh <folder> <job> [terminal]. When the folder isn't
# there yet, it is made first: bo.db and erp.db from the stand-in schemas and the seed rows here,
# and data.xml.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
dir=$(realpath -m "$1")
if [ ! -d "$dir" ]; then
  mkdir -p "$dir"
  cat "$top/stubs/bo.sql" "$here/bo-seed.sql" | sqlite3 "$dir/bo.db"
  cat "$top/stubs/erp.sql" "$top/src/U_SIT_U_SMT.sql" "$here/erp-seed.sql" | sqlite3 "$dir/erp.db"
  cp "$here/data.xml" "$dir/"
  mkdir -p "$dir\\TR0001\\ToPC\\"
fi
cd "$dir"
dotnet run --project "$top/example" -- "$dir" "${@:2}"

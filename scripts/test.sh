#!/usr/bin/env bash
# Builds everything and runs every test (net48 ones under Mono, WinForms ones under Xvfb).
# The last line it prints is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
mkdir -p .tmp
registro=.tmp/test.log
bash scripts/db.sh start >"$registro" 2>&1 || { cat "$registro"; echo "0 passed, 1 failed"; exit 1; }

if ! dotnet build Cfdi.slnx -nologo -clp:ErrorsOnly >"$registro" 2>&1; then
  cat "$registro"
  echo "0 passed, 1 failed"
  exit 1
fi

# One test project at a time: they share the database.
xvfb-run -a dotnet test Cfdi.slnx --no-build -nologo -m:1 2>&1 | tee -a "$registro"
rc=${PIPESTATUS[0]}

read -r pasaron fallaron < <(grep -E '^(Passed|Failed)!' "$registro" \
  | sed -E 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/\2 \1/' \
  | awk '{p += $1; f += $2} END {print p+0, f+0}')
[ "$rc" -ne 0 ] && [ "$fallaron" -eq 0 ] && fallaron=1
echo "$pasaron passed, $fallaron failed"
[ "$rc" -eq 0 ] && [ "$fallaron" -eq 0 ]

#!/usr/bin/env bash
# Stand-in for the ERP's SQL Server (see the README): a throwaway PostgreSQL cluster on
# 127.0.0.1:55432 with its data and socket under .tmp/pg. `start` starts it if needed and
# recreates the database `erp` (user cfdi, password cfdi) fresh from stubs/sqlserver/*.sql, in
# name order, with the test CSD of scripts/csd.sh; `stop` stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
raiz=$PWD
pgbin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)
[ -n "$pgbin" ] || { echo "db.sh: PostgreSQL is not installed (apt-get install postgresql)" >&2; exit 1; }
pg=$raiz/.tmp/pg
puerto=55432

# PostgreSQL refuses to run as root: the cluster then belongs to the postgres user.
como() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
corriendo() { [ -f "$pg/datos/PG_VERSION" ] && como "$pgbin/pg_ctl" -D "$pg/datos" status >/dev/null 2>&1; }

case "${1:-}" in
  stop)
    if corriendo; then como "$pgbin/pg_ctl" -D "$pg/datos" -m fast -w stop >/dev/null; fi
    ;;
  start)
    bash scripts/csd.sh
    if [ ! -f "$pg/datos/PG_VERSION" ]; then
      rm -rf "$pg" && mkdir -p "$pg"
      if [ "$(id -u)" = 0 ]; then
        chown postgres: "$pg"
        runuser -u postgres -- test -w "$pg" \
          || { echo "db.sh: the postgres user cannot reach $pg (a parent folder bars it)" >&2; exit 1; }
      fi
      como "$pgbin/initdb" -D "$pg/datos" -U postgres -E UTF8 --locale=C.UTF-8 \
        --auth-local=trust --auth-host=scram-sha-256 >"$pg/initdb.log"
    fi
    if ! corriendo; then
      como "$pgbin/pg_ctl" -D "$pg/datos" -l "$pg/servidor.log" -w start \
        -o "-p $puerto -k $pg -c listen_addresses=127.0.0.1 -c timezone=America/Mexico_City" >/dev/null \
        || { cat "$pg/servidor.log" >&2; exit 1; }
    fi
    psql() { "$pgbin/psql" -X -q -v ON_ERROR_STOP=1 -h "$pg" -p "$puerto" "$@"; }
    psql -U postgres -d postgres <<'SQL'
SET client_min_messages = warning;
DROP DATABASE IF EXISTS erp WITH (FORCE);
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'cfdi') THEN
    CREATE ROLE cfdi LOGIN PASSWORD 'cfdi';
  END IF;
END $$;
CREATE DATABASE erp OWNER cfdi TEMPLATE template0 ENCODING 'UTF8';
ALTER DATABASE erp SET search_path = dbo, public;
SQL
    for archivo in stubs/sqlserver/*.sql; do
      psql -U cfdi -d erp -f "$archivo" \
        -v cer="$(base64 -w0 .tmp/csd/csd.cer)" -v key="$(base64 -w0 .tmp/csd/csd.key)"
    done
    ;;
  *)
    echo "usage: scripts/db.sh start|stop" >&2
    exit 2
    ;;
esac

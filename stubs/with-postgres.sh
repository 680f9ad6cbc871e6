#!/usr/bin/env bash
# Runs a command with ConnectionStrings__Postgres pointing at a PostgreSQL server. Given that
# variable, it is used as it is; otherwise a local server from Debian's postgresql package is
# started on 127.0.0.1 (data kept in $EVENTTICKETS_PGDATA) for the command and stopped after it.
set -euo pipefail
if [ -n "${ConnectionStrings__Postgres:-}" ]; then exec "$@"; fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
port=${EVENTTICKETS_PGPORT:-55432}
data=${EVENTTICKETS_PGDATA:-${TMPDIR:-/tmp}/eventtickets-pgdata}
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -f "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  if [ "$(id -u)" = 0 ]; then chown postgres "$data"; fi
  as_postgres "$bin/initdb" -D "$data" -U postgres --auth=trust >/dev/null
fi
if ! as_postgres "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-p $port -c listen_addresses=127.0.0.1 -k $data" start >/dev/null
  trap 'as_postgres "$bin/pg_ctl" -D "$data" -m fast stop >/dev/null' EXIT
fi
export ConnectionStrings__Postgres="Host=127.0.0.1;Port=$port;Username=postgres;Database=postgres"
"$@"

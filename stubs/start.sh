#!/usr/bin/env bash
# Part of the stand-in for the ERP's SQL Server (tests and local runs only): starts PostgreSQL with the sample
# "ERP" database, the TDS stand-in (stubs/ErpSqlServer) and the update-server stand-in. Idempotent.
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export ERP_PG_HOST="${ERP_PG_HOST:-127.0.0.1}" ERP_PG_PORT="${ERP_PG_PORT:-5432}" ERP_TDS_PORT="${ERP_TDS_PORT:-14330}"
UPDATE_PORT="${UPDATE_PORT:-8765}"
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DEBIAN_FRONTEND=noninteractive

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
# wait_port PORT SECONDS LOG PID: until PORT accepts a connection; fails with the log if PID dies or time runs out.
wait_port() {
  local i
  for ((i = 0; i < $2 * 2; i++)); do
    listening "$1" && return 0
    kill -0 "$4" 2>/dev/null || break
    sleep 0.5
  done
  echo "start.sh: nothing listens on 127.0.0.1:$1; log $3:" >&2
  cat "$3" >&2 || true
  return 1
}

# --- PostgreSQL ---------------------------------------------------------------------------------------------
if ! compgen -G '/usr/lib/postgresql/*/bin/pg_ctl' >/dev/null; then
  apt-get update -qq
  apt-get install -y -qq postgresql >/dev/null
fi
PGVER="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"
if [ ! -d "/etc/postgresql/$PGVER/main" ]; then
  pg_createcluster "$PGVER" main -p "$ERP_PG_PORT" >/dev/null
fi
CONF="/etc/postgresql/$PGVER/main"
if [ "$(pg_conftool -s "$PGVER" main show port)" != "$ERP_PG_PORT" ]; then
  pg_conftool "$PGVER" main set port "$ERP_PG_PORT"
  pg_ctlcluster "$PGVER" main stop 2>/dev/null || true
fi
if ! grep -Eq '^[[:space:]]*host[[:space:]]+all[[:space:]]+all[[:space:]]+127\.0\.0\.1/32[[:space:]]+(scram-sha-256|md5)' "$CONF/pg_hba.conf"; then
  sed -i '1i host all all 127.0.0.1/32 scram-sha-256' "$CONF/pg_hba.conf"
  pg_ctlcluster "$PGVER" main reload 2>/dev/null || true
fi
pg_ctlcluster "$PGVER" main status >/dev/null 2>&1 || pg_ctlcluster "$PGVER" main start
for ((i = 0; ; i++)); do
  pg_isready -q -h 127.0.0.1 -p "$ERP_PG_PORT" && break
  ((i < 60)) || { echo "start.sh: PostgreSQL is not ready on port $ERP_PG_PORT" >&2; exit 1; }
  sleep 0.5
done

pg() { (cd / && runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -p "$ERP_PG_PORT" "$@"); }
if [ -z "$(pg -d postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'erpadmin'")" ]; then
  pg -d postgres -c "CREATE ROLE erpadmin SUPERUSER LOGIN PASSWORD 'ErpAdmin.2026'"
fi
if [ -z "$(pg -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'ERP'")" ]; then
  pg -d postgres -c "CREATE DATABASE \"ERP\" OWNER erpadmin ENCODING 'UTF8' LOCALE 'C.UTF-8' TEMPLATE template0"
  if ! pg -d ERP -1 -f - <"$HERE/ErpSqlServer/seed.sql"; then
    pg -d postgres -c 'DROP DATABASE "ERP"'
    echo "start.sh: loading seed.sql failed" >&2
    exit 1
  fi
fi

# --- TDS stand-in -------------------------------------------------------------------------------------------
if ! listening "$ERP_TDS_PORT"; then
  LOG=/tmp/erp-sql-server.log
  if ! dotnet build -c Release -nologo -v q "$HERE/ErpSqlServer/ErpSqlServer.csproj" >"$LOG" 2>&1; then
    echo "start.sh: building the ERP SQL Server stand-in failed:" >&2
    cat "$LOG" >&2
    exit 1
  fi
  DLL="$(dotnet msbuild -nologo -getProperty:TargetPath -p:Configuration=Release "$HERE/ErpSqlServer/ErpSqlServer.csproj")"
  setsid nohup dotnet "$DLL" >"$LOG" 2>&1 </dev/null &
  wait_port "$ERP_TDS_PORT" 60 "$LOG" $!
fi

# --- Update-server stand-in ---------------------------------------------------------------------------------
mkdir -p "$HERE/update-server"
if ! listening "$UPDATE_PORT"; then
  LOG=/tmp/erp-update-server.log
  setsid nohup python3 -m http.server "$UPDATE_PORT" --bind 127.0.0.1 --directory "$HERE/update-server" \
    >"$LOG" 2>&1 </dev/null &
  wait_port "$UPDATE_PORT" 15 "$LOG" $!
fi
echo "start.sh: PostgreSQL on $ERP_PG_PORT, ERP SQL Server stand-in on $ERP_TDS_PORT, update server on $UPDATE_PORT"

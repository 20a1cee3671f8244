#!/usr/bin/env bash
# Stand-in for the Oracle servers: starts PostgreSQL on this machine when it is not running, makes
# each Oracle user a role (with the password the code's connection strings carry) and a schema of
# that name in its database, and loads the schemas that ship with the code and the sample data here.
# Run as root; safe to run again (each schema is made anew, so its rows start over).
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
port=${PGPORT:-5432}
export PGOPTIONS="--client-min-messages=warning"

if ! pg_isready -q -h "${PGHOST:-localhost}" -p "$port"; then
  version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
  pg_lsclusters -h | grep -q "^$version main " || pg_createcluster -p "$port" "$version" main >/dev/null
  pg_ctlcluster "$version" main start
  for i in $(seq 30); do pg_isready -q -h "${PGHOST:-localhost}" -p "$port" && break; sleep 1; done
fi

psql_as_postgres() {
  (cd / && runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -q "$@")
}

# load DATABASE ROLE FILE...
load() {
  local db=$1 role=$2
  shift 2
  psql_as_postgres -d postgres <<SQL
do \$\$ begin
  if not exists (select from pg_roles where rolname = '$role') then
    create role "$role" login password '<password>';
  end if;
end \$\$;
SQL
  psql_as_postgres -d postgres -tAc "select 1 from pg_database where datname = '$db'" | grep -q 1 ||
    psql_as_postgres -d postgres -c "create database \"$db\""
  psql_as_postgres -d "$db" -c "drop schema if exists \"$role\" cascade; create schema \"$role\" authorization \"$role\""
  { echo "set role \"$role\"; set search_path to \"$role\";"; cat "$@"; } | psql_as_postgres -d "$db"
}

load orcl cxc "$top/002_GetDataPLC/sql/jlxt.sql" "$top/stubs/db/sample_jlxt.sql"
load TRQSCADA dtjk "$top/002_GetDataPLC/sql/dtjk.sql" "$top/stubs/db/sample_dtjk.sql"
load METERDB jlxt "$top/003_OraDataBase/sql/meterdb.sql" "$top/stubs/db/sample_meterdb.sql"
load orcl cwbase10_9999 "$top/003_OraDataBase/sql/cwbase.sql" "$top/stubs/db/sample_cwbase.sql"
echo "PostgreSQL ready on port $port: orcl (cxc, cwbase10_9999), TRQSCADA (dtjk), METERDB (jlxt)"

#!/usr/bin/env bash
# Server side of the SQL Server stand-in (see OleDbConnection.cs): starts this machine's
# PostgreSQL cluster and prepares what README, example and tests use. Safe to run again.
# Logins: scripter_admin (superuser, the SQL Server sysadmin) and scripter_user (not), each with
# its name as password; the user who runs this script (superuser, for integrated security);
# databases: master, holding is_srvrolemember, and the example's sales, hr.
set -e
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /etc/postgresql | sort -n | tail -n 1)
# The machine may be starting the same cluster itself: a start that loses that race may fail, and a
# cluster that reports running may not yet take connections, so wait until it does.
ready() { for _ in $(seq 30); do pg_isready -q && return; sleep 1; done; return 1; }
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start || true
ready || { pg_ctlcluster "$version" main restart; ready; }

psql() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"; }

psql -v login="$(id -un)" <<'SQL'
DO $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'scripter_admin') THEN
    CREATE ROLE scripter_admin LOGIN SUPERUSER PASSWORD 'scripter_admin';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'scripter_user') THEN
    CREATE ROLE scripter_user LOGIN PASSWORD 'scripter_user';
  END IF;
END
$$;
SELECT format('CREATE ROLE %I LOGIN SUPERUSER', :'login')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'login')
\gexec
SELECT format('CREATE DATABASE %I', name)
FROM unnest(ARRAY['master', 'sales', 'hr']) AS name
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = name)
\gexec
SQL

psql -d master <<'SQL'
-- SQL Server's IS_SRVROLEMEMBER, as TestConnectivity calls it: 1 for sysadmin when the login is
-- a superuser.
CREATE OR REPLACE FUNCTION is_srvrolemember(role text) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN lower(role) = 'sysadmin' AND rolsuper THEN 1 ELSE 0 END
  FROM pg_roles WHERE rolname = current_user
$$;
SQL

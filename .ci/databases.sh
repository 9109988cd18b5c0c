#!/usr/bin/env bash
# Installs (if missing) and starts PostgreSQL and MariaDB on loopback for the tests and tries, as root, without
# systemd. Both get the test user dalvivia / dalvivia and an empty database dalvivia; PostgreSQL also gets the database
# vatech (the Vatech stand-in, stubs/VatechDb/schema.sql, made anew). Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v pg_ctlcluster >/dev/null || ! command -v mysqld_safe >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi

# PostgreSQL: the first cluster (made by the package), listening on localhost only (Debian's default).
read -r ver name _ < <(pg_lsclusters -h | head -1) || true
if [ -z "${ver:-}" ]; then
  ver=$(ls /usr/lib/postgresql | sort -V | tail -1); name=main
  pg_createcluster "$ver" "$name" >/dev/null
fi
pg_ctlcluster "$ver" "$name" status >/dev/null 2>&1 || pg_ctlcluster "$ver" "$name" start
psql_() { (cd /tmp && PGOPTIONS=--client-min-messages=warning su postgres -c "psql -qAt -v ON_ERROR_STOP=1 $*"); }
[ "$(psql_ "-c \"SELECT 1 FROM pg_roles WHERE rolname='dalvivia'\"")" = 1 ] ||
  psql_ "-c \"CREATE ROLE dalvivia LOGIN CREATEDB PASSWORD 'dalvivia'\""
# vatech is made anew on each run, so that its rows fall in the last completed quarter.
psql_ "-c \"DROP DATABASE IF EXISTS vatech WITH (FORCE)\" -c \"CREATE DATABASE vatech OWNER dalvivia\""
# dalvivia: the database a connection without one opens (Npgsql takes the user name), as the network settings' list does.
[ "$(psql_ "-c \"SELECT 1 FROM pg_database WHERE datname='dalvivia'\"")" = 1 ] || psql_ "-c \"CREATE DATABASE dalvivia OWNER dalvivia\""
PGPASSWORD=dalvivia psql -qAt -v ON_ERROR_STOP=1 -h 127.0.0.1 -U dalvivia -d vatech -f stubs/VatechDb/schema.sql

# MariaDB: Debian's config binds 127.0.0.1; the init script starts mysqld_safe.
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || { mkdir -p /run/mysqld && chown mysql: /run/mysqld && (mysqld_safe >/dev/null 2>&1 &); }
  for _ in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE USER IF NOT EXISTS 'dalvivia'@'localhost' IDENTIFIED BY 'dalvivia';
  CREATE USER IF NOT EXISTS 'dalvivia'@'127.0.0.1' IDENTIFIED BY 'dalvivia';
  GRANT ALL ON *.* TO 'dalvivia'@'localhost'; GRANT ALL ON *.* TO 'dalvivia'@'127.0.0.1';
  CREATE DATABASE IF NOT EXISTS dalvivia;"
echo "PostgreSQL $ver/$name and MariaDB running on 127.0.0.1 (user dalvivia, password dalvivia)"

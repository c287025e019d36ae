#!/usr/bin/env bash
# Starts the stand-ins in the background and waits until each port answers:
# - SQL Server's databases: Debian's PostgreSQL with the login role of App.config and the databases
#   edoka_dms and edoka_journale (schema dbo, T-SQL's isnull) from src/Database; an existing database is
#   left as it is, so running this twice does no harm;
# - the stubs project (TDS front end on 127.0.0.1:1433, OnDoc REST API on localhost:44334);
# - the mail server: Debian's python3-aiosmtpd on 127.0.0.1:25, each mail a file in /tmp/ondoc-mail/new.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v pg_ctlcluster >/dev/null || [ ! -e /usr/lib/python3/dist-packages/aiosmtpd ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql python3-aiosmtpd
fi
version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $1"; }
until su postgres -c "pg_isready -q"; do sleep 1; done
[ "$(as_postgres "-c \"select 1 from pg_roles where rolname = 'ondoc'\"")" = 1 ] ||
  as_postgres "-c \"create role ondoc login password 'ondoc'\""
for db in edoka_dms edoka_journale; do
  [ "$(as_postgres "-c \"select 1 from pg_database where datname = '$db'\"")" = 1 ] && continue
  as_postgres "-c \"create database $db owner ondoc\""
  as_postgres "-d $db -c 'set role ondoc' -c 'create schema dbo' -c 'alter database $db set search_path = dbo, public' \
    -c 'set search_path = dbo' \
    -c \"create function dbo.isnull(anyelement, anyelement) returns anyelement language sql immutable as 'select coalesce(\\\$1, \\\$2)'\" \
    -f '$root/src/Database/$db.sql'"
done

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! answers 1433; then
  dotnet build -c Release -v q -o "$root/stubs/bin/out" "$root/stubs/Stubs.csproj" >/dev/null
  setsid nohup dotnet "$root/stubs/bin/out/Stubs.dll" local-api-key \
    "Host=127.0.0.1;Database=edoka_dms;Username=ondoc;Password=ondoc" >/tmp/ondoc-stubs.log 2>&1 &
fi
if ! answers 25; then
  setsid nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox /tmp/ondoc-mail \
    >/tmp/ondoc-mail.log 2>&1 &
fi
for port in 1433 44334 25; do
  for _ in $(seq 60); do answers $port && break; sleep 1; done
  answers $port || { echo "port $port does not answer" >&2; exit 1; }
done

#!/usr/bin/env bash
# Starts PostgreSQL, makes the role and database that TEReportServer's App.config names (loading
# schema.sql the first time), and starts the SQL Server stand-in on 127.0.0.1:14330 in the background.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null
psql_() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
if [ -z "$(psql_ "-c \"select 1 from pg_roles where rolname = 'tereport'\"")" ]; then
  psql_ "-c \"create role tereport login password 'tereport'\""
fi
if [ -z "$(psql_ "-c \"select 1 from pg_database where datname = 'ptp'\"")" ]; then
  psql_ "-c \"create database ptp owner tereport\""
  PGPASSWORD=tereport psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U tereport -d ptp -f "$here/schema.sql"
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; then
  dotnet build -nologo -v q "$here/SqlServer.csproj" >/dev/null
  nohup dotnet "$here/bin/SqlServer.dll" 14330 "Host=127.0.0.1;Port=5432" >/tmp/sqlserver-standin.log 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
fi

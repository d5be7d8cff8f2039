#!/usr/bin/env bash
# Starts the local Parse backend on 127.0.0.1: PostgreSQL from Debian, then parse-server
# (index.js, with config.json) in the background. Returns once /parse/health answers; does nothing when the
# server already runs.
set -euo pipefail
cd "$(dirname "$0")"
health() { curl -sf http://127.0.0.1:1337/parse/health >/dev/null; }
health && exit 0

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main >/dev/null
# A server killed a moment ago can still be an unreaped process that holds its pid file: wait until
# PostgreSQL answers, starting it once that pid is gone.
for _ in $(seq 30); do
	pg_isready -q && break
	pg_ctlcluster "$version" main start || sleep 1
done

# The role and the database are both named "parse", as config.json's databaseURI says.
runuser -u postgres -- psql -qtA -v ON_ERROR_STOP=1 -v name=parse <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'name', :'name')
	WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'name') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'name', :'name')
	WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'name') \gexec
SQL

[ -d node_modules ] || npm ci --no-audit --no-fund >/dev/null
nohup node index.js >parse-server.log 2>&1 &
for _ in $(seq 90); do
	health && exit 0
	sleep 1
done
echo "parse-server did not answer; see stubs/parse-server/parse-server.log" >&2
exit 1

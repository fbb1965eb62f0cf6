#!/bin/sh
# Starts PostgreSQL on localhost (run as root), installing it when missing, and makes the role and
# database that the tests, the example and the shipped RvtConverter.settings use.
set -e
answers() { su postgres -c "psql -qc 'SELECT 1'" >/dev/null 2>&1; }
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
if ! answers; then
  # No server answers: a socket lock file left behind names a dead server's pid, which another
  # process may hold now, and the server would refuse to start.
  rm -f /var/run/postgresql/.s.PGSQL.*.lock
  service postgresql start
fi
until answers; do sleep 1; done
su postgres -c "psql -qc \"DO \\\$\\\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'rvt') THEN
  CREATE ROLE rvt LOGIN PASSWORD 'rvt'; END IF; END \\\$\\\$\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'rvtpublish'\"" | grep -q 1 ||
  su postgres -c "createdb -O rvt rvtpublish"

#!/usr/bin/env bash
# Installs what the tests need (Debian packages), starts MariaDB on 127.0.0.1:3306, builds the stand-ins
# and runs every test. Run from anywhere, as root: bash tests/run.sh
set -eu
cd "$(dirname "$0")/.."

paquets="mono-complete mariadb-server python3-aiosmtpd poppler-utils libgdiplus gcc make libtiff-dev libjpeg-dev"
manquants=""
for p in $paquets; do dpkg -s "$p" >/dev/null 2>&1 || manquants="$manquants $p"; done
if [ -n "$manquants" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $manquants >/dev/null
fi

# MariaDB on 127.0.0.1, root without password (test machine only), base modele_acdpaie
if ! mariadb-admin -uroot ping >/dev/null 2>&1; then
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd --user=mysql --datadir=/var/lib/mysql --bind-address=127.0.0.1 --port=3306 \
    --max-allowed-packet=16M >/tmp/mariadb.log 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -uroot -e "ALTER USER 'root'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('');
  CREATE DATABASE IF NOT EXISTS modele_acdpaie; FLUSH PRIVILEGES;"
# the library's schema (parametre, nomade log tables, AZUUID), created where missing
mariadb -uroot modele_acdpaie < src/SQL/BRIDATO.sql

[ ! -f stubs/Makefile ] || make -s -C stubs

export MONO_IOMAP=all
journal=$(mktemp)
dotnet test BRIDATO.slnx 2>&1 | tee "$journal"
statut=${PIPESTATUS[0]}
grep -aE "^(Passed|Failed)!" "$journal" | sed -E 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/\2 passed, \1 failed/' | tail -n 1
exit "$statut"

#!/bin/bash
# Loads the database the library calls: starts MariaDB if it is not running (no init system
# assumed), recreates database `dbo` from db/schema.sql and db/seed.sql, and (re)creates the
# account of web.config's connection string (webapp / webapp-pass).
# Runs as root (unix-socket root login). Safe to run again: every run loads afresh.
set -euo pipefail

DB_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
	if [ ! -d /var/lib/mysql/mysql ]; then
		mariadb-install-db --user=mysql >/dev/null
	fi
	mkdir -p /run/mysqld
	chown mysql:mysql /run/mysqld
	mysqld_safe --user=mysql </dev/null >/dev/null 2>&1 &

	for _ in $(seq 1 60); do
		mariadb-admin ping --silent >/dev/null 2>&1 && break
		sleep 1
	done
	if ! mariadb-admin ping --silent >/dev/null 2>&1; then
		echo "db/load.sh: MariaDB did not start" >&2
		exit 1
	fi
fi

mariadb <<'SQL'
DROP DATABASE IF EXISTS dbo;
CREATE DATABASE dbo CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;

CREATE USER IF NOT EXISTS 'webapp'@'localhost' IDENTIFIED BY 'webapp-pass';
CREATE USER IF NOT EXISTS 'webapp'@'127.0.0.1' IDENTIFIED BY 'webapp-pass';
CREATE USER IF NOT EXISTS 'webapp'@'%' IDENTIFIED BY 'webapp-pass';
ALTER USER 'webapp'@'localhost' IDENTIFIED BY 'webapp-pass';
ALTER USER 'webapp'@'127.0.0.1' IDENTIFIED BY 'webapp-pass';
ALTER USER 'webapp'@'%' IDENTIFIED BY 'webapp-pass';
GRANT ALL ON dbo.* TO 'webapp'@'localhost';
GRANT ALL ON dbo.* TO 'webapp'@'127.0.0.1';
GRANT ALL ON dbo.* TO 'webapp'@'%';
SQL

mariadb dbo < "$DB_DIR/schema.sql"
mariadb dbo < "$DB_DIR/seed.sql"

echo "db/load.sh: database dbo loaded"

#!/usr/bin/env bash
# Installs MariaDB from Debian's packages and serves the test database on port 3377 (run as root).
set -euo pipefail
if ! command -v mariadbd >/dev/null || ! command -v mysqldump >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client >/dev/null
fi
printf '[mysqld]\nport = 3377\n' > /etc/mysql/mariadb.conf.d/99-outputbooks.cnf
if ! mariadb-admin --host=127.0.0.1 --port=3377 --silent ping >/dev/null 2>&1; then
  service mariadb restart
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS outputbooks;
CREATE USER IF NOT EXISTS 'outputbooks'@'%' IDENTIFIED BY 'outputbooks';
GRANT ALL PRIVILEGES ON outputbooks.* TO 'outputbooks'@'%';
CREATE TABLE IF NOT EXISTS outputbooks.backup_probe (id INT PRIMARY KEY, note VARCHAR(64));
INSERT IGNORE INTO outputbooks.backup_probe VALUES (1, 'backup probe row');
SQL

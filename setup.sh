#!/usr/bin/env bash
# Installs what a fresh machine lacks (Mono, MariaDB, dig, nginx, fastcgi-mono-server4), starts
# MariaDB, creates the control core's database from its schema, and builds every part.
set -euo pipefail
cd "$(dirname "$0")"
need=""
for cmd in mono mysqld dig nginx fastcgi-mono-server4 curl; do command -v "$cmd" >/dev/null || need=1; done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mariadb-server dnsutils nginx-light mono-fastcgi-server4 curl >/dev/null
fi
if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS dns CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'dns'@'localhost' IDENTIFIED BY 'dns';
  CREATE USER IF NOT EXISTS 'dns'@'127.0.0.1' IDENTIFIED BY 'dns';
  GRANT ALL ON dns.* TO 'dns'@'localhost';
  GRANT ALL ON dns.* TO 'dns'@'127.0.0.1';"
mysql dns < ControlCore/schema.sql
dotnet build DNS.slnx -nologo -v q

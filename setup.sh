#!/usr/bin/env bash
# One-time setup: Debian packages, MariaDB started, the chat database and user made, schema loaded.
set -e
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-runtime-serialization-formatters-soap4.0-cil libgdiplus xvfb xauth openbox fonts-wqy-microhei mariadb-server"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
fi
mariadb-admin ping > /dev/null 2>&1 || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS chatdb;
  CREATE USER IF NOT EXISTS 'chat'@'localhost' IDENTIFIED BY 'chat';
  GRANT ALL PRIVILEGES ON chatdb.* TO 'chat'@'localhost';"
mariadb chatdb < ChatClient/chat.sql

#!/usr/bin/env bash
# Kurulum: eksik Debian paketleri, MariaDB (127.0.0.1:3306) ve src/App.config'deki veritabanı kullanıcısı.
set -euo pipefail
packages="mono-devel libgdiplus xvfb xauth mariadb-server mariadb-client xsel xdotool python3"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

if ! mysqladmin ping --silent 2>/dev/null; then
    service mariadb start || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi

# Kullanıcı ve şifre src/App.config'deki bağlantı cümlesinden
conn=$(grep -o 'connectionString="[^"]*"' "$(dirname "$0")/../src/App.config")
user=$(sed -E 's/.*User ID=([^;]*);.*/\1/' <<<"$conn")
pass=$(sed -E 's/.*Password=([^;]*);.*/\1/' <<<"$conn")
db=$(sed -E 's/.*Database=([^;]*);.*/\1/' <<<"$conn")
mysql -uroot <<SQL
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass';
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'127.0.0.1';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'localhost';
FLUSH PRIVILEGES;
SQL

#!/usr/bin/env bash
# Builds the console and runs its tests on Debian: installs what is missing, starts MariaDB
# (in place of MySQL) and Xvfb, creates the test database and account, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=""
[ "$(id -u)" = 0 ] || SUDO=sudo

need=""
command -v mono >/dev/null || need="$need mono-devel"
[ -f /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need="$need libmono-system-windows-forms4.0-cil"
command -v Xvfb >/dev/null || need="$need xvfb"
command -v mariadbd >/dev/null || need="$need mariadb-server"
if [ -n "$need" ]; then
    $SUDO apt-get update
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

# PowerShell 7 runs backup-db.ps1 in the tests, in place of Windows PowerShell.
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
export PWSH="$PWD/.tools/pwsh"

$SUDO /etc/init.d/mariadb start
$SUDO mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS mes_test CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'mes_test'@'localhost' IDENTIFIED BY 'mes test pw';
CREATE USER IF NOT EXISTS 'mes_test'@'127.0.0.1' IDENTIFIED BY 'mes test pw';
GRANT ALL ON mes_test.* TO 'mes_test'@'localhost';
GRANT ALL ON mes_test.* TO 'mes_test'@'127.0.0.1';
CREATE TABLE IF NOT EXISTS mes_test.parts (id INT PRIMARY KEY, name VARCHAR(40));
INSERT IGNORE INTO mes_test.parts VALUES (1, '螺丝'), (2, '垫片');
SQL

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 2
fi

dotnet test tests/MesDbBackup.Tests

#!/usr/bin/env bash
# Installs (when missing) and starts the local services RangeDesk needs, without systemd:
#   MariaDB on 127.0.0.1:3306 (database and user "rangedesk"),
#   SMTP (aiosmtpd) on 127.0.0.1:2525 writing every message into one Maildir,
#   IMAPS (dovecot) on 127.0.0.1:9993 serving that Maildir,
#   the DejaVu fonts for the PDFs and poppler-utils (pdftotext) for the tests.
# Safe to run again: what already runs is left alone. Service data lives in $RANGEDESK_DATA.
set -euo pipefail

DATA=${RANGEDESK_DATA:-/var/lib/rangedesk}
MAILDIR=$DATA/Maildir
MAIL_USER=${RANGEDESK_MAIL_USER:-payments@rangedesk.local}
MAIL_PASSWORD=${RANGEDESK_MAIL_PASSWORD:-rangedesk}

need=()
for pair in mariadbd:mariadb-server dovecot:dovecot-imapd pdftotext:poppler-utils openssl:openssl \
            update-ca-certificates:ca-certificates setpriv:util-linux; do
    command -v "${pair%%:*}" >/dev/null 2>&1 || need+=("${pair#*:}")
done
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || need+=(python3-aiosmtpd)
[[ -f /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ]] || need+=(fonts-dejavu-core)
if ((${#need[@]})); then
    export DEBIAN_FRONTEND=noninteractive
    apt-get -o DPkg::Lock::Timeout=600 update -q
    apt-get -o DPkg::Lock::Timeout=600 install -y -q --no-install-recommends "${need[@]}"
fi

mkdir -p "$DATA"

# ---------- MariaDB ----------
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld /var/log/mysql
    chown mysql:mysql /run/mysqld /var/log/mysql
    [[ -d /var/lib/mysql/mysql ]] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    setsid mariadbd-safe --user=mysql --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 < /dev/null &
    for _ in $(seq 1 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb-admin ping --silent
mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS rangedesk CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'rangedesk'@'localhost' IDENTIFIED BY 'rangedesk';
CREATE USER IF NOT EXISTS 'rangedesk'@'127.0.0.1' IDENTIFIED BY 'rangedesk';
GRANT ALL PRIVILEGES ON `rangedesk%`.* TO 'rangedesk'@'localhost';
GRANT ALL PRIVILEGES ON `rangedesk%`.* TO 'rangedesk'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

# ---------- Mail: one Maildir, SMTP in, IMAPS out ----------
id vmail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin vmail
mkdir -p "$MAILDIR"/{new,cur,tmp}
chown -R vmail:vmail "$MAILDIR"

# A self-signed certificate that is its own root, trusted by the system store.
TLS=$DATA/tls
if [[ ! -f $TLS/localhost.crt ]]; then
    mkdir -p "$TLS"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$TLS/localhost.key" -out "$TLS/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$TLS/localhost.crt" /usr/local/share/ca-certificates/rangedesk-localhost.crt; then
    cp "$TLS/localhost.crt" /usr/local/share/ca-certificates/rangedesk-localhost.crt
    update-ca-certificates >/dev/null
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    setsid setpriv --reuid=vmail --regid=vmail --init-groups \
        /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$MAILDIR" \
        >"$DATA/smtp.log" 2>&1 < /dev/null &
fi

# A second account whose mailbox nobody writes to, for app instances that must not read the real inbox.
mkdir -p "$DATA/IdleMaildir"/{new,cur,tmp} && chown -R vmail:vmail "$DATA/IdleMaildir"
cat > "$DATA/dovecot.passwd" <<EOF
$MAIL_USER:{PLAIN}$MAIL_PASSWORD
idle@rangedesk.local:{PLAIN}$MAIL_PASSWORD::::::userdb_mail=maildir:$DATA/IdleMaildir
EOF
cat > "$DATA/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $DATA/dovecot-run
state_dir = $DATA/dovecot-state
log_path = $DATA/dovecot.log
ssl = required
ssl_cert = <$TLS/localhost.crt
ssl_key = <$TLS/localhost.key
auth_mechanisms = plain login
mail_location = maildir:$MAILDIR
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    address = 127.0.0.1
    port = 9993
    ssl = yes
  }
}
service stats {
  unix_listener stats-reader {
    mode = 0666
  }
  unix_listener stats-writer {
    mode = 0666
  }
}
passdb {
  driver = passwd-file
  args = $DATA/dovecot.passwd
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=$DATA/mailhome
}
EOF
mkdir -p "$DATA/mailhome" && chown vmail:vmail "$DATA/mailhome"
if ! (exec 3<>/dev/tcp/127.0.0.1/9993) 2>/dev/null; then
    dovecot -c "$DATA/dovecot.conf"
fi

for port in 2525 9993; do
    for _ in $(seq 1 30); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.5
    done
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "services: nothing listens on $port" >&2; exit 1; }
done
echo "services: MariaDB :3306, SMTP :2525, IMAPS :9993 (Maildir $MAILDIR)"

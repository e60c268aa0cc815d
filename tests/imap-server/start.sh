#!/usr/bin/env bash
# Starts Debian's dovecot on 127.0.0.1 for tries and tests: port 10143 (plain and STARTTLS) and
# 10993 (SSL/TLS), with a certificate for localhost from a local CA that this script adds to the
# system's trusted certificates. Any user name signs in with the password "secret"; the user
# source@test.local gets a few letters in several folders. Run as root; safe to run again.
set -euo pipefail
DIR=${IMM_DOVECOT_DIR:-/tmp/imm-dovecot}
if ! command -v dovecot >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
fi
[ -f "$DIR/run/master.pid" ] && kill "$(cat "$DIR/run/master.pid")" 2>/dev/null && sleep 1
rm -rf "$DIR" && mkdir -p "$DIR/run" "$DIR/mail" && chown dovecot:dovecot "$DIR/mail"

openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=IMM test CA" -keyout "$DIR/ca.key" -out "$DIR/ca.crt" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$DIR/server.key" -out "$DIR/server.csr" 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$DIR/ext.cnf"
openssl x509 -req -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial -days 30 \
  -extfile "$DIR/ext.cnf" -out "$DIR/server.crt" 2>/dev/null
cp "$DIR/ca.crt" /usr/local/share/ca-certificates/imm-test-ca.crt && update-ca-certificates >/dev/null 2>&1

cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/run
state_dir = $DIR/run
log_path = $DIR/dovecot.log
protocols = imap
first_valid_uid = 1
listen = 127.0.0.1
ssl = yes
ssl_cert = <$DIR/server.crt
ssl_key = <$DIR/server.key
disable_plaintext_auth = no
auth_mechanisms = plain login
passdb {
  driver = static
  args = password=secret
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$DIR/mail/%u
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 10993
    ssl = yes
  }
}
CONF
dovecot -c "$DIR/dovecot.conf"
doveadm -c "$DIR/dovecot.conf" mailbox create -u source@test.local Work

for folder in INBOX Sent Work; do
  for n in 1 2 3; do
    printf 'From: Ann <ann@test.local>\r\nTo: Bob <bob@test.local>\r\nSubject: %s letter %s\r\nDate: Mon, %s Jan 2024 10:00:00 +0000\r\nMessage-ID: <%s-%s@test.local>\r\n\r\nLetter %s in %s.\r\n' \
      "$folder" "$n" "$n" "$folder" "$n" "$n" "$folder" | doveadm -c "$DIR/dovecot.conf" save -u source@test.local -m "$folder"
  done
done
echo "dovecot on 127.0.0.1:10143 and :10993 ($DIR)"

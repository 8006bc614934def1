#!/usr/bin/env bash
# Installs (as root, when missing) and starts local mail servers for the tests and the example:
# Postfix SMTP on 127.0.0.1:2525, Dovecot IMAP on 127.0.0.1:1143 and POP3 on 127.0.0.1:1110.
# Any user@example.test logs in with the password "secret", or with an HS256 JWT signed with
# OAUTH_KEY (XOAUTH2). Run again, it stops the servers, empties every mailbox and starts anew.
set -euo pipefail
RUN=${GALVAZA_MAIL_DIR:-/tmp/galvaza-mail}
OAUTH_KEY=galvaza-test-oauth-key

if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null || [ ! -e /usr/lib/dovecot/lmtp ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q postfix dovecot-imapd dovecot-pop3d dovecot-lmtpd
fi
id vmail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin vmail

[ -f "$RUN/dovecot.conf" ] && dovecot -c "$RUN/dovecot.conf" stop 2>/dev/null || true
[ -f "$RUN/postfix/main.cf" ] && postfix -c "$RUN/postfix" stop 2>/dev/null || true
sleep 1
rm -rf "$RUN"
mkdir -p "$RUN/mail" "$RUN/keys/default/HS256" "$RUN/postfix" "$RUN/postfix-queue"
chmod 755 "$RUN"
chown vmail:vmail "$RUN/mail"
printf '%s' "$OAUTH_KEY" | base64 > "$RUN/keys/default/HS256/default"

cat > "$RUN/oauth2.conf" <<CONF
introspection_mode = local
local_validation_key_dict = fs:posix:prefix=$RUN/keys/
CONF
cat > "$RUN/dovecot.conf" <<CONF
protocols = imap pop3 lmtp
listen = 127.0.0.1
base_dir = $RUN/dovecot
state_dir = $RUN/dovecot-state
log_path = $RUN/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2 oauthbearer
first_valid_uid = $(id -u vmail)
mail_location = maildir:$RUN/mail/%d/%n
passdb {
  driver = static
  args = password=secret
  mechanisms = plain login
}
passdb {
  driver = oauth2
  args = $RUN/oauth2.conf
  mechanisms = xoauth2 oauthbearer
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=$RUN/mail/%d/%n allow_all_users=yes
}
service imap-login {
  inet_listener imap {
    port = 1143
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 1110
  }
}
service lmtp {
  unix_listener $RUN/lmtp {
    mode = 0666
  }
}
service auth {
  unix_listener $RUN/auth {
    mode = 0666
  }
}
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
CONF
dovecot -c "$RUN/dovecot.conf" 2>>"$RUN/dovecot.err"

P="postconf -c $RUN/postfix"
cp /etc/postfix/master.cf "$RUN/postfix/master.cf"
touch "$RUN/postfix/main.cf"
$P -e "queue_directory = $RUN/postfix-queue" "data_directory = $RUN/postfix-data" \
  "maillog_file = $RUN/postfix.log" "maillog_file_prefixes = $RUN" \
  "myhostname = mail.example.test" "mydestination =" "alias_maps =" "alias_database =" \
  "inet_interfaces = 127.0.0.1" "inet_protocols = ipv4" "compatibility_level = 3.6" \
  "smtpd_sasl_auth_enable = yes" "smtpd_sasl_type = dovecot" "smtpd_sasl_path = $RUN/auth" \
  "smtpd_relay_restrictions = permit_sasl_authenticated, reject" \
  "virtual_mailbox_domains = example.test" "virtual_mailbox_maps = static:OK" \
  "virtual_transport = lmtp:unix:$RUN/lmtp"
$P -MX smtp/inet
$P -M "2525/inet=2525 inet n - n - - smtpd"
$P -F '*/*/chroot=n'
postfix -c "$RUN/postfix" start
for port in 2525 1143 1110; do
  timeout 20 bash -c "until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done"
done
echo "mail servers: SMTP 127.0.0.1:2525, IMAP 127.0.0.1:1143, POP3 127.0.0.1:1110"

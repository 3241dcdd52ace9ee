#!/usr/bin/env bash
# Local mail servers for the email connector tests (dovecot IMAP/POP3 + postfix SMTP, 127.0.0.1 only).
# Needs: apt-get install -y dovecot-imapd dovecot-pop3d postfix openssl ca-certificates
# Mailbox: alice@dalsavik.test / secret. Ports: IMAP 143/993, POP3 110/995, SMTP 25 (plain), 587 (STARTTLS).
# A self-signed certificate is trusted so the provider presets (implicit TLS 993, STARTTLS 587) validate "localhost".
set -euo pipefail
D=/etc/dalsavik-mail
mkdir -p $D /var/mail/vhosts/dalsavik.test
if [ ! -f $D/server.crt ]; then
  # One self-signed server certificate, trusted as its own root (a root is not revocation-checked).
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" -keyout $D/server.key -out $D/server.crt \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -addext extendedKeyUsage=serverAuth 2>/dev/null
  cp $D/server.crt /usr/local/share/ca-certificates/dalsavik-test-mail.crt && update-ca-certificates >/dev/null
fi
id vmail >/dev/null 2>&1 || useradd -r -u 5000 -U -d /var/mail/vhosts -s /usr/sbin/nologin vmail
chown -R vmail:vmail /var/mail/vhosts
echo "alice@dalsavik.test:{PLAIN}secret:5000:5000::/var/mail/vhosts/dalsavik.test/alice" > $D/users
cat > $D/dovecot.conf <<CONF
protocols = imap pop3
listen = 127.0.0.1
base_dir = /run/dalsavik-dovecot
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
mail_location = maildir:/var/mail/vhosts/%d/%n
first_valid_uid = 5000
ssl = yes
ssl_cert = <$D/server.crt
ssl_key = <$D/server.key
passdb {
  driver = passwd-file
  args = scheme=PLAIN $D/users
}
userdb {
  driver = passwd-file
  args = $D/users
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
log_path = /var/log/dalsavik-dovecot.log
CONF
doveadm -c $D/dovecot.conf stop 2>/dev/null || true
dovecot -c $D/dovecot.conf </dev/null >/dev/null 2>&1
echo "dalsavik.test OK" > $D/vdomains
echo "alice@dalsavik.test dalsavik.test/alice/" > $D/vmailbox
postmap $D/vmailbox
postconf -e "myhostname=localhost" "mydestination=localhost" "inet_interfaces=loopback-only" "inet_protocols=ipv4" \
  "virtual_mailbox_domains=$D/vdomains" "virtual_mailbox_base=/var/mail/vhosts" "virtual_mailbox_maps=hash:$D/vmailbox" \
  "virtual_uid_maps=static:5000" "virtual_gid_maps=static:5000" "smtpd_sasl_type=dovecot" "smtpd_sasl_path=private/auth" \
  "smtpd_sasl_auth_enable=yes" "smtpd_tls_cert_file=$D/server.crt" "smtpd_tls_key_file=$D/server.key" \
  "smtpd_tls_security_level=may" "smtpd_tls_auth_only=no" "maillog_file=/var/log/postfix.log" \
  "smtpd_relay_restrictions=permit_mynetworks,permit_sasl_authenticated,reject_unauth_destination"
postconf -M submission/inet="submission inet n - y - - smtpd"
postconf -P "submission/inet/smtpd_tls_security_level=encrypt"
{ postfix status && postfix reload || postfix start; } </dev/null >/dev/null 2>&1

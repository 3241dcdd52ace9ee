#!/usr/bin/env bash
# A private slapd (Debian: apt-get install -y slapd ldap-utils) with stubs/ActiveDirectoryLdap/ad-lite.schema,
# standing in for an AD domain controller: ldap://127.0.0.1:3389 and ldaps://127.0.0.1:3636,
# suffix DC=corp,DC=local, bind CN=svc-dalsavik,DC=corp,DC=local / Passw0rd!.
# LDAPS uses the localhost certificate made by mail-setup.sh (run that first).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd); root=$(cd "$here/../../../.." && pwd)
D=/etc/dalsavik-ad; DB=/var/lib/dalsavik-ad
[ -f $D/slapd.pid ] && kill "$(cat $D/slapd.pid)" 2>/dev/null && sleep 1 || true
rm -rf $DB; mkdir -p $D $DB
cp "$root/stubs/ActiveDirectoryLdap/ad-lite.schema" $D/
cat > $D/slapd.conf <<CONF
include $D/ad-lite.schema
pidfile $D/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
TLSCertificateFile /etc/dalsavik-mail/server.crt
TLSCertificateKeyFile /etc/dalsavik-mail/server.key
database mdb
suffix "DC=corp,DC=local"
rootdn "CN=svc-dalsavik,DC=corp,DC=local"
rootpw Passw0rd!
directory $DB
index objectClass eq
CONF
slapadd -f $D/slapd.conf <<LDIF
dn: DC=corp,DC=local
objectClass: domainDNS
dc: corp

dn: OU=Users,DC=corp,DC=local
objectClass: organizationalUnit
ou: Users

dn: OU=Leavers,DC=corp,DC=local
objectClass: organizationalUnit
ou: Leavers

dn: CN=Jo Smith,OU=Users,DC=corp,DC=local
objectClass: user
cn: Jo Smith
sAMAccountName: jsmith
userPrincipalName: jsmith@corp.local
mail: jo.smith@corp.local
displayName: Jo Smith
objectCategory: person
userAccountControl: 512
userPassword: JoPass1!

dn: CN=Helpdesk,OU=Users,DC=corp,DC=local
objectClass: group
cn: Helpdesk
groupType: -2147483646
objectCategory: group
LDIF
slapd -f $D/slapd.conf -h "ldap://127.0.0.1:3389/ ldaps://127.0.0.1:3636/" </dev/null >/dev/null 2>&1

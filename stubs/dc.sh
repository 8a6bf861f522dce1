#!/usr/bin/env bash
# Stand-in for Active Directory, which can't be had here: Debian's Samba AD DC, provisioned afresh as
# the throwaway domain EXAMPLE.TEST on loopback and seeded from seed.ldif. It runs the command that it
# is given with LDAP_SERVER, LDAP_USER and LDAP_PASSWORD set, then stops samba and passes on its exit code.
# Usage: bash stubs/dc.sh COMMAND [ARGS...]
set -e
dpkg -s samba-ad-dc samba-ad-provision ldap-utils >/dev/null 2>&1 || {
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y samba-ad-dc samba-ad-provision ldap-utils
}
dir=$(mktemp -d)
export LDAP_SERVER=localhost LDAP_USER=Administrator@example.test LDAP_PASSWORD=Throwaway-Passw0rd
samba-tool domain provision --targetdir="$dir" --realm=EXAMPLE.TEST --domain=EXAMPLE --server-role=dc \
    --dns-backend=NONE --adminpass="$LDAP_PASSWORD" --option="interfaces=lo" --option="bind interfaces only=yes" >"$dir/provision.log" 2>&1 || { cat "$dir/provision.log"; exit 1; }
samba -s "$dir/etc/smb.conf" -F --no-process-group --option="server services=ldap" \
    --option="ldap server require strong auth=no" >"$dir/samba.log" 2>&1 &
pid=$!
trap 'kill $pid; wait $pid; sleep 1; rm -rf "$dir"' EXIT
ldap() { "$@" -x -H "ldap://$LDAP_SERVER" -D "$LDAP_USER" -w "$LDAP_PASSWORD"; }
for i in $(seq 60); do ldap ldapsearch -b "" -s base >/dev/null 2>&1 && break; sleep 1; done
ldap ldapadd -f "$(dirname "$0")/seed.ldif" >/dev/null
set +e
"$@"

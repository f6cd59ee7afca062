#!/usr/bin/env bash
# Starts the Active Directory stand-in on 127.0.0.1:$LDAP_PORT (default 3389): slapd on LDAP_PORT+1 with the sample
# accounts (or on $SLAPD_PORT), and bindproxy.py on LDAP_PORT, which lets a bare account name bind as AD allows. Files under run/ldap-<port>/.
# Stops both on Ctrl-C or SIGTERM.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
LDAP_PORT=${LDAP_PORT:-${1:-3389}}
SLAPD_PORT=${SLAPD_PORT:-$((LDAP_PORT + 1))}
run="$here/../../run/ldap-$LDAP_PORT"
rm -rf "$run" && mkdir -p "$run/data"
sed -e "/NAME 'sAMAccountName'/a\\	EQUALITY caseIgnoreMatch" -e "/NAME 'userPrincipalName'/a\\	EQUALITY caseIgnoreMatch" \
    -e "/NAME 'userAccountControl'/a\\	EQUALITY integerMatch" /etc/ldap/schema/msuser.schema > "$run/msuser.schema"
sed -e "s#@RUN@#$run#g" -e "s#@HERE@#$here#g" "$here/slapd.conf" > "$run/slapd.conf"
slapadd -f "$run/slapd.conf" -l "$here/accounts.ldif" >/dev/null
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; [ -f "$run/slapd.pid" ] && kill "$(cat "$run/slapd.pid")" 2>/dev/null || true; }
trap 'stop; exit 0' INT TERM
trap stop EXIT
slapd -f "$run/slapd.conf" -h "ldap://127.0.0.1:$SLAPD_PORT/"
python3 "$here/bindproxy.py" "$LDAP_PORT" "$SLAPD_PORT" "dc=jalnorel,dc=local" &
pids+=($!)
echo "Directory stand-in: ldap://127.0.0.1:$LDAP_PORT (service account cn=admin,dc=jalnorel,dc=local / Directory.1)"
wait

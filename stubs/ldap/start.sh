#!/bin/bash
# Stand-in for Active Directory (see slapd.conf): loads computers.ldif, plus this machine's own host
# name, into a new ldif database and starts Debian's slapd with it on ldap://127.0.0.1:389/.
# Usage (as root): start.sh        Stop it: start.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
rundir=${LDAP_STANDIN_DIR:-/tmp/ups-ldap}

if [ -f "$rundir/slapd.pid" ]; then
    kill "$(cat "$rundir/slapd.pid")" 2>/dev/null || true
    while [ -f "$rundir/slapd.pid" ] && kill -0 "$(cat "$rundir/slapd.pid")" 2>/dev/null; do sleep 0.2; done
fi
[ "$1" = stop ] && exit 0

# the slapd package's own server, if its install started one, holds port 389
service slapd stop >/dev/null 2>&1 || true

rm -rf "$rundir"
mkdir -p "$rundir/data"
sed "s#@RUNDIR@#$rundir#g" "$here/slapd.conf" > "$rundir/slapd.conf"
{
    cat "$here/computers.ldif"
    printf '\ndn: cn=%s,cn=Computers\nobjectClass: computer\ncn: %s\n' "$(hostname)" "$(hostname)"
} | slapadd -f "$rundir/slapd.conf" -b "cn=Computers" -q
slapd -f "$rundir/slapd.conf" -h "ldap://127.0.0.1:389/"
for i in $(seq 50); do
    ldapsearch -x -H ldap://127.0.0.1:389/ -b "" -s base >/dev/null 2>&1 && exit 0
    sleep 0.2
done
echo "slapd did not start" >&2
exit 1

#!/bin/sh
# Starts or stops a private OpenLDAP slapd standing in for Active Directory with Exchange: the schema ad-exchange.schema
# and the directory sample.ldif beside this script, served on 127.0.0.1 only. Needs Debian's slapd and ldap-utils.
#   start-slapd.sh [DIR [PORT]]  start on 127.0.0.1:PORT (default 3389), config, database and pid file in DIR
#                                (default /tmp/exchange-migrator/ldap); the sample is loaded anew; returns once it answers
#   start-slapd.sh stop [DIR]    stop the instance whose pid file is in DIR
# Bind as cn=admin,dc=example,dc=com with the password secret; anonymous users may only bind.
set -e
PATH=$PATH:/usr/sbin # slapd and slapadd
HERE=$(cd "$(dirname "$0")" && pwd)
stop()
{
	[ -f "$1/slapd.pid" ] || return 0
	PID=$(cat "$1/slapd.pid")
	kill "$PID" 2>/dev/null || true
	for i in $(seq 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
	rm -f "$1/slapd.pid"
}
if [ "$1" = stop ]; then
	stop "${2:-/tmp/exchange-migrator/ldap}"
	exit 0
fi
DIR=${1:-/tmp/exchange-migrator/ldap}
PORT=${2:-3389}
stop "$DIR"
rm -rf "$DIR/db"
mkdir -p "$DIR/db"
cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $HERE/ad-exchange.schema
pidfile $DIR/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "DC=example,DC=com"
rootdn "cn=admin,dc=example,dc=com"
rootpw secret
directory $DIR/db
access to * by users read by anonymous auth
CONF
slapadd -q -f "$DIR/slapd.conf" -l "$HERE/sample.ldif"
slapd -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/"
for i in $(seq 100); do
	if ldapsearch -x -LLL -H "ldap://127.0.0.1:$PORT/" -D cn=admin,dc=example,dc=com -w secret -b DC=example,DC=com -s base dn >/dev/null 2>&1; then
		echo "slapd answers on ldap://127.0.0.1:$PORT/ (pid $(cat "$DIR/slapd.pid"))"
		exit 0
	fi
	sleep 0.1
done
echo "slapd did not answer on 127.0.0.1:$PORT" >&2
exit 1

#!/bin/sh
# Starts and stops the two stand-in server instances of a ZaltaVex-to-ZaltaVex run: the source (sample
# stubs/StandInServer/Sample/zaltavex-source, also the Kerio IMAP port) and the target (Sample/zaltavex-target),
# on 127.0.0.1 with the ports of ExchangeMigratorConsole/settings.example.xml. Builds nothing: expects
# stubs/StandInServer/bin/Debug/net48/StandInServer.exe (dotnet build) and mono.
#   sh stubs/run-standins.sh start [WORKDIR]   fresh copies in WORKDIR/zaltavex-source and WORKDIR/zaltavex-target
#   sh stubs/run-standins.sh stop [WORKDIR]    (WORKDIR default /tmp/exchange-migrator)
# The source instance also serves the Kerio sample (Sample/kerio-source). It also copies the EWS sample to WORKDIR/exchange, starts slapd with the LDAP sample on 3389 (stubs/ldap) and, when
# STANDIN_TLS_PFX is set (. stubs/StandInServer/tls-setup.sh), the Office 365 instance on HTTPS 10443.
set -e
here=$(cd "$(dirname "$0")" && pwd)
work=${2:-/tmp/exchange-migrator}
exe=$here/StandInServer/bin/Debug/net48/StandInServer.exe
settings=$here/../ExchangeMigratorConsole/settings.example.xml

port() { sed -n "s:.*<$1>\([0-9]*\)</$1>.*:\1:p" "$settings"; }

stop_one() {
    pidfile=$work/$1.pid
    [ -f "$pidfile" ] || return 0
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    i=0
    while kill -0 "$pid" 2>/dev/null && [ $i -lt 50 ]; do sleep 0.1; i=$((i + 1)); done
    rm -f "$pidfile"
}

start_one() { # name zaltavex-imap kerio-imap http
    dir=$work/$1
    rm -rf "$dir"
    cp -R "$here/StandInServer/Sample/$1" "$dir"
    [ "$1" != zaltavex-source ] || cp -R "$here/StandInServer/Sample/kerio-source/kerio" "$dir/"
    # server.txt names the server's paths; @DIR@ stands for this instance's data folder
    sed -i "s|@DIR@|$dir|g" "$dir/zaltavex-server/server.txt"
    mkdir -p "$dir/zaltavex-server/config" "$dir/zaltavex-server/mail" "$dir/zaltavex-server/backup" "$dir/zaltavex-server/archive"
    nohup mono "$exe" --data "$dir" --zaltavex-imap "$2" --kerio-imap "$3" --http "$4" --verbose </dev/null >"$work/$1.log" 2>&1 &
    echo $! >"$work/$1.pid"
    # the server prints its http line once all three ports listen
    i=0
    until grep -q '^http 127.0.0.1:' "$work/$1.log" 2>/dev/null; do
        if ! kill -0 "$(cat "$work/$1.pid")" 2>/dev/null || [ $i -ge 300 ]; then
            echo "$1 did not start, see $work/$1.log:" >&2
            cat "$work/$1.log" >&2
            exit 1
        fi
        sleep 0.1
        i=$((i + 1))
    done
    echo "$1: data $dir, zaltavex-imap $2, kerio-imap $3, http $4, log $work/$1.log"
}

start_office365() { # Office 365: sign-in and Graph on HTTPS 10443, EWS mailboxes in office365/ews (no credentials.txt: the app token is taken)
    dir=$work/office365
    rm -rf "$dir"; mkdir -p "$dir/graph"
    cp "$here/StandInServer/Http/graph-directory.sample.json" "$dir/graph/directory.json"
    cp -R "$here/Microsoft.Exchange.WebServices/Sample" "$dir/ews"; rm -f "$dir/ews/credentials.txt"
    nohup mono "$exe" --data "$dir" --https 10443 --cert "$STANDIN_TLS_PFX" --verbose </dev/null >"$work/office365.log" 2>&1 &
    echo $! >"$work/office365.pid"
    i=0; until grep -q '^https 127.0.0.1:' "$work/office365.log" 2>/dev/null; do [ $i -ge 300 ] && { cat "$work/office365.log" >&2; exit 1; }; sleep 0.1; i=$((i + 1)); done
    echo "office365: data $dir, https 10443, log $work/office365.log"
}

case $1 in
    start)
        [ -f "$exe" ] || { echo "missing $exe: run dotnet build first" >&2; exit 1; }
        mkdir -p "$work"
        work=$(cd "$work" && pwd)
        stop_one zaltavex-source
        stop_one zaltavex-target
        stop_one office365
        start_one zaltavex-source "$(port ZaltavexSourceImapPort)" "$(port KerioImapPort)" "$(port ZaltavexSourceHttpPort)"
        start_one zaltavex-target "$(port ZaltavexServerImapPort)" 0 "$(port ZaltavexServerHttpPort)"
        # Exchange: the EWS sample as the mailbox folder ExchangeServerUrl names, and the directory in slapd
        rm -rf "$work/Journal" "$work/exchange"; cp -R "$here/Microsoft.Exchange.WebServices/Sample" "$work/exchange"
        sh "$here/ldap/start-slapd.sh" "$work/ldap" 3389
        [ -z "${STANDIN_TLS_PFX:-}" ] || start_office365
        ;;
    stop)
        stop_one zaltavex-source
        stop_one zaltavex-target
        stop_one office365
        sh "$here/ldap/start-slapd.sh" stop "$work/ldap"
        ;;
    *)
        echo "usage: sh $0 start|stop [WORKDIR]" >&2
        exit 2
        ;;
esac

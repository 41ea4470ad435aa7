#!/bin/sh
# Starts and stops the two stand-in server instances of a ZaltaVex-to-ZaltaVex run: the source (sample
# stubs/StandInServer/Sample/zaltavex-source, also the Kerio IMAP port) and the target (Sample/zaltavex-target),
# on 127.0.0.1 with the ports of 001_ExchangeMigratorConsole/settings.example.xml. Builds nothing: expects
# stubs/StandInServer/bin/Debug/net48/StandInServer.exe (dotnet build) and mono.
#   sh stubs/run-standins.sh start [WORKDIR]   fresh copies in WORKDIR/zaltavex-source and WORKDIR/zaltavex-target
#   sh stubs/run-standins.sh stop [WORKDIR]    (WORKDIR default /tmp/exchange-migrator)
set -e
here=$(cd "$(dirname "$0")" && pwd)
work=${2:-/tmp/exchange-migrator}
exe=$here/StandInServer/bin/Debug/net48/StandInServer.exe
settings=$here/../001_ExchangeMigratorConsole/settings.example.xml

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

case $1 in
    start)
        [ -f "$exe" ] || { echo "missing $exe: run dotnet build first" >&2; exit 1; }
        mkdir -p "$work"
        work=$(cd "$work" && pwd)
        stop_one zaltavex-source
        stop_one zaltavex-target
        start_one zaltavex-source "$(port ZaltavexSourceImapPort)" "$(port KerioImapPort)" "$(port ZaltavexSourceHttpPort)"
        start_one zaltavex-target "$(port ZaltavexServerImapPort)" 0 "$(port ZaltavexServerHttpPort)"
        ;;
    stop)
        stop_one zaltavex-source
        stop_one zaltavex-target
        ;;
    *)
        echo "usage: sh $0 start|stop [WORKDIR]" >&2
        exit 2
        ;;
esac

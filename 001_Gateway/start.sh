#!/usr/bin/env bash
# Starts the Gateway on 127.0.0.1: PostgreSQL (Debian's cluster), the database and its schema, then
# fastcgi-mono-server4 behind nginx. Build first (dotnet build Maw.sln).
#   bash 001_Gateway/start.sh [--port 8080] [--database maw] [--fcgi-port <port+1000>]   start; prints the URL
#   bash 001_Gateway/start.sh stop [--port 8080]                   stop
# Run as root on a bare machine (it starts the PostgreSQL cluster); the run folder is /tmp/maw-gateway-<port>.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
action=start; port=8080; database=maw; fcgi_port=
while [ $# -gt 0 ]; do
  case "$1" in
    stop) action=stop ;;
    --port) port=$2; shift ;;
    --database) database=$2; shift ;;
    --fcgi-port) fcgi_port=$2; shift ;;
    *) echo "unknown argument $1" >&2; exit 2 ;;
  esac
  shift
done
run=/tmp/maw-gateway-$port

if [ "$action" = stop ]; then
  [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
  [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
  rm -f "$run/nginx.pid" "$run/fastcgi.pid"
  exit 0
fi

# PostgreSQL, the role and database, the schema.
cluster=$(pg_lsclusters -h | awk 'NR==1 { print $1 " " $2 }')
if ! pg_lsclusters -h | awk 'NR==1 { exit $4 == "online" ? 0 : 1 }'; then pg_ctlcluster $cluster start; fi
psql_admin() { (cd /tmp && runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"); }
psql_admin -tc "SELECT 1 FROM pg_roles WHERE rolname = 'maw'" | grep -q 1 || psql_admin -c "CREATE ROLE maw LOGIN PASSWORD 'maw'"
psql_admin -tc "SELECT 1 FROM pg_database WHERE datname = '$database'" | grep -q 1 || psql_admin -c "CREATE DATABASE \"$database\" OWNER maw"
PGPASSWORD=maw PGOPTIONS="--client-min-messages=warning" psql -h 127.0.0.1 -U maw -d "$database" -v ON_ERROR_STOP=1 -q -f "$here/database/schema.sql"

# The run folder: the web root's files, Web.config pointed at the database, and the nginx config.
mkdir -p "$run/root" "$run/tmp"
for item in bin Views Global.asax; do ln -sfn "$here/src/$item" "$run/root/$item"; done
sed "s|Database=maw;|Database=$database;|" "$here/src/Web.config" > "$run/root/Web.config"
fcgi_port=${fcgi_port:-$((port + 1000))}
sed -e "s|@RUN@|$run|g" -e "s|@ROOT@|$run/root|g" -e "s|@PORT@|$port|g" -e "s|@FCGI_PORT@|$fcgi_port|g" \
  "$here/nginx/gateway.conf" > "$run/nginx.conf"

nohup fastcgi-mono-server4 /applications=/:"$run/root" /socket=tcp:127.0.0.1:$fcgi_port > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -p "$run" -e "$run/nginx-error.log"
echo "Gateway at http://127.0.0.1:$port/ (logs in $run)"

#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:PORT/ (the argument, else $PORT, else 8080):
# Mono's FastCGI server on PORT+1 runs it, behind nginx. The SQLite files of the SQL Server
# stand-in are made from db/ where they are missing. Stops on Ctrl-C or SIGTERM.
set -euo pipefail
port=${1:-${PORT:-8080}}
fastcgi_port=$((port + 1))
top=$(cd "$(dirname "$0")" && pwd)
site=$top/src/PeldeTra/SupportService
run=$top/.run/$port

dotnet build "$site/PeldeTra.SupportService.csproj" -nologo -v quiet
mkdir -p "$site/App_Data" "$run"
for db in RETAIL RETAIL.SyncSales INFO1000; do
  [ -f "$site/App_Data/$db.db" ] || sqlite3 "$site/App_Data/$db.db" < "$top/db/$db.sql" > /dev/null
done
sed -e "s|@PORT@|$port|g; s|@FASTCGI_PORT@|$fastcgi_port|g; s|@SITE@|$site|g; s|@RUN@|$run|g" \
  "$top/host/nginx.conf" > "$run/nginx.conf"

trap 'kill $(jobs -p) 2> /dev/null' EXIT
trap 'exit 143' TERM INT
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi_port &
nginx -c "$run/nginx.conf" &
echo "Serving http://127.0.0.1:$port/SManager.asmx and http://127.0.0.1:$port/DAServer_DataSync.asmx"
wait -n

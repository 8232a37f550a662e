#!/usr/bin/env bash
# Starts the example site on 127.0.0.1: builds, puts the DLLs into web/bin, starts the SQL Server
# stand-in, fastcgi-mono-server4 and nginx, and stops them all when it ends (Ctrl+C).
set -e
cd "$(dirname "$0")"
HTTP_PORT=${HTTP_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
SQL_PORT=${SQL_PORT:-14330}
SQL_DB=${SQL_DB:-$PWD/stubs/SqlServerStandIn/site.db}
dotnet build XMLS.slnx -nologo -v q
mkdir -p web/bin
cp XMLS/bin/Debug/net48/XMLS.dll xmls_pay/bin/Debug/net48/xmls_pay.dll web/bin/
sed -i "s/127\.0\.0\.1,[0-9]*/127.0.0.1,$SQL_PORT/" web/xmls/home/data/connection.table.config
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe "$SQL_PORT" "$SQL_DB" &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/web/" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" &
sed -e "s|@HTTP_PORT@|$HTTP_PORT|; s|@FASTCGI_PORT@|$FASTCGI_PORT|; s|@ROOT@|$PWD/web|; s|@RUN@|$run|g" web/nginx.conf > "$run/nginx.conf"
nginx -c "$run/nginx.conf" -g 'daemon off;' &
echo "XMLS example site: http://127.0.0.1:$HTTP_PORT/Default.aspx"
wait

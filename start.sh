#!/usr/bin/env bash
# Starts Correio: ./start.sh [port] [web root]   (defaults: 8080, src/)
# A web root other than src/ gets the build and keeps its own Web.config once copied.
# Builds when needed, prepares App_Data, runs fastcgi-mono-server4 behind nginx on 127.0.0.1.
set -euo pipefail
top="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8080}"
mkdir -p "${2:-$top/src}"
webroot="$(cd "${2:-$top/src}" && pwd)"
fcgi=$((port + 10000))
scratch="$top/.scratch/$port"

if [ ! -f "$top/src/bin/Correio.Api.dll" ] || [ -n "$(find "$top/src" "$top/stubs" -name '*.cs' -newer "$top/src/bin/Correio.Api.dll" -print -quit)" ]; then
    dotnet build "$top/src/Correio.Api.csproj" -nologo -v q
fi
if [ "$webroot" != "$top/src" ]; then
    cp -r "$top/src/bin" "$top/src/Global.asax" "$top/src/Manual" "$webroot/"
    [ -f "$webroot/Web.config" ] || cp "$top/src/Web.config" "$webroot/"
fi
mkdir -p "$webroot/App_Data" "$scratch"
[ -f "$webroot/App_Data/Acesso.db" ] || sqlite3 "$webroot/App_Data/Acesso.db" < "$top/stubs/SqlServer/acesso.sql"
sed -e "s|@PORT@|$port|g" -e "s|@FCGI@|$fcgi|g" -e "s|@SCRATCH@|$scratch|g" -e "s|@WEBROOT@|$webroot|g" \
    "$top/conf/nginx.conf" > "$scratch/nginx.conf"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT INT TERM
fastcgi-mono-server4 --applications=/:"$webroot" --socket=tcp:127.0.0.1:$fcgi --logfile="$scratch/fastcgi.log" &
pids+=($!)
nginx -c "$scratch/nginx.conf" -p "$scratch" &
pids+=($!)
echo "Correio: http://127.0.0.1:$port/ (web root $webroot)"
wait -n

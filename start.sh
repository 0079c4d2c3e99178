#!/usr/bin/env bash
# Starts the BrineFen site on 127.0.0.1: builds it, creates the database from db/ when it is missing, and runs the
# SQL Server stand-in, Xvfb, Mono's FastCGI server and nginx until Ctrl-C (or TERM), then stops them all.
# Settings (environment): BRINEFEN_PORT (8080), BRINEFEN_SQL_PORT (14330), BRINEFEN_FCGI_PORT (9000),
# BRINEFEN_DISPLAY (99), BRINEFEN_RUN (./run), BRINEFEN_DB ($BRINEFEN_RUN/brinefen.db), BRINEFEN_MAIL ($BRINEFEN_RUN/mail).
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
PORT=${BRINEFEN_PORT:-8080}
SQL_PORT=${BRINEFEN_SQL_PORT:-14330}
FCGI_PORT=${BRINEFEN_FCGI_PORT:-9000}
DISPLAY_NO=${BRINEFEN_DISPLAY:-99}
RUN=$(mkdir -p "${BRINEFEN_RUN:-$top/run}" && cd "${BRINEFEN_RUN:-$top/run}" && pwd)
DB=${BRINEFEN_DB:-$RUN/brinefen.db}
MAIL=${BRINEFEN_MAIL:-$RUN/mail}

dotnet build -nologo -v q "$top/src/BrineFen.csproj"
dotnet build -nologo -v q "$top/stubs/SqlServer/SqlServer.csproj" -o "$RUN/sqlserver"

# The web root of this run: src/ linked in, with its own Web.config.
mkdir -p "$RUN/www" "$RUN/tmp" "$MAIL"
for f in "$top"/src/*; do
    [ "$(basename "$f")" = Web.config ] || ln -sfn "$f" "$RUN/www/"
done
sed -e "s|@SQL_PORT@|$SQL_PORT|" -e "s|@MAIL_DIR@|$MAIL|" -e "s|@LOG_FILE@|$RUN/brinefen.log|" "$top/src/Web.config" > "$RUN/www/Web.config"
sed -e "s|@RUN@|$RUN|g" -e "s|@USER@|$(id -un) $(id -gn)|" -e "s|@PORT@|$PORT|" -e "s|@FCGI_PORT@|$FCGI_PORT|" "$top/nginx.conf" > "$RUN/nginx.conf"

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM

dotnet "$RUN/sqlserver/SqlServer.dll" "$SQL_PORT" "$DB" "$top/db/schema.sql" "$top/db/seed.sql" > "$RUN/sqlserver.log" 2>&1 &
pids+=($!)
Xvfb ":$DISPLAY_NO" -nolisten tcp > "$RUN/xvfb.log" 2>&1 &
pids+=($!)
DISPLAY=":$DISPLAY_NO" fastcgi-mono-server4 /applications=/:"$RUN/www" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$RUN/nginx.conf" -e "$RUN/nginx-error.log" &
pids+=($!)

for i in $(seq 1 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:$PORT/Login.aspx"; then
        echo "BrineFen is running at http://127.0.0.1:$PORT/Login.aspx (user admin, password admin). Ctrl-C stops it."
        wait -n || true
        exit 1
    fi
    sleep 1
done
echo "The site did not answer; see the logs in $RUN" >&2
exit 1

#!/usr/bin/env bash
# Starts the database stand-in and the example site (Mono's FastCGI server behind nginx).
# Settings: VSA_DB_PORT (14330), VSA_DB_FILE (example/App_Data/vsa.db), EXAMPLE_PORT (8080), FASTCGI_PORT (9000).
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
export VSA_DB_PORT=${VSA_DB_PORT:-14330}
export VSA_DB_FILE=${VSA_DB_FILE:-$ROOT/example/App_Data/vsa.db}
export VSA_DB_SEED=$ROOT/example/data.sql
export VSA_CONNECTION_STRING="Data Source=127.0.0.1,$VSA_DB_PORT;Initial Catalog=ksubscribers;User ID=sa;Password=example"
EXAMPLE_PORT=${EXAMPLE_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
for tool in dotnet fastcgi-mono-server4 nginx; do
    command -v $tool > /dev/null || { echo "$tool is missing (the site needs the .NET 10 SDK and: apt-get install mono-complete mono-fastcgi-server4 nginx)" >&2; exit 1; }
done
RUN=$(mktemp -d)
mkdir -p "$(dirname "$VSA_DB_FILE")"

dotnet build example/Example.csproj -v q -nologo
dotnet build stubs/VsaDatabase -c Release -v q -nologo
trap 'exit' INT TERM
trap 'kill $(jobs -p) 2>/dev/null; nginx -p "$RUN" -c "$RUN/nginx.conf" -s stop 2>/dev/null; rm -rf "$RUN"' EXIT

dotnet run --project stubs/VsaDatabase -c Release --no-build > "$RUN/db.log" 2>&1 &
until grep -qs listening "$RUN/db.log"; do sleep 0.5; done

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$ROOT/example" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { }
http {
    access_log off;
    client_body_temp_path $RUN; fastcgi_temp_path $RUN; proxy_temp_path $RUN; uwsgi_temp_path $RUN; scgi_temp_path $RUN;
    server {
        listen 127.0.0.1:$EXAMPLE_PORT;
        root $ROOT/example;
        location / {
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
nginx -p "$RUN" -c "$RUN/nginx.conf" &
echo "Example site: http://127.0.0.1:$EXAMPLE_PORT/SignIn.aspx?admin=master (Ctrl-C stops it)"
wait

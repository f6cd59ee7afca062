#!/usr/bin/env bash
# Starts the Jalnorel admin on http://127.0.0.1:$PORT (default 8080): builds src/, runs Mono's FastCGI server
# on $FCGI_PORT (default PORT+1) and nginx in front of it, both with files under run/$PORT/.
# JALNOREL_DB (optional) names the SQLite database file; the default is src/App_Data/jalnorel.db.
# Stops both on Ctrl-C or SIGTERM.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-${1:-8080}}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
run="$here/run/$PORT"
mkdir -p "$run/tmp" "$here/src/App_Data"
[ -n "${SKIP_BUILD:-}" ] || dotnet build "$here/src/Jalnorel.UI.csproj" -nologo -v q >"$run/build.log" || { cat "$run/build.log"; exit 1; }
cat >"$run/nginx.conf" <<NGINX
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_body_temp_path $run/tmp/body;
    fastcgi_temp_path $run/tmp/fastcgi;
    proxy_temp_path $run/tmp/proxy;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$PORT;
        root $here/src;
        absolute_redirect off;
        location = /talnovio { return 302 /talnovio/; }
        location ~ ^/(Content|Scripts)/ { try_files \$uri =404; }
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
NGINX
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap 'stop; exit 0' INT TERM
trap stop EXIT
# Debian's fastcgi-mono-server4, run from a copy whose config sets the legacy unhandled-exception policy: an exception
# in a background thread (Mono's LDAP reader, mono/mono#21106) ends that thread, not the site.
mkdir -p "$run/host"
cp /usr/lib/mono/4.5/fastcgi-mono-server4.exe /usr/lib/mono/4.5/Mono.WebServer2.dll "$run/host/"
sed 's#</configuration>#\t<runtime><legacyUnhandledExceptionPolicy enabled="1"/></runtime>\n</configuration>#' \
    /usr/lib/mono/4.5/fastcgi-mono-server4.exe.config >"$run/host/fastcgi-mono-server4.exe.config"
mono "$run/host/fastcgi-mono-server4.exe" /applications=/:"$here/src/" /socket=tcp:127.0.0.1:"$FCGI_PORT" >"$run/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$run/nginx.conf" -p "$run" &
pids+=($!)
echo "Jalnorel admin: http://127.0.0.1:$PORT/talnovio"
wait

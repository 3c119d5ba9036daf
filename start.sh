#!/usr/bin/env bash
# Starts ChannelManagerPortal on this machine: builds the site and the stand-ins, creates the
# databases from the schema and sample data when they are absent, starts the SQL Server, channel
# manager and SMTP stand-ins and the host (nginx in front of fastcgi-mono-server4), prints the
# site's address and waits. Ctrl-C, or `./start.sh stop` from another shell, ends what it started.
# RUN_DIR (default ./run) holds the databases, the channel inbox, the mailbox and the logs.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)

stop() { [ -f "$RUN/pids" ] && kill $(cat "$RUN/pids") 2>/dev/null || true; }
if [ "${1:-}" = "stop" ]; then
    stop
    exit 0
fi

mkdir -p "$RUN/logs" "$RUN/nginx"
: > "$RUN/pids"
trap stop EXIT
trap 'exit 130' INT TERM

for proj in src/ChannelManagerPortal.csproj stubs/SqlServer/SqlServer.csproj stubs/ChannelManager/ChannelManager.csproj; do
    dotnet build "$ROOT/$proj" -nologo -v q -clp:"ErrorsOnly;NoSummary"
done

run() { # name, command...
    local name=$1; shift
    "$@" > "$RUN/logs/$name.log" 2>&1 &
    echo $! >> "$RUN/pids"
}
wait_port() {
    for _ in $(seq 1 120); do
        (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
        sleep 0.5
    done
    echo "port $1 did not open; see $RUN/logs" >&2
    exit 1
}

run sqlserver dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" --dir "$RUN/db" \
    --seed "PORTAL=$ROOT/src/App_Data/Portal.sql,$ROOT/stubs/data/PortalData.sql" \
    --seed "HOTELS=$ROOT/src/App_Data/Hotel.sql,$ROOT/stubs/data/Pms.sql,$ROOT/stubs/data/HotelData.sql"
run channel dotnet "$ROOT/stubs/ChannelManager/bin/Debug/net10.0/ChannelManager.dll" --inbox "$RUN/inbox" --hotels "$ROOT/stubs/ChannelManager/hotels.txt"
# The SMTP stand-in's certificate, trusted by the site's Mono through a user store in the run folder.
mkdir -p "$RUN/tls"
if [ ! -f "$RUN/tls/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$RUN/tls/key.pem" -out "$RUN/tls/cert.pem" \
        -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" 2>/dev/null
    XDG_CONFIG_HOME="$RUN/tls" cert-sync --quiet --user "$RUN/tls/cert.pem"
fi
run smtp /usr/bin/python3 "$ROOT/stubs/smtp.py" "$RUN/mail" "$RUN/tls/cert.pem" "$RUN/tls/key.pem" \
    "${SMTP_USER:-mailer}" "${SMTP_PASSWORD:-mailpass}"
XDG_CONFIG_HOME="$RUN/tls" MONO_IOMAP=all run fastcgi fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9000

cat > "$RUN/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx/nginx.pid;
error_log $RUN/logs/nginx-error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_buffer_size 4m;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    server {
        listen 127.0.0.1:8080;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 300s;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
run nginx nginx -c "$RUN/nginx/nginx.conf" -g "daemon off;"

for port in 1433 8090 2525 9000 8080; do wait_port $port; done
curl -s -o /dev/null -m 300 http://127.0.0.1:8080/Booking.aspx || true
echo "ChannelManagerPortal is running at http://127.0.0.1:8080/Booking.aspx (TestPage.aspx, BookTest.aspx); Ctrl-C stops it."
wait

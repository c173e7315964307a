#!/usr/bin/env bash
# Builds and starts the service with its stand-ins, all on 127.0.0.1:
#   SQL Server stand-in (stubs/SqlServer) on port 14330, databases in .run/sqldata
#   fastcgi-mono-server4 on port 9000 serving src/DorreNor (/) and the Referent stand-in stubs/ReferentWS (/referent)
#   nginx on port 8080 in front of it
# Usage: ./start.sh        start (prints the service URL)
#        ./start.sh stop   stop what a previous start started (by process id)
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run="$root/.run"
mkdir -p "$run"

stop() {
  for f in "$run"/*.pid; do
    [ -e "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null || true
    rm -f "$f"
  done
}

if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop

dotnet build -nologo -v q "$root/src/DorreNor.csproj"
dotnet build -nologo -v q "$root/stubs/AspNetCompat/AspNetCompat.csproj"
dotnet build -nologo -v q -c Release "$root/stubs/SqlServer/SqlServer.csproj"

mkdir -p "$run/sqldata" "$run/nginx"
dotnet "$root/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" --port 14330 --data "$run/sqldata" \
  --schema "$root/src/DorreNor/App_Data/DorreNor.sql" > "$run/sqlserver.log" 2>&1 &
echo $! > "$run/sqlserver.pid"

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$root/src/DorreNor/",/referent:"$root/stubs/ReferentWS/" \
  /socket=tcp:127.0.0.1:9000 /printlog=True > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx;
  client_max_body_size 100m;
  server {
    listen 127.0.0.1:8080;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 600;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -c "$run/nginx/nginx.conf" -p "$run/nginx" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"

url=http://127.0.0.1:8080/DorreNorService.svc
for i in $(seq 1 120); do
  if curl -sf -o /dev/null "$url"; then echo "$url"; exit 0; fi
  sleep 1
done
echo "the service did not answer at $url; see $run/*.log" >&2
exit 1

#!/usr/bin/env bash
# Serves the report designer site on 127.0.0.1:PORT with Debian's mono ASP.NET server: fastcgi-mono-server4
# (package mono-fastcgi-server4, from the same xsp sources as mono-xsp4) behind nginx. Debian 12's xsp4 4.2
# does not start on its mono 6.8 (TypeLoadException on Mono.Security.Protocol.Tls, mono/mono#18500).
# Usage: 004_Allevik/serve.sh PORT [SITE]   SITE defaults to 004_Allevik/site (bin/ is filled by the build).
set -euo pipefail
port=$1; site=$(realpath "${2:-$(dirname "$0")/site}")
run=$(mktemp -d)
fastcgi-mono-server4 --applications=/:"$site" --socket=unix --filename="$run/fcgi.sock" &
fcgi=$!
trap 'kill $fcgi 2>/dev/null; rm -rf "$run"' EXIT
cat > "$run/nginx.conf" <<CONF
daemon off; master_process off; pid $run/nginx.pid; error_log $run/error.log;
events {}
http {
  access_log off; client_max_body_size 30m;
  client_body_temp_path $run/body; fastcgi_temp_path $run/fastcgi; proxy_temp_path $run/proxy; uwsgi_temp_path $run/uwsgi; scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    # The site's own script links go under the route the browser sees (X-Allevik-Designer-Base from the server's proxy).
    sub_filter_once off; sub_filter '"/WebResource.axd' '"\${http_x_allevik_designer_base}WebResource.axd';
    location / { include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name; fastcgi_pass unix:$run/fcgi.sock; }
  }
}
CONF
nginx -e "$run/error.log" -p "$run" -c "$run/nginx.conf"

#!/usr/bin/env bash
# Starts the example host: builds the parts into bin/, copies the global resources, then starts the
# SMTP server (mails land in App_Data/mail/new), fastcgi-mono-server4 and nginx on this machine.
# Ctrl-C stops them all. The site's content database is App_Data/Content.xml.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/../src/CybeTix.Newsletter.csproj" -o "$here/bin" > /dev/null
mkdir -p "$here/App_GlobalResources" "$here/App_Data"
cp "$here/../src/CybeTixNewsletter.resx" "$here/App_GlobalResources/"
cat > "$here/App_Data/nginx.conf" <<CONF
daemon off;
pid $here/App_Data/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $here\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
trap 'kill $(jobs -p) 2> /dev/null' EXIT
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$here/App_Data/mail" &
fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:9000 &
nginx -c "$here/App_Data/nginx.conf" &
echo "Sending page (sign in as admin/admin): http://localhost:8080/Sending.aspx"
echo "Subscription page:                    http://localhost:8080/Subscription.aspx"
echo "Mails:                                $here/App_Data/mail/new"
echo "Content database:                     $here/App_Data/Content.xml"
wait

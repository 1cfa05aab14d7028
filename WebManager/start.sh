#!/usr/bin/env bash
# Starts the web manager: builds the site's bin/ if needed, then fastcgi-mono-server4 on
# 127.0.0.1:9000 and nginx on 127.0.0.1:8080 in front of it. Needs setup.sh to have run.
set -euo pipefail
cd "$(dirname "$0")"
site="$(pwd)/site"
[ -f site/bin/WebManager.dll ] || dotnet build WebManager.csproj -nologo -v q
sed "s#SITE_ROOT#$site#" nginx.conf > /tmp/webmanager-nginx.conf
[ -f /tmp/webmanager-nginx.pid ] && nginx -c /tmp/webmanager-nginx.conf -s stop 2>/dev/null || true
pkill -f "fastcgi-mono-server4.exe /applications=/:$site" 2>/dev/null || true
sleep 1
(MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 >/tmp/webmanager-fastcgi.log 2>&1 &)
nginx -c /tmp/webmanager-nginx.conf
for i in $(seq 30); do curl -sf -o /dev/null http://127.0.0.1:8080/User/Login.aspx && break; sleep 1; done
echo "web manager: http://127.0.0.1:8080/General/Default.aspx"

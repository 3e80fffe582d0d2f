#!/bin/sh
# Makes the MEGA stand-in's certificate for DNS:localhost (once) and has Mono trust it (as root).
set -e
cd "$(dirname "$0")"
[ -f localhost.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -addext subjectAltName=DNS:localhost -keyout localhost.key -out localhost.pem 2>/dev/null
cert-sync --quiet localhost.pem

#!/bin/sh
# Makes the MEGA stand-in's certificate for DNS:localhost (once) and has Mono trust it beside the
# system's certificates: cert-sync replaces Mono's list with the bundle it is given, and takes a
# certificate whose subject it already holds as known, hence a subject of its own. Run as root.
set -e
cd "$(dirname "$0")"
[ -f localhost.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/serialNumber=$(date +%s%N)" \
  -addext subjectAltName=DNS:localhost -keyout localhost.key -out localhost.pem 2>/dev/null
bundle=$(mktemp)
cat /etc/ssl/certs/ca-certificates.crt localhost.pem > "$bundle"
cert-sync "$bundle" > /dev/null
rm -f "$bundle"

#!/bin/sh
# Points the two remote sites at this machine, makes the stand-in server's certificate (once) and has
# Mono trust it. Run as root; safe to run again.
set -e
cd "$(dirname "$0")"
for host in gdgpo.czt.gd.gov.cn insights-service.example; do
	grep -q "^127.0.0.1 $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
# Each certificate gets a subject of its own: Mono finds a trusted issuer by its subject.
if [ ! -f cert/server.pem ]; then
	mkdir -p cert
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=stand-in $(openssl rand -hex 8)" \
		-addext "subjectAltName=DNS:gdgpo.czt.gd.gov.cn,DNS:insights-service.example" \
		-keyout cert/server.key -out cert/server.pem 2>/dev/null
fi
cert-sync --user cert/server.pem >/dev/null

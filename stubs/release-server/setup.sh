#!/bin/sh
# Lets this machine reach the stand-in release server (run as root): a hosts line for
# laptop.pelvanix.example, and a throwaway certificate authority, trusted by the system and by
# Mono, that signs the server's certificate. The certificates stay in certs/, outside git.
set -e
cd "$(dirname "$0")"
mkdir -p certs
if [ ! -f certs/server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=WinDesk throwaway test CA" -keyout certs/ca.key -out certs/ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=laptop.pelvanix.example" -keyout certs/server.key -out certs/server.csr
    printf 'subjectAltName=DNS:laptop.pelvanix.example\n' > certs/san.cnf
    openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 365 -extfile certs/san.cnf -out certs/server.crt
fi
cp certs/ca.crt /usr/local/share/ca-certificates/windesk-test-ca.crt
update-ca-certificates
cert-sync /etc/ssl/certs/ca-certificates.crt
grep -q ' laptop.pelvanix.example$' /etc/hosts || echo '127.0.0.1 laptop.pelvanix.example' >> /etc/hosts

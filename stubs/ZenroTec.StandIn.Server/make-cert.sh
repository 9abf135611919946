#!/usr/bin/env bash
# Stand-in server: makes a throwaway CA and a server certificate for the names the code dials
# (relay.example, control.example, remote-desk.example, portal hosts, localhost, 127.0.0.1).
# Usage: make-cert.sh <out-dir>   -> ca.pem, server.pem, server.key (trust ca.pem through SSL_CERT_FILE).
set -euo pipefail
out="${1:?usage: make-cert.sh <out-dir>}"
mkdir -p "$out"
cd "$out"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=ZenroTec stand-in CA" \
  -keyout ca.key -out ca.pem -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=relay.example" -keyout server.key -out server.csr 2>/dev/null
cat > server.ext <<'X'
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:relay.example,DNS:control.example,DNS:remote-desk.example,DNS:portal.zenrotec.example,DNS:portal.remote-desk.example,DNS:localhost,IP:127.0.0.1
X
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile server.ext -out server.pem 2>/dev/null
rm -f server.csr server.ext ca.srl
echo "$out/ca.pem $out/server.pem $out/server.key"

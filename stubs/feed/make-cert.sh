#!/bin/bash
# Stands in for the public TLS certificate of the release service hosts: makes a local certificate
# authority and a certificate for localhost (127.0.0.1, ::1) signed by it, in stubs/.build/cert, and
# makes the authority trusted: the system store (update-ca-certificates) and Mono's store (cert-sync),
# so Mono's HttpWebRequest accepts https://localhost:8443 with the Updater's checks unchanged.
# Idempotent: an existing certificate is kept, and trust is only installed when missing.
# Needs openssl, ca-certificates and Mono's cert-sync (mono-complete); root for the system stores.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/../.build/cert"
mkdir -p "$out"
cd "$out"

if [ ! -s ca.crt ] || [ ! -s localhost.crt ] || [ ! -s localhost.key ] || \
   ! openssl verify -CAfile ca.crt localhost.crt >/dev/null 2>&1 || \
   ! openssl x509 -in localhost.crt -noout -checkend 86400 >/dev/null; then
  rm -f ca.key ca.crt ca.srl localhost.key localhost.csr localhost.crt
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
    -subj "/CN=Mod Machine feed stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout localhost.key -out localhost.csr -subj "/CN=localhost" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" > localhost.ext
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 825 \
    -extfile localhost.ext -out localhost.crt 2>/dev/null
  rm -f localhost.csr localhost.ext
  chmod 600 ca.key localhost.key
  echo "made certificate: $out/localhost.crt"
fi

system=/usr/local/share/ca-certificates/mod-machine-feed-standin-ca.crt
if [ "$(id -u)" = 0 ]; then
  if ! cmp -s ca.crt "$system"; then
    mkdir -p "$(dirname "$system")"
    cp ca.crt "$system"
    update-ca-certificates >/dev/null
    # Mono keeps its own store; cert-sync copies the system bundle into it.
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
    echo "trusted: $system (system and Mono stores)"
  fi
else
  # Without root only this user's Mono store can be changed.
  cert-sync --quiet --user ca.crt >/dev/null
  echo "trusted for this user only (Mono store): $out/ca.crt" >&2
fi

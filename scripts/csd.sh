#!/usr/bin/env bash
# Stand-in for the issuer's SAT CSD (see the README): makes with openssl a self-signed test
# certificate and key into .tmp/csd/ (never committed): csd.cer (DER), csd.key (encrypted PKCS#8
# DER, PBES2 + 3DES as SAT issues them, password 12345678a), serial number = the 20 ASCII digits
# 30001000000500003416 hex-encoded as SAT does, subject carrying the RFC EKU9003173C9.
# Idempotent: an existing pair is kept.
set -euo pipefail
cd "$(dirname "$0")/.."
dir=.tmp/csd
[ -s "$dir/csd.cer" ] && [ -s "$dir/csd.key" ] && exit 0
mkdir -p "$dir"
serie=$(printf '%s' 30001000000500003416 | od -An -tx1 | tr -d ' \n')
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/llave.pem" -days 1460 -sha256 \
  -set_serial "0x$serie" -outform DER -out "$dir/csd.cer" \
  -subj "/CN=ESCUELA KEMPER URGATE/name=ESCUELA KEMPER URGATE/O=ESCUELA KEMPER URGATE/x500UniqueIdentifier=EKU9003173C9/serialNumber=/OU=Prueba" \
  2>/dev/null
openssl pkcs8 -topk8 -in "$dir/llave.pem" -outform DER -out "$dir/csd.key" \
  -v2 des3 -v2prf hmacWithSHA1 -passout pass:12345678a
rm -f "$dir/llave.pem"

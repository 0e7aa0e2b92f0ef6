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
mkdir -p "$dir/ca"
# Self-signed through `openssl ca`, whose -startdate lets the certificate be valid from a year
# back: the seed dates its documents hours before it is loaded.
printf '%s' 30001000000500003416 | od -An -tx1 | tr -d ' \n' >"$dir/ca/serial"
: >"$dir/ca/index.txt"
printf '[ca]\ndefault_ca=csd\n[csd]\nx509_extensions=ext\ndatabase=%s\nnew_certs_dir=%s\nserial=%s\ndefault_md=sha256\npolicy=libre\n[libre]\ncommonName=supplied\n[ext]\nkeyUsage=critical,digitalSignature,nonRepudiation\n' \
  "$dir/ca/index.txt" "$dir/ca" "$dir/ca/serial" >"$dir/ca/ca.cnf"
openssl req -new -newkey rsa:2048 -nodes -keyout "$dir/llave.pem" -out "$dir/ca/csd.csr" \
  -subj "/CN=ESCUELA KEMPER URGATE/name=ESCUELA KEMPER URGATE/O=ESCUELA KEMPER URGATE/x500UniqueIdentifier=EKU9003173C9/OU=Prueba" \
  2>/dev/null
openssl ca -batch -selfsign -notext -config "$dir/ca/ca.cnf" -keyfile "$dir/llave.pem" -in "$dir/ca/csd.csr" \
  -startdate "$(date -u -d '-1 year' +%Y%m%d%H%M%SZ)" -enddate "$(date -u -d '+4 years' +%Y%m%d%H%M%SZ)" \
  -preserveDN -out "$dir/ca/csd.pem" 2>/dev/null
openssl x509 -in "$dir/ca/csd.pem" -outform DER -out "$dir/csd.cer"
rm -rf "$dir/ca"
openssl pkcs8 -topk8 -in "$dir/llave.pem" -outform DER -out "$dir/csd.key" \
  -v2 des3 -v2prf hmacWithSHA1 -passout pass:12345678a
rm -f "$dir/llave.pem"

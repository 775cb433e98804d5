#!/usr/bin/env bash
# Stand-in for the certification authority: it plays the CA with openssl and Debian's GOST engine
# (libengine-gost-openssl) and builds ready cryptobases through vctest's own commands (ExportFile for the
# key and the request, CreateCertStore for the PSE and the local store).
#   usage: stubs/make-cryptobase.sh OUTDIR [PORT] [PIN]
#   OUTDIR/user       the user's cryptobase (key protected with PIN, default 1234)
#   OUTDIR/responder  the responder's cryptobase (TSA certificate, key without PIN)
#   OUTDIR/ca         the CA (ca.cer, ca.crl, ca.key), plus certificates and CRLs for trying the checks:
#                     revoked.cer (revoked by ca.crl), expired.cer, foreign.cer (another CA), stale.crl
#                     (past its next update) and foreign.crl (signed by another CA)
# The CRL distribution point of the certificates is http://localhost:PORT/ca.crl (the responder, PORT 8080).
# vctest is run as $VCTEST (default: dotnet run --project src/vctest --).
set -euo pipefail
out=$(realpath -m "$1"); port=${2:-8080}; pin=${3-1234}
here=$(cd "$(dirname "$0")" && pwd)
VCTEST=${VCTEST:-dotnet run --project $here/../src/vctest --}
ca=$out/ca
mkdir -p "$ca" "$out/user" "$out/responder"
log=$ca/openssl.log
: > "$log"
ossl() { local sub=$1; shift; openssl "$sub" -engine gost "$@" 2>>"$log" || { cat "$log" >&2; exit 1; }; }

cat > "$ca/ca.cnf" <<EOF
[ca]
default_ca = CA
[CA]
dir = $ca
database = \$dir/index.txt
new_certs_dir = \$dir
serial = \$dir/serial
crlnumber = \$dir/crlnumber
certificate = \$dir/ca.cer
private_key = \$dir/ca.key
default_md = md_gost12_256
default_days = 365
default_crl_days = 30
policy = any
unique_subject = no
[any]
commonName = supplied
[v3_ca]
basicConstraints = critical,CA:TRUE
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
crlDistributionPoints = URI:http://localhost:$port/ca.crl
[user]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation,keyEncipherment,keyAgreement
extendedKeyUsage = clientAuth,emailProtection
certificatePolicies = 1.2.643.100.113.1
subjectAltName = otherName:1.2.643.100.1;UTF8:1027700132195
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
crlDistributionPoints = URI:http://localhost:$port/ca.crl
[tsa]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation
extendedKeyUsage = critical,timeStamping
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
crlDistributionPoints = URI:http://localhost:$port/ca.crl
EOF
: > "$ca/index.txt"
echo 1002 > "$ca/serial"
echo 01 > "$ca/crlnumber"

# The root CA
ossl genpkey -algorithm gost2012_256 -pkeyopt paramset:A -out "$ca/ca.key"
ossl req -x509 -new -key "$ca/ca.key" -subj "/CN=Validata Test CA/O=Validata Test" -days 3650 \
  -config "$ca/ca.cnf" -extensions v3_ca -out "$ca/ca.cer"

# A key and request through vctest's request wizard (subject, carrier folder, PIN), then the certificate
issue() { # DIR SUBJECT PIN EXTENSIONS SERIAL
  printf '%s\n%s\n%s\n' "$2" "$1" "$3" | $VCTEST -minctx -cmd ExportFile -exptype 0 -out "$1/request.der" > "$1/export.log"
  [ -s "$1/request.der" ] || { cat "$1/export.log" >&2; exit 1; }
  ossl x509 -req -inform DER -in "$1/request.der" -CA "$ca/ca.cer" -CAkey "$ca/ca.key" -set_serial "$5" -days 365 \
    -extfile "$ca/ca.cnf" -extensions "$4" -out "$1/work.cer"
  cp "$ca/ca.cer" "$1/"
}
issue "$out/user" "CN=Test User, O=Validata Test" "$pin" user 0x1000
issue "$out/responder" "CN=Test TSA, O=Validata Test" "" tsa 0x1001

# Test objects: a revoked, an expired and a foreign certificate, a stale and a foreign CRL
ossl req -new -newkey gost2012_256 -pkeyopt paramset:A -nodes -keyout "$ca/other.key" -subj "/CN=Revoked User" -out "$ca/other.req"
ossl ca -batch -config "$ca/ca.cnf" -extensions user -in "$ca/other.req" -out "$ca/revoked.cer" -notext
ossl ca -batch -config "$ca/ca.cnf" -extensions user -in "$ca/other.req" -out "$ca/expired.cer" -notext \
  -startdate 20200101000000Z -enddate 20210101000000Z
ossl ca -config "$ca/ca.cnf" -revoke "$ca/revoked.cer" -crl_reason keyCompromise
ossl ca -config "$ca/ca.cnf" -gencrl -out "$ca/ca.crl"
ossl ca -config "$ca/ca.cnf" -gencrl -crl_lastupdate 20200101000000Z -crl_nextupdate 20200201000000Z -out "$ca/stale.crl"
ossl req -x509 -new -newkey gost2012_256 -pkeyopt paramset:A -nodes -keyout "$ca/foreign.key" \
  -subj "/CN=Validata Test CA/O=Validata Test" -days 365 -out "$ca/foreign.cer"
ossl ca -config "$ca/ca.cnf" -gencrl -keyfile "$ca/foreign.key" -cert "$ca/foreign.cer" -out "$ca/foreign.crl"

for dir in "$out/user" "$out/responder"; do
  cp "$ca/ca.crl" "$dir/"
  $VCTEST -minctx -cmd CreateCertStore -in "$dir" > "$dir/create.log" || true
  [ -s "$dir/local.pse" ] || { cat "$dir/create.log" >&2; exit 1; }
done
echo "Cryptobases made: $out/user (PIN '$pin'), $out/responder; CA and test objects in $ca"

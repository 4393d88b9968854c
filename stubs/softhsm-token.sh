#!/usr/bin/env bash
# Stand-in for the e-signature smart card: makes a SoftHSM2 token (a real PKCS#11 module) in a folder
# of its own, with a user PIN, an RSA-2048 key pair and a P-256 key pair, each beside a certificate for
# it under one CKA_ID (01 = RSA, 02 = EC). Prints the SOFTHSM2_CONF path to use with the module
# /usr/lib/softhsm/libsofthsm2.so.   Usage: softhsm-token.sh DIR [PIN]
set -euo pipefail
dir=$1 pin=${2:-123456} label="GaldaLor Test Kart"
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$dir/tokens"
conf="$dir/softhsm2.conf"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$conf"
export SOFTHSM2_CONF=$conf
softhsm2-util --init-token --free --label "$label" --so-pin 12345678 --pin "$pin" >/dev/null

put() { # id kind openssl-key-args subject
  local id=$1 kind=$2 subject=$4
  openssl req -x509 -newkey "$3" -nodes -keyout "$dir/$kind.key" -out "$dir/$kind.pem" -days 30 \
    -subj "$subject" -addext "keyUsage=critical,digitalSignature,nonRepudiation" 2>/dev/null
  openssl pkcs8 -topk8 -nocrypt -in "$dir/$kind.key" -out "$dir/$kind.p8"
  softhsm2-util --import "$dir/$kind.p8" --token "$label" --label "$kind" --id "$id" --pin "$pin" >/dev/null
  openssl x509 -in "$dir/$kind.pem" -outform DER -out "$dir/$kind.der"
  pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" \
    --write-object "$dir/$kind.der" --type cert --id "$id" --label "$kind" >/dev/null
  rm -f "$dir/$kind.key" "$dir/$kind.p8"
}
put 01 rsa rsa:2048 "/CN=KART TEST IMZACI RSA/O=Stand-in/C=TR"
put 02 ec ec:<(openssl ecparam -name prime256v1) "/CN=KART TEST IMZACI EC/O=Stand-in/C=TR"
echo "$conf"

#!/bin/sh
# Stand-in helper: makes the self-signed certificate that stubs/portal.py (the game portal's
# stand-in) serves, valid for localhost, game-portal.example and 127.0.0.1.
# Usage: stubs/make-cert.sh DIR  -> DIR/cert.pem and DIR/key.pem
set -e
dir="${1:?usage: make-cert.sh DIR}"
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:game-portal.example,IP:127.0.0.1" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
echo "$dir/cert.pem $dir/key.pem"

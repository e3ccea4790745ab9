#!/bin/bash
# Stands in for the terminal's installer: seeds the registry values the terminal service
# (003_AppTerminal) reads under HKLM\SOFTWARE\Cytevia\CyteviaPayCS in Mono's registry, and puts a
# self-signed server certificate (CN=SydaRoCSService, made here with openssl) with its key into
# Mono's LocalMachine My store. Usage: bash stubs/terminal/seed.sh [port]
set -euo pipefail
PORT="${1:-1714}"
csharp -e "using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Cytevia\\CyteviaPayCS\")) { key.SetValue(\"port\", \"$PORT\"); key.SetValue(\"serial\", \"127.0.0.1\"); }"
if ! certmgr -list -c -m My 2>/dev/null | grep -c "CN=SydaRoCSService" >/dev/null; then
  DIR="$(mktemp -d)"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$DIR/key.pem" -out "$DIR/cert.pem" -days 3650 -subj "/CN=SydaRoCSService" 2>/dev/null
  openssl pkcs12 -export -inkey "$DIR/key.pem" -in "$DIR/cert.pem" -out "$DIR/server.pfx" -passout pass:terminal \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c -m -p terminal My "$DIR/server.pfx" >/dev/null
  rm -rf "$DIR"
fi

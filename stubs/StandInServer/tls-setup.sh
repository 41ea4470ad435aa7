# Local certificate for the Office 365 stand-in (sign-in and Graph on HTTPS): source it (. stubs/StandInServer/tls-setup.sh).
# MSAL and Azure.Identity take only an https sign-in authority. Makes a self-signed certificate for 127.0.0.1 once, lets
# Mono trust it (cert-sync --user) and exports STANDIN_TLS_PFX, the PKCS#12 file for StandInServer.exe --cert and the tests.
# Mono's host check matches the DNS entry "127.0.0.1", not the IP entry; Mono reads only the legacy PKCS#12 ciphers.
TLS_DIR="${STANDIN_TLS_DIR:-$HOME/.local/share/exchange-migrator/tls}"
if [ ! -f "$TLS_DIR/server.pfx" ]; then
  mkdir -p "$TLS_DIR"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
    -keyout "$TLS_DIR/server.key" -out "$TLS_DIR/server.crt" 2>/dev/null
  openssl pkcs12 -export -legacy -passout pass: -inkey "$TLS_DIR/server.key" -in "$TLS_DIR/server.crt" -out "$TLS_DIR/server.pfx"
fi
cert-sync --quiet --user "$TLS_DIR/server.crt"
export STANDIN_TLS_PFX="$TLS_DIR/server.pfx"

#!/usr/bin/env bash
# Starts the stand-in server (stubs/Server) for the outside services: MongoDB on 127.0.0.1:27017, HTTPS on 127.0.0.1:443
# for the host names the code and packages fix (mapped to 127.0.0.1 in /etc/hosts, certificate from a local authority that
# this machine is made to trust) and plain HTTP on 127.0.0.1:8090. Safe to run again. `stubs/start.sh stop` stops it.
# Needs root (port 443, /etc/hosts, the system trust store).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
certs="$here/.certs"
pidfile="$certs/server.pid"
hosts="webservicesp.anaf.ro optivoice.ro api.sendgrid.com fcm.googleapis.com oauth2.googleapis.com"

running() { [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; }

if [ "${1:-}" = stop ]; then
  if running; then
    pid="$(cat "$pidfile")"
    kill "$pid"
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
  fi
  rm -f "$pidfile"
  exit 0
fi

# 1) A local certificate authority, a server certificate for the fixed hosts, and the authority in the system trust store.
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p "$certs"
san="DNS:localhost,IP:127.0.0.1$(printf ',DNS:%s' $hosts)"
if [ ! -f "$certs/ca.crt" ] || ! openssl x509 -checkend 86400 -noout -in "$certs/ca.crt" >/dev/null; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in local authority" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  rm -f "$certs/server.crt"
fi
if [ ! -f "$certs/server.crt" ] || [ "$(cat "$certs/server.san" 2>/dev/null)" != "$san" ] \
   || ! openssl x509 -checkend 86400 -noout -in "$certs/server.crt" >/dev/null; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=stand-in" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 365 \
    -extfile "$certs/server.ext" -out "$certs/server.crt" 2>/dev/null
  echo "$san" > "$certs/server.san"
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/stand-in-local-authority.crt; then
  cp "$certs/ca.crt" /usr/local/share/ca-certificates/stand-in-local-authority.crt
  update-ca-certificates >/dev/null 2>&1
fi

# 2) The fixed host names point at this machine.
[ -z "$(tail -c1 /etc/hosts)" ] || echo >> /etc/hosts
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${host//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

# 3) Build and start the server in the background, then wait for its ports.
if running; then
  echo "stand-in server already running (pid $(cat "$pidfile"))"
  exit 0
fi
dotnet build -c Release --nologo -v q "$here/Server/StandIns.Server.csproj" >"$certs/build.log" 2>&1 || { cat "$certs/build.log"; exit 1; }
nohup dotnet "$here/Server/bin/Release/net10.0/StandIns.Server.dll" --certs "$certs" >"$certs/server.log" 2>&1 &
echo $! > "$pidfile"
for _ in $(seq 120); do
  if ! running; then cat "$certs/server.log"; rm -f "$pidfile"; exit 1; fi
  if (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
    echo "stand-in server running (pid $(cat "$pidfile")): mongodb 127.0.0.1:27017, https 127.0.0.1:443, http 127.0.0.1:8090"
    exit 0
  fi
  sleep 0.5
done
echo "stand-in server did not open its ports in time"; cat "$certs/server.log"; exit 1

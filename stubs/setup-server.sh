#!/bin/bash
# Stand-in setup for the messenger's XMPP server on this machine (run as root; idempotent).
# Makes a local CA and one server certificate for every host name the program uses, trusts
# the CA (system and Mono), points those names at 127.0.0.1, gives ALSA a null sound device
# where there is no sound card, starts prosody with
# stubs/prosody.cfg.lua as the prosody user, then starts stubs/webservices.py if present.
# Everything generated lives in stubs/run/ (not committed).
# Needs: prosody prosody-modules openssl ca-certificates-mono.
set -euo pipefail

DIR=$(cd "$(dirname "$0")" && pwd)
RUN=$DIR/run
CFG=$DIR/prosody.cfg.lua
CERTS=$RUN/certs
HOSTS="xmpp.messenger.example conference.xmpp.messenger.example upload.xmpp.messenger.example
 messenger.example messenger-api.example feedback.example emoji-service.example chat-service.example"
SAN="DNS:localhost,DNS:203.0.113.10,IP:127.0.0.1,IP:203.0.113.10$(printf ',DNS:%s' $HOSTS)"

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
pid_alive() { [ -f "$1" ] && ps -o stat= -p "$(cat "$1")" 2>/dev/null | grep -qv '^Z'; }  # zombies count as gone
wait_port() { # port, log file
  for _ in $(seq 60); do port_open "$1" && return 0; sleep 0.5; done
  echo "setup-server: nothing answers on port $1; log tail:" >&2; tail -n 30 "$2" >&2 || true; exit 1
}

mkdir -p "$CERTS" "$RUN/prosody"

# 1. Local CA (kept between runs) and the server certificate (remade if missing, expiring or the names changed).
if [ ! -s "$CERTS/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Messenger stand-in local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$CERTS/ca.key" -out "$CERTS/ca.crt" 2>/dev/null
  rm -f "$CERTS/server.crt"
fi
if ! { [ -s "$CERTS/server.crt" ] && [ "$(cat "$CERTS/san.txt" 2>/dev/null)" = "$SAN" ] &&
       openssl verify -CAfile "$CERTS/ca.crt" "$CERTS/server.crt" >/dev/null 2>&1 &&
       openssl x509 -checkend 604800 -noout -in "$CERTS/server.crt" >/dev/null; }; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=xmpp.messenger.example" \
    -keyout "$CERTS/server.key" -out "$CERTS/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "$SAN" > "$CERTS/server.ext"
  openssl x509 -req -in "$CERTS/server.csr" -CA "$CERTS/ca.crt" -CAkey "$CERTS/ca.key" -CAcreateserial \
    -days 825 -sha256 -extfile "$CERTS/server.ext" -out "$CERTS/server.crt" 2>/dev/null
  echo "$SAN" > "$CERTS/san.txt"
fi
chmod 600 "$CERTS/ca.key"
chown root:prosody "$CERTS/server.key" && chmod 640 "$CERTS/server.key"

# 2. Trust the CA; update-ca-certificates' hook (ca-certificates-mono) copies it into Mono's store.
if ! cmp -s "$CERTS/ca.crt" /usr/local/share/ca-certificates/messenger-stub-ca.crt; then
  cp "$CERTS/ca.crt" /usr/local/share/ca-certificates/messenger-stub-ca.crt
  update-ca-certificates >/dev/null 2>&1 || true
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt || true; fi
fi

# 3. Host names -> 127.0.0.1 (one line, added once).
grep -q 'messenger-stub' /etc/hosts || echo "127.0.0.1 $(echo $HOSTS) # messenger-stub" >> /etc/hosts

# 3b. No sound card here: a null ALSA default device (stubs/asound.conf), so sounds finish.
grep -qs '[0-9]' /proc/asound/cards || [ -e /etc/asound.conf ] || cp "$DIR/asound.conf" /etc/asound.conf

# 4. Prosody as the prosody user. A Debian-started system instance would hold our ports: stop it.
stop_pid() { kill "$(cat "$1")" 2>/dev/null || true; for _ in $(seq 20); do pid_alive "$1" || return 0; sleep 0.5; done; }
if pid_alive /run/prosody/prosody.pid; then
  if [ -d /run/systemd/system ]; then systemctl stop prosody 2>/dev/null || true; fi
  stop_pid /run/prosody/prosody.pid
fi
PID=$RUN/prosody/prosody.pid
if pid_alive "$PID" && { [ "$CFG" -nt "$PID" ] || [ "$CERTS/server.crt" -nt "$PID" ] || ! port_open 5222; }; then
  stop_pid "$PID"   # ours, but outdated or not answering: restart it
fi
chown -R prosody:prosody "$RUN/prosody"
if ! pid_alive "$PID"; then
  runuser -u prosody -- prosody --config "$CFG" -D
fi
wait_port 5222 "$RUN/prosody/prosody.log"
wait_port 5281 "$RUN/prosody/prosody.log"
pid_alive "$PID" || { echo "setup-server: prosody did not stay up; log tail:" >&2; tail -n 30 "$RUN/prosody/prosody.log" >&2; exit 1; }

# 5. The program's web services stand-in (HTTPS on 127.0.0.1:443), if it exists.
if [ -f "$DIR/webservices.py" ]; then
  if ! pid_alive "$RUN/webservices.pid" && ! port_open 443; then
    STUB_CERT=$CERTS/server.crt STUB_KEY=$CERTS/server.key STUB_CA=$CERTS/ca.crt \
    STUB_PROSODY_CONFIG=$CFG STUB_PROSODY_DATA=$RUN/prosody \
      setsid nohup python3 "$DIR/webservices.py" >> "$RUN/webservices.log" 2>&1 < /dev/null &
    echo $! > "$RUN/webservices.pid"
  fi
  wait_port 443 "$RUN/webservices.log"
fi
echo "setup-server: prosody is up (accounts: prosodyctl --config $CFG register NUMBER 203.0.113.10 PASSWORD)"

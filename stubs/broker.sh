#!/usr/bin/env bash
# Stand-in for the cloud IoT broker and the VCI device, for this machine only.
# Usage: stubs/broker.sh DIR
# Writes a test CA, a broker certificate for mqtt-broker.example and a client certificate
# (DIR/certs/root.pem, DIR/certs/cert.pfx with an empty password), points mqtt-broker.example at
# 127.0.0.1 in /etc/hosts, starts Debian's mosquitto on 127.0.0.1:8883 requiring client
# certificates, and starts the device: it answers each frame on vcitx/ with "vcitx/ FRAME" on vcirx/.
# Run it as root; it stops the broker and device that it started before.
set -e
mkdir -p "$1/certs"
certs=$(cd "$1/certs" && pwd)
cd "$certs"
broker='mosquitto -c /tmp/vci-broker/mosquitto.conf'
pkill -f 'mosquitto_sub .*-t vcitx/' || true
pkill -f "^$broker" || true
while pgrep -f "^$broker" >/dev/null; do sleep 0.1; done

openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=vci-test-ca -keyout ca.key -out root.pem 2>/dev/null
sign() {
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$2" -keyout "$1.key" -out "$1.csr" 2>/dev/null
  printf 'subjectAltName=DNS:%s\n' "$2" > "$1.ext"
  openssl x509 -req -in "$1.csr" -CA root.pem -CAkey ca.key -CAcreateserial -days 365 -extfile "$1.ext" -out "$1.crt" 2>/dev/null
}
sign server mqtt-broker.example
sign client vci-client
openssl pkcs12 -export -inkey client.key -in client.crt -passout pass: \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out cert.pfx
# mosquitto drops to its own user: it must reach the broker's files.
mkdir -p /tmp/vci-broker
cp root.pem server.crt server.key /tmp/vci-broker/
chmod 755 /tmp/vci-broker && chmod 644 /tmp/vci-broker/*
grep -q ' mqtt-broker.example$' /etc/hosts || echo '127.0.0.1 mqtt-broker.example' >> /etc/hosts

cat > /tmp/vci-broker/mosquitto.conf <<CONF
listener 8883 127.0.0.1
cafile /tmp/vci-broker/root.pem
certfile /tmp/vci-broker/server.crt
keyfile /tmp/vci-broker/server.key
require_certificate true
allow_anonymous true
CONF
$broker >/dev/null 2>&1 &
tls="-h mqtt-broker.example -p 8883 --cafile $certs/root.pem --cert $certs/client.crt --key $certs/client.key"
for i in $(seq 50); do
  mosquitto_pub $tls -t ping -m up 2>/dev/null && break
  [ "$i" = 50 ] && echo "broker did not start" >&2 && exit 1
  sleep 0.2
done
mosquitto_sub $tls -v -t vcitx/ 2>/dev/null | mosquitto_pub $tls -t vcirx/ -l >/dev/null 2>&1 &

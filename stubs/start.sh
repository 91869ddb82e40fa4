#!/bin/bash
# Starts the local stand-ins (OpenVPN server, HTTPS downloads/license server) in stubs/run; safe to rerun
set -e
cd "$(dirname "$0")"
[ -f run/pids ] && bash stop.sh
mkdir -p run/client run/www/helper
cd run
R=$PWD

# Throwaway CA, OpenVPN server cert, HTTPS cert (kept across runs)
sign() { # name, common name, extensions
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=$2" -keyout $1.key -out $1.csr 2>/dev/null
  openssl x509 -req -in $1.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -out $1.crt \
    -extfile <(printf "basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\n$3\n") 2>/dev/null
  rm -f $1.csr
}
if [ ! -f https.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VeltaNex stand-in CA" \
    -keyout ca.key -out ca.crt 2>/dev/null
  sign server "vpn stand-in" "extendedKeyUsage=serverAuth"
  sign https downloads.example \
    "extendedKeyUsage=serverAuth\nsubjectAltName=DNS:downloads.example,DNS:license.example"
fi

# Trust the CA (system and Mono), resolve the host names locally
T=/usr/local/share/ca-certificates/veltanex-standins.crt
if ! cmp -s ca.crt $T; then
  cp ca.crt $T
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
grep -q '^127.0.0.1 downloads.example license.example$' /etc/hosts ||
  echo '127.0.0.1 downloads.example license.example' >> /etc/hosts

# Update offer: installer stand-in and update.json
EXE=teltaVik-VPN-Helper-Setup-0.3.0.exe
mcs -nologo -out:www/helper/$EXE ../installer/Installer.cs >/dev/null
SUM=$(sha256sum www/helper/$EXE | cut -d' ' -f1)
printf '{"version":"0.3.0","downloadUrl":"https://downloads.example/helper/%s","sha256":"%s","releaseNotes":"%s","mandatory":false}\n' \
  $EXE $SUM "Stand-in release 0.3.0." > www/helper/update.json

# Client profile as a user gets it
cp ca.crt client/ca.crt
printf '%s\n' client 'dev tun' 'proto udp' 'remote localhost 1194' nobind 'ca ca.crt' \
  'remote-cert-tls server' auth-user-pass 'verb 3' > client/client.ovpn

# Start both servers in the background and wait until they are ready
rm -f openvpn-server.log
nohup python3 ../https_server.py www https.crt https.key >https-server.log 2>&1 </dev/null &
echo $! > pids
nohup openvpn --cd "$R" --config ../server.conf --log openvpn-server.log >/dev/null 2>&1 </dev/null &
echo $! >> pids
for i in $(seq 150); do
  for p in $(cat pids); do kill -0 $p 2>/dev/null || break 2; done
  if (: >/dev/tcp/127.0.0.1/443) 2>/dev/null &&
     grep -q 'Initialization Sequence Completed' openvpn-server.log 2>/dev/null; then
    echo "stand-ins running (pids $(echo $(cat pids)))"; exit 0
  fi
  sleep 0.2
done
echo "stand-ins failed to start; see $R/https-server.log and $R/openvpn-server.log" >&2
bash ../stop.sh
exit 1

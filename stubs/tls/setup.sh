#!/bin/sh
# Points the launcher's own https names (the account server and the web sign-in site) at this
# machine, for the server stand-in: a local CA that the system and Mono trust, a certificate for
# those names, and hosts entries for 127.0.0.1. Run once as root; tls-proxy.sh then serves them.
set -e
dir=/etc/apexflow-stand-in
names="account.evlanix.example bugs.flowgames.example"
mkdir -p "$dir"
if [ ! -f "$dir/server.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ApexFlow stand-in CA" \
        -keyout "$dir/ca.key" -out "$dir/ca.crt"
    openssl req -newkey rsa:2048 -nodes -subj "/CN=account.evlanix.example" \
        -keyout "$dir/server.key" -out "$dir/server.csr"
    printf 'subjectAltName=%s\n' "$(echo $names | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > "$dir/san.ext"
    openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
        -days 3650 -extfile "$dir/san.ext" -out "$dir/server.crt"
    cat "$dir/server.key" "$dir/server.crt" > "$dir/server.pem"
    cp "$dir/ca.crt" /usr/local/share/ca-certificates/apexflow-stand-in.crt
    update-ca-certificates
    cert-sync /etc/ssl/certs/ca-certificates.crt
fi
for name in $names; do
    grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done

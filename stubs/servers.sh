#!/bin/bash
# Starts the stand-in servers (stubs/servers: zone.example, homepage.example, lumen.crest,
# broken.pat, clearnet-stand-in.net and the PTLS gateway) in the background, points their names at
# their loopback addresses in /etc/hosts and makes web_root trusted for Mono. Does nothing for a
# server already listening, so it may run any number of times.
set -e
here="$(cd "$(dirname "$0")" && pwd)"

listening() { (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null; }

for line in "127.0.0.2 zone.example homepage.example" "127.0.0.3 lumen.crest" "127.0.0.4 broken.pat" \
    "127.0.0.6 clearnet-stand-in.net pay.clearnet-stand-in.net"; do
    grep -qxF "$line" /etc/hosts || echo "$line" >> /etc/hosts
done

# Mono trusts what its own store holds: the system's roots and the stand-ins' web_root.
cat /etc/ssl/certs/ca-certificates.crt "$here/certs/web_root.pem" 2>/dev/null > /tmp/stub-roots.crt || true
cert-sync --quiet /tmp/stub-roots.crt >/dev/null

if ! listening 127.0.0.5 443; then
    dotnet build "$here/servers/Servers.csproj" -v q -nologo >/tmp/stub-servers-build.log 2>&1 \
        || { cat /tmp/stub-servers-build.log; exit 1; }
    nohup mono "$here/servers/bin/Debug/net48/Servers.exe" "$here/servers" </dev/null >/tmp/stub-servers.log 2>&1 &
    for i in $(seq 50); do listening 127.0.0.5 443 && break; sleep 0.2; done
    listening 127.0.0.5 443 || { cat /tmp/stub-servers.log; exit 1; }
fi

# --- Fennec relay: started here by the Fennec stand-in's own lines (below this mark) ---
if ! listening 127.0.0.1 7717; then
    nohup python3 "$here/fennec/relay.py" </dev/null >/tmp/stub-fennec-relay.log 2>&1 &
    for i in $(seq 25); do listening 127.0.0.1 7717 && break; sleep 0.2; done
    listening 127.0.0.1 7717 || { cat /tmp/stub-fennec-relay.log; exit 1; }
fi

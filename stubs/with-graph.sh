#!/usr/bin/env bash
# Runs a command against the Graph stand-in (stubs/GraphStub): adds the /etc/hosts lines for
# graph.microsoft.com, login.microsoftonline.com and clients3.google.com when they are missing,
# starts the stand-in in the background on a tenant file, waits until it answers, runs the command
# with SSL_CERT_FILE set to the system's certificates plus the stand-in's, then stops the stand-in.
# Usage: bash stubs/with-graph.sh <tenant.json> <command> [args...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
tenant=$(realpath "$1")
shift

for host in graph.microsoft.com login.microsoftonline.com clients3.google.com; do
    grep -qE "^127\.0\.0\.1[[:space:]].*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

state=$(mktemp -d)
dotnet build "$here/GraphStub/GraphStub.csproj" -nologo -v q -o "$state/bin" > "$state/build.log" || { cat "$state/build.log"; exit 1; }
dotnet "$state/bin/GraphStub.dll" "$tenant" "$state/graphstub.pem" > "$state/stub.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null || true; rm -rf "$state"' EXIT

for _ in $(seq 1 120); do
    if [ -s "$state/graphstub.pem" ] && curl -s -o /dev/null --cacert "$state/graphstub.pem" https://clients3.google.com/generate_204; then
        break
    fi
    kill -0 $stub 2>/dev/null || { cat "$state/stub.log"; exit 1; }
    sleep 0.5
done
cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$state/graphstub.pem" > "$state/bundle.pem"
export SSL_CERT_FILE="$state/bundle.pem"

set +e
"$@"
status=$?
exit $status

#!/usr/bin/env bash
# bash run.sh test : installs what is missing, builds, starts the ADFS and SAP stand-in, runs the tests and stops it.
set -e
cd "$(dirname "$0")"

packages="mono-complete curl"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

started=""
trap 'kill $started 2>/dev/null || true' EXIT

# waits until a started server answers at $1
wait_for() {
    for _ in $(seq 60); do
        curl -s -o /dev/null --cacert stubs/AdfsSap/localhost.pem "$1" && return 0
        sleep 1
    done
    echo "no answer from $1" >&2
    return 1
}

start_stand_in() {
    cert-sync stubs/AdfsSap/localhost.pem >/dev/null
    dotnet build -c Release stubs/AdfsSap
    (cd stubs/AdfsSap && exec dotnet bin/Release/net10.0/AdfsSap.dll) &
    started="$started $!"
    wait_for https://localhost:9443/adfs/ls/
}

case "$1" in
    test)
        start_stand_in
        dotnet test tests
        ;;
    *)
        echo "usage: bash run.sh test" >&2
        exit 2
        ;;
esac

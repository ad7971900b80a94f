#!/usr/bin/env bash
# bash run.sh test  : installs what is missing, builds, starts the ADFS and SAP stand-in and the example site,
#                     runs the tests and stops all that it started.
# bash run.sh start : the same without the tests: serves the example site until Ctrl+C.
set -e
cd "$(dirname "$0")"

packages="mono-complete mono-fastcgi-server4 nginx-light curl"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

site_port=8080        # also in example/nginx.conf and example/Web.config (RedirectUri)
fastcgi_port=9000     # also in example/nginx.conf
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

start_all() {
    cert-sync stubs/AdfsSap/localhost.pem >/dev/null
    dotnet build -c Release stubs/AdfsSap
    (cd stubs/AdfsSap && exec dotnet bin/Release/net10.0/AdfsSap.dll) &
    started="$started $!"

    dotnet build src -o example/bin
    fastcgi-mono-server4 /applications=/:"$PWD/example" /socket=tcp:127.0.0.1:$fastcgi_port &
    started="$started $!"
    nginx -p "$PWD/example" -c nginx.conf &
    started="$started $!"

    wait_for https://localhost:9443/adfs/ls/
    wait_for http://localhost:$site_port/Default.aspx
}

case "$1" in
    test)
        start_all
        dotnet test tests
        ;;
    start)
        start_all
        echo "Open http://localhost:$site_port/Default.aspx to sign in, or http://localhost:$site_port/Default.aspx?sap=1 to sign in with SAP too."
        wait
        ;;
    *)
        echo "usage: bash run.sh test | start" >&2
        exit 2
        ;;
esac

#!/usr/bin/env bash
# bash run.sh test : installs what is missing, builds and runs the tests.
set -e
cd "$(dirname "$0")"

packages="mono-complete"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

case "$1" in
    test)
        dotnet test tests
        ;;
    *)
        echo "usage: bash run.sh test" >&2
        exit 2
        ;;
esac

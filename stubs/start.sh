#!/usr/bin/env bash
# Starts the bot against the stand-in servers (stubs/Server): builds, starts the stand-in, writes
# its token into the bot's conf/token.txt and starts the bot from its output folder. Each line typed
# here is a message from tester in #general; the stand-in prints what the bot says. Ctrl-D ends both.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo
out=src/bin/Debug/net10.0
ca=$PWD/stubs/Server/bin/standin-ca.pem
printf %s MTAwMDAwMDAwMDAwMDAwMDAx.c3RhbmQtaW4.c3RhbmQtaW4tdG9rZW4tZm9yLXN5ZGFiZXg > $out/conf/token.txt
rm -f "$ca"
(while [ ! -s "$ca" ]; do sleep 0.2; done; cd $out && SSL_CERT_FILE="$ca" exec dotnet Sydabex.dll) &
bot=$!
trap 'kill $bot 2>/dev/null' EXIT
dotnet stubs/Server/bin/Debug/net10.0/StandIn.dll "$ca"

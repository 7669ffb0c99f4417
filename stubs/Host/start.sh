#!/usr/bin/env bash
# Starts the fiscal server stand-in (stubs/FiscalServer, on 127.0.0.1:8609) and the program on the text platform
# (stubs/Host) in this terminal; the server stops when the program ends. Commands are read from standard input.
# `start.sh key PASSWORD` instead has the stand-in's certification centre issue a cashier key and certificate
# (for the server's taxpayer) into the program's cert folder.
# Data: $ERCLIENT_DATA (default ~/.erclient): app/ is the program's data folder ($HOME of the app: settings, store,
# cert/, wares.json), fiscalserver.json and fiscalserver.log are the server's.
set -e
root="$(cd "$(dirname "$0")/../.." && pwd)"
data="${ERCLIENT_DATA:-$HOME/.erclient}"
mkdir -p "$data/app"
echo "Building (the first time takes a minute or two)..." >&2
for project in stubs/FiscalServer stubs/Host; do
	dotnet build "$root/$project" -nologo -v q > "$data/build.log" 2>&1 || { cat "$data/build.log"; exit 1; }
done
if [ "$1" = key ]; then
	exec dotnet "$root/stubs/FiscalServer/bin/Debug/net10.0/FiscalServer.dll" issue --data "$data/fiscalserver.json" \
		--out "$data/app/cert" --password "$2"
fi
[ -f "$data/app/wares.json" ] || cp "$root/005_LogicPOSTerminal/wares.json" "$data/app/"
if (echo > /dev/tcp/127.0.0.1/8609) 2> /dev/null; then
	echo "Port 8609 is in use: is another fiscal server running?" >&2
	exit 1
fi
dotnet "$root/stubs/FiscalServer/bin/Debug/net10.0/FiscalServer.dll" --port 8609 --data "$data/fiscalserver.json" \
	< /dev/null > "$data/fiscalserver.log" 2>&1 &
server=$!
trap 'kill $server 2> /dev/null' EXIT
until (echo > /dev/tcp/127.0.0.1/8609) 2> /dev/null; do
	kill -0 $server 2> /dev/null || { cat "$data/fiscalserver.log"; exit 1; }
	sleep 0.2
done
HOME="$data/app" dotnet "$root/stubs/Host/bin/Debug/net10.0/Host.dll"

#!/usr/bin/env bash
# Starts both stand-ins with the sample data, then the service under mono-service in the
# foreground (Ctrl-C stops all three). The event log goes to $LOG/RennoLioLog, one file an
# entry; the receiver keeps what it gets in $RECEIVED.
set -euo pipefail
cd "$(dirname "$0")/.."
LOG=${LOG:-/tmp/rennolio-log}
RECEIVED=${RECEIVED:-/tmp/rennolio-received}
for project in src/RennoLio.csproj stubs/SqlServerStandIn stubs/ChannelManagerStandIn; do
    dotnet build "$project" -nologo -v q -clp:ErrorsOnly
done
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll 14330 db/schema.sql stubs/SqlServerStandIn/data &
dotnet stubs/ChannelManagerStandIn/bin/Debug/net10.0/ChannelManagerStandIn.dll 18080 stubs/ChannelManagerStandIn/bookings.txt "$RECEIVED" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for port in 14330 18080; do
    until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$LOG \
    mono-service --no-daemon -d:src/bin/Debug/net48 -l:/tmp/rennolio.lock RennoLio.exe

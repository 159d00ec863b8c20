#!/usr/bin/env bash
# Builds the service and the stand-ins, lays out an installation tree in ./install (bin/ with
# NsdWatchdog.exe and nsd.exe; config/, etc/, log/) and runs the service there under mono-service.
# Its arguments (-d debug, -v verbose) go on to OnStart. Stop it with: kill $(cat install/service.lock)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/nsd/NsdStub.csproj -nologo -v q
dotnet build src/NsdWatchdog.csproj -nologo -v q
root=$PWD/install
mkdir -p "$root/bin" "$root/log"
cp src/bin/Debug/net48/NsdWatchdog.exe stubs/nsd/bin/Debug/net48/nsd.exe "$root/bin/"
cp -rp stubs/config stubs/etc "$root/"
cd "$root/bin"
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$root/log/events" \
    mono-service -l:"$root/service.lock" -d:"$root/bin" NsdWatchdog.exe "$@"

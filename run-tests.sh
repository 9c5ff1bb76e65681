#!/usr/bin/env bash
# Builds the solution, starts the database stand-in on a new data file, runs all the tests, stops the stand-in.
# Settings: VSA_DB_PORT (14330).
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
export VSA_DB_PORT=${VSA_DB_PORT:-14330}
RUN=$(mktemp -d)
export VSA_DB_FILE=$RUN/vsa.db
export VSA_CONNECTION_STRING="Data Source=127.0.0.1,$VSA_DB_PORT;Initial Catalog=ksubscribers;User ID=sa;Password=tests"
dotnet build Pridavex.slnx
dotnet build stubs/VsaDatabase -c Release
dotnet run --project stubs/VsaDatabase -c Release --no-build > "$RUN/db.log" 2>&1 &
DB_PID=$!
trap 'kill $DB_PID 2>/dev/null; rm -rf "$RUN"' EXIT
until grep -qs listening "$RUN/db.log"; do
    kill -0 $DB_PID 2>/dev/null || { cat "$RUN/db.log"; exit 1; }
    sleep 0.5
done
dotnet test Pridavex.slnx --no-build

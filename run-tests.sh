#!/usr/bin/env bash
# Builds the solution and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet test Pridavex.slnx

#!/usr/bin/env bash
# Sets the machine up (setup.sh), builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet test tests/Tests.csproj --no-build

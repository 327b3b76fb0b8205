#!/usr/bin/env bash
# The project's test command: starts the delivery servers, builds everything and runs the tests
# under Mono, with Mono's file-backed registry in a folder of its own. Needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers.sh
export MONO_REGISTRY_PATH=$(mktemp -d)
dotnet build example
dotnet test tests

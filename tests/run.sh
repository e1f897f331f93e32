#!/usr/bin/env bash
# Runs every test, among the stand-ins (stubs/standins.sh). The TPM 1.2 tests get a run of their
# own against the TPM 1.2 stand-in, since TpmHelper keeps the TPM version it found for the whole
# process.
set -e
cd "$(dirname "$0")/.."
dotnet test Security.sln --filter "Tpm!=1.2"
TBS_TPM_PORT=2421 dotnet test Security.sln --no-build --filter "Tpm=1.2"

#!/usr/bin/env bash
# Construit toutes les doublures de stubs/ (un projet par dossier).
set -euo pipefail
cd "$(dirname "$0")"
for p in */*.csproj; do dotnet build "$p" -nologo -v q | grep -E "error|Erreur" || true; done

#!/usr/bin/env bash
# Construit Riftplay et ses doublures, démarre celles-ci, puis lance Riftplay en mode test avec elles.
# Usage : bash stubs/start.sh [DOSSIER_DES_DONNEES] [options de Riftplay…]   (défaut : /tmp/riftplay)
# VITESSE=20 : facteur de temps de la partie jouée par la doublure du jeu (stubs/live/partie.json).
set -euo pipefail
cd "$(dirname "$0")/.."
data=$(realpath -m "${1:-/tmp/riftplay}"); shift || true
b=bin/Debug
dotnet build -nologo -v q >/dev/null
bash stubs/build.sh
# outils cherchés à leur place par le programme : whisper-cli avec un modèle (factice) et l'outil Claude
mkdir -p "$data/obs" "$data/_local/whisper" "$data/home/.local/bin"
cp stubs/whisper/$b/net48/whisper-cli.exe "$data/_local/whisper/"
[ -f "$data/_local/whisper/ggml-large-v3-turbo-q5_0.bin" ] || head -c 4096 /dev/urandom > "$data/_local/whisper/ggml-large-v3-turbo-q5_0.bin"
cp stubs/claude/$b/net48/claude.exe "$data/home/.local/bin/"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ "$(id -u)" = 0 ]; then   # hôtes web (Data Dragon, FFmpeg, mises à jour, whisper.cpp) sur 127.0.0.1:443
  bash stubs/webhosts/setup.sh
  dotnet stubs/webhosts/$b/net10.0/webhosts.dll > "$data/webhosts.log" 2>&1 & pids+=($!)
fi
dotnet stubs/obs/$b/net10.0/obs.dll --config="$data/obs" --port=4455 > "$data/obs.log" 2>&1 & pids+=($!)
dotnet stubs/live/$b/net10.0/live.dll stubs/live/partie.json --port=29990 --speed="${VITESSE:-20}" > "$data/live.log" 2>&1 & pids+=($!)
export MONO_IOMAP=all HOME="$data/home" PATH="$PWD/stubs/explorer/$b/net48:$PATH"
run=(mono bin/Debug/net48/Riftplay.exe "--dossier-donnees=$data" --sans-processus --moments-forts
     --live-url=http://127.0.0.1:29990/liveclientdata/ --obs-url=ws://127.0.0.1:4455 "--obs-config=$data/obs" "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a "${run[@]}"; fi

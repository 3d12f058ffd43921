#!/usr/bin/env bash
# Prépare la doublure des hôtes web (stubs/webhosts) ; à lancer en root, autant de fois qu'on veut.
# - /etc/hosts : les noms d'hôtes du programme pointent sur 127.0.0.1 ;
# - une autorité de certification locale et un certificat serveur portant ces noms (openssl),
#   dans $PKI (par défaut /etc/riftplay-webhosts, partagé par tous les arbres de travail) ;
# - le système et Mono font confiance à l'autorité (update-ca-certificates, puis cert-sync par
#   ca-certificates-mono : magasin machine de Mono, lu par tous les utilisateurs).
# Ensuite : dotnet stubs/webhosts/bin/Debug/net10.0/webhosts.dll [--mauvaise-empreinte]
set -euo pipefail
cd "$(dirname "$0")/../.."
PKI=${PKI:-/etc/riftplay-webhosts}
# hôte du site des mises à jour : celui de Settings.DefaultUpdateUrl
update=$(grep -o 'DefaultUpdateUrl = "https://[^/"]*' src/Settings.cs | sed 's|.*https://||')
names="ddragon.leagueoflegends.com www.gyan.dev $update api.github.com github.com huggingface.co"

for n in $names; do
  grep -qE "^127\.0\.0\.1(\s+\S+)*\s+${n//./\\.}(\s|$)" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done

mkdir -p "$PKI"
if [ ! -f "$PKI/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Riftplay doublures CA" \
    -keyout "$PKI/ca.key" -out "$PKI/ca.crt" 2>/dev/null
  rm -f "$PKI/server.crt"
fi
san=$(printf 'DNS:%s,' $names); san=${san%,}
# certificat serveur refait s'il manque ou s'il ne porte pas tous les noms
if [ ! -f "$PKI/server.crt" ] || ! openssl x509 -in "$PKI/server.crt" -noout -ext subjectAltName | grep -q "${san//,/, }"; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=ddragon.leagueoflegends.com" \
    -keyout "$PKI/server.key" -out "$PKI/server.csr" 2>/dev/null
  openssl x509 -req -in "$PKI/server.csr" -CA "$PKI/ca.crt" -CAkey "$PKI/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san") -out "$PKI/server.crt" 2>/dev/null
fi
chmod 644 "$PKI"/server.key "$PKI"/server.crt

# l'autorité rejoint le magasin du système ; update-ca-certificates relance cert-sync sur tout le
# paquet (cert-sync seul sur un fichier retirerait de Mono les autres autorités)
cp "$PKI/ca.crt" /usr/local/share/ca-certificates/riftplay-webhosts-ca.crt
update-ca-certificates >/dev/null 2>&1
echo "Doublure des hôtes web prête : $names -> 127.0.0.1 (certificats dans $PKI)."

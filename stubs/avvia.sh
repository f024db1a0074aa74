#!/usr/bin/env bash
# Lays out a sample installation in prova/ (untracked) and starts IxtaTia in it:
#   prova/DorlaFen/IxtaTia       IxtaTia's build
#   prova/DorlaFen/DorlaEsempio  the stand-in program (stubs/programma) at 1.0.0
#   prova/sito                   the stand-in DorlaFen site (stubs/sito.py), publishing 1.1.0 over HTTPS
#   prova/config                 XDG_CONFIG_HOME: IxtaTia's data folder and Mono's certificate store
# Arguments go to IxtaTia (e.g. /nascosto). PORTA sets the site's port (8443), RALLENTA slows it down.
set -eu
radice=$(cd "$(dirname "$0")/.." && pwd)
prova=$radice/prova
porta=${PORTA:-8443}
export XDG_CONFIG_HOME=$prova/config
dati=$XDG_CONFIG_HOME/DorlaFen/IxtaTia
costruisci() { dotnet build "$@" -c Release -nologo -v q >/dev/null; }
costruisci "$radice/src/IxtaTia.csproj" -o "$prova/DorlaFen/IxtaTia"
if [ ! -f "$prova/DorlaFen/DorlaEsempio/DorlaEsempio.exe" ]; then
  costruisci "$radice/stubs/programma" -p:Version=1.0.0 -o "$prova/DorlaFen/DorlaEsempio"
fi
costruisci "$radice/stubs/programma" -p:Version=1.1.0 -o "$prova/nuova"
mkdir -p "$prova/sito/installer" "$dati"
cp "$prova/nuova/DorlaEsempio.exe" "$prova/sito/installer/DorlaEsempio-1.1.0.exe"
cat > "$prova/sito/pubblica.json" <<EOT
{"DorlaEsempio": {"versione": "1.1.0", "installer": "DorlaEsempio-1.1.0.exe", "url": "installer/DorlaEsempio-1.1.0.exe",
  "novita": "Finestra con nome e versione aggiornati."}}
EOT
if [ ! -f "$prova/localhost.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$prova/localhost.key" -out "$prova/localhost.crt" 2>/dev/null
fi
cert-sync --user "$prova/localhost.crt" >/dev/null
[ -f "$dati/impostazioni.json" ] || printf '{"globale": {"indirizzosito": "https://localhost:%s"}}\n' "$porta" > "$dati/impostazioni.json"
python3 "$radice/stubs/sito.py" "$prova/sito" "$porta" "$prova/localhost.crt" "$prova/localhost.key" 2>"$prova/sito.log" &
sito=$!
trap 'kill $sito' EXIT
mono "$prova/DorlaFen/IxtaTia/IxtaTia.exe" "$@"

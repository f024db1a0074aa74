#!/usr/bin/env python3
"""Stand-in for the DorlaFen site: a static HTTPS site on localhost.

sito.py CARTELLA PORTA CERTIFICATO CHIAVE
At start it reads CARTELLA/pubblica.json ({nome: {versione, installer, url, novita}}),
computes each published file's sha256 and size and writes CARTELLA/script/manifest.json,
then serves CARTELLA. RALLENTA=secondi pauses after each KiB sent, to see a slow download.
"""
import functools, hashlib, http.server, json, os, ssl, sys, time

cartella, porta, certificato, chiave = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
with open(os.path.join(cartella, 'pubblica.json')) as f:
    manifest = json.load(f)
for voce in manifest.values():
    with open(os.path.join(cartella, voce['url']), 'rb') as f:
        dati = f.read()
    voce['sha256'] = hashlib.sha256(dati).hexdigest()
    voce['dimensione'] = len(dati)
os.makedirs(os.path.join(cartella, 'script'), exist_ok=True)
with open(os.path.join(cartella, 'script', 'manifest.json'), 'w') as f:
    json.dump(manifest, f, indent=2)


class Gestore(http.server.SimpleHTTPRequestHandler):
    def copyfile(self, sorgente, destinazione):
        while blocco := sorgente.read(1024):
            destinazione.write(blocco)
            time.sleep(float(os.environ.get('RALLENTA', '0')))


contesto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
contesto.load_cert_chain(certificato, chiave)
server = http.server.ThreadingHTTPServer(('localhost', porta), functools.partial(Gestore, directory=cartella))
server.socket = contesto.wrap_socket(server.socket, server_side=True)
server.serve_forever()

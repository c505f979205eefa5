#!/usr/bin/python3
# Stand-in for the SMTP server (Debian's python3-aiosmtpd) started by the tests on 127.0.0.1, on a free port.
# Usage: /usr/bin/python3 stubs/serveur_smtp.py DOSSIER [--utilisateur U --mot-de-passe P] [--jetons FICHIER]
#  - prints the port on its first line, serves until its standard input closes;
#  - stores each received message as DOSSIER/<session>-<message>.eml (session = connection number from 1);
#  - with --utilisateur/--jetons, a login is required: AUTH PLAIN/LOGIN accept U and P only, AUTH XOAUTH2
#    ("user=<email>\x01auth=Bearer <jeton>\x01\x01") accepts a pair written as a line "<email> <jeton>" in
#    FICHIER, read again at each login. Anything else gets 535.
import argparse
import asyncio
import itertools
import logging
import os
import sys
import warnings
from base64 import b64decode

from aiosmtpd.smtp import MISSING, SMTP, AuthResult, LoginPassword


class Gestionnaire:
    def __init__(self, dossier, session, fichier_jetons):
        self.dossier, self.session, self.fichier_jetons = dossier, session, fichier_jetons
        self.messages = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        nom = os.path.join(self.dossier, "%03d-%03d" % (self.session, next(self.messages)))
        with open(nom + ".tmp", "wb") as f:
            f.write(envelope.original_content)
        os.replace(nom + ".tmp", nom + ".eml")
        return "250 OK"

    async def auth_XOAUTH2(self, server, args):
        try:
            donnees = await server.challenge_auth("") if len(args) == 1 else b64decode(args[1], validate=True)
        except ValueError:
            donnees = b""
        if donnees is MISSING:
            return AuthResult(success=False, handled=True)
        champs = donnees.decode("utf-8", "replace").split("\x01")
        paires = set()
        if self.fichier_jetons and os.path.exists(self.fichier_jetons):
            with open(self.fichier_jetons, encoding="utf-8") as f:
                paires = {tuple(ligne.split()) for ligne in f if ligne.strip()}
        if (len(champs) == 4 and champs[0].startswith("user=") and champs[1].startswith("auth=Bearer ")
                and champs[2:] == ["", ""] and (champs[0][5:], champs[1][12:]) in paires):
            return AuthResult(success=True, auth_data=champs[0][5:])
        return AuthResult(success=False, handled=False)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("dossier")
    p.add_argument("--utilisateur")
    p.add_argument("--mot-de-passe")
    p.add_argument("--jetons")
    a = p.parse_args()
    logging.getLogger("mail.log").setLevel(logging.ERROR)
    warnings.simplefilter("ignore")
    compte = (a.utilisateur or "").encode(), (a.mot_de_passe or "").encode()

    def verifier(server, session, envelope, mecanisme, donnees):
        ok = isinstance(donnees, LoginPassword) and a.utilisateur is not None and (donnees.login, donnees.password) == compte
        return AuthResult(success=ok, handled=False, auth_data=donnees if ok else None)

    sessions = itertools.count(1)
    exiger = a.utilisateur is not None or a.jetons is not None

    def fabrique():
        smtp = SMTP(Gestionnaire(a.dossier, next(sessions), a.jetons), hostname="127.0.0.1",
                    authenticator=verifier, auth_required=exiger, auth_require_tls=False)
        # RFC 4954: an AUTH line may pass the 512 octets of other commands (XOAUTH2 carries a whole
        # token); 1000 stays within the reader's line limit
        smtp.command_size_limits["AUTH"] = 1000
        return smtp

    boucle = asyncio.new_event_loop()
    serveur = boucle.run_until_complete(boucle.create_server(fabrique, "127.0.0.1", 0))
    print(serveur.sockets[0].getsockname()[1], flush=True)
    fin = boucle.run_in_executor(None, sys.stdin.read)
    boucle.run_until_complete(fin)
    serveur.close()


if __name__ == "__main__":
    main()

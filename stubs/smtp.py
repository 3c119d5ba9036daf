# SMTP stand-in for the hotels' mail server: aiosmtpd on 127.0.0.1:2525 delivering into a maildir.
# Plain SMTP as a local relay would take it (WinMail, CDO); STARTTLS is offered, not required, and
# after it AUTH is checked against the one user and password given here (the TLS failure mail,
# FO_CONT.S16_IND = 2, signs in with FO_CONTROL.ML_AT / ML_PS).
# The TLS security level is lowered to 0 because Mono's TLS client offers only signature
# algorithms that OpenSSL 3 refuses at its default level.
# Usage: python3 smtp.py MAILDIR CERT.pem KEY.pem USER PASSWORD
import ssl
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

maildir, cert, key, user, password = sys.argv[1:6]

tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.set_ciphers("DEFAULT:@SECLEVEL=0")
tls.load_cert_chain(cert, key)


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login.decode() == user and auth_data.password.decode() == password,
                      handled=False)


Controller(Mailbox(maildir), hostname="127.0.0.1", port=2525, tls_context=tls,
           require_starttls=False, authenticator=authenticate).start()
threading.Event().wait()

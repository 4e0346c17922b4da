#!/usr/bin/env python3
"""Stand-in for the public space-weather feed servers (services.swpc.noaa.gov,
kp.gfz.de, ccmc.gsfc.nasa.gov, sdo.gsfc.nasa.gov), for machines that cannot
reach them.  It is an HTTPS proxy that ends every tunnel itself, with a
certificate from a CA made at start, and serves files from ROOT/<host>/<path>.

Usage:  python3 stubs/feeds.py ROOT CA_FILE PORT_FILE
  Writes its CA certificate (PEM) to CA_FILE, then, once ready, the port it
  listens on (127.0.0.1) to PORT_FILE.  Run the program under test with
      HTTPS_PROXY=http://127.0.0.1:<port>  SSL_CERT_FILE=<CA_FILE>
  and put answers under ROOT, e.g. ROOT/services.swpc.noaa.gov/products/x.json.
  A folder URL gets the folder's index.json.  Files are read per request; a missing file gives 404, other methods than GET 405.
"""
import datetime, os, re, signal, ssl, sys, tempfile, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography import x509
from cryptography.x509.oid import NameOID, ExtendedKeyUsageOID
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec

TYPES = {".json": "application/json", ".txt": "text/plain", ".jpg": "image/jpeg"}
HOST_RE = re.compile(r"^[a-z0-9-]+(\.[a-z0-9-]+)*$")


def pem(obj):
    return obj.public_bytes(serialization.Encoding.PEM)


def make_cert(cn, key, issuer_cert, issuer_key, host=None):
    """CA certificate when host is None (self-signed if issuer_cert is None), else a leaf for host."""
    now = datetime.datetime.now(datetime.timezone.utc)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, cn)])
    ca = host is None
    b = (x509.CertificateBuilder().subject_name(name).public_key(key.public_key())
         .issuer_name(issuer_cert.subject if issuer_cert else name)
         .serial_number(x509.random_serial_number())
         .not_valid_before(now - datetime.timedelta(days=1))
         .not_valid_after(now + datetime.timedelta(days=3650 if ca else 90))
         .add_extension(x509.BasicConstraints(ca=ca, path_length=None), critical=True)
         .add_extension(x509.KeyUsage(True, False, False, False, False, ca, ca, False, False), critical=True)
         .add_extension(x509.SubjectKeyIdentifier.from_public_key(key.public_key()), critical=False))
    if not ca:
        b = (b.add_extension(x509.SubjectAlternativeName([x509.DNSName(host)]), critical=False)
             .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.SERVER_AUTH]), critical=False)
             .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(issuer_key.public_key()),
                            critical=False))
    return b.sign(issuer_key, hashes.SHA256())


class Feeds(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, root, workdir):
        super().__init__(("127.0.0.1", 0), Proxy)
        self.root, self.workdir, self.lock, self.contexts = os.path.realpath(root), workdir, threading.Lock(), {}
        self.ca_key, self.leaf_key = ec.generate_private_key(ec.SECP256R1()), ec.generate_private_key(ec.SECP256R1())
        self.ca = make_cert("feeds stand-in CA", self.ca_key, None, self.ca_key)

    def context(self, host):  # one TLS context (leaf certificate) per host, made on first use
        with self.lock:
            if host not in self.contexts:
                leaf = make_cert(host, self.leaf_key, self.ca, self.ca_key, host)
                path = os.path.join(self.workdir, host + ".pem")
                with open(path, "wb") as f:
                    f.write(pem(leaf) + pem(self.ca) + self.leaf_key.private_bytes(
                        serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
                self.contexts[host] = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                self.contexts[host].load_cert_chain(path)
            return self.contexts[host]


class Proxy(BaseHTTPRequestHandler):
    """Outer connection: accepts CONNECT host:port, then ends TLS itself."""
    protocol_version, timeout = "HTTP/1.1", 60

    def log_message(self, *args):  # quiet: the tests print what matters
        pass

    def do_CONNECT(self):
        self.close_connection = True
        host = self.path.rsplit(":", 1)[0].lower()
        if not HOST_RE.match(host):
            return self.send_error(400)
        self.send_response_only(200, "Connection Established")
        self.end_headers()
        try:
            tls = self.server.context(host).wrap_socket(self.connection, server_side=True)
            with tls:
                Tunnel(tls, self.client_address, self.server, host)
        except Exception:  # a failed handshake or a broken tunnel ends only this connection
            pass


class Tunnel(BaseHTTPRequestHandler):
    """HTTP/1.1 requests inside one tunnel; keep-alive until the client closes."""
    protocol_version, timeout = "HTTP/1.1", 60

    def __init__(self, sock, addr, server, host):
        self.host = host
        super().__init__(sock, addr, server)

    log_message = Proxy.log_message

    def __getattr__(self, name):  # every method but GET
        if name.startswith("do_"):
            return lambda: self.send_error(405)
        raise AttributeError(name)

    def do_GET(self):
        base = os.path.join(self.server.root, self.host)
        rel = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        path, body = os.path.realpath(os.path.join(base, rel)), None
        if os.path.isdir(path):  # a folder URL such as kp.gfz.de/app/json/ is answered with its index.json
            path = os.path.join(path, "index.json")
        if path.startswith(os.path.realpath(base) + os.sep) and os.path.isfile(path):
            try:
                with open(path, "rb") as f:
                    body = f.read()
            except OSError:
                pass
        code, ctype = 200, TYPES.get(os.path.splitext(path)[1].lower(), "application/octet-stream")
        if body is None:
            code, ctype, body = 404, "text/plain", b"not found\n"
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    root, ca_file, port_file = sys.argv[1:4]
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    with tempfile.TemporaryDirectory(prefix="feeds-") as workdir:  # leaf certificate files; removed at exit
        server = Feeds(root, workdir)
        with open(ca_file, "wb") as f:
            f.write(pem(server.ca))
        with open(port_file + ".tmp", "w") as f:
            f.write("%d\n" % server.server_address[1])
        os.replace(port_file + ".tmp", port_file)
        server.serve_forever()


if __name__ == "__main__":
    main()

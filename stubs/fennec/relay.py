# Stands in for a Fennec relay: answers the Fennec core (fennec.c) on 127.0.0.1:7717 with the
# names and the directory (the site folders under sites/), the sites' pages and files, and the
# test chat fennec-test.pat, whose posted messages are kept and given to its page's requests.
# In a page, {NAME} becomes the query's NAME and {sha256:FILE} the SHA-256 of the site's FILE.
import hashlib, http.server, json, os, re, sys, time, urllib.parse

SITES = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'sites')
CHAT = 'fennec-test.pat'
messages = []


def names():
    return sorted(n for n in os.listdir(SITES) if os.path.isdir(os.path.join(SITES, n)))


class Relay(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body, signed=0):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        if signed:
            self.send_header('X-Signed-At', str(int(signed)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == '/names':
            listed = names()
            return self.answer(200, ('seq %d\n' % len(listed) + ''.join(n + '\n' for n in listed)).encode())
        if url.path == '/directory':
            return self.answer(200, ''.join(n + '\n' for n in names()).encode())
        host, _, rest = url.path[len('/site/'):].partition('/')
        if not url.path.startswith('/site/') or host not in names():
            return self.answer(404, b'')
        if host == CHAT and rest == 'messages':
            return self.answer(200, '\n'.join(messages[-20:]).encode())
        site = os.path.join(SITES, host)
        path = os.path.realpath(os.path.join(site, urllib.parse.unquote(rest)))
        if os.path.isdir(path):
            path = os.path.join(path, 'index.pml')
        elif not os.path.exists(path):
            path += '.pml'
        if not path.startswith(site + os.sep) or not os.path.isfile(path):
            return self.answer(404, b'')
        with open(path, 'rb') as f:
            body = f.read()
        if path.endswith('.pml'):
            query = dict(urllib.parse.parse_qsl(url.query))
            body = re.sub(rb'\{sha256:([^}]+)\}', lambda m: hashlib.sha256(open(os.path.join(site, m.group(1).decode()), 'rb').read()).hexdigest().encode(), body)
            body = re.sub(rb'\{(\w+)\}', lambda m: query.get(m.group(1).decode(), '').replace('\n', ' ').encode(), body)
        self.answer(200, body, os.path.getmtime(path))

    def do_POST(self):
        fields = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if self.path != '/site/%s/post' % CHAT or not str(fields.get('text', '')).strip():
            return self.answer(400, b'')
        messages.append(time.strftime('%H:%M ') + ' '.join(str(fields['text']).split()))
        self.answer(200, b'kept')

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer.allow_reuse_address = True
http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 7717), Relay).serve_forever()

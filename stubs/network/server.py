#!/usr/bin/env python3
# STAND-IN (stubs/network): not Google and not the real update channel. One small HTTPS server that
# replaces the hosts the code calls, doing the work itself with no canned answers:
#   accounts.google.com  /o/oauth2/v2/auth      consent (given at once) -> redirect with a one-time code
#   oauth2.googleapis.com /token                 authorization_code (PKCE S256) and refresh_token grants
#   www.googleapis.com   /drive/v3/files/...     files.get, generateIds; /upload/drive/v3/files resumable uploads
#   qualalin.github.io   /kamera/...             the update channel: files from <state>/channel
# Its state lives in a folder so that separate commands share it. Other uses:
#   server.py client <state> <client.json>   registers an installed-app OAuth client and writes its file
#   server.py folder <state> <name>          creates a Drive folder and prints its id
#   server.py serve <state> <cert> <key>     serves on 127.0.0.1:443
import base64, contextlib, fcntl, hashlib, http.server, json, os, secrets, ssl, sys, time, urllib.parse

STATE = None
FOLDER = 'application/vnd.google-apps.folder'

@contextlib.contextmanager
def state():
    """The state file, read and written under an exclusive lock."""
    path = os.path.join(STATE, 'state.json')
    with open(os.path.join(STATE, 'state.lock'), 'a') as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        data = json.load(open(path)) if os.path.exists(path) else {}
        for key in ('clients', 'codes', 'refresh', 'access', 'files', 'uploads'):
            data.setdefault(key, {})
        yield data
        with open(path + '.tmp', 'w') as out:
            json.dump(data, out)
        os.replace(path + '.tmp', path)

def new_id():
    return secrets.token_urlsafe(24).replace('-', 'A').replace('_', 'B')

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        sys.stderr.write('stub-network: %s %s\n' % (self.headers.get('Host'), fmt % args))

    def send(self, status, body=b'', headers=None, kind='application/json'):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, reason='', message=''):
        self.send(status, {'error': {'code': status, 'message': message or reason, 'errors': [{'reason': reason}]}})

    def body(self):
        if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length') or 0))
        data = b''
        while (size := int(self.rfile.readline().split(b';')[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def route(self, method):
        host = (self.headers.get('Host') or '').split(':')[0]
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        handler = getattr(self, (host.replace('.', '_') + '_' + method).lower(), None)
        if handler is None:
            return self.send(404, b'unknown host or method', kind='text/plain')
        try:
            handler(url.path, query)
        except (KeyError, ValueError, json.JSONDecodeError) as failure:
            self.error(400, 'badRequest', str(failure))

    def do_GET(self): self.route('GET')
    def do_POST(self): self.route('POST')
    def do_PUT(self): self.route('PUT')

    # Google consent: checks the client, the loopback redirect, the S256 challenge and the state.
    def accounts_google_com_get(self, path, q):
        if path != '/o/oauth2/v2/auth':
            return self.send(404, b'', kind='text/plain')
        redirect = urllib.parse.urlsplit(q['redirect_uri'])
        with state() as s:
            ok = (q['client_id'] in s['clients'] and q.get('response_type') == 'code' and q.get('code_challenge_method') == 'S256'
                  and len(q.get('code_challenge', '')) == 43 and q.get('state') and q.get('scope')
                  and redirect.scheme == 'http' and redirect.hostname == '127.0.0.1' and redirect.port)
            if not ok:
                return self.send(400, b'invalid_request', kind='text/plain')
            code = new_id()
            s['codes'][code] = {'client': q['client_id'], 'redirect': q['redirect_uri'], 'challenge': q['code_challenge'], 'scope': q['scope']}
            back = {'code': code, 'state': q['state']}
            picked = q.get('file_ids')
            if q.get('trigger_onepick') == 'true' and picked in s['files'] and s['files'][picked].get('mimeType') == FOLDER:
                back['picked_file_ids'] = picked
        self.send(302, b'', {'Location': q['redirect_uri'] + '?' + urllib.parse.urlencode(back)}, 'text/plain')

    def oauth2_googleapis_com_post(self, path, q):
        form = dict(urllib.parse.parse_qsl(self.body().decode()))
        with state() as s:
            client = s['clients'].get(form.get('client_id'))
            if path != '/token' or client is None or client['secret'] != form.get('client_secret'):
                return self.send(401, {'error': 'invalid_client'})
            if form.get('grant_type') == 'authorization_code':
                grant = s['codes'].pop(form.get('code', ''), None)
                verifier = form.get('code_verifier', '').encode()
                challenge = base64.urlsafe_b64encode(hashlib.sha256(verifier).digest()).rstrip(b'=').decode()
                if grant is None or grant['client'] != form['client_id'] or grant['redirect'] != form.get('redirect_uri') or grant['challenge'] != challenge:
                    return self.send(400, {'error': 'invalid_grant'})
                refresh = new_id()
                s['refresh'][refresh] = {'client': form['client_id'], 'scope': grant['scope']}
            elif form.get('grant_type') == 'refresh_token' and form.get('refresh_token') in s['refresh']:
                refresh = None
                grant = s['refresh'][form['refresh_token']]
            else:
                return self.send(400, {'error': 'invalid_grant'})
            access = new_id()
            s['access'][access] = {'scope': grant['scope'], 'until': time.time() + 3600}
        answer = {'access_token': access, 'expires_in': 3600, 'scope': grant['scope'], 'token_type': 'Bearer'}
        if refresh:
            answer['refresh_token'] = refresh
        self.send(200, answer)

    def authorized(self, s):
        token = (self.headers.get('Authorization') or '').removeprefix('Bearer ')
        grant = s['access'].get(token)
        return grant is not None and grant['until'] > time.time()

    def file_json(self, item):
        return {key: value for key, value in item.items() if key != 'path'}

    def www_googleapis_com_get(self, path, q):
        with state() as s:
            if not self.authorized(s):
                return self.error(401, 'authError')
            if path == '/drive/v3/files/generateIds':
                return self.send(200, {'kind': 'drive#generatedIds', 'ids': [new_id() for _ in range(int(q.get('count', 10)))]})
            item = s['files'].get(path.removeprefix('/drive/v3/files/'))
            if not path.startswith('/drive/v3/files/') or item is None:
                return self.error(404, 'notFound', 'File not found')
            self.send(200, self.file_json(item))

    def www_googleapis_com_post(self, path, q):
        meta = json.loads(self.body() or b'{}')
        with state() as s:
            if not self.authorized(s):
                return self.error(401, 'authError')
            if path != '/upload/drive/v3/files' or q.get('uploadType') != 'resumable':
                return self.error(400, 'badRequest')
            parents = meta.get('parents', [])
            if any(s['files'].get(p, {}).get('mimeType') != FOLDER for p in parents):
                return self.error(404, 'notFound', 'Parent folder not found')
            if meta.get('id') in s['files']:
                return self.error(409, 'fileIdInUse')
            upload = new_id()
            s['uploads'][upload] = {'meta': meta, 'size': int(self.headers['X-Upload-Content-Length']), 'received': 0}
        self.send(200, b'', {'Location': 'https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=' + upload})

    def www_googleapis_com_put(self, path, q):
        data = self.body()
        with state() as s:
            if not self.authorized(s):
                return self.error(401, 'authError')
            upload = s['uploads'].get(q.get('upload_id', ''))
            if path != '/upload/drive/v3/files' or upload is None:
                return self.error(404, 'notFound', 'Upload session not found')
            stored = os.path.join(STATE, 'uploads', q['upload_id'])
            os.makedirs(os.path.dirname(stored), exist_ok=True)
            span, _, total = self.headers.get('Content-Range', '').removeprefix('bytes ').partition('/')
            if int(total) != upload['size']:
                return self.error(400, 'badRequest', 'Size differs from the session')
            if span != '*':
                first, last = (int(n) for n in span.split('-'))
                if first != upload['received'] or last - first + 1 != len(data) or last >= upload['size']:
                    return self.error(400, 'badRequest', 'Chunk out of order')
                with open(stored, 'ab') as out:
                    out.write(data)
                upload['received'] += len(data)
            if upload['received'] < upload['size']:
                headers = {'Range': 'bytes=0-%d' % (upload['received'] - 1)} if upload['received'] else {}
                return self.send(308, b'', headers)
            meta = upload['meta']
            file_id = meta.get('id') or new_id()
            if file_id not in s['files']:
                content = open(stored, 'rb').read()
                s['files'][file_id] = {'id': file_id, 'name': meta.get('name'), 'mimeType': 'application/octet-stream', 'size': str(len(content)),
                                       'md5Checksum': hashlib.md5(content).hexdigest(), 'parents': meta.get('parents', []), 'trashed': False,
                                       'appProperties': meta.get('appProperties', {}), 'path': stored}
            self.send(200, self.file_json(s['files'][file_id]))

    # The update channel: files of <state>/channel under /kamera/.
    def qualalin_github_io_get(self, path, q):
        root = os.path.realpath(os.path.join(STATE, 'channel'))
        file = os.path.realpath(os.path.join(root, urllib.parse.unquote(path.removeprefix('/kamera/'))))
        if not path.startswith('/kamera/') or not file.startswith(root + os.sep) or not os.path.isfile(file):
            return self.send(404, b'not found', kind='text/plain')
        self.send(200, open(file, 'rb').read(), kind='application/octet-stream' if file.endswith('.zip') else 'application/json')

def main():
    global STATE
    command, STATE = sys.argv[1], os.path.abspath(sys.argv[2])
    os.makedirs(STATE, exist_ok=True)
    if command == 'client':
        client_id, secret = new_id() + '.apps.googleusercontent.com', new_id()
        with state() as s:
            s['clients'][client_id] = {'secret': secret}
        json.dump({'installed': {'client_id': client_id, 'client_secret': secret}}, open(sys.argv[3], 'w'))
    elif command == 'folder':
        folder = new_id()
        with state() as s:
            s['files'][folder] = {'id': folder, 'name': sys.argv[3], 'mimeType': FOLDER, 'trashed': False, 'capabilities': {'canAddChildren': True}}
        print(folder)
    elif command == 'serve':
        server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(sys.argv[3], sys.argv[4])
        server.socket = context.wrap_socket(server.socket, server_side=True)
        print('stub-network: serving', flush=True)
        server.serve_forever()

if __name__ == '__main__':
    main()

#!/usr/bin/env python3
"""Stand-in for the league server (the Pitlane API that Api.cs, SignIn and the download links
call). Not the real server: Steam sign-in is not rebuilt (the link page hands out a token at once).
Every answer is computed from the data folder (league.json and the files beside it) and the state
this server writes there (state.json, uploads/). Serve a copy of stubs/data, never the repo's.

  server.py --data DIR --port P [--https-port Q --cert C --key K]

Tester controls: POST /stub/notice {"title","body","url"}, POST /stub/join {"event","mode"},
POST /stub/running {"event","phase"} (phase null: stopped), GET /stub/ready (the last ready map).
A download URL with ?stop=N sends only N bytes of its body (a download that stops early).
"""
import argparse, email.parser, email.policy, hashlib, html, io, json, os, random, re, secrets, ssl
import string, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

LIVERY_TYPES = ('.dds', '.png', '.jpg', '.jpeg', '.json', '.ini')
lock = threading.RLock()


def md5(path):
    with open(path, 'rb') as f:
        return hashlib.md5(f.read()).hexdigest()


def walk(root):
    """(relative path with /, full path) of every file below root, sorted."""
    out = []
    for d, _, files in os.walk(root):
        for f in files:
            full = os.path.join(d, f)
            out.append((os.path.relpath(full, root).replace(os.sep, '/'), full))
    return sorted(out)


def file_list(root):
    return [{'name': r, 'size': os.path.getsize(p), 'md5': md5(p)} for r, p in walk(root) if '/' not in r]


class League:
    def __init__(self, data, https_port):
        self.data, self.https_port = data, https_port
        with open(os.path.join(data, 'league.json'), encoding='utf-8') as f:
            self.seed = json.load(f)
        self.state_path = os.path.join(data, 'state.json')
        self.state = {'tokens': [], 'uploads': [], 'running': {}, 'notices': [], 'joins': [], 'ready': {}, 'next_id': 1}
        if os.path.exists(self.state_path):
            with open(self.state_path, encoding='utf-8') as f:
                self.state.update(json.load(f))

    def save(self):
        with open(self.state_path + '.tmp', 'w', encoding='utf-8') as f:
            json.dump(self.state, f)
        os.replace(self.state_path + '.tmp', self.state_path)

    def path(self, *parts):
        if any(p in ('', '.', '..') or '/' in p or '\\' in p for p in parts):
            return None
        return os.path.join(self.data, *parts)

    def driver(self):
        return self.seed['driver']

    def car_ref(self, base, car):
        c = self.seed['cars'][car]
        kunos = c.get('kunos', False)
        return {'car': car, 'name': c['name'], 'kunos': kunos,
                'download': None if kunos else base + '/content/cars/' + car + '.zip',
                'page': None if kunos else base + '/page/cars/' + car}

    def track_skin(self, sid):
        s = self.seed['track_skins'][sid]
        return {'track': s['track'], 'id': sid, 'name': s['name'],
                'files': file_list(os.path.join(self.data, 'trackskins', s['track'], sid))}

    def livery(self, u, server=''):
        me = self.driver()
        return {'server': server, 'car': u['car'], 'folder': u['folder'], 'driver': me['driver_name'], 'name': u['name'],
                'mine': not u['team'], 'files': file_list(os.path.join(self.data, 'uploads', u['car'], u['folder']))}

    def join(self, base, ev, mode='direct', phase='race'):
        reg = ev.get('registered') or {}
        car = reg.get('car') or ev['cars'][0]
        tr = self.seed['tracks'][ev['track']]
        ref = self.car_ref(base, car)
        return {'mode': mode, 'label': ev['name'], 'phase': phase, 'host': '127.0.0.1', 'port': ev['port'],
                'http_port': ev['http_port'], 'car': car, 'skin': reg.get('skin', ''),
                'track': ev['track'] + ('/' + ev['layout'] if ev.get('layout') else ''),
                'name': self.driver()['driver_name'], 'password': ev.get('password', ''),
                'car_kunos': ref['kunos'], 'car_download': ref['download'], 'car_page': ref['page'],
                'track_kunos': tr.get('kunos', False),
                'track_download': None if tr.get('kunos') else base + '/content/tracks/' + ev['track'] + '.zip',
                'track_page': None if tr.get('kunos') else base + '/page/tracks/' + ev['track'],
                'track_skin': self.track_skin(ev['track_skin']) if ev.get('track_skin') else None}

    def event(self, base, ev):
        files = {}
        for car in ev['cars']:
            if not self.seed['cars'][car].get('kunos'):
                for r, p in walk(os.path.join(self.data, 'content', 'cars', car)):
                    files['content/cars/%s/%s' % (car, r)] = md5(p)
        tr = self.seed['tracks'][ev['track']]
        if not tr.get('kunos'):
            for r, p in walk(os.path.join(self.data, 'content', 'tracks', ev['track'])):
                files['content/tracks/%s/%s' % (ev['track'], r)] = md5(p)
        reg = ev.get('registered')
        if reg:
            skin = next((u['name'] for u in self.state['uploads'] if u['folder'] == reg['skin']), reg['skin'])
            reg = {'car': reg['car'], 'car_name': self.seed['cars'][reg['car']]['name'], 'skin': reg['skin'], 'skin_name': skin}
        phase = self.state['running'].get(ev['id'])
        j = self.join(base, ev, phase=phase) if phase else None
        return {'id': ev['id'], 'name': ev['name'], 'server': ev['server'], 'start': ev['start'], 'track': ev['track'],
                'layout': ev.get('layout', ''), 'track_name': tr['name'], 'track_kunos': tr.get('kunos', False),
                'track_download': None if tr.get('kunos') else base + '/content/tracks/' + ev['track'] + '.zip',
                'track_page': None if tr.get('kunos') else base + '/page/tracks/' + ev['track'],
                'cars': [self.car_ref(base, c) for c in ev['cars']], 'open': ev['open'], 'taken': ev['taken'],
                'total': ev['total'], 'registered': reg, 'page': base + '/events/' + ev['id'], 'files': files,
                'liveries': [self.livery(u, ev['server']) for u in self.state['uploads'] if u['car'] in ev['cars']],
                'join': j, 'track_skin': self.track_skin(ev['track_skin']) if ev.get('track_skin') else None}

    def events(self, base):
        stock = [{'server': '', 'car': s['car'], 'folder': s['folder'], 'driver': '', 'name': s['name'], 'mine': False,
                  'files': file_list(os.path.join(self.data, 'stock', s['car'], s['folder']))}
                 for s in self.seed['stock_liveries']]
        return {'events': [self.event(base, e) for e in self.seed['events']],
                'server_liveries': [self.livery(u) for u in self.state['uploads']], 'stock_liveries': stock}

    def my_liveries(self):
        me = self.driver()
        out = []
        for u in self.state['uploads']:
            used = [e['name'] for e in self.seed['events'] if (e.get('registered') or {}).get('skin') == u['folder']]
            out.append({'id': u['id'], 'car': u['car'], 'car_name': self.seed['cars'][u['car']]['name'], 'folder': u['folder'],
                        'name': u['name'], 'number': u['number'], 'in_use': ', '.join(used),
                        'team': me['team'] if u['team'] else '', 'can_edit': not u['team'] or me['team_owner']})
        return {'liveries': out}

    def upload(self, fields, zipped):
        me, ups = self.driver(), self.state['uploads']
        car, name = fields.get('car', ''), fields.get('name', '').strip()
        if car not in self.seed['cars']:
            return {'error': 'Unknown car: %s.' % car}
        if len(name) < 2:
            return {'error': 'The livery needs a name of at least 2 characters.'}
        team = fields.get('team') == '1'
        old = None
        if fields.get('replace_id'):
            old = next((u for u in ups if str(u['id']) == fields['replace_id'] and (not u['team'] or me['team_owner'])), None)
            if old is None:
                return {'error': 'That livery is not yours to replace.'}
            team = old['team']
        elif team and not me['team_owner']:
            return {'error': 'Only the team owner can upload team liveries.'}
        else:
            limit = me['max_team_liveries'] if team else me['max_liveries']
            if sum(1 for u in ups if u['car'] == car and u['team'] == team) >= limit:
                return {'error': 'You already have %d liveries for this car.' % limit}
        try:
            z = zipfile.ZipFile(io.BytesIO(zipped))
            names = [n for n in z.namelist() if not n.endswith('/')]
        except zipfile.BadZipFile:
            return {'error': 'The upload is not a zip file.'}
        keep = [n for n in names if os.path.basename(n).lower().endswith(LIVERY_TYPES)]
        if not keep:
            return {'error': 'The zip holds no livery files.'}
        folder = old['folder'] if old else 'pl_' + ''.join(random.choice(string.ascii_lowercase + string.digits) for _ in range(10))
        dest = os.path.join(self.data, 'uploads', car, folder)
        os.makedirs(dest, exist_ok=True)
        for f in os.listdir(dest):
            os.remove(os.path.join(dest, f))
        for n in keep:
            with open(os.path.join(dest, os.path.basename(n)), 'wb') as f:
                f.write(z.read(n))
        rec = old or {'id': self.state['next_id'], 'car': car, 'folder': folder, 'team': team}
        rec.update(name=name, number=fields.get('number', ''))
        if not old:
            self.state['next_id'] += 1
            ups.append(rec)
        self.save()
        return {'ok': True, 'id': rec['id'], 'folder': folder, 'installed': [os.path.basename(n) for n in keep],
                'skipped': [os.path.basename(n) for n in names if n not in keep]}

    def client(self):
        """The newest build placed in client/ as PitlaneClient-<version>.exe."""
        best, folder = None, os.path.join(self.data, 'client')
        for f in os.listdir(folder) if os.path.isdir(folder) else []:
            m = re.fullmatch(r'PitlaneClient-(\d+(?:\.\d+){1,3})\.exe', f)
            if m and (best is None or tuple(map(int, m.group(1).split('.'))) > tuple(map(int, best[0].split('.')))):
                best = (m.group(1), f)
        if not best:
            return {}
        p = os.path.join(self.data, 'client', best[1])
        with open(p, 'rb') as f:
            sha = hashlib.sha256(f.read()).hexdigest()
        return {'version': best[0], 'download': 'https://localhost:%d/download/%s' % (self.https_port, best[1]),
                'sha256': sha, 'size': os.path.getsize(p)}

    def content_zip(self, kind, cid, mod_page):
        root = self.path('content', kind, cid)
        if not root or not os.path.isdir(root):
            return None
        top = (cid + ' mod/content/%s/' % kind if mod_page else '') + cid + '/'
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
            for r, p in walk(root):
                with open(p, 'rb') as f:
                    z.writestr(zipfile.ZipInfo(top + r, (2026, 1, 1, 0, 0, 0)), f.read())
        return buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    league = None

    def log_message(self, *a):
        pass

    def send(self, code, body=b'', ctype='application/json', headers=None):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode() if ctype == 'application/json' else body.encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def page(self, title, text):
        self.send(200, '<!doctype html><meta charset=utf-8><title>%s</title><h1>%s</h1><p>%s</p>'
                  % (html.escape(title), html.escape(title), html.escape(text)), 'text/html; charset=utf-8')

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def send_file(self, data, query, headers=None, ctype='application/zip'):
        """A whole file, or the range asked for (206); ?stop=N sends only N bytes of the body."""
        start, code, headers = 0, 200, dict(headers or {})
        m = re.fullmatch(r'bytes=(\d+)-', self.headers.get('Range', ''))
        if m:
            start, code = int(m.group(1)), 206
            if start >= len(data):
                return self.send(416, b'', 'text/plain', {'Content-Range': 'bytes */%d' % len(data)})
            headers['Content-Range'] = 'bytes %d-%d/%d' % (start, len(data) - 1, len(data))
        part = data[start:]
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(part)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        stop = int(query.get('stop', ['0'])[0])
        self.wfile.write(part[:stop] if stop else part)
        if stop:
            self.close_connection = True

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        lg = self.league
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        parts = [unquote(p) for p in url.path.strip('/').split('/')]
        base = 'http://' + self.headers.get('Host', 'localhost')
        with lock:
            if method == 'GET' and parts[:2] == ['client', 'link']:
                token = 'plc_' + secrets.token_urlsafe(24)
                lg.state['tokens'].append(token)
                lg.save()
                return self.send(302, b'', 'text/plain', {'Location': 'http://127.0.0.1:%d/callback?state=%s&token=%s' % (
                    int(query['port'][0]), quote(query['state'][0]), quote(token))})
            if parts[0] == 'stub':
                return self.stub(method, parts[1:], base)
            if parts[:2] == ['api', 'v1']:
                auth = self.headers.get('Authorization', '')
                if not auth.startswith('Bearer ') or auth[7:] not in lg.state['tokens']:
                    self.body()
                    return self.send(401, {'error': 'Not signed in.'})
                return self.api(method, parts[2:], base, query)
            if method == 'GET' and len(parts) == 3 and parts[0] in ('content', 'page') and parts[1] in ('cars', 'tracks'):
                cid = parts[2][:-4] if parts[0] == 'content' and parts[2].endswith('.zip') else parts[2]
                data = lg.content_zip(parts[1], cid, parts[0] == 'page')
                if data is None:
                    return self.send(404, 'Not found', 'text/plain')
                extra = {'Content-Disposition': 'attachment; filename="%s-mod.zip"' % cid} if parts[0] == 'page' else {}
                return self.send_file(data, query, extra)
            if method == 'GET' and len(parts) == 2 and parts[0] == 'download':
                p = lg.path('client', parts[1])
                if not p or not os.path.isfile(p):
                    return self.send(404, 'Not found', 'text/plain')
                with open(p, 'rb') as f:
                    return self.send_file(f.read(), query, ctype='application/octet-stream')
            if method == 'GET' and len(parts) == 2 and parts[0] == 'events':
                ev = next((e for e in lg.seed['events'] if e['id'] == parts[1]), None)
                if ev:
                    return self.page(ev['name'], 'Event page of %s at %s.' % (ev['name'], ev['start']))
            if method == 'GET' and parts == ['client']:
                c = lg.client()
                return self.page('Pitlane Client', 'Newest version: %s' % c.get('version', 'none'))
            self.send(404, 'Not found', 'text/plain')

    def api(self, method, p, base, query):
        lg = self.league
        if method == 'GET' and p == ['me']:
            return self.send(200, lg.driver())
        if method == 'GET' and p == ['events']:
            return self.send(200, lg.events(base))
        if method == 'GET' and p == ['addons']:
            out = []
            for a in lg.seed['addons']:
                files = [{'path': r, 'size': os.path.getsize(f), 'md5': md5(f), 'mode': 'ini' if r.endswith('.ini') else 'file'}
                         for r, f in walk(os.path.join(lg.data, 'addons', a['id']))]
                out.append(dict(a, car_name=lg.seed['cars'][a['car']]['name'], files=files))
            return self.send(200, {'addons': out})
        if method == 'GET' and p == ['client']:
            return self.send(200, lg.client())
        if method == 'GET' and p == ['liveries']:
            return self.send(200, lg.my_liveries())
        if method == 'POST' and p == ['liveries']:
            if int(self.headers.get('Content-Length') or 0) > lg.driver()['max_livery_mb'] * 1024 * 1024:
                self.body()
                return self.send(413, {'error': 'Too large.'})
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n' + self.body())
            fields, zipped = {}, b''
            for part in msg.iter_parts():
                name = part.get_param('name', header='content-disposition')
                if name == 'file':
                    zipped = part.get_payload(decode=True)
                else:
                    fields[name] = (part.get_payload(decode=True) or b'').decode()
            r = lg.upload(fields, zipped)
            return self.send(400 if 'error' in r else 200, r)
        if method == 'POST' and p == ['heartbeat']:
            lg.state['ready'] = json.loads(self.body() or b'{}').get('ready') or {}
            notices, joins = lg.state['notices'], lg.state['joins']
            lg.state['notices'], lg.state['joins'] = [], joins[1:]
            lg.save()
            return self.send(200, {'interval': 2, 'notices': notices, 'client_version': lg.client().get('version', ''),
                                   'join': joins[0] if joins else None})
        roots = {'livery': 'uploads', 'skin': 'stock', 'trackskin': 'trackskins', 'addon': 'addons'}
        if method == 'GET' and len(p) >= 4 and p[0] in roots:
            f = lg.path(roots[p[0]], *p[1:])
            if f and os.path.isfile(f):
                with open(f, 'rb') as fh:
                    return self.send(200, fh.read(), 'application/octet-stream')
        self.send(404, {'error': 'Not found.'})

    def stub(self, method, p, base):
        lg = self.league
        if method == 'GET' and p == ['ready']:
            return self.send(200, lg.state['ready'])
        req = json.loads(self.body() or b'{}')
        ev = next((e for e in lg.seed['events'] if e['id'] == req.get('event')), None)
        if p == ['notice']:
            lg.state['notices'].append({'id': lg.state['next_id'], 'title': req.get('title', ''), 'body': req.get('body', ''),
                                        'url': req.get('url', '')})
            lg.state['next_id'] += 1
        elif p == ['join'] and ev:
            lg.state['joins'].append(lg.join(base, ev, req.get('mode', 'direct'), req.get('phase', 'race')))
        elif p == ['running'] and ev:
            if req.get('phase'):
                lg.state['running'][ev['id']] = req['phase']
            else:
                lg.state['running'].pop(ev['id'], None)
        else:
            return self.send(404, {'error': 'Not found.'})
        lg.save()
        self.send(200, {'ok': True})


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument('--data', required=True)
    ap.add_argument('--port', type=int, required=True)
    ap.add_argument('--https-port', type=int, default=0)
    ap.add_argument('--cert')
    ap.add_argument('--key')
    a = ap.parse_args()
    Handler.league = League(a.data, a.https_port)
    if a.https_port:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(a.cert, a.key)
        tls = ThreadingHTTPServer(('127.0.0.1', a.https_port), Handler)
        tls.socket = ctx.wrap_socket(tls.socket, server_side=True)
        threading.Thread(target=tls.serve_forever, daemon=True).start()
    ThreadingHTTPServer(('127.0.0.1', a.port), Handler).serve_forever()


if __name__ == '__main__':
    main()

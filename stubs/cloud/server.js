#!/usr/bin/env node
/*
 * Stand-in for the maker's cloud (sign-in, GraphQL API, licence service), for tests and the example.
 * No dependencies. Usage: node stubs/cloud/server.js [--port 8765] [--data <folder>]
 * Listens on 127.0.0.1 only; point the library at it with MIRILIA_CLOUD_URL=http://127.0.0.1:<port>.
 *  - POST /oauth/token (password grant, form-urlencoded): an unsigned JWT (alg none) for any user with a
 *    non-empty password: displayName = username, email = username, roles ["user"], softwareApplications
 *    with noise-studio-desktop and no modules (claims as JSON text, as NoiseStudioUser reads them);
 *    an empty password is refused (401 invalid_grant).
 *  - POST /graphql: the queries the library sends, answered by projecting the query's fields onto:
 *      viewer.workspace(id).soundSessionsConvertJobs  <data>/<workspace>/jobs.json (written by uploads)
 *      viewer.workspace(id).soundSession(id)          <data>/<workspace>/sessions/<session>.json
 *    and the multipart mutation workspaceUploadFile(input:{id namePrefix timezone file}), which stores
 *    the file in <data>/<workspace>/uploads/ and answers { jobId } (job<n>, n = jobs in the workspace).
 *  - /api/v1/license-codes/activate/<code>, /api/v1/license-codes/deactivate: always refused (403).
 */
const http = require('http');
const fs = require('fs');
const path = require('path');

const arg = (name, def) => { const i = process.argv.indexOf(name); return i > 0 ? process.argv[i + 1] : def; };
const port = Number(arg('--port', '8765'));
const data = path.resolve(arg('--data', path.join(require('os').tmpdir(), 'mirilia-cloud')));
fs.mkdirSync(data, { recursive: true });

const b64url = s => Buffer.from(s).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const send = (res, status, obj) => { res.writeHead(status, { 'Content-Type': 'application/json' }); res.end(JSON.stringify(obj)); };
const readJson = (file, def) => fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : def;
const safe = s => String(s).replace(/[^A-Za-z0-9._-]/g, '_');

// --- a small GraphQL reader: selection sets with arguments (strings, numbers, nested objects, $vars) ---
function parse(text) {
  const toks = text.match(/"(?:\\.|[^"\\])*"|\.\.\.|[{}():,!\[\]$]|[A-Za-z_][A-Za-z0-9_]*|-?\d+(?:\.\d+)?/g) || [];
  let i = 0;
  const peek = () => toks[i], next = () => toks[i++];
  function value() {
    const t = next();
    if (t === '{') { const o = {}; while (peek() !== '}') { const k = next(); next(); o[k] = value(); if (peek() === ',') next(); } next(); return o; }
    if (t === '[') { const a = []; while (peek() !== ']') { a.push(value()); if (peek() === ',') next(); } next(); return a; }
    if (t === '$') return { $var: next() };
    if (t[0] === '"') return JSON.parse(t);
    if (/^-?\d/.test(t)) return Number(t);
    return t === 'null' ? null : t === 'true' ? true : t === 'false' ? false : t;
  }
  function selection() {
    const fields = [];
    next(); // {
    while (peek() !== '}') {
      let name = next(), alias = name;
      if (peek() === ':') { next(); name = next(); }
      const args = {};
      if (peek() === '(') { next(); while (peek() !== ')') { const k = next(); next(); args[k] = value(); if (peek() === ',') next(); } next(); }
      fields.push({ alias, name, args, sel: peek() === '{' ? selection() : null });
      if (peek() === ',') next();
    }
    next(); // }
    return fields;
  }
  let kind = 'query';
  if (peek() === 'query' || peek() === 'mutation') { kind = next(); while (peek() !== '{') { if (next() === '(') while (next() !== ')'); } }
  return { kind, sel: selection() };
}

// Fields of plain data are projected; a field that the data lacks answers null.
function project(value, sel) {
  if (value == null || !sel) return value ?? null;
  if (Array.isArray(value)) return value.map(v => project(v, sel));
  const out = {};
  for (const f of sel) out[f.alias] = typeof value[f.name] === 'function' ? project(value[f.name](f.args), f.sel) : project(value[f.name], f.sel);
  return out;
}

const workspace = id => ({
  id,
  soundSessionsConvertJobs: () => readJson(path.join(data, safe(id), 'jobs.json'), []),
  soundSession: a => readJson(path.join(data, safe(id), 'sessions', safe(a.id) + '.json'), null),
});
const root = { viewer: () => ({ workspace: a => workspace(a.id) }) };

function upload(input, file) {
  const dir = path.join(data, safe(input.id));
  fs.mkdirSync(path.join(dir, 'uploads'), { recursive: true });
  const jobs = readJson(path.join(dir, 'jobs.json'), []);
  const jobId = 'job' + (jobs.length + 1);
  fs.writeFileSync(path.join(dir, 'uploads', jobId + '_' + safe(file.filename)), file.content);
  jobs.push({ id: jobId, date: Date.now(), originalFilename: file.filename, kind: 'convert', namePrefix: input.namePrefix, timezone: input.timezone });
  fs.writeFileSync(path.join(dir, 'jobs.json'), JSON.stringify(jobs, null, 1));
  return { jobId };
}

// multipart/form-data: fields by name, files with their filename
function multipart(body, type) {
  const boundary = '--' + /boundary="?([^";]+)"?/.exec(type)[1];
  const parts = {};
  let pos = body.indexOf(boundary);
  while (pos >= 0) {
    const start = pos + boundary.length + 2, end = body.indexOf(boundary, start);
    if (end < 0) break;
    const headEnd = body.indexOf('\r\n\r\n', start);
    const head = body.slice(start, headEnd).toString();
    const name = /name="?([^";\r\n]+)"?/.exec(head)[1], filename = /filename="?([^";\r\n]+)"?/.exec(head);
    const content = body.slice(headEnd + 4, end - 2);
    parts[name] = filename ? { filename: filename[1], content } : content.toString();
    pos = end;
  }
  return parts;
}

function graphql(req, body) {
  const type = req.headers['content-type'] || '';
  let op, files = {};
  if (type.startsWith('multipart/')) {
    const parts = multipart(body, type);
    op = JSON.parse(parts.operations);
    const map = JSON.parse(parts.map || '{}');
    for (const k of Object.keys(map)) for (const p of map[k]) files[p.replace(/^variables\./, '')] = parts[k];
  } else op = JSON.parse(body.toString() || '{}');
  let vars = op.variables || {};
  if (typeof vars === 'string') vars = JSON.parse(vars);
  const doc = parse(op.query || '');
  const resolve = v => v && v.$var ? (files[v.$var] ?? vars[v.$var]) : v;
  if (doc.kind === 'mutation') {
    const out = {};
    for (const f of doc.sel) {
      if (f.name !== 'workspaceUploadFile') return { errors: [{ message: 'unknown mutation ' + f.name }] };
      const input = Object.fromEntries(Object.entries(f.args.input || {}).map(([k, v]) => [k, resolve(v)]));
      if (!input.file || !input.file.content) return { errors: [{ message: 'no file uploaded' }] };
      out[f.alias] = project(upload(input, input.file), f.sel);
    }
    return { data: out };
  }
  const unknown = doc.sel.find(f => !(f.name in root));
  if (unknown) return { errors: [{ message: 'unknown field ' + unknown.name }] };
  return { data: project(root, doc.sel) };
}

function token(body, res) {
  const form = new URLSearchParams(body.toString());
  const user = form.get('username') || '', password = form.get('password') || '';
  if (!user || !password) return send(res, 401, { error: 'invalid_grant', error_description: 'wrong user or password' });
  const now = Math.floor(Date.now() / 1000);
  const payload = {
    sub: user, displayName: user, email: user, roles: JSON.stringify(['user']),
    softwareApplications: JSON.stringify([{ name: 'noise-studio-desktop', modules: [] }]), iat: now, exp: now + 3600,
  };
  const jwt = b64url(JSON.stringify({ alg: 'none', typ: 'JWT' })) + '.' + b64url(JSON.stringify(payload)) + '.';
  send(res, 200, { access_token: jwt, token_type: 'bearer', expires_in: 3600 });
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    const body = Buffer.concat(chunks), url = new URL(req.url, 'http://localhost');
    try {
      if (url.pathname === '/oauth/token' && req.method === 'POST') return token(body, res);
      if (url.pathname === '/graphql' && req.method === 'POST') return send(res, 200, graphql(req, body));
      if (url.pathname.startsWith('/api/v1/license-codes/')) return send(res, 403, { statusCode: 403, message: 'licence refused' });
      send(res, 404, { message: 'not found' });
    } catch (e) {
      send(res, 400, { errors: [{ message: String(e.message || e) }] });
    }
  });
}).listen(port, '127.0.0.1', () => console.log(`cloud stand-in on http://127.0.0.1:${port}, data ${data}`));

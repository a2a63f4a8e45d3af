// Stand-in for the product's local service (server/index.js), written from what the desktop
// shell's NodeServerManager calls. Node's standard library only.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const SENTINEL = '红枫叶号码魔方2026';
const port = Number(process.env.MOFANG_PORT) || 17888;
const token = crypto.randomBytes(16).toString('hex');
const publicDir = path.join(__dirname, '..', 'public');
const types = { '.html': 'text/html; charset=utf-8', '.css': 'text/css', '.js': 'text/javascript' };

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
    res.end(JSON.stringify({ ok: true, app: SENTINEL }));
  } else if (req.method === 'POST' && url.pathname === '/api/shutdown') {
    if (url.searchParams.get('token') !== token) {
      res.writeHead(403);
      res.end();
      return;
    }
    res.end('{"ok":true}', () => process.exit(0));
  } else if (req.method === 'GET') {
    const file = path.join(publicDir, url.pathname === '/' ? 'index.html' : url.pathname);
    fs.readFile(file, (err, data) => {
      if (err) {
        res.writeHead(404);
        res.end();
        return;
      }
      res.writeHead(200, { 'Content-Type': types[path.extname(file)] || 'application/octet-stream' });
      res.end(data);
    });
  } else {
    res.writeHead(404);
    res.end();
  }
});

server.listen(port, '127.0.0.1', () => {
  fs.writeFileSync(path.join(os.tmpdir(), 'mofang_' + port + '.session'), JSON.stringify({ token }));
});

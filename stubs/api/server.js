// Stand-in for the service's web API (and the telemetry ingestion endpoint), for this machine only.
// GET /api/laserfiche/LaserficheSettings answers with the JSON settings file (500 when it is missing);
// every POST (the API's endpoints and telemetry's /v2/track) is recorded with its path and body,
// appended as one JSON line to the posts file and listed by GET /stub/posts.
// Usage: node server.js [port] [settingsFile] [postsFile]
const http = require('http');
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');

const port = Number(process.argv[2] || 5099);
const settingsFile = process.argv[3] || path.join(__dirname, 'settings.json');
const postsFile = process.argv[4] || path.join(__dirname, 'posts.jsonl');

function readPosts() {
  if (!fs.existsSync(postsFile)) return [];
  return fs.readFileSync(postsFile, 'utf8').split('\n').filter(Boolean).map(line => JSON.parse(line));
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', chunk => chunks.push(chunk));
  req.on('end', () => {
    const url = req.url.split('?')[0];
    if (req.method === 'GET' && url === '/api/laserfiche/LaserficheSettings') {
      if (!fs.existsSync(settingsFile)) {
        res.writeHead(500, { 'Content-Type': 'text/plain' });
        return res.end('No settings file at ' + settingsFile);
      }
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end(fs.readFileSync(settingsFile));
    }
    if (req.method === 'GET' && url === '/stub/posts') {
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end(JSON.stringify(readPosts()));
    }
    if (req.method === 'POST') {
      let body = Buffer.concat(chunks);
      if (req.headers['content-encoding'] === 'gzip') body = zlib.gunzipSync(body);
      const post = { path: url, contentType: req.headers['content-type'] || '', body: body.toString('utf8') };
      fs.appendFileSync(postsFile, JSON.stringify(post) + '\n');
      console.log('POST ' + url);
      res.writeHead(200, { 'Content-Type': 'application/json' });
      return res.end(url === '/v2/track' ? '{"itemsReceived":1,"itemsAccepted":1,"errors":[]}' : '{}');
    }
    res.writeHead(404);
    res.end();
  });
}).listen(port, '127.0.0.1', () => console.log('API stand-in on http://127.0.0.1:' + port));

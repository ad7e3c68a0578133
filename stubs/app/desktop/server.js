// Stand-in for the bundled server, which is not part of this repository. It prints its loopback
// URL, with a random path of 66 characters, as its first line, serves a small page there, and
// exits when its standard input closes.
const http = require('http');
const crypto = require('crypto');
const path = '/' + crypto.randomBytes(32).toString('hex') + '/';
const server = http.createServer((request, response) => {
  const found = request.url === path;
  response.writeHead(found ? 200 : 404, { 'Content-Type': 'text/html; charset=utf-8' });
  response.end(found ? '<title>Conector local</title><h1>Conector local</h1><p>Servidor em execucao.</p>' : 'Not found');
});
server.listen(0, '127.0.0.1', () => console.log('http://127.0.0.1:' + server.address().port + path));
process.stdin.on('data', () => {});
process.stdin.on('end', () => process.exit(0));

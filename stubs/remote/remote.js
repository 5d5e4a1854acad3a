// Plain stand-in for the remote exam server (a host that commands other machines; not a rebuild of it).
// socket.io over TLS on 127.0.0.1:8443 with a certificate made at start, the test-package zip over
// the same server, and SSDP answers on 127.0.0.1:1900. Each stdin line "EVENT [JSON]" is sent to
// every connected client; every ack that comes back is printed.
const https = require('https');
const dgram = require('dgram');
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { Server } = require('socket.io');
const selfsigned = require('selfsigned');
const AdmZip = require('adm-zip');

const host = '127.0.0.1', port = 8443;
const location = `https://${host}:${port}/`;
const packageUrl = '/replaybasepackage/testpackage.zip';
const certFile = process.env.REMOTE_CERT_FILE || path.join(__dirname, 'cert.pem');
const print = (...a) => console.log(...a.map(x => typeof x === 'string' ? x : JSON.stringify(x)));

const zip = new AdmZip();
zip.addFile('testplayer2/testplayer/home', Buffer.from('<html><body>stand-in test player</body></html>'));
zip.addFile('testplayer2/auth/onetimecode', Buffer.from('<html><body>stand-in one time code</body></html>'));
zip.addFile('testplayer2/App.js', Buffer.from("console.log('TestPlayer is ready!');"));
const zipBytes = zip.toBuffer();
let preparedId = null;

(async () => {
  const pems = await selfsigned.generate([{ name: 'commonName', value: 'localhost' }], { keyType: 'ec', algorithm: 'sha256' });
  fs.writeFileSync(certFile, pems.cert);
  const server = https.createServer({ key: pems.private, cert: pems.cert }, (req, res) => {
    if (req.method === 'GET' && req.url.split('?')[0] === packageUrl) {
      print('package downloaded', req.url);
      res.writeHead(200, { 'Content-Type': 'application/zip', 'Content-Length': zipBytes.length });
      return res.end(zipBytes);
    }
    if (!req.url.startsWith('/socket.io/')) { res.writeHead(404); res.end(); }
  });
  const io = new Server(server, { allowEIO3: true });

  io.on('connection', socket => {
    print('connected', socket.id, socket.handshake.query.deviceId || '');
    socket.onAny((event, ...args) => print('got', event, ...args.filter(a => typeof a !== 'function')));
    socket.on('replay.advertise', (req, ack) => ack && ack(true, 'Stand-in remote'));
    socket.on('prepared', (req, ack) => ack && ack(!!req && !!req.testPackageId && req.testPackageId === preparedId));
    socket.on('replay.pairing.unpair', (req, ack) => ack && ack('Unpaired'));
    socket.on('testplayer', (msg, ack) => ack && ack({ ok: true }));
    socket.on('disconnect', reason => print('disconnected', socket.id, reason));
  });

  readline.createInterface({ input: process.stdin }).on('line', line => {
    line = line.trim();
    if (!line) return;
    const [event] = line.split(/\s+/, 1);
    let data = line.slice(event.length).trim();
    try {
      data = data ? JSON.parse(data) : event === 'replay.preparation.payload'
        ? { id: 'pkg-1', testPackageUrl: packageUrl, password: 'pw', startUrl: 'testcenter.example', shouldClean: false }
        : {};
    } catch (e) { return print('not JSON:', data); }
    if (event === 'replay.preparation.payload') preparedId = data.id;
    for (const socket of io.of('/').sockets.values())
      socket.emit(event, data, (...ack) => print('ack', event, ...ack));
    print('sent', event, data);
  });

  server.listen(port, host, () => print(`remote listening on ${location} (certificate in ${certFile})`));

  const ssdp = dgram.createSocket({ type: 'udp4', reuseAddr: true });
  ssdp.on('message', (msg, from) => {
    const text = msg.toString();
    if (!text.startsWith('M-SEARCH')) return;
    const st = (/^ST:\s*(.*)$/im.exec(text) || [])[1] || 'ssdp:all';
    print('ssdp search', st.trim(), 'from', `${from.address}:${from.port}`);
    ssdp.send(`HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: ${st.trim()}\r\nUSN: uuid:selmenex-remote-stand-in::${st.trim()}\r\nLOCATION: ${location}\r\n\r\n`, from.port, from.address);
  });
  ssdp.bind(1900, host);
})();

// Test SMTP peer: node smtp.js DIR. Plain 10025, TLS 10465 (DIR/cert.pem), TLS 10466 (DIR/untrusted-cert.pem).
// Files each mail into DIR/mail/<localpart>/new/ for Dovecot, with an X-Envelope trace line on top.
const fs = require('fs'), path = require('path'), { SMTPServer } = require('smtp-server');
const dir = process.argv[2], users = { alice: 'alicepw', bob: 'bobpw' };
const mailRoot = path.join(dir, 'mail'), { uid, gid } = fs.statSync(mailRoot);
let count = 0;
function mkdirOwned(d) { if (!fs.existsSync(d)) { fs.mkdirSync(d); fs.chownSync(d, uid, gid); } }
function onAuth(auth, session, cb) {
  const pw = users[auth.username];
  const ok = pw !== undefined && (auth.method === 'CRAM-MD5' ? auth.validatePassword(pw) : auth.password === pw);
  if (!ok) return cb(Object.assign(new Error('Authentication failed'), { responseCode: 535 }));
  cb(null, { user: auth.username });
}
function onData(stream, session, cb) {
  const chunks = [];
  stream.on('data', c => chunks.push(c));
  stream.on('end', () => {
    const env = session.envelope, dsn = env.dsn || {}, rcpts = env.rcptTo;
    const trace = `X-Envelope: from=<${env.mailFrom.address || ''}> to=<${rcpts.map(r => r.address).join(',')}>` +
      ` ret=<${dsn.ret || ''}> envid=<${dsn.envid || ''}>` +
      ` notify=<${rcpts.map(r => ((r.dsn || {}).notify || []).join(',')).join(';')}> user=<${session.user || ''}>\r\n`;
    const data = Buffer.concat([Buffer.from(trace), ...chunks]);
    try {
      for (const r of rcpts) {
        const box = path.join(mailRoot, r.address.split('@')[0].toLowerCase().replace(/[^\w.-]/g, '_'));
        [box, box + '/cur', box + '/new', box + '/tmp'].forEach(mkdirOwned);
        const name = `${Date.now()}.P${process.pid}Q${++count}.localhost`, tmp = path.join(box, 'tmp', name);
        fs.writeFileSync(tmp, data); fs.chownSync(tmp, uid, gid); fs.renameSync(tmp, path.join(box, 'new', name));
      }
      cb(null, 'Queued');
    } catch (e) { cb(e); }
  });
}
const base = { authMethods: ['PLAIN', 'LOGIN', 'CRAM-MD5'], authOptional: true, hideDSN: false, logger: false, onAuth, onData };
const tls = n => ({ key: fs.readFileSync(path.join(dir, n + 'key.pem')), cert: fs.readFileSync(path.join(dir, n + 'cert.pem')) });
for (const [port, opts] of [[10025, { ...tls(''), allowInsecureAuth: true }], [10465, { ...tls(''), secure: true }],
  [10466, { ...tls('untrusted-'), secure: true }]]) {
  const s = new SMTPServer({ ...base, ...opts });
  s.on('error', e => console.error(port, e.message));
  s.listen(port, '127.0.0.1');
}

// A stand-in for WordPeek's account server, for trying the program on one machine.
// It answers the program's own calls, made by Sync, Yomi, Updater and Capture in src/, and
// keeps accounts, sessions, saved words, scenes and progress in memory while it runs.
// Readings come from kuromoji; glosses and "translations" are the Sino-Korean readings in
// src/kanji.json, not the real service's AI.
// Start it with `npm ci && node server.js` here; PORT sets another port than 8787.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const kuromoji = require('kuromoji');

const PORT = Number(process.env.PORT || 8787);
const BLOCKED_APPS = (process.env.BLOCKED_APPS || '').split(',').map(s => s.trim()).filter(Boolean);
const RELEASE = path.join(__dirname, 'release');
const KANJI = JSON.parse(fs.readFileSync(path.join(__dirname, '..', 'src', 'kanji.json'), 'utf8')).Kanji;
const SOUND = new Map(KANJI.filter(k => k.E).map(k => [k.J, k.E]));

const accounts = new Map();   // id -> { password, name, mascot, words: [{ word, reading, app, time, scene? }] }
const sessions = new Map();   // token -> id

let tokenizer = null;
kuromoji.builder({ dicPath: path.join(path.dirname(require.resolve('kuromoji')), '..', 'dict') })
  .build((err, t) => { if (err) throw err; tokenizer = t; });

const hasKanji = s => /\p{Script=Han}/u.test(s);
const hiragana = s => s.replace(/[\u30A1-\u30F6]/g, c => String.fromCharCode(c.charCodeAt(0) - 0x60));

function send(res, status, body, type = 'application/json; charset=utf-8') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(type.startsWith('application/json') ? JSON.stringify(body) : body);
}
const fail = (res, status, detail) => send(res, status, { detail });

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

function session(req) {
  const m = /(?:^|;\s*)braberia_session=([^;]+)/.exec(req.headers.cookie || '');
  const id = m && sessions.get(m[1]);
  return id ? { id, token: m[1], account: accounts.get(id) } : null;
}

// multipart/form-data: each part's name (quoted, or a bare token as .NET writes it), whether it
// is a file, and its bytes.
function multipart(req, body) {
  const m = /boundary="?([^";]+)"?/.exec(req.headers['content-type'] || '');
  if (!m) return null;
  const sep = Buffer.from('--' + m[1]);
  const parts = {};
  let at = body.indexOf(sep);
  while (at >= 0) {
    const next = body.indexOf(sep, at + sep.length);
    if (next < 0) break;
    const part = body.subarray(at + sep.length + 2, next - 2);   // past CRLF, before CRLF
    const split = part.indexOf('\r\n\r\n');
    const head = part.subarray(0, split).toString('utf8');
    const name = /;\s*name=(?:"([^"]*)"|([^";\s]+))/.exec(head);
    if (name) parts[name[1] ?? name[2]] = { data: part.subarray(split + 4), file: /filename=/.test(head) };
    at = next;
  }
  return parts;
}

// Tokens with their hiragana readings; the word at UTF-16 index i when one is asked for.
function yomi(text, context) {
  let at = 0;
  const tokens = tokenizer.tokenize(text).map(t => {
    const surface = t.surface_form;
    const reading = t.reading && t.reading !== '*' ? hiragana(t.reading) : hiragana(surface);
    const token = { s: at, e: at + surface.length, text: surface, reading };
    at = token.e;
    return token;
  });
  const reading = tokens.map(t => t.reading).join('');
  const word = context === undefined
    ? { s: 0, e: text.length, text, reading }
    : tokens.find(t => t.s <= context && context < t.e);
  return {
    tokens: tokens.map(t => (hasKanji(t.text) ? { text: t.text, reading: t.reading } : { text: t.text })),
    reading,
    word: word ? { s: word.s, e: word.e, text: word.text, reading: word.reading } : null,
  };
}

// Each kanji that the program's data knows, replaced by its Sino-Korean reading.
function korean(text) {
  let known = false;
  const out = Array.from(text, c => (SOUND.has(c) ? (known = true, SOUND.get(c)) : c)).join('');
  return known ? out : null;
}

// A kanji in one saved word is new, in two to four learning, in five or more known.
function progress(account) {
  const count = new Map();
  for (const w of account.words)
    for (const c of new Set(Array.from(w.word).filter(hasKanji))) count.set(c, (count.get(c) || 0) + 1);
  const out = {};
  for (const [c, n] of count) out[c] = n >= 5 ? 'known' : n >= 2 ? 'learning' : 'new';
  return out;
}

function latest() {
  const zip = path.join(RELEASE, 'WordPeek.zip');
  if (!fs.existsSync(zip)) return null;
  const release = JSON.parse(fs.readFileSync(path.join(RELEASE, 'release.json'), 'utf8'));
  const data = fs.readFileSync(zip);
  return {
    version: release.version, build: release.build, notes: release.notes || '',
    size: data.length, sha256: crypto.createHash('sha256').update(data).digest('hex'), zip: data,
  };
}

const escape = s => String(s).replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));

function dictPage() {
  const entries = KANJI.map(k => {
    const hex = k.J.codePointAt(0).toString(16);
    const readings = [...k.On, ...k.Kun].map(r => r.R).join('・');
    return `<li id="k-${hex}"><b>${escape(k.J)}</b> ${escape(k.E)} ${escape(k.H)} — ${escape(readings)}</li>`;
  }).join('\n');
  const saved = [...accounts.values()].flatMap(a => a.words.map(w => ({ ...w, name: a.name })))
    .sort((a, b) => b.time - a.time);
  const words = saved.map(w => `<li>${escape(w.word)} (${escape(w.reading)}) · ${escape(w.app)} · ${escape(w.name)} · ${new Date(w.time).toLocaleString()}</li>`).join('\n');
  const scenes = saved.filter(w => w.scene).map(w =>
    `<figure><img src="data:image/png;base64,${w.scene.image.toString('base64')}" width="480"><figcaption>${escape(w.word)} · ${escape(w.app)} · ${escape(w.scene.source)}</figcaption></figure>`).join('\n');
  return `<!doctype html><meta charset="utf-8"><title>WordPeek 사전</title>
<h1>한자</h1><ul>${entries}</ul><h1>찾아본 단어</h1><ul>${words}</ul><h1>찾아본 장면</h1>${scenes}`;
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://localhost');
  const route = `${req.method} ${url.pathname}`;
  const raw = req.method === 'POST' ? await readBody(req) : Buffer.alloc(0);
  const json = () => (raw.length ? JSON.parse(raw.toString('utf8')) : {});

  if (route === 'GET /dict/jp/') return send(res, 200, dictPage(), 'text/html; charset=utf-8');

  if (route === 'POST /api/auth/login') {
    const { id = '', password = '' } = json();
    if (!id.trim() || !password) return fail(res, 400, '아이디와 비밀번호를 입력해 주세요.');
    if (!accounts.has(id)) accounts.set(id, { password, name: id, mascot: process.env.MASCOT || '', words: [] });
    const account = accounts.get(id);
    if (account.password !== password) return fail(res, 401, '비밀번호가 틀렸어요.');
    const token = crypto.randomBytes(24).toString('hex');
    sessions.set(token, id);
    return send(res, 200, { token, name: account.name, mascot: account.mascot });
  }

  if (route === 'POST /api/jp/yomi') {
    const { text = '', context } = json();
    if (!tokenizer) return fail(res, 503, '사전을 읽는 중이에요.');
    return send(res, 200, yomi(text, context));
  }

  const s = session(req);
  if (!s) return fail(res, 401, '로그인이 필요해요');
  const { account } = s;

  switch (route) {
    case 'POST /api/auth/logout':
      sessions.delete(s.token);
      return send(res, 200, {});
    case 'GET /api/jp/sync':
      return send(res, 200, { name: account.name, mascot: account.mascot, progress: progress(account), blockedApps: BLOCKED_APPS });
    case 'POST /api/jp/words': {
      const { word = '', reading = '', app = '' } = json();
      account.words.push({ word, reading, app, time: Date.now() });
      return send(res, 200, {});
    }
    case 'POST /api/jp/scenes': {
      const parts = multipart(req, raw);
      if (!parts || !parts.image || !parts.image.file) return fail(res, 400, '장면 이미지가 없어요.');
      const field = n => (parts[n] ? parts[n].data.toString('utf8') : '');
      account.words.push({
        word: field('word'), reading: field('reading'), app: field('app'), time: Date.now(),
        scene: { image: parts.image.data, kanji: field('kanji'), source: field('source'), x: +field('x'), y: +field('y'), underline: field('underline') },
      });
      return send(res, 200, {});
    }
    case 'POST /api/jp/gloss': {
      const ko = korean(Array.from(json().word || '').filter(hasKanji).join(''));
      return ko ? send(res, 200, { ko }) : fail(res, 404, '아는 한자가 없어 뜻을 만들 수 없어요.');
    }
    case 'POST /api/jp/translate': {
      const ko = korean(json().text || '');
      return ko ? send(res, 200, { ko }) : fail(res, 404, '아는 한자가 없어 번역할 수 없어요.');
    }
    case 'GET /api/app/windows/latest': {
      const l = latest();
      if (!l) return fail(res, 404, '올라온 빌드가 없어요.');
      const { zip, ...info } = l;
      return send(res, 200, info);
    }
    case 'GET /api/app/windows/download': {
      const l = latest();
      if (!l) return fail(res, 404, '올라온 빌드가 없어요.');
      res.writeHead(200, { 'Content-Type': 'application/zip', 'Content-Length': l.size });
      return res.end(l.zip);
    }
  }
  return fail(res, 404, '없는 주소예요.');
}

http.createServer((req, res) => {
  handle(req, res).catch(e => { console.error(e); if (!res.headersSent) fail(res, 400, '요청을 읽지 못했어요: ' + e.message); });
}).listen(PORT, '127.0.0.1', () => console.log(`WordPeek server stand-in on http://127.0.0.1:${PORT}`));

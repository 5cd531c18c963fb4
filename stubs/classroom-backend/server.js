// Stand-in for the classroom backend: the LMS REST API and the socket.io media server that
// command student machines. It is not the real backend: it answers only what the scenario file
// given at start says, so the AlvaTo service's backend jobs can run here.
//
//   node server.js <scenario.json>
//
// Listens on 127.0.0.1 only. Ports come from the scenario ("api.port", "media.port"), or from
// STUB_API_PORT / STUB_MEDIA_PORT, which win. Equal ports share one server. Every REST request
// and every socket.io event received is logged as one line on stdout.
'use strict';

const fs = require('fs');
const http = require('http');
const { Server } = require('socket.io');

const HOST = '127.0.0.1';
// Above socket.io's 1 MB default, so a relayed screen frame (send-binary-frame) does not drop the
// connection.
const MAX_MESSAGE_BYTES = 16 * 1024 * 1024;
const MAX_REQUEST_BYTES = 2 * 1024 * 1024;
const LOG_STRING_CHARS = 120;
const LOG_LINE_CHARS = 2000;

function log(kind, text) {
  process.stdout.write(`${new Date().toISOString()} ${kind} ${text}\n`);
}

/** Payload text for one log line: long strings and binary data appear as their size only. */
function summarize(value) {
  if (value === undefined) return '-';
  let text;
  try {
    text = JSON.stringify(value, (_key, v) => {
      if (typeof v === 'string' && v.length > LOG_STRING_CHARS) return `<${v.length} chars>`;
      if (v && v.type === 'Buffer' && Array.isArray(v.data)) return `<binary ${v.data.length} bytes>`;
      return v;
    });
  } catch {
    text = String(value);
  }
  if (text === undefined) text = String(value);
  return text.length > LOG_LINE_CHARS ? `${text.slice(0, LOG_LINE_CHARS)}...` : text;
}

function loadScenario(file) {
  if (!file) {
    console.error('usage: node server.js <scenario.json>');
    process.exit(2);
  }
  try {
    return JSON.parse(fs.readFileSync(file, 'utf8'));
  } catch (err) {
    console.error(`cannot read scenario ${file}: ${err.message}`);
    process.exit(2);
  }
}

function portFrom(envName, configured) {
  const raw = process.env[envName] ?? configured;
  const port = Number(raw);
  if (!Number.isInteger(port) || port < 0 || port > 65535) {
    console.error(`no usable port: set ${envName} or the scenario's port (got ${raw})`);
    process.exit(2);
  }
  return port;
}

/** "/proctoring/:sessionId/programs" matches any single segment where ":name" stands. */
function pathMatches(pattern, pathname) {
  const want = pattern.split('/').filter(Boolean);
  const got = pathname.split('/').filter(Boolean);
  return want.length === got.length &&
    want.every((seg, i) => seg.startsWith(':') || decodeURIComponent(got[i]) === seg);
}

function findRoute(routes, method, url) {
  return routes.find((route) =>
    (route.method ?? 'GET').toUpperCase() === method &&
    pathMatches(route.path, url.pathname) &&
    Object.entries(route.query ?? {}).every(([k, v]) => url.searchParams.get(k) === String(v)));
}

function readBody(req) {
  return new Promise((resolve) => {
    const chunks = [];
    let size = 0;
    req.on('data', (chunk) => {
      size += chunk.length;
      if (size <= MAX_REQUEST_BYTES) chunks.push(chunk);
    });
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString('utf8');
      if (!text) return resolve(undefined);
      try { resolve(JSON.parse(text)); } catch { resolve(`<${size} bytes>`); }
    });
    req.on('error', () => resolve(undefined));
  });
}

const delay = (ms) => new Promise((resolve) => setTimeout(resolve, ms > 0 ? ms : 0));

function createRestHandler(scenario) {
  const routes = Array.isArray(scenario.rest) ? scenario.rest : [];
  return async (req, res) => {
    const url = new URL(req.url, `http://${HOST}`);
    const body = await readBody(req);
    const bearer = /^Bearer\s+\S+/i.test(req.headers.authorization ?? '');
    const route = bearer ? findRoute(routes, req.method, url) : undefined;
    // The token is checked for presence only; a route the scenario does not list is not found.
    const status = !bearer ? 401 : route ? (route.status ?? 200) : 404;
    log('REST', `${req.method} ${url.pathname}${url.search} bearer=${bearer} body=${summarize(body)} -> ${status}${route || !bearer ? '' : ' (not in scenario)'}`);
    if (route?.delayMs) await delay(route.delayMs);
    if (route?.body === undefined) {
      res.writeHead(status);
      return res.end();
    }
    res.writeHead(status, { 'content-type': 'application/json' });
    res.end(JSON.stringify(route.body));
  };
}

function attachMediaServer(server, scenario) {
  const socketScenario = scenario.socket ?? {};
  const acks = socketScenario.acks ?? {};
  const onJoin = Array.isArray(socketScenario.onJoin) ? socketScenario.onJoin : [];
  const io = new Server(server, { maxHttpBufferSize: MAX_MESSAGE_BYTES, serveClient: false });

  // The handshake token is checked for presence only.
  io.use((socket, next) => {
    const token = socket.handshake.auth?.token;
    const ok = typeof token === 'string' && token.trim() !== '';
    log('IO', `${socket.id} handshake token=${ok ? 'present' : 'missing'} query=${summarize({ source: socket.handshake.query.source })}`);
    next(ok ? undefined : new Error('unauthorized'));
  });

  io.on('connection', (socket) => {
    const timers = new Map(); // roomId -> timers of events not yet sent
    log('IO', `${socket.id} connected`);

    socket.onAny((event, ...args) => {
      const ack = typeof args[args.length - 1] === 'function' ? args.pop() : undefined;
      const payload = args.length > 1 ? args : args[0];
      log('IO', `${socket.id} <- ${event} ack=${ack ? 'yes' : 'no'} payload=${summarize(payload)}`);
      if (!ack) return;

      // What the scenario lists for this event, or an error reply when it lists nothing.
      const answer = Object.prototype.hasOwnProperty.call(acks, event)
        ? acks[event]
        : { success: false, error: `stand-in scenario has no ack for ${event}` };
      log('IO', `${socket.id} -> ack ${event} ${summarize(answer)}`);
      ack(answer);

      const roomId = payload?.roomId;
      if (typeof roomId !== 'string' || answer?.success !== true) return;
      if (event === 'leave-room') {
        // Events still pending for a room the client left are not sent.
        for (const timer of timers.get(roomId) ?? []) clearTimeout(timer);
        timers.delete(roomId);
        socket.leave(roomId);
      }
      if (event !== 'join-room') return;
      socket.join(roomId);
      const pending = timers.get(roomId) ?? new Set();
      timers.set(roomId, pending);
      for (const item of onJoin) {
        if (item.roomId !== undefined && item.roomId !== roomId) continue;
        const timer = setTimeout(() => {
          pending.delete(timer);
          log('IO', `${socket.id} -> ${item.event} room=${roomId} payload=${summarize(item.payload)}`);
          socket.emit(item.event, item.payload);
        }, item.delayMs ?? 0);
        pending.add(timer);
      }
    });

    socket.on('disconnect', (reason) => {
      for (const pending of timers.values()) for (const timer of pending) clearTimeout(timer);
      log('IO', `${socket.id} disconnected reason=${reason}`);
    });
  });
}

function listen(server, port, what) {
  server.on('error', (err) => {
    console.error(`${what} cannot listen on ${HOST}:${port}: ${err.message}`);
    process.exit(1);
  });
  server.listen(port, HOST, () => log('START', `${what} on http://${HOST}:${server.address().port}`));
}

const scenarioFile = process.argv[2];
const scenario = loadScenario(scenarioFile);
const apiPort = portFrom('STUB_API_PORT', scenario.api?.port);
const mediaPort = portFrom('STUB_MEDIA_PORT', scenario.media?.port);
log('START', `scenario ${scenarioFile}: ${(scenario.rest ?? []).length} REST routes, ` +
  `${Object.keys(scenario.socket?.acks ?? {}).length} acks, ${(scenario.socket?.onJoin ?? []).length} events on join`);

const apiServer = http.createServer(createRestHandler(scenario));
if (apiPort === mediaPort && apiPort !== 0) {
  // socket.io answers its own path (/socket.io/) and leaves every other request to the REST handler.
  attachMediaServer(apiServer, scenario);
  listen(apiServer, apiPort, 'REST API + media server');
} else {
  const mediaServer = http.createServer((req, res) => {
    log('HTTP', `${req.method} ${req.url} on the media server port -> 404`);
    res.writeHead(404);
    res.end();
  });
  attachMediaServer(mediaServer, scenario);
  listen(apiServer, apiPort, 'REST API');
  listen(mediaServer, mediaPort, 'media server');
}

for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => process.exit(0));

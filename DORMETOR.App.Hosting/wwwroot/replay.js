'use strict';
// Replays one exam participant's recorded state in exam time (pauses cut out), as the exam
// renderer expects: window.replay {durationMs, positionMs, play, pause, seek} and
// <html data-replay="loading|ready|playing|ended|error"> with data-replay-error.
(function () {
  const q = new URLSearchParams(location.search), root = document.documentElement, $ = id => document.getElementById(id);
  const examId = q.get('exam') || '', render = q.get('render') === '1', audioOn = q.get('audio') !== '0' && !render;
  let session = q.get('session') || '';
  try { session = session || sessionStorage.getItem('dormetor.session') || ''; } catch (e) { }
  if (render) root.dataset.render = '1';

  const toMs = s => s ? Date.parse(/Z$|[+-]\d\d:\d\d$/.test(s) ? s : s + 'Z') : NaN;
  /** A time of day (HH:mm:ss, as the feed sends events and clearances) on the day of the frame at epoch ms t. */
  const dayMs = (s, t) => { const ms = Date.parse('1970-01-01T' + s + 'Z') + Math.floor(t / 864e5) * 864e5; return ms > t + 6e4 ? ms - 864e5 : ms; };
  let startMs = 0, pauses = [], frames = [], tx = [], track = [], bounds = null, audio = null;
  let pos = 0, base = 0, playing = false;

  /** Wall clock → exam time, as ExamClock.ExamMs: paused spans do not count. */
  function examMs(wall) {
    if (wall <= startMs) return wall - startMs;
    let paused = 0;
    for (const [a, b] of pauses) if (a < wall) paused += Math.min(b, wall) - a;
    return wall - startMs - paused;
  }
  function mergePauses(list) {
    const spans = list.map(p => [Math.max(toMs(p.startUtc), startMs), isNaN(toMs(p.endUtc)) ? Infinity : toMs(p.endUtc)])
      .filter(s => s[1] > s[0]).sort((x, y) => x[0] - y[0]);
    const out = [];
    for (const s of spans) if (out.length && s[0] <= out[out.length - 1][1]) out[out.length - 1][1] = Math.max(out[out.length - 1][1], s[1]); else out.push(s);
    return out;
  }
  async function get(path, text) {
    const r = await fetch(path, { headers: session ? { 'X-Session': session } : {} });
    if (!r.ok) throw new Error(path + ': HTTP ' + r.status);
    return text ? r.text() : r.json();
  }

  /** The aircraft one recorded message shows: a pilot's state (own + traffic) or the examiner's console. */
  function aircraftOf(m) {
    if (m.type === 'atc') return (m.flights || []).filter(f => f.state).map(f => ({ cs: f.callsign, lat: f.state.latitude, lon: f.state.longitude,
      alt: f.state.altitudeMslFt, gs: f.state.groundSpeedKt, hdg: f.state.headingTrueDeg, own: false }));
    const list = (m.traffic || []).map(t => ({ cs: t.callsign, lat: t.lat, lon: t.lon, alt: t.altFt, gs: t.speedKt, hdg: t.headingDeg, own: false }));
    if (m.flight && m.state) list.push({ cs: m.flight.callsign, lat: m.state.latitude, lon: m.state.longitude, alt: m.state.altitudeMslFt,
      gs: m.state.groundSpeedKt, hdg: m.state.headingTrueDeg, own: true, sqk: m.flight.squawk, com: m.flight.com1Mhz, unit: m.flight.onFrequency });
    return list;
  }
  /** Transmissions and events a message carries, each with its own time; t: the frame's time. */
  function collect(m, seen, t) {
    const add = (utc, who, text) => {
      const at = examMs(/^\d\d:\d\d:\d\d$/.test(utc) ? dayMs(utc, t) : toMs(utc)), key = utc + '|' + text;
      if (!isNaN(at) && text && !seen.has(key)) { seen.add(key); tx.push({ at, who, text }); }
    };
    const flights = m.type === 'atc' ? m.flights || [] : m.flight ? [m.flight] : [];
    for (const f of flights) {
      for (const e of f.events || []) add(e.utc, f.callsign + ' ' + e.kind, e.text);
      for (const c of f.clearances || []) add(c.utc, c.unitName, c.text);
    }
    const ai = m.ai;
    if (ai && ai.last) add(ai.last.utc, ai.last.unitName, ai.last.spoken);
    if (ai && ai.heard) add(ai.heard.utc, m.flight ? m.flight.callsign : 'pilot', ai.heard.transcript);
  }

  async function load() {
    const info = await get('/api/exams/' + encodeURIComponent(examId));
    const exam = info.exam || info;
    startMs = toMs(exam.startUtc);
    pauses = mergePauses(exam.pauses || []);
    const people = exam.participants || [];
    let p = q.get('p') || (people.find(x => x.flightId) || {}).session || 'examiner';
    const who = $('who');
    for (const x of people.concat([{ session: 'examiner', label: 'examiner console' }])) {
      const o = document.createElement('option'); o.value = x.session; o.textContent = x.label; who.append(o);
    }
    who.value = p;
    who.onchange = () => { const u = new URL(location.href); u.searchParams.set('p', who.value); location.href = u.href; };
    const me = people.find(x => x.session === p);
    $('title').textContent = 'Exam ' + (exam.id || examId) + ' · ' + (me ? me.label : p);
    const text = await get('/api/exams/' + encodeURIComponent(examId) + '/data/' + encodeURIComponent(p) + '/state', true);
    const seen = new Set();
    for (const line of text.split('\n')) {
      if (!line.trim()) continue;
      let e; try { e = JSON.parse(line); } catch (x) { continue; }
      const f = { at: examMs(e.t), m: e.m, ac: aircraftOf(e.m) };
      frames.push(f);
      collect(e.m, seen, e.t);
      for (const a of f.ac) {
        if (a.own) track.push({ at: f.at, lat: a.lat, lon: a.lon });
        if (!bounds) bounds = { n: a.lat, s: a.lat, e: a.lon, w: a.lon };
        bounds.n = Math.max(bounds.n, a.lat); bounds.s = Math.min(bounds.s, a.lat);
        bounds.e = Math.max(bounds.e, a.lon); bounds.w = Math.min(bounds.w, a.lon);
      }
    }
    frames.sort((a, b) => a.at - b.at);
    tx.sort((a, b) => a.at - b.at);
    const end = toMs(exam.endUtc);
    const last = frames.length ? frames[frames.length - 1].at : 0;
    R.durationMs = Math.max(1000, isNaN(end) ? last : examMs(end));
    if (audioOn) {
      audio = new Audio('/api/exams/' + encodeURIComponent(examId) + '/audio/session?session=' + encodeURIComponent(session));
      audio.onerror = () => { audio = null; };
    }
  }

  // ---- drawing ---------------------------------------------------------------------------
  const canvas = $('view'), ctx = canvas.getContext('2d');
  const mmss = ms => { const s = Math.max(0, Math.floor(ms / 1000)); return String(Math.floor(s / 60)).padStart(2, '0') + ':' + String(s % 60).padStart(2, '0'); };
  function frameAt(ms) {
    let lo = 0, hi = frames.length - 1, best = -1;
    while (lo <= hi) { const mid = (lo + hi) >> 1; if (frames[mid].at <= ms) { best = mid; lo = mid + 1; } else hi = mid - 1; }
    return best < 0 ? null : frames[best];
  }
  function draw() {
    const w = canvas.clientWidth, h = canvas.clientHeight;
    if (canvas.width !== w || canvas.height !== h) { canvas.width = w; canvas.height = h; }
    ctx.fillStyle = '#0f1b2b'; ctx.fillRect(0, 0, w, h);
    $('clock').textContent = mmss(pos) + ' / ' + mmss(R.durationMs);
    $('seek').value = R.durationMs ? Math.round(pos / R.durationMs * 1000) : 0;
    const f = frameAt(pos);
    if (bounds) {
      const k = Math.cos((bounds.n + bounds.s) / 2 * Math.PI / 180), pad = 0.02;
      const spanX = Math.max((bounds.e - bounds.w) * k, 0.01) + 2 * pad, spanY = Math.max(bounds.n - bounds.s, 0.01) + 2 * pad;
      const scale = Math.min(w / spanX, h / spanY), cx = (bounds.e + bounds.w) / 2, cy = (bounds.n + bounds.s) / 2;
      const xy = (lat, lon) => [w / 2 + (lon - cx) * k * scale, h / 2 - (lat - cy) * scale];
      ctx.strokeStyle = '#264653'; ctx.lineWidth = 1;
      for (let i = 1; i < 10; i++) { ctx.beginPath(); ctx.moveTo(i * w / 10, 0); ctx.lineTo(i * w / 10, h); ctx.moveTo(0, i * h / 10); ctx.lineTo(w, i * h / 10); ctx.stroke(); }
      ctx.strokeStyle = '#e9c46a'; ctx.lineWidth = 2; ctx.beginPath();
      let first = true;
      for (const t of track) { if (t.at > pos) break; const [x, y] = xy(t.lat, t.lon); if (first) ctx.moveTo(x, y); else ctx.lineTo(x, y); first = false; }
      ctx.stroke();
      for (const a of f ? f.ac : []) {
        const [x, y] = xy(a.lat, a.lon);
        ctx.save(); ctx.translate(x, y); ctx.rotate((a.hdg || 0) * Math.PI / 180);
        ctx.fillStyle = a.own ? '#e63946' : '#8ecae6';
        ctx.beginPath(); ctx.moveTo(0, -9); ctx.lineTo(6, 7); ctx.lineTo(-6, 7); ctx.closePath(); ctx.fill(); ctx.restore();
        ctx.fillStyle = '#fff'; ctx.font = '13px system-ui, sans-serif';
        ctx.fillText(a.cs + '  ' + Math.round(a.alt || 0) + ' ft  ' + Math.round(a.gs || 0) + ' kt', x + 10, y - 6);
      }
    } else { ctx.fillStyle = '#9fb3c8'; ctx.font = '16px system-ui'; ctx.fillText('no recorded positions', 20, 30); }
    const own = f && f.ac.find(a => a.own);
    $('own').textContent = own ? own.cs + '\n' + own.lat.toFixed(4) + ' ' + own.lon.toFixed(4) + '\n' + Math.round(own.alt) + ' ft  ' +
      Math.round(own.gs) + ' kt  HDG ' + Math.round(own.hdg) + '\nsquawk ' + own.sqk + '  COM1 ' + (own.com || 0).toFixed(3) + (own.unit ? '  ' + own.unit : '') : '';
    const ol = $('tx'); ol.textContent = '';
    for (const t of tx.filter(t => t.at <= pos).slice(-14)) {
      const li = document.createElement('li'), u = document.createElement('span');
      u.className = 'unit'; u.textContent = mmss(t.at) + ' ' + t.who + ': ';
      li.append(u, t.text); ol.append(li);
    }
  }

  // ---- the player ------------------------------------------------------------------------
  const R = window.replay = {
    durationMs: 0,
    get positionMs() { return pos; },
    play() {
      if (pos >= R.durationMs) pos = 0;
      base = performance.now() - pos; playing = true;
      root.dataset.replay = 'playing'; $('play').textContent = 'Pause';
      if (audio) { audio.currentTime = pos / 1000; audio.play().catch(() => { }); }
    },
    pause() {
      playing = false; $('play').textContent = 'Play';
      if (root.dataset.replay !== 'error') root.dataset.replay = 'ready';
      if (audio) audio.pause();
    },
    seek(ms) {
      pos = Math.max(0, Math.min(R.durationMs, Number(ms) || 0));
      base = performance.now() - pos;
      if (root.dataset.replay === 'ended') root.dataset.replay = 'ready';
      if (audio) audio.currentTime = pos / 1000;
      draw();
    },
  };
  setInterval(() => {
    if (!playing) return;
    pos = Math.min(R.durationMs, performance.now() - base);
    draw();
    if (pos >= R.durationMs) { playing = false; $('play').textContent = 'Play'; if (audio) audio.pause(); root.dataset.replay = 'ended'; }
  }, 40);
  $('play').onclick = () => playing ? R.pause() : R.play();
  $('seek').oninput = e => R.seek(e.target.value / 1000 * R.durationMs);
  addEventListener('resize', draw);

  load().then(() => {
    draw();
    root.dataset.replay = 'ready';
    if (q.get('autoplay') === '1') R.play();
  }).catch(e => {
    root.dataset.replay = 'error'; root.dataset.replayError = e.message;
    $('status').textContent = 'cannot replay: ' + e.message;
  });
})();

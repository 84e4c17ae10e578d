'use strict';
// The pilot and controller page: a session, the /ws state feed, and the REST commands.
const $ = DM.$;
const q = new URLSearchParams(location.search);
let ws, retry, role = q.get('role') === 'atc' ? 'atc' : 'pilot', flightId = null, selId = null, layer = null, last = null, air = null, chart = '';
let lk = null, rec = null, held = false;

function say(text, ok) { const m = $('msg'); m.textContent = text || ''; m.className = ok ? 'ok' : 'err'; }
async function call(method, path, body) {
  try { const r = await DM.api(method, path, body); say('ok', true); return r; } catch (e) { say(e.message); return null; }
}
function bind(id, fn) { $(id).addEventListener('click', e => { e.preventDefault(); fn(); }); }
function onForm(f, fn) { f.addEventListener('submit', e => { e.preventDefault(); fn(DM.form(f)); }); }
const flightPath = (id, verb) => '/api/flights/' + encodeURIComponent(id) + '/' + verb;

// ---- the socket ---------------------------------------------------------------------------
function connect() {
  clearTimeout(retry);
  if (ws) { ws.onclose = null; ws.close(); }
  $('pilot').hidden = role !== 'pilot'; $('atc').hidden = role !== 'atc';
  const url = (location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws?session=' +
    encodeURIComponent(DM.session) + '&role=' + role + '&name=' + encodeURIComponent($('name').value.trim());
  ws = new WebSocket(url);
  ws.onopen = () => {
    $('conn').textContent = 'live as ' + (role === 'atc' ? 'controller' : 'pilot');
    ws.send(JSON.stringify({ type: 'ui', viewport: [innerWidth, innerHeight, devicePixelRatio || 1] }));
  };
  ws.onmessage = e => {
    const m = JSON.parse(e.data);
    if (m.type === 'session') DM.session = m.id;
    else if (m.type === 'state') showPilot(m);
    else if (m.type === 'atc') showAtc(m);
    else if (m.type === 'voice') say('voice: ' + (m.text || m.reason));
    else if (m.type === 'notice') say(m.text);
  };
  ws.onclose = e => {
    $('conn').textContent = 'offline';
    const why = { 4003: 'controller seat refused: enter the controller id', 4004: 'join a session first', 4005: 'the session closed', 4008: 'connection too slow' }[e.code];
    if (why) say(why);
    if (e.code !== 4003 && e.code !== 4004) retry = setTimeout(connect, 3000);
  };
}
setInterval(() => { if (ws && ws.readyState === 1) ws.send('{"type":"ping"}'); }, 20000);

// ---- what the messages carry --------------------------------------------------------------
function unitOptions(sel, hits, units) {
  const keep = sel.value, seen = new Set();
  sel.textContent = '';
  for (const h of hits) if (h.unitKey && !seen.has(h.unitKey)) { seen.add(h.unitKey); const o = DM.el('option', h.name + ' (' + h.type + ')'); o.value = h.unitKey; sel.append(o); }
  for (const u of units || []) if (u.key && !seen.has(u.key)) { seen.add(u.key); const o = DM.el('option', u.name); o.value = u.key; sel.append(o); }
  if (seen.has(keep)) sel.value = keep;
}
const hitsOf = a => a ? [].concat(a.inside || [], a.ahead || [], a.vertical || []) : [];

function ownText(f, st, extra) {
  if (!f) return 'no flight';
  const p = st ? DM.fmt(st.latitude, 5) + ' ' + DM.fmt(st.longitude, 5) : 'no position';
  return [f.callsign + (f.code ? ' · code ' + f.code : '') + ' · ' + (f.simulator || f.kind || '') + ' · ' + (f.departure || '') + ' → ' + (f.destination || ''),
    'position ' + p + (st ? ' · ' + DM.fmt(st.altitudeMslFt) + ' ft · GS ' + DM.fmt(st.groundSpeedKt) + ' kt · HDG ' + DM.fmt(st.headingTrueDeg) + ' · VS ' + DM.fmt(st.verticalSpeedFpm) + ' fpm' : ''),
    'squawk ' + f.squawk + (f.assignedSquawk ? ' (assigned ' + f.assignedSquawk + ')' : '') + ' · COM1 ' + DM.fmt(f.com1Mhz, 3) + ' / ' + DM.fmt(f.com1StandbyMhz, 3) +
      (f.onFrequency ? ' · on ' + f.onFrequency : '') + ' · mode ' + (f.mode || '') + ' · ×' + f.timeFactor + (f.nextWaypoint ? ' · next ' + f.nextWaypoint : ''),
    extra || ''].join('\n');
}

function showRadio(f, ai, voice) {
  const r = $('radio'); r.textContent = '';
  const line = t => r.append(DM.el('div', t));
  if (f) line('COM1 ' + DM.fmt(f.com1Mhz, 3) + (f.onFrequency ? ' · ' + f.onFrequency : ' · no unit on frequency'));
  if (ai && ai.unitOnCom1) line('AI unit on COM1: ' + ai.unitOnCom1);
  if (ai && ai.last) line(DM.time(ai.last.utc) + ' ' + ai.last.unitName + ': ' + ai.last.spoken);
  if (ai && ai.heard) line('heard: ' + ai.heard.transcript);
  if (ai && ai.feedback) line('feedback: ' + ai.feedback);
  if (ai && (ai.readback || ai.sayAgain)) line((ai.readback ? 'readback due ' : '') + (ai.sayAgain ? 'say again possible' : ''));
  for (const t of (voice && voice.tx) || []) line('on air: ' + (t.label || t.identity || '') + ' ' + DM.fmt(t.freq, 3));
  const ev = $('events'); ev.textContent = '';
  if (!f) return;
  for (const c of (f.clearances || []).slice(-5)) ev.append(DM.el('li', DM.time(c.utc) + ' ' + c.unitName + ' ' + c.kind + ': ' + c.text, 'clr'));
  for (const e of (f.events || []).slice(-15).reverse()) ev.append(DM.el('li', DM.time(e.utc) + ' ' + e.kind + ' ' + e.text));
}

const merc = (lat, lon, n) => { const r = lat * Math.PI / 180; return [(lon + 180) / 360 * n, (1 - Math.log(Math.tan(r) + 1 / Math.cos(r)) / Math.PI) / 2 * n]; };
function showMap(st, traffic) {
  const img = $('tile'), dot = $('dot'), c = $('air').getContext('2d');
  c.clearRect(0, 0, 256, 256);
  if (!st || !layer) { img.hidden = dot.hidden = true; }
  else {
    const z = 11, n = 1 << z, [x, y] = merc(st.latitude, st.longitude, n), x0 = Math.floor(x), y0 = Math.floor(y);
    const src = '/api/tiles/' + layer + '/' + z + '/' + x0 + '/' + y0 + '.png';
    if (img.getAttribute('src') !== src) img.src = src;
    img.hidden = dot.hidden = false;
    dot.style.left = ((x % 1) * 256 - 4) + 'px'; dot.style.top = ((y % 1) * 256 - 4) + 'px';
    // The airspaces' outlines over the tile.
    c.strokeStyle = '#c0392b';
    for (const f of (air && air.features) || []) for (const poly of f.geometry.type === 'Polygon' ? [f.geometry.coordinates] : f.geometry.coordinates) {
      c.beginPath();
      for (const [lon, lat] of poly[0]) { const p = merc(lat, lon, n); c.lineTo((p[0] - x0) * 256, (p[1] - y0) * 256); }
      c.stroke();
    }
  }
  $('traffic').textContent = (traffic || []).map(t => t.callsign + ' ' + DM.fmt(t.altFt) + ' ft ' + (t.frame || '')).join(' · ');
}

function showRoom(room) {
  // A tab whose session is gone (the admin removed it) is in none: its code, link and QR go.
  if (!room) {
    if ($('qr').hidden) return;
    $('roomInfo').textContent = 'in no session'; $('joinLink').textContent = ''; $('joinLink').removeAttribute('href');
    $('qr').removeAttribute('src'); $('qr').hidden = true; return;
  }
  $('roomInfo').textContent = 'session ' + room.codeText + (room.controllerCodeText ? ' · controller id ' + room.controllerCodeText : '') +
    ' · ' + room.flights + '/' + room.maxFlights + ' aircraft · ' + room.pilots + ' pilots · ' + room.controllers + ' controllers' +
    (room.label ? ' · ' + room.label : '') + (room.public ? ' · public' : '') + (room.ai ? ' · AI' : '');
  const a = $('joinLink'), qr = $('qr'), src = '/api/rooms/qr.png?session=' + encodeURIComponent(DM.session) + '&code=' + room.code;
  a.href = a.textContent = room.joinUrl;
  if (qr.getAttribute('src') !== src) { qr.src = src; qr.hidden = false; }
}

function showPilot(m) {
  last = m;
  const f = m.flight, st = m.state;
  flightId = f ? f.id : null;
  $('own').textContent = ownText(f, st, (m.source ? m.source.name + ': ' + m.source.status : '') +
    (m.roomPaused ? ' · PAUSED' : '') + (m.ended ? ' · ended: ' + m.ended.callsign + ' ' + m.ended.reason : ''));
  $('own').className = 'box';
  $('own').dataset.pos = st ? DM.fmt(st.latitude, 5) + ' ' + DM.fmt(st.longitude, 5) : '';
  unitOptions($('fCall').unit, hitsOf(m.airspace), m.ai && m.ai.units);
  unitOptions($('fSay').unit, [], m.ai && m.ai.units);
  showRadio(f, m.ai, m.voice);
  showMap(st, m.traffic);
  showRoom(m.room);
}

function showAtc(m) {
  last = m;
  const tb = $('flights').tBodies[0]; tb.textContent = '';
  let sel = null;
  for (const f of m.flights) {
    const st = f.state || {}, tr = document.createElement('tr');
    if (f.id === selId) { tr.className = 'sel'; sel = f; }
    const lastEv = (f.events || []).slice(-1)[0];
    for (const t of [f.callsign, DM.fmt(st.latitude, 4) + ' ' + DM.fmt(st.longitude, 4), DM.fmt(st.altitudeMslFt), DM.fmt(st.groundSpeedKt),
      f.squawk, DM.fmt(f.com1Mhz, 3), f.onFrequency || '', lastEv ? lastEv.text : '']) tr.append(DM.el('td', t));
    tr.addEventListener('click', () => { selId = f.id; showAtc(last); });
    tb.append(tr);
  }
  $('sel').textContent = sel ? sel.callsign + (sel.pilotOnline ? '' : ' (pilot offline)') : '(click a row)';
  unitOptions($('fClr').unit, hitsOf(sel && sel.airspace), m.units);
  const g = sel && sel.ground;
  const fill = (id, list) => { const d = $(id); d.textContent = ''; for (const v of list || []) { const o = document.createElement('option'); o.value = v; d.append(o); } };
  fill('hps', g && g.taxiOptions.map(o => o.holdingPoint)); fill('vacs', g && g.vacateOptions); fill('parks', g && g.parkingOptions);
  $('gText').textContent = g ? g.text + (g.hint ? ' · ' + g.hint : '') : '';
  const u = $('units'); u.textContent = '';
  for (const x of m.units) {
    const l = DM.el('label', null, 'unit'), c = document.createElement('input');
    c.type = 'checkbox'; c.checked = x.active;
    c.addEventListener('change', () => call('PUT', '/api/units/' + encodeURIComponent(x.key) + '/active', { active: c.checked }));
    l.append(c, ' ' + x.name + ' ' + (x.frequency || ''));
    u.append(l);
  }
  unitOptions($('fScen').unit, [], m.units);
  unitOptions($('fSay').unit, [], m.ai && m.ai.units);
  $('scens').textContent = (m.scenarios || []).map(DM.line).join(' | ');
  const au = $('aiUnits'); au.textContent = '';
  for (const x of (m.ai && m.ai.units) || []) {
    const l = DM.el('label', null, 'unit'), c = document.createElement('input');
    c.type = 'checkbox'; c.checked = x.human;
    c.addEventListener('change', () => call('POST', '/api/rooms/ai/units', { key: x.key, human: c.checked }));
    l.append(c, ' ' + x.name); au.append(l);
  }
  if (m.room) { $('cov').value = m.room.coverage || 'off'; $('gmode').value = m.room.groundMode; $('rf').value = m.room.rf; $('party').checked = m.room.partyLine; }
  $('roomState').textContent = (m.roomPaused ? 'PAUSED' : 'running') + (m.timeFactor ? ' · ×' + m.timeFactor : '') +
    ' · ' + m.pilots + ' pilots' + (m.exam && m.exam.id ? ' · exam ' + m.exam.id : '') + (m.observer ? ' · observer' : '');
  showRadio(sel, sel && sel.ai, m.voice);
  showMap(sel && sel.state, m.flights.filter(f => f !== sel).map(f => ({ callsign: f.callsign, altFt: f.state && f.state.altitudeMslFt })));
  showRoom(m.room);
}

// ---- pilot commands -----------------------------------------------------------------------
onForm($('fStart'), async v => {
  const via = v.via ? v.via.split(',').map(s => s.trim()).filter(Boolean)
    .map(s => /^[A-Za-z]{4}$/.test(s) ? { icao: s.toUpperCase() } : { name: s }) : [];
  const r = await call('POST', '/api/session/sim', { from: v.from || null, to: v.to || null, via, cruiseAltFt: DM.num(v.cruise), callsign: v.callsign || null,
    parking: v.parking || null, ai: v.ai });
  if (r) say('flight ' + r.callsign + ' started' + (r.room ? ' in session ' + r.room : ''), true);
});
onForm($('fSeat'), v => call('POST', '/api/session/xplane', { callsign: v.callsign || null, simulator: v.simulator }));
onForm($('fRejoin'), v => call('POST', '/api/session/rejoin', { code: v.code, room: v.room || null }));
for (const f of document.querySelectorAll('#steer form')) onForm(f, v => {
  if (!flightId) return say('no flight');
  const cmd = f.dataset.cmd, n = DM.num;
  const body = { direct: { name: v.name || null, lat: n(v.lat), lon: n(v.lon) }, altitude: { altFt: n(v.altFt), now: v.now },
    heading: { deg: n(v.deg) }, hold: { name: v.name || null, right: v.right }, time: { factor: n(v.factor) },
    squawk: { code: parseInt(v.code, 10), mode: v.mode }, com1: { activeMhz: n(v.activeMhz), standbyMhz: n(v.standbyMhz), swap: v.swap } }[cmd];
  call('POST', flightPath(flightId, cmd), body);
});
const own = verb => () => flightId ? call('POST', flightPath(flightId, verb), {}) : say('no flight');
bind('bContinue', own('continue'));
bind('bReadback', own('readback'));
bind('bSayAgain', own('sayagain'));
onForm($('fCall'), v => flightId ? call('POST', flightPath(flightId, 'call'), { unit: v.unit, text: v.text }) : say('no flight'));
bind('bEnd', () => call('POST', '/api/session/end'));
bind('bSuggest', async () => {
  const f = $('fStart'), pts = [];
  for (const icao of [f.from.value, ...f.via.value.split(','), f.to.value].map(x => x.trim()).filter(x => /^[A-Za-z]{4}$/.test(x))) {
    const a = await call('GET', '/api/aerodromes/' + icao);
    if (a) pts.push({ lat: a.lat, lon: a.lon });
  }
  const r = await call('POST', '/api/plan/suggest', { points: pts });
  if (r) { f.cruise.value = r.altFt; $('plan').textContent = r.altFt + ' ft: ' + r.reason + ' · ' + r.nm + ' NM, track ' + r.trackDeg + '°'; }
});
bind('bReg', async () => {
  const r = await call('GET', '/api/oman/registrations/' + encodeURIComponent($('fStart').callsign.value.trim() || (last && last.flight && last.flight.callsign) || '-'));
  if (r) $('plan').textContent = r.registration + ': ' + (r.found ? [r.type, r.manufacturer, r.model].join(' ') : r.reason);
});
onForm($('fPlace'), async v => {
  const list = await call('GET', '/api/places?q=' + encodeURIComponent(v.q)), p = $('places'); p.textContent = '';
  for (const x of list || []) {
    const b = DM.el('button', x.name + (x.icao ? ' ' + x.icao : '') + ' (' + x.kind + ')'), d = document.querySelector('[data-cmd=direct]').elements;
    b.type = 'button'; b.onclick = () => { d.name.value = x.icao || x.name; d.lat.value = x.lat; d.lon.value = x.lon; };
    p.append(b, ' ');
  }
});
bind('bKeypad', async () => {
  const st = last && last.state;
  if (!st) return say('no position');
  const rows = await call('GET', '/api/keypad?lat=' + st.latitude + '&lon=' + st.longitude), k = $('keypad'); k.textContent = rows && !rows.length ? 'no frequencies around' : '';
  for (const r of rows || []) {
    const b = DM.el('button', r.f + ' ' + r.unit + ' ' + r.icao + ' ' + DM.fmt(r.distanceNm) + ' NM' + (r.ai ? ' · AI' : ''));
    b.onclick = () => flightId ? call('POST', flightPath(flightId, 'com1'), { activeMhz: DM.num(r.f) }) : say('no flight');
    k.append(b, ' ');
  }
});

// ---- controller commands ------------------------------------------------------------------
const mine = (verb, body) => selId ? call('POST', flightPath(selId, verb), body) : say('select a flight');
onForm($('fCode'), async v => { if (await call('POST', '/api/atc/code', { code: v.code })) connect(); });
onForm($('fClr'), v => mine('clearance', { unit: v.unit, kind: v.kind, via: v.via || null, altFt: DM.num(v.altFt), report: v.report || null, text: v.text || null }));
onForm($('fAck'), v => mine('ack', { designator: v.designator, name: v.name }));
onForm($('fSqk'), v => mine('assign-squawk', { code: parseInt(v.code, 10) }));
onForm($('fTaxi'), v => mine('taxi', { holdingPoint: v.holdingPoint || null, via: v.via ? v.via.split(/[ ,]+/) : null, holdShort: v.holdShort || null }));
onForm($('fVacate'), v => mine('vacate', { taxiway: v.taxiway }));
onForm($('fPark'), v => mine('taxi-to', { parking: v.parking }));
for (const b of document.querySelectorAll('[data-g]')) b.addEventListener('click', () => mine(b.dataset.g, {}));
bind('bEndAtc', () => mine('end'));
bind('bPause', () => call('PUT', '/api/room/pause', { paused: true }));
bind('bResume', () => call('PUT', '/api/room/pause', { paused: false }));
bind('bExams', async () => {
  const d = await call('GET', '/api/exams'), ul = $('exams'); ul.textContent = '';
  for (const x of (d && d.exams) || []) {
    const li = DM.el('li', x.id + ' · ' + x.participants.map(p => p.label).join(', ') + ' · render ' + x.renderState + ' ');
    for (const p of x.participants.filter(p => p.flightId)) {
      const a = DM.el('a', 'replay ' + p.label + ' '); a.target = '_blank';
      a.href = 'replay.html?exam=' + encodeURIComponent(x.id) + '&p=' + encodeURIComponent(p.session) + '&session=' + encodeURIComponent(DM.session);
      li.append(a);
    }
    const b = DM.el('button', 'Render MP4'), st = DM.el('button', 'Render state'), dir = DM.el('button', 'Open folder'), base = '/api/exams/' + encodeURIComponent(x.id);
    b.onclick = () => call('POST', base + '/render', {});
    st.onclick = async () => { const r = await call('GET', base + '/render'); if (r) $('examState').textContent = 'render ' + DM.line(r.render) + (r.busy ? ' · rendering' : ''); };
    dir.onclick = () => call('POST', base + '/open-folder');
    li.append(b, ' ', st, ' ', dir); ul.append(li);
  }
});
const examLine = r => {
  if (r) $('examState').textContent = r.exam ? 'exam ' + r.exam.id + ' · code ' + r.code + ' · controller id ' + r.controllerCode + ' · ' +
    (r.exam.endUtc ? 'ended' : r.paused ? 'paused' : 'running') + ' · ' + r.active + ' s' : 'no exam' + (r.open ? ' · open: ' + r.open : '');
};
bind('bExamOn', async () => examLine(await call('POST', '/api/exam', { on: true })));
for (const [id, verb] of [['bExamPause', 'pause'], ['bExamResume', 'resume'], ['bExamClose', 'close']]) bind(id, async () => examLine(await call('POST', '/api/exams/' + verb)));
bind('bExamEnd', async () => examLine(await call('POST', '/api/exams/end', { confirm: $('confirm').value })));
bind('bExamNow', async () => examLine(await call('GET', '/api/exams/current')));
const toolsLine = r => { if (r) $('tools').textContent = (r.started != null ? (r.started ? 'install started · ' : 'install not started · ') : '') + DM.line(r.tools) + ' · install ' + DM.line(r.tools.install); };
bind('bTools', async () => toolsLine(await call('GET', '/api/tools')));
bind('bInstall', async () => toolsLine(await call('POST', '/api/tools/install', {})));
bind('bTf', () => call('PUT', '/api/room/time-factor', { factor: DM.num($('tf').value) }));
onForm($('fScen'), v => call('POST', '/api/scenario/' + encodeURIComponent(v.unit), { unit: v.unit, runway: v.runway || null, atis: v.atis || null,
  qnhHpa: DM.num(v.qnhHpa), wind: v.wind || null, transitionAltFt: DM.num(v.transitionAltFt), notes: v.notes || null }));
$('cov').onchange = () => call('POST', '/api/rooms/ai/coverage', { coverage: $('cov').value });
$('gmode').onchange = () => call('POST', '/api/rooms/groundmode', { mode: $('gmode').value });
onForm($('fTrain'), v => call('POST', '/api/ai/trainer', { flight: selId, unit: v.unit || null, kind: v.kind, text: v.text || null }));
bind('bCorr', () => { const v = DM.form($('fTrain')); call('POST', '/api/ai/correction?' + new URLSearchParams({ flight: selId || '', unit: v.unit }), { text: v.text }); });
const cut = hold => selId ? call('POST', '/api/voice/mute', { flight: selId, hold }) : say('select a flight');
bind('bCut', () => cut()); bind('bHold', () => cut(true)); bind('bRelease', () => cut(false));
$('rf').onchange = () => call('POST', '/api/rooms/voice', { rf: +$('rf').value });
$('party').onchange = () => call('POST', '/api/rooms/voice', { partyLine: $('party').checked });
bind('bDebriefs', async () => {
  const d = await call('GET', '/api/debriefs'), ul = $('debriefs'); ul.textContent = '';
  for (const x of d || []) ul.append(DM.el('li', DM.line(x)));
});

// ---- the AI controller: its transmissions, ATIS, voice and log ----------------------------
const aiShow = t => { $('aiOut').textContent = t; };
onForm($('fSay'), async v => { const r = await call('POST', '/api/ai/say', { unit: v.unit, text: v.text }); if (r) aiShow(r.callsign + ' said (' + r.durationMs + ' ms): ' + r.text); });
onForm($('fAtis'), async v => {
  const r = await call('GET', '/api/ai/atis/' + encodeURIComponent(v.icao || 'LSZG'));
  if (r) aiShow('ATIS ' + r.icao + ' information ' + r.letter + (r.playing ? ' (on air)' : '') + ': ' + r.text);
});
bind('bAiVoice', async () => { const r = await call('GET', '/api/ai/voice'); if (r) aiShow([DM.line(r)].concat(r.rooms.map(x => x.code + ' ' + x.engine + ' ' + DM.line(x.usage)), r.atis.map(DM.line)).join('\n')); });
bind('bAiLog', async () => { const r = await call('GET', '/api/ai/log'); if (r) aiShow([DM.line(r) + ' · ' + DM.line(r.budget)].concat(r.recent.map(DM.line)).join('\n')); });

// ---- push-to-talk: the voice room's microphone, the exam's recording of this tab, the AI's ears ----
async function talk(on) {
  held = on;
  if (ws && ws.readyState === 1) ws.send(JSON.stringify({ type: 'ptt', on }));
  if (lk) lk.localParticipant.setMicrophoneEnabled(on).catch(e => say('voice: ' + e.message));
  if (!on) return rec && rec.stop();
  const exam = last && (last.examId || (last.exam && last.exam.id)), f = role === 'pilot' && last && last.ai && last.ai.room && last.flight;
  if (rec || (!exam && !f)) return;
  const stream = await navigator.mediaDevices.getUserMedia({ audio: true }).catch(e => say('microphone: ' + e.message));
  if (!stream) return;
  // An exam takes the recording as segments of chunks (AudioStore); the AI one clip after release.
  const base = '/api/exams/' + encodeURIComponent(exam) + '/audio', seg = exam && ((await call('POST', base + '/segment')) || {}).segment;
  if (exam && !seg) return stream.getTracks().forEach(t => t.stop());
  const r = rec = new MediaRecorder(stream), parts = [], t0 = Date.now();
  let seq = 0, sent = Promise.resolve();
  r.ondataavailable = e => {
    if (!e.data.size) return;
    if (!exam) return parts.push(e.data);
    const n = seq++; sent = sent.then(() => call('POST', base + '?segment=' + seg + '&seq=' + n + '&t0=' + t0, e.data));
  };
  r.onstop = async () => {
    stream.getTracks().forEach(t => t.stop()); rec = null;
    if (exam) return sent.then(() => call('POST', base + '/stop', {}));
    const a = await call('POST', '/api/ai/utterance?flight=' + encodeURIComponent(f.id) + '&freq=' + f.com1Mhz + '&ms=' + (Date.now() - t0), new Blob(parts, { type: r.mimeType }));
    if (a) say('heard: ' + (a.text || '(nothing)') + (a.feedback ? ' · ' + a.feedback : ''), true);
  };
  r.start(exam ? 5000 : undefined);
  if (!held) r.stop();
}
$('bTalk').onpointerdown = () => talk(true);
$('bTalk').onpointerup = $('bTalk').onpointerleave = () => held && talk(false);
bind('bVoice', async () => {
  const t = await call('POST', '/api/voice/token');
  if (!t) return;
  $('voiceState').textContent = 'voice: ' + t.label + (t.observer ? ' (listening)' : '') + ', joining';
  try {
    const r = new LivekitClient.Room();
    r.on(LivekitClient.RoomEvent.TrackSubscribed, track => { if (track.kind === 'audio') document.body.append(track.attach()); });
    r.on(LivekitClient.RoomEvent.Disconnected, () => { lk = null; $('voiceState').textContent = 'voice: left'; });
    await r.connect(t.serverUrl, t.token);
    lk = r; $('voiceState').textContent = 'voice: joined as ' + t.label;
  } catch (e) { $('voiceState').textContent = 'voice: ' + t.label + ', not joined: ' + e.message; }
});

// ---- rooms, charts and the start ----------------------------------------------------------
const enter = r => { if (r) { role = r.role || 'atc'; document.querySelector('[name=role][value=' + role + ']').checked = true; showRoom(r.room); connect(); } };
onForm($('fJoin'), async v => enter(await call('POST', '/api/rooms/join', { code: v.code, controllerCode: v.controllerCode || null })));
onForm($('fRoom'), async v => enter(await call('POST', '/api/rooms', { public: v.public, label: v.label || null })));
bind('bSetPub', () => { const v = DM.form($('fRoom')); call('POST', '/api/rooms/public', { public: v.public, label: v.label || null }); });
bind('bMine', async () => { const r = await call('GET', '/api/rooms/mine'); if (r && !r.room) $('roomInfo').textContent = 'in no session'; showRoom(r && r.room); });
bind('bLeave', async () => { if (await call('POST', '/api/rooms/leave', {})) { $('roomInfo').textContent = 'left the session'; $('qr').hidden = true; connect(); } });
bind('bPublic', async () => {
  const d = await call('GET', '/api/public/sessions'), ul = $('pubList'); ul.textContent = d && !d.count ? 'no public session now' : '';
  for (const x of (d && d.sessions) || []) {
    const li = DM.el('li', (x.label || x.code) + ' · ' + x.pilots + '/' + x.maxPilots + ' pilots' + (x.controllerOnline ? ' · controller online' : '') + (x.ai ? ' · AI' : '') + ' ');
    const b = DM.el('button', 'Join'); b.onclick = () => { $('fJoin').code.value = x.code; $('fJoin').requestSubmit(); };
    li.append(b); ul.append(li);
  }
});
onForm($('fChart'), async v => {
  const a = await call('GET', '/api/aerodromes/' + encodeURIComponent(v.icao));
  const ul = $('docs'); ul.textContent = '';
  for (const d of (a && a.documents) || []) {
    const li = DM.el('li'), base = '/api/aerodromes/' + encodeURIComponent(a.icao) + '/docs/' + encodeURIComponent(d.id);
    const pdf = DM.el('a', d.title || d.id); pdf.href = base; pdf.target = '_blank'; li.append(pdf);
    for (let p = 1; p <= Math.min(d.pages || 1, 8); p++) { const l = DM.el('a', ' p' + p); l.href = base + '/' + p + '.png'; l.target = '_blank'; li.append(l); }
    ul.append(li);
  }
});
onForm($('fGround'), async v => {
  const g = await call('GET', '/api/ground/' + encodeURIComponent(v.icao)), d = $('nodes'); d.textContent = '';
  chart = g ? g.icao : '';
  // A tap on a point moves the own aircraft there on the ground.
  for (const n of (g && g.nodes) || []) if (n.kind !== 'junction') {
    const b = DM.el('button', n.name); b.title = n.kind;
    b.onclick = () => flightId ? call('POST', flightPath(flightId, 'ground/goto'), { node: n.id }) : say('no flight');
    d.append(b, ' ');
  }
});
onForm($('fPath'), async v => {
  const r = await call('GET', '/api/ground/' + encodeURIComponent(chart || '-') + '/path?' + new URLSearchParams(v));
  $('gPath').textContent = r ? r.names.join(' → ') + ' · taxiways ' + r.taxiways.join(' ') + ' · ' + r.length + ' m' : '';
});
onForm($('fRef'), async v => {
  const d = await call('GET', '/api/' + v.what + (v.what.endsWith('/') ? encodeURIComponent(v.icao || 'LSZG') : ''));
  $('ref').textContent = d ? JSON.stringify(d, null, 1) : '';
});
for (const r of document.querySelectorAll('[name=role]')) {
  r.checked = r.value === role;
  r.addEventListener('change', () => { role = r.value; connect(); });
}
$('name').addEventListener('change', connect);

(async () => {
  try {
    await DM.hello();
    const s = await DM.api('GET', '/api/state');
    const layers = s.tiles || s.layers || [];
    layer = layers.length ? layers[0].id : null;
    air = await DM.api('GET', '/api/airspaces').catch(() => null);
    if (s.edition === 'web') {
      $('room').hidden = false;
      for (const e of document.querySelectorAll('.web')) e.hidden = false;
      if (q.get('join')) $('fJoin').code.value = q.get('join');
      // The admin's observer link: this tab watches the room as a controller tab without a seat.
      if (q.get('observe') && await call('POST', '/api/rooms/observe', { token: q.get('observe') })) { role = 'atc'; document.querySelector('[name=role][value=atc]').checked = true; }
    }
  } catch (e) { say(e.message); }
  connect();
})();

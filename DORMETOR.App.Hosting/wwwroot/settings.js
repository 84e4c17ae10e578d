'use strict';
// Admin settings: every row with its value, edit, reset, and the audit trail.
const $ = DM.$;
const say = (t, ok) => { $('msg').textContent = t || ''; $('msg').className = ok ? 'ok' : 'err'; };
const key = k => '/api/admin/settings/' + encodeURIComponent(k);

async function guarded(fn) {
  try { await fn(); } catch (e) {
    if (/40[13]|login|admin/i.test(e.message)) { $('login').hidden = false; $('page').hidden = true; }
    say(e.message);
  }
}

/** The editor of one setting: a switch, a list, a number or JSON text, as its type asks. */
function editor(s) {
  const t = String(s.type).toLowerCase();
  let e;
  if (t === 'bool') { e = document.createElement('input'); e.type = 'checkbox'; e.checked = s.value === true; e.read = () => e.checked; }
  else if (s.allowed && s.allowed.length) {
    e = document.createElement('select');
    for (const a of s.allowed) { const o = DM.el('option', a); o.value = a; e.append(o); }
    e.value = s.value; e.read = () => e.value;
  } else {
    e = document.createElement('input');
    const num = t === 'double' || t === 'int';
    e.size = 16; e.value = typeof s.value === 'string' ? s.value : JSON.stringify(s.value);
    if (num) { e.type = 'number'; e.step = s.step || 'any'; if (s.min != null) e.min = s.min; if (s.max != null) e.max = s.max; }
    e.read = () => num ? Number(e.value) : t === 'string' || t === 'enum' ? e.value : JSON.parse(e.value);
  }
  return e;
}

async function load() {
  const v = await DM.api('GET', '/api/admin/settings');
  $('login').hidden = true; $('page').hidden = false;
  $('file').textContent = v.file || '';
  const il = $('issues'); il.textContent = '';
  for (const i of v.issues || []) il.append(DM.el('li', i.severity + ': ' + i.message));
  const tb = $('rows'); tb.textContent = '';
  for (const g of v.groups) {
    const h = document.createElement('tr'), th = DM.el('th', g.name); th.colSpan = 5; h.append(th); tb.append(h);
    for (const s of g.settings) {
      const tr = document.createElement('tr'), ed = editor(s), target = document.createElement('input');
      const name = DM.el('td', s.label + (s.unit ? ' (' + s.unit + ')' : '')); name.title = s.key + (s.help ? '\n' + s.help : '');
      if (!s.isDefault) name.className = 'clr';
      target.size = 6; target.placeholder = s.scope === 'global' || s.scope === 'Global' ? '' : String(s.scope).toLowerCase();
      target.disabled = !target.placeholder;
      const save = DM.el('button', 'Save'), reset = DM.el('button', 'Reset');
      save.onclick = () => guarded(async () => {
        await DM.api('PUT', key(s.key), { value: ed.read(), target: target.value.trim() || null });
        say(s.key + ' saved', true); await load();
      });
      reset.onclick = () => guarded(async () => {
        await DM.api('POST', key(s.key) + '/reset', { target: target.value.trim() || null });
        say(s.key + ' reset', true); await load();
      });
      const overrides = Object.entries(s.overrides || {}).map(([k, x]) => k + '=' + JSON.stringify(x)).join(' ');
      const val = DM.el('td'); val.append(ed, overrides ? DM.el('div', overrides, 'muted') : '');
      const tgt = DM.el('td'); tgt.append(target);
      const act = DM.el('td'); act.append(save, ' ', reset);
      tr.append(name, val, tgt, act, DM.el('td', s.changedUtc ? DM.time(s.changedUtc) + ' ' + (s.changedBy || '') : 'default ' + JSON.stringify(s.default), 'muted'));
      tb.append(tr);
    }
  }
  const a = await DM.api('GET', '/api/admin/settings/audit?limit=50');
  const ol = $('audit'); ol.textContent = '';
  for (const x of a.entries) ol.append(DM.el('li', x.utc + ' ' + x.by + ' ' + x.action + ' ' + x.key + (x.target ? ' [' + x.target + ']' : '') +
    ': ' + JSON.stringify(x.old) + ' → ' + JSON.stringify(x.new)));
  // Usage, credits and the admin's log; usage and credits exist where the server keeps them.
  $('bLogout').hidden = $('admin').hidden = false;
  const text = async (path, f) => { try { return f(await DM.api('GET', path)); } catch (e) { return e.message; } };
  $('usage').textContent = await text('/api/admin/usage?hours=24', u => ['now: ' + DM.line(u.now), 'free: ' + DM.line(u.free), 'capacity: ' + DM.line(u.capacity),
    'peaks: ' + Object.entries(u.peaks).map(([k, p]) => k + ' ' + p.value).join(' · ')].join('\n'));
  $('credits').textContent = await text('/api/admin/credits', c => 'Anthropic: ' + DM.line(c.anthropic) + '\nDeepgram: ' + DM.line(c.deepgram));
  const log = $('log'); log.textContent = '';
  for (const x of (await DM.api('GET', '/api/admin/log')).entries) log.append(DM.el('li', x.utc + ' ' + x.address + ' ' + x.action + ' ' + x.target + ' ' + x.detail));
  $('costs').textContent = await text('/api/admin/costs?days=30', c => c.providers.map(p => p.name + ': today ' + p.today + ' · month ' + p.month + ' ' + c.currency +
    ' · calls ' + p.calls.today + '/' + p.calls.month + ' · ' + p.quantity.month).concat('month end about ' + c.projection.monthEnd + ' · ' + DM.line(c.budget),
    'days: ' + c.daily.filter(d => d.total).map(d => d.date + ' ' + d.total).join(' · '), 'rooms: ' + c.byRoom.map(r => (r.label || r.room) + ' ' + r.month).join(' · ')).join('\n'));
  await rooms(); await corrections();
}

// Rooms with their end and sessions: close, observe in a new tab, remove a session; the form creates a
// permanent room or saves the edit of the one picked with Edit (nobody in it), keeping its other AI settings.
let editing = null;
const day = t => t.slice(0, 16).replace('T', ' ');
const perm = (v, x) => ({ label: v.label, code: v.code, controllerCode: v.controllerCode, timeLimitHours: DM.num(v.timeLimitHours), partyLine: x ? x.room.partyLine : null,
  ai: Object.assign({}, x && x.ai, { enabled: v.enabled, training: v.training, coverage: v.coverage, aerodromes: v.aerodromes.split(',').map(a => a.trim()).filter(Boolean) }) });
async function rooms() {
  const ul = $('rooms'); ul.textContent = '';
  const act = (p, t, fn) => { const b = DM.el('button', t); b.onclick = () => guarded(fn); p.append(b, ' '); };
  for (const x of (await DM.api('GET', '/api/admin/rooms')).rooms) {
    const r = x.room, a = x.ai, base = '/api/admin/rooms/' + encodeURIComponent(r.id);
    const li = DM.el('li', [r.label, r.codeText, 'controller id ' + r.controllerCodeText, r.permanent ? 'permanent' : '', a.enabled ? 'AI ' + a.coverage + (a.training ? ' training ' : ' ') + a.aerodromes.join(',') : 'no AI',
      x.end ? 'ends ' + day(x.end.at) + ' (' + x.end.reason + ')' : ''].filter(Boolean).join(' · ') + ' ');
    act(li, 'Edit', () => {
      const f = $('fPerm'); editing = x;
      [f.label.value, f.code.value, f.controllerCode.value, f.coverage.value, f.aerodromes.value] = [r.label || '', r.codeText, r.controllerCodeText, a.coverage, a.aerodromes.join(', ')];
      [f.enabled.checked, f.training.checked, f.timeLimitHours.value] = [a.enabled, a.training, r.endsUtc ? (Date.parse(r.endsUtc) - Date.parse(r.createdUtc)) / 36e5 : ''];
    });
    act(li, 'Observe', async () => window.open('/?observe=' + encodeURIComponent((await DM.api('POST', base + '/observe')).token), '_blank'));
    act(li, 'Close', async () => { await DM.api('DELETE', base); say(r.codeText + ' closed', true); await rooms(); });
    for (const s of x.sessions) {
      const d = DM.el('div', s.role + ' ' + (s.name || s.id) + (s.callsign ? ' ' + s.callsign : '') + (s.connected ? ' · online ' : ' · offline '), 'muted');
      act(d, 'Remove', async () => { await DM.api('DELETE', '/api/admin/sessions/' + encodeURIComponent(s.id)); say('session removed', true); await rooms(); });
      li.append(d);
    }
    ul.append(li);
  }
}
$('fPerm').onsubmit = e => {
  e.preventDefault();
  guarded(async () => { const r = await DM.api('POST', '/api/admin/rooms', perm(DM.form(e.target), null)); say('room ' + r.room.codeText + ' created', true); await rooms(); });
};
$('bEdit').onclick = () => guarded(async () => {
  if (!editing) return say('pick a room with Edit first');
  const r = await DM.api('PUT', '/api/admin/rooms/' + encodeURIComponent(editing.room.id), perm(DM.form($('fPerm')), editing));
  editing = null; say('room ' + r.room.codeText + ' saved', true); await rooms();
});

// The trainer's corrections by status, each applied or rejected with a note (applied ones reach the brain's prompt).
async function corrections() {
  const st = $('cStatus').value, ul = $('corrections'), d = await DM.api('GET', '/api/admin/corrections' + (st ? '?status=' + st : ''));
  ul.textContent = '';
  for (const c of d.corrections) {
    const li = DM.el('li', [day(c.utc), c.label || c.room, c.callsign, c.kind + ':', c.text, '· ' + c.status, c.note && '(' + c.note + ')'].filter(Boolean).join(' ') + ' ');
    const note = DM.el('input'); note.size = 10; note.placeholder = 'note'; li.append(note, ' ');
    for (const [t, status] of [['Apply', 'applied'], ['Reject', 'rejected']]) {
      const b = DM.el('button', t); li.append(b, ' ');
      b.onclick = () => guarded(async () => {
        await DM.api('POST', '/api/admin/corrections/' + encodeURIComponent(c.id), { status, note: note.value.trim() || null });
        say('correction ' + status, true); await corrections();
      });
    }
    ul.append(li);
  }
}
$('cStatus').onchange = () => guarded(corrections);

$('fLogin').onsubmit = e => {
  e.preventDefault();
  guarded(async () => { await DM.api('POST', '/api/admin/login', { password: e.target.password.value }); say('logged in', true); await load(); });
};
$('bLogout').onclick = () => guarded(async () => {
  await DM.api('POST', '/api/admin/logout');
  $('login').hidden = false; $('page').hidden = $('admin').hidden = $('bLogout').hidden = true; say('logged out', true);
});
// Updates: the state, a check and the apply (the two commands from this PC only).
async function updates(method, path) {
  try {
    const r = await DM.api(method, path), u = r.update || r;
    $('update').textContent = DM.line(u) + (u.progress ? '\n' + DM.line(u.progress) : '');
    if (method === 'POST') say(r.version ? 'updated to ' + r.version + ': restarting' : 'checked', true);
  } catch (e) { say(e.message); }
}
$('bCheck').onclick = () => updates('POST', '/api/update/check');
$('bApply').onclick = () => updates('POST', '/api/update/apply');
updates('GET', '/api/update');
guarded(load);

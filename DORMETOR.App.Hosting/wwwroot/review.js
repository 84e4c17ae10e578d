'use strict';
// The review portal: log in, read a batch, answer each question, mark the batch reviewed, export, remarks.
const $ = DM.$;
let current = null;
const reviewer = $('reviewer');
reviewer.value = localStorage.getItem('dormetor.reviewer') || '';
reviewer.onchange = () => localStorage.setItem('dormetor.reviewer', reviewer.value.trim());
const say = (t, ok) => { $('msg').textContent = t || ''; $('msg').className = ok ? 'ok' : 'err'; };
const path = id => '/api/review/batches/' + encodeURIComponent(id);

async function guarded(fn) {
  try { await fn(); } catch (e) {
    if (/login required/.test(e.message)) { $('login').hidden = false; $('list').hidden = true; } else say(e.message);
  }
}

async function loadBatches() {
  const d = await DM.api('GET', '/api/review/batches');
  $('login').hidden = true; $('list').hidden = false;
  const ul = $('batches'); ul.textContent = '';
  for (const b of d.batches) {
    const li = DM.el('li'), a = DM.el('a', b.title + ' (' + b.date + ')');
    a.href = '#' + b.id; a.onclick = e => { e.preventDefault(); guarded(() => openBatch(b.id)); };
    li.append(a, ' ' + b.decided + '/' + b.questions + ' answered' + (b.submittedUtc ? ' · reviewed by ' + (b.submittedBy || '?') : ''));
    ul.append(li);
  }
  const r = await DM.api('GET', '/api/review/remarks');
  const rl = $('remarks'); rl.textContent = '';
  for (const x of r.remarks) rl.append(DM.el('li', x.id + ' · ' + (x.reviewer || '?') + ': ' + x.text));
}

async function openBatch(id) {
  const d = await DM.api('GET', path(id));
  current = d.batch;
  $('batch').hidden = false; $('export').hidden = true;
  $('bTitle').textContent = d.batch.title + ' · ' + d.batch.date;
  $('bIntro').textContent = d.batch.intro || '';
  $('bState').textContent = d.answers.submittedUtc ? 'reviewed ' + d.answers.submittedUtc + ' by ' + d.answers.submittedBy : '';
  const box = $('questions'); box.textContent = '';
  for (const qn of d.batch.questions) {
    const s = DM.el('fieldset'), a = d.answers.answers[qn.id];
    s.append(DM.el('legend', qn.id + ' · ' + qn.title + (qn.tag ? ' [' + qn.tag + ']' : '')));
    for (const [k, v] of [['flight', qn.flight], ['situation', qn.situation], ['rulebook', qn.rulebook], ['question', qn.ask]]) if (v) s.append(DM.el('div', k + ': ' + v));
    if (qn.lines && qn.lines.length) {
      const ol = DM.el('ol', null, 'log');
      for (const l of qn.lines) ol.append(DM.el('li', l.utc + ' ' + l.who + (l.unit ? ' (' + l.unit + ')' : '') + ': ' + l.text));
      s.append(ol);
    }
    s.append(DM.el('div', 'proposal: ' + qn.proposal, 'clr'));
    const f = document.createElement('form');
    f.innerHTML = '<label><input type="radio" name="decision" value="accept"> accept</label> <label><input type="radio" name="decision" value="other"> other:</label> <input name="text" size="40"> <button>Save</button> <span class="muted"></span>';
    if (a) { f.querySelector('[value=' + a.decision + ']').checked = true; f.text.value = a.text || ''; f.lastChild.textContent = 'saved by ' + a.reviewer; }
    f.onsubmit = e => {
      e.preventDefault();
      guarded(async () => {
        await DM.api('PUT', path(current.id) + '/answers/' + encodeURIComponent(qn.id),
          { decision: (f.querySelector('[name=decision]:checked') || {}).value || null, text: f.text.value, reviewer: reviewer.value.trim() });
        f.lastChild.textContent = 'saved'; say('saved', true);
      });
    };
    s.append(f); box.append(s);
  }
}

$('fLogin').onsubmit = e => { e.preventDefault(); guarded(async () => { await DM.api('POST', '/api/review/login', { password: e.target.password.value }); say('logged in', true); await loadBatches(); }); };
$('bOut').onclick = () => guarded(async () => { await DM.api('POST', '/api/review/logout'); location.reload(); });
$('bSubmit').onclick = () => guarded(async () => { await DM.api('POST', path(current.id) + '/submit', { reviewer: reviewer.value.trim() }); await openBatch(current.id); await loadBatches(); });
$('bExport').onclick = () => guarded(async () => { const t = $('export'); t.value = await DM.api('GET', path(current.id) + '/export'); t.hidden = false; });
$('fRemark').onsubmit = e => { e.preventDefault(); guarded(async () => { await DM.api('POST', '/api/review/remarks', { text: e.target.text.value, reviewer: reviewer.value.trim() }); e.target.text.value = ''; await loadBatches(); }); };
guarded(loadBatches);

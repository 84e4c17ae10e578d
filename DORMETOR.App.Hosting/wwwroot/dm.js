'use strict';
// Shared by the pages: the session id the server issued (the key the exam renderer seeds too),
// and a JSON call that carries it and follows the gate's promise on 401.
const DM = {
  key: 'dormetor.session',
  get session() { try { return sessionStorage.getItem(DM.key) || ''; } catch (e) { return ''; } },
  set session(v) { try { sessionStorage.setItem(DM.key, v || ''); } catch (e) { } },

  async api(method, path, body, again) {
    const h = { 'X-Requested-With': 'dormetor' };
    if (DM.session) h['X-Session'] = DM.session;
    // A Blob (recorded audio) goes as it is, anything else as JSON.
    const raw = body instanceof Blob;
    if (body !== undefined) h['Content-Type'] = raw ? body.type || 'application/octet-stream' : 'application/json';
    const r = await fetch(path, { method, headers: h, credentials: 'same-origin',
      body: body === undefined || raw ? body : JSON.stringify(body) });
    const json = (r.headers.get('Content-Type') || '').includes('json');
    const data = json ? await r.json().catch(() => null) : await r.text();
    // The gate answers an unknown session with a fresh one: repeat the call once with it.
    if (r.status === 401 && data && data.session && !again) { DM.session = data.session; return DM.api(method, path, body, true); }
    if (!r.ok) throw new Error((data && data.error) || r.status + ' ' + r.statusText);
    return data;
  },

  async hello() { const d = await DM.api('POST', '/api/session/hello'); DM.session = d.session; return d; },

  /** A form's named fields: checkboxes as booleans, the rest as trimmed text. */
  form(f) {
    const o = {};
    for (const el of f.elements) if (el.name) o[el.name] = el.type === 'checkbox' ? el.checked : el.value.trim();
    return o;
  },
  num(v) { const n = parseFloat(v); return isNaN(n) ? null : n; },
  $(id) { return document.getElementById(id); },
  /** An element with text content (never HTML). */
  el(tag, text, cls) { const e = document.createElement(tag); if (text != null) e.textContent = text; if (cls) e.className = cls; return e; },
  fmt(v, d) { return typeof v === 'number' ? v.toFixed(d || 0) : (v == null ? '' : String(v)); },
  /** The time of day of a server time: HH:mm:ss as the state feed sends it, or an ISO time. */
  time(utc) { return !utc ? '' : /^\d\d:\d\d:\d\d$/.test(utc) ? utc : String(utc).substr(11, 8); },
  /** An object's plain values as one line of text: "key value · key value". */
  line(o) { return Object.entries(o || {}).filter(e => e[1] != null && typeof e[1] !== 'object').map(e => e[0] + ' ' + e[1]).join(' · '); },
};

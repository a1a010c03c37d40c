// Talks to UiBridge: numbered {id, command, payload} requests, {id, ok, data, error} replies
// matched by id, and {type: "event"} pushes that ask for a fresh status.
'use strict';

const webview = window.chrome && window.chrome.webview;
const pending = new Map();
let nextId = 0; // replies to unreadable requests come back as id 0, so ours start at 1

function send(command, payload) {
  if (!webview) return Promise.resolve({ ok: false, error: 'open this page in the Guardian app' });
  const id = ++nextId;
  return new Promise(resolve => {
    pending.set(id, resolve);
    webview.postMessage({ id, command, payload });
  });
}

if (webview) {
  webview.addEventListener('message', e => {
    const m = e.data;
    if (m && m.type === 'event') {
      document.getElementById('event').textContent = m.reason || '';
      run(document.querySelector('form[data-cmd="GetStatus"]'));
      return;
    }
    const resolve = pending.get(m && m.id);
    if (resolve) { pending.delete(m.id); resolve(m); }
  });
}

// The form's named fields as the payload: dotted names nest, checkboxes with a value collect
// into a list, other checkboxes are booleans, numbers are numbers, data-list fields split on
// commas. A form without fields sends no payload.
function payloadOf(form) {
  let payload;
  for (const el of form.elements) {
    if (!el.name) continue;
    payload = payload || {};
    const path = el.name.split('.');
    const key = path.pop();
    let obj = payload;
    for (const p of path) obj = obj[p] = obj[p] || {};
    if (el.type === 'checkbox' && el.hasAttribute('value')) {
      obj[key] = obj[key] || [];
      if (el.checked) obj[key].push(el.value);
    } else if (el.type === 'checkbox') {
      obj[key] = el.checked;
    } else if (el.type === 'number') {
      if (el.value !== '') obj[key] = Number(el.value);
    } else if (el.hasAttribute('data-list')) {
      obj[key] = el.value.split(',').map(s => s.trim()).filter(Boolean);
    } else {
      obj[key] = el.value;
    }
  }
  return payload;
}

async function run(form) {
  const command = form.dataset.cmd;
  const out = form.closest('details').querySelector('pre');
  out.textContent = command + ': …';
  const r = await send(command, payloadOf(form));
  out.textContent = command + ': ' + (r.ok
    ? (r.data === null || r.data === undefined ? 'ok' : JSON.stringify(r.data, null, 2))
    : 'error: ' + (r.error || 'failed'));
  if (command === 'host:pair.mint' && r.ok && r.data && r.data.qr) {
    const img = document.getElementById('qr');
    img.src = r.data.qr;
    img.hidden = false;
  }
}

for (const form of document.querySelectorAll('form[data-cmd]')) {
  form.addEventListener('submit', e => { e.preventDefault(); run(form); });
}

if (new URLSearchParams(location.search).get('screen') === 'guidance') {
  const g = document.getElementById('guidance');
  g.open = true;
  g.scrollIntoView();
}

run(document.querySelector('form[data-cmd="GetStatus"]'));

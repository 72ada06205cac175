// STAND-IN for the Obtafen terminal web page's script; the real page is another product's
// bundle and is not here. Talks to the host bridge (002_PmsCollector/src/Terminal/
// TerminalBridgeHost.cs, TerminalBridgeCommands.cs) via window.chrome.webview (camelCase):
//   call  -> { kind: 'call', id, cmd, payload }
//   reply <- { kind: 'reply', id, status: 'ok', result } | { kind: 'reply', id, status: 'error', error: { code, message } }
//   event <- { kind: 'event', event, payload }
'use strict';
(function () {
  var wv = window.chrome && window.chrome.webview;
  var waiting = {}, seq = 0, qr = null;

  function $(id) { return document.getElementById(id); }
  function say(id, text) { $(id).textContent = text; }
  function time(ms) { return ms ? new Date(ms).toLocaleString() : '-'; }
  function errText(e) { return e && e.code ? e.code + ': ' + e.message : String(e); }
  function who(s) {
    if (!s) return '?';
    return (s.fullName || '') + (s.email ? ' <' + s.email + '>' : '') + ' [' + s.userId + ']';
  }

  function call(cmd, payload) {
    return new Promise(function (resolve, reject) {
      if (!wv) return reject({ code: 'no_host', message: 'not inside the host' });
      var id = 'c' + (++seq);
      waiting[id] = { resolve: resolve, reject: reject };
      wv.postMessage({ kind: 'call', id: id, cmd: cmd, payload: payload || {} });
    });
  }

  function onMessage(ev) {
    var m = ev.data;
    if (!m || typeof m !== 'object') return;
    if (m.kind === 'reply') {
      var w = waiting[m.id];
      if (!w) return;
      delete waiting[m.id];
      if (m.status === 'ok') w.resolve(m.result);
      else w.reject(m.error);
    } else if (m.kind === 'event') {
      onEvent(m.event, m.payload || {});
    }
  }

  function onEvent(name, p) {
    if (name === 'session.signedIn') {
      if (qr && qr.challengeId === p.challengeId) finishQr('approved: signed in as ' + who(p.session));
      listSessions();
    } else if (name === 'session.qrLoginFailed') {
      if (qr && qr.challengeId === p.challengeId)
        finishQr((p.reason === 'expired' ? 'expired' : 'failed (' + p.reason + ')') + (p.message ? ': ' + p.message : ''));
    }
  }

  // -- identity, printers, updater

  function showIdentity() {
    var lines = [];
    call('bridge.hello').then(function (h) {
      lines.push('Host version: ' + h.hostVersion, 'Contract version: ' + h.contractVersion,
        'Capabilities: ' + (h.capabilities || []).join(', '), 'Agent id (hello): ' + (h.machineId || '(none)'));
      return call('device.identity');
    }).then(function (d) {
      lines.push('Agent id: ' + (d.machineId || '(none)'), 'Enrolled: ' + (d.enrolled ? 'yes' : 'no'), 'Label: ' + d.label);
      say('identity', lines.join('\n'));
    }, function (e) { lines.push('Error: ' + errText(e)); say('identity', lines.join('\n')); });
  }

  function listPrinters() {
    var ul = $('printers');
    ul.textContent = '';
    call('print.listLocalPrinters').then(function (r) {
      var list = r.printers || [];
      if (!list.length) ul.textContent = '(no printers)';
      list.forEach(function (p) {
        var li = document.createElement('li');
        li.textContent = p.winName + ' - ' + p.driver + ' on ' + p.port + ', paper ' + p.defaultPaper + (p.isDmp ? ', dot-matrix' : '');
        ul.appendChild(li);
      });
    }, function (e) { ul.textContent = 'Error: ' + errText(e); });
  }

  function showUpdater() {
    call('updater.status').then(function (u) {
      say('updater', 'Current: ' + u.currentVersion + '\nState: ' + u.state + (u.pendingVersion ? '\nPending: ' + u.pendingVersion : ''));
    }, function (e) { say('updater', 'Error: ' + errText(e)); });
  }

  // -- QR sign-in

  function stopQr() {
    if (qr) clearInterval(qr.timer);
    qr = null;
  }

  function finishQr(text) {
    stopQr();
    say('qr', '');
    say('qrState', text);
  }

  function startQr() {
    stopQr();
    say('qr', '');
    say('qrState', 'Starting...');
    call('session.qrLogin.start').then(function (r) {
      qr = { challengeId: r.challengeId, timer: setInterval(pollQr, 2000) };
      say('qr', r.qrPayload);
      say('qrState', 'pending - scan the QR payload above (expires ' + time(r.expiresAt) + ')');
    }, function (e) { say('qrState', 'Could not start: ' + errText(e)); });
  }

  function pollQr() {
    if (!qr) return;
    var id = qr.challengeId;
    call('session.qrLogin.poll', { challengeId: id }).then(function (r) {
      if (!qr || qr.challengeId !== id || r.state === 'pending') return;
      if (r.state === 'approved') {
        finishQr('approved: signed in as ' + who(r.session));
        listSessions();
      } else {
        finishQr(r.state + (r.message ? ': ' + r.message : ''));
      }
    }, function (e) { if (qr && qr.challengeId === id) finishQr('failed: ' + errText(e)); });
  }

  // -- saved sessions

  function button(text, onClick) {
    var b = document.createElement('button');
    b.textContent = text;
    b.onclick = onClick;
    return b;
  }

  function listSessions() {
    var ul = $('sessions');
    call('session.listBundles').then(function (r) {
      ul.textContent = '';
      var list = r.sessions || [];
      if (!list.length) ul.textContent = '(no saved sessions)';
      list.forEach(function (s) {
        var li = document.createElement('li');
        li.appendChild(document.createTextNode(who(s) + ' saved ' + time(s.savedAt) + ', expires ' + time(s.expiresAt)));
        li.appendChild(button('Activate', function () { activate(s.userId); }));
        li.appendChild(button('Clear', function () { clear(s.userId); }));
        ul.appendChild(li);
      });
    }, function (e) { ul.textContent = 'Error: ' + errText(e); });
  }

  function activate(userId) {
    call('session.activate', { userId: userId }).then(function (t) {
      // The reply carries tokens; they are not shown.
      say('sessionState', 'Active: ' + who(t) + ' until ' + time(t.expiresAt));
    }, function (e) { say('sessionState', 'Activate failed: ' + errText(e)); });
  }

  function clear(userId) {
    call('session.clear', userId ? { userId: userId } : {}).then(function (r) {
      say('sessionState', 'Cleared ' + r.cleared + ' session(s).');
      listSessions();
    }, function (e) { say('sessionState', 'Clear failed: ' + errText(e)); });
  }

  // -- start

  say('host', wv ? 'Connected to the Obtafen host bridge.' : 'Not inside the Obtafen host: bridge calls will fail.');
  if (wv) wv.addEventListener('message', onMessage);
  $('refreshPrinters').onclick = listPrinters;
  $('startQr').onclick = startQr;
  $('refreshSessions').onclick = listSessions;
  $('clearAll').onclick = function () { clear(null); };

  showIdentity();
  listPrinters();
  showUpdater();
  listSessions();
})();
